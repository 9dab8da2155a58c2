/*
 * Turns rotation log files into sealed, compressed upload packets and sends them. CollectAsync
 * reads each log from a saved byte offset and cuts it at line ends. Each slice is redacted, packed
 * with the current context and sealed with a server key that the licensing client fetches and the
 * verifier checks. The packet is then written to the queue folder. SendQueueAsync uploads queued
 * packets oldest first. RunOnceAsync runs the two steps in that order under a one-slot semaphore,
 * and RunAsync repeats it with backoff. Offsets, chunk time and the cached key persist in a state
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AmeisenBotX.Licensing;

public sealed record DiagnosticContext(string? ClientVersion, string? DllVersion, int EngineVersion, string? RotationKey,
    int? RotationVersion, string? Class, string? Spec);

public sealed class DiagnosticsUploaderOptions
{
    // Each file is chunked through with its own offset.
    public int MaxPlainBytes { get; init; } = 1 * 1024 * 1024;
    /// <summary>
    /// TrimQueue enforces this and MaxQueueFiles after each collection. Both limits are counted
    /// from the newest packet down.
    /// </summary>
    public long MaxQueueBytes { get; init; } = 20 * 1024 * 1024;
    public int MaxQueueFiles { get; init; } = 200;
    /// <summary>
    /// Sets the minimum spacing between packs of the active file. It is compared against the
    /// persisted LastChunkAt, so it holds across restarts.
    /// </summary>
    public TimeSpan ChunkInterval { get; init; } = TimeSpan.FromMinutes(5);
    public required string LogFolder { get; init; }
    public required string QueueFolder { get; init; }
    /// <summary>Path of the active log file, or null. The active file is packed at most once per
    /// ChunkInterval and only up to its last complete line.</summary>
    public Func<string?> CurrentFile { get; init; } = () => null;
    /// <summary>
    /// Applied to the decoded text of each slice before it is packed, so only redacted text is
    /// compressed and sealed.
    /// </summary>
    public Func<string, string> Redact { get; init; } = s => s;
    public Func<DiagnosticContext> Context { get; init; } = () => new DiagnosticContext(null, null, RotationEngineInfo.Version, null, null, null, null);
}

/// <summary>Packs log files into GZip-compressed JSON batches sealed to the server's key
/// and uploads them; survives restarts and outages via a persisted queue. Assumes single-instance per LogFolder.</summary>
public sealed class DiagnosticsUploader
{
    private const string PacketExtension = ".sealed";
    private readonly LicensingClient client;
    private readonly EnvelopeVerifier verifier;
    private readonly DiagnosticsUploaderOptions options;
    /// <summary>
    /// Held by RunOnceAsync only, so overlapping runs collect and send one after another.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider time;

    public DiagnosticsUploader(LicensingClient client, EnvelopeVerifier verifier, DiagnosticsUploaderOptions options, TimeProvider? clock = null)
    { this.client = client; this.verifier = verifier; this.options = options; time = clock ?? TimeProvider.System; }

    private string StateFile => Path.Combine(options.QueueFolder, "state.json");
    /// <summary>
    /// Counts only finished packets; in-progress ".tmp" writes do not match the pattern.
    /// </summary>
    public int QueueCount => Directory.Exists(options.QueueFolder) ? Directory.GetFiles(options.QueueFolder, "*" + PacketExtension).Length : 0;

    public async Task<(int packed, int sent, bool ok)> RunOnceAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            int packed = await CollectAsync(ct);
            (int sent, bool ok) = await SendQueueAsync(ct);
            return (packed, sent, ok);
        }
        finally { gate.Release(); }
    }

    public async Task RunAsync(Func<bool> consent, TimeSpan interval, CancellationToken ct)
    {
        var wait = interval;
        while (!ct.IsCancellationRequested)
        {
            if (consent() && client.IsSignedIn)
            {
                // On failure the wait doubles up to a 30-minute cap, and any successful run resets
                // it. For example, with a 1-minute interval the waits go 2, 4, 8, 16, 30, 30
                // minutes.
                try { bool ok = (await RunOnceAsync(ct)).ok; wait = ok ? interval : TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, TimeSpan.FromMinutes(30).Ticks)); }
                catch (OperationCanceledException) { break; }
                catch (Exception) { wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, TimeSpan.FromMinutes(30).Ticks)); /* transient — back off */ }
            }
            // The delay uses the injected TimeProvider, the same clock that stamps packets and
            // chunk times.
            try { await Task.Delay(wait, time, ct); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task<int> CollectAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(options.LogFolder)) { return 0; }
        Directory.CreateDirectory(options.QueueFolder);
        var st = LoadState();
        // The fetched key is stored in the state object, so the later SaveState calls cache it for
        // offline runs.
        byte[]? serverKey = await ServerKeyAsync(st, ct);
        if (serverKey is null) { return 0; }   // device data goes nowhere without a verified key

        string? current = options.CurrentFile();
        DateTime now = time.GetUtcNow().UtcDateTime;
        // Example: LastChunkAt 10:00, interval 5 minutes, now 10:04 gives false, so the active
        // file is skipped this run.
        bool chunkDue = now - st.LastChunkAt >= options.ChunkInterval;
        int packed = 0;
        // Ordinal name order.
        var files = new DirectoryInfo(options.LogFolder).GetFiles("rotation-*.log").OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
        foreach (FileInfo file in files)
        {
            // Full paths are compared ignoring case, so a differently cased path from CurrentFile
            // still matches.
            bool isCurrent = current is not null && string.Equals(Path.GetFullPath(current), file.FullName, StringComparison.OrdinalIgnoreCase);
            if (isCurrent && !chunkDue) { continue; }
            // A file with no saved offset starts at 0 and is read from its beginning.
            long from = st.Offsets.GetValueOrDefault(file.Name);
            byte[] bytes = ReadFrom(file.FullName, from);
            if (isCurrent)
            {
                // Only whole lines of the active file are packed, so a line being written by the live
                // process is never split across a chunk boundary; the rest waits for the next chunk.
                int nl = Array.LastIndexOf(bytes, (byte)'\n');
                bytes = nl < 0 ? Array.Empty<byte>() : bytes[..(nl + 1)];
            }
            int p = 0;
            while (p < bytes.Length)
            {
                int len = Math.Min(options.MaxPlainBytes, bytes.Length - p);
                // cut at the last newline inside the slice, if there is one
                if (p + len < bytes.Length) { int nl = Array.LastIndexOf(bytes, (byte)'\n', p + len - 1, len); len = nl > p ? nl - p + 1 : len; }
                // Only the final slice of an inactive file is marked "file"; slices of the active
                // file are always "chunk".
                bool fin = !isCurrent && p + len == bytes.Length;
                string text = options.Redact(Encoding.UTF8.GetString(bytes, p, len));
                Enqueue(Pack(text, file.Name, fin ? "file" : "chunk", now), serverKey);
                p += len;
                from += len;
                st.Offsets[file.Name] = from;
                packed++;
                // The offset is saved after every packet, so a crash in the middle of a file
                // resumes after the last queued slice.
                SaveState(st);
            }
        }
        // LastChunkAt advances only on runs where the active file was due, so the interval counts
        // from the last actual pack.
        if (chunkDue) { st.LastChunkAt = now; }
        // forget offsets of files that no longer exist
        foreach (string k in st.Offsets.Keys.Where(k => !files.Any(f => string.Equals(f.Name, k, StringComparison.OrdinalIgnoreCase))).ToList()) { st.Offsets.Remove(k); }
        // The state is saved even when no packets were made, which persists a freshly fetched key
        // and removed offsets.
        SaveState(st);
        TrimQueue();
        return packed;
    }

    private byte[] Pack(string text, string fileName, string kind, DateTime now)
    {
        DiagnosticContext c = options.Context();
        var p = new DiagnosticPlain(1, kind, fileName, now, c.ClientVersion, c.DllVersion, c.EngineVersion, c.RotationKey, c.RotationVersion, c.Class, c.Spec, text);
        using var ms = new MemoryStream();
        // Disposing the GZipStream before ToArray writes the gzip trailer; leaveOpen keeps the
        // MemoryStream readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true)) { JsonSerializer.Serialize(gz, p, ApiInfo.Json); }
        return ms.ToArray();
    }

    // Content-named: an identical chunk is not queued twice.
    private void Enqueue(byte[] gz, byte[] serverKey)
    {
        string name = Convert.ToHexString(SHA256.HashData(gz));
        string path = Path.Combine(options.QueueFolder, name + PacketExtension);
        if (File.Exists(path)) { return; }
        // The sealed bytes go to a temp name first, so a partly written packet never carries the
        // ".sealed" extension that sending and trimming look for.
        File.WriteAllBytes(path + ".tmp", SealedBox.Seal(gz, serverKey));
        File.Move(path + ".tmp", path, true);
    }

    private void TrimQueue()
    {
        var files = new DirectoryInfo(options.QueueFolder).GetFiles("*" + PacketExtension).OrderByDescending(f => f.CreationTimeUtc).ToList();
        long bytes = 0; int count = 0;
        // Running totals only grow, so once either limit is passed, that packet and every older
        // one is deleted.
        foreach (FileInfo f in files) { bytes += f.Length; count++; if (bytes > options.MaxQueueBytes || count > options.MaxQueueFiles) { f.Delete(); } }
    }

    private static byte[] ReadFrom(string path, long offset)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // An offset at or past the end, for example after the file was truncated, yields nothing
        // to pack.
        if (offset >= fs.Length) { return Array.Empty<byte>(); }
        fs.Position = offset;
        var b = new byte[fs.Length - offset];
        fs.ReadExactly(b);
        return b;
    }

    private async Task<byte[]?> ServerKeyAsync(State st, CancellationToken ct)
    {
        if (client.IsSignedIn)
        {
            try
            {
                SignedEnvelope env = await client.DiagnosticKeyAsync(ct);
                // A key is accepted only from an envelope that opens as a DiagnosticKey and whose
                // payload has Format 1. Otherwise the cached key stays.
                if (verifier.TryOpen(env, EnvelopeKinds.DiagnosticKey, out byte[] payload, out _)
                    && JsonSerializer.Deserialize<DiagnosticKeyPayload>(payload, ApiInfo.Json) is { Format: 1 } k)
                { st.KeyId = k.KeyId; st.PublicKey = k.PublicKey; }
            }
            catch (LicensingApiException) { /* fall back to cache */ }
        }
        // A missing cached key or invalid base64 returns null, which stops CollectAsync from
        // packing anything.
        try { return string.IsNullOrEmpty(st.PublicKey) ? null : Convert.FromBase64String(st.PublicKey); }
        catch (FormatException) { return null; }
    }

    /// <summary>Uploads queued batches oldest first; the blobs are sent as stored, never parsed.</summary>
    public async Task<(int sent, bool ok)> SendQueueAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(options.QueueFolder) || !client.IsSignedIn) { return (0, true); }
        int sent = 0;
        foreach (FileInfo f in new DirectoryInfo(options.QueueFolder).GetFiles("*" + PacketExtension).OrderBy(f => f.CreationTimeUtc))
        {
            // The upload id is the packet's hash-derived file name.
            string id = Path.GetFileNameWithoutExtension(f.Name);
            try
            {
                byte[] blob = await File.ReadAllBytesAsync(f.FullName, ct);
                await client.UploadDiagnosticAsync(new DiagnosticUploadRequest(id, Convert.ToBase64String(blob)), ct);
                f.Delete();
                sent++;
            }
            catch (LicensingApiException ex) when (ex.Status >= 500 || ex.Status == 0 || ex.Status == 401 || ex.Status == 429)
            { return (sent, false); /* retry later — server down, rate limited or signed out */ }
            catch (LicensingApiException)
            { f.Delete(); /* rejected blob — never retry it */ }
        }
        return (sent, true);
    }

    private State LoadState()
    {
        // An unreadable or corrupt state file yields a fresh state. That resets all offsets to 0,
        // clears the cached key, and makes the next run count as chunk-due.
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State() : new State(); }
        catch (Exception ex) when (ex is JsonException or IOException) { return new State(); }
    }

    /// <summary>
    /// The state is written to a temp file and then moved over the old one, so a reader never sees
    /// a half-written state.
    /// </summary>
    private void SaveState(State st) { File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(st)); File.Move(StateFile + ".tmp", StateFile, true); }

    private sealed class State
    {
        public Dictionary<string, long> Offsets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first run always counts as chunk-due.
        /// </summary>
        public DateTime LastChunkAt { get; set; }
        public string? KeyId { get; set; }
        public string? PublicKey { get; set; }
    }
}
