/*
 * Tests a diagnostics uploader against a service started once on loopback and shared by the
 * collection. Each test builds an uploader over its own temporary logs and queue folders, writes
 * log files or queued packets, then drives collecting, sending or a full run. It checks the
 * returned counts, the files left in the queue, and the records the service wrote to its
 * diagnostics folder.
 */
using System.Text.Json;
using NSec.Cryptography;

namespace AmeisenBotX.Licensing.Tests;

[Collection(nameof(StandInFixture))]
public class DiagnosticsTests(StandInFixture standIn) : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, and
    /// Dispose removes it with everything inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("diag-").FullName;

    private string Logs => Path.Combine(folder, "logs");
    private string Queue => Path.Combine(folder, "queue");

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The logs folder is created before the uploader is built. The verifier defaults to the
    /// service's published keys. CurrentFile yields null unless a current name is given. Redact
    /// swaps the literal "hunter2" for "***", which the first test checks.
    /// </summary>
    private DiagnosticsUploader Uploader(LicensingClient client, EnvelopeVerifier? verifier = null, TimeProvider? clock = null,
        string? current = null, int maxQueueFiles = 200)
    {
        Directory.CreateDirectory(Logs);
        return new DiagnosticsUploader(client, verifier ?? standIn.Verifier(), new DiagnosticsUploaderOptions
        {
            LogFolder = Logs,
            QueueFolder = Queue,
            CurrentFile = () => current is null ? null : Path.Combine(Logs, current),
            Redact = s => s.Replace("hunter2", "***"),
            MaxQueueFiles = maxQueueFiles,
        }, clock);
    }

    /// <summary>
    /// Reads every record the service stored, keeps those whose userId matches this client's
    /// account so tests sharing the service stay apart, and orders them by creation time, then
    /// ordinal file name, for a stable comparison.
    /// </summary>
    private List<DiagnosticPlain> Stored(LicensingClient client) =>
        Directory.GetFiles(standIn.DiagnosticsFolder)
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Where(e => e.GetProperty("userId").GetGuid() == client.Account!.UserId)
            .Select(e => e.GetProperty("plain").Deserialize<DiagnosticPlain>(ApiInfo.Json)!)
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.FileName, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Writes a 64-byte ".sealed" file straight into the queue and sets its creation time, so tests
    /// control packet age without running collection.
    /// </summary>
    private string Packet(string name, DateTime created)
    {
        Directory.CreateDirectory(Queue);
        string path = Path.Combine(Queue, name + ".sealed");
        File.WriteAllBytes(path, new byte[64]);
        File.SetCreationTimeUtc(path, created);
        return path;
    }

    [Fact]
    public async Task RunOncePacksRedactsAndSendsEveryLog()
    {
        LicensingClient client = await standIn.SignedInAsync();
        DiagnosticsUploader uploader = Uploader(client);
        File.WriteAllText(Path.Combine(Logs, "rotation-1.log"), "pull hunter2\n");
        File.WriteAllText(Path.Combine(Logs, "rotation-2.log"), "done\n");
        File.WriteAllText(Path.Combine(Logs, "other.log"), "not a rotation log\n");

        // The first tuple element is the packed count: only the two rotation-*.log files are
        // taken, so other.log never reaches the service, and "pull hunter2" arrives as "pull ***".
        Assert.Equal((2, 2, true), await uploader.RunOnceAsync());
        Assert.Equal(0, uploader.QueueCount);
        Assert.Equal(new[] { ("rotation-1.log", "file", "pull ***\n"), ("rotation-2.log", "file", "done\n") },
            Stored(client).Select(p => (p.FileName, p.Kind, p.Text)));
    }

    [Fact]
    public async Task ActiveFileIsChunkedByWholeLinesOncePerInterval()
    {
        LicensingClient client = await standIn.SignedInAsync();
        var clock = new ManualClock();
        DiagnosticsUploader uploader = Uploader(client, clock: clock, current: "rotation-9.log");
        string log = Path.Combine(Logs, "rotation-9.log");
        File.WriteAllText(log, "one\ntwo");

        // Only the whole line "one\n" is packed, because "two" has no newline yet.
        Assert.Equal((1, 1, true), await uploader.RunOnceAsync());
        File.AppendAllText(log, " more\nthree\n");
        // A second run inside the same interval packs nothing, even though new text was appended.
        Assert.Equal(0, (await uploader.RunOnceAsync()).packed);
        clock.Now += TimeSpan.FromMinutes(5);
        // After five minutes the rest, "two more\nthree\n", is packed as one chunk.
        Assert.Equal((1, 1, true), await uploader.RunOnceAsync());

        Assert.Equal(new[] { ("chunk", "one\n"), ("chunk", "two more\nthree\n") }, Stored(client).Select(p => (p.Kind, p.Text)));
        using JsonDocument state = JsonDocument.Parse(File.ReadAllText(Path.Combine(Queue, "state.json")));
        // The stored offset equals the file length, so the whole file counts as consumed.
        Assert.Equal(new FileInfo(log).Length, state.RootElement.GetProperty("Offsets").GetProperty("rotation-9.log").GetInt64());
    }

    [Fact]
    public async Task NothingIsPackedWithoutAVerifiedKey()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Logs).FullName, "rotation-1.log"), "line\n");
        // A client that never signed in packs nothing.
        Assert.Equal(0, await Uploader(standIn.Client()).CollectAsync());

        // Maps the service's key id to a freshly generated public key, so the service's signatures
        // fail verification and nothing is packed.
        using var stranger = Key.Create(SignatureAlgorithm.Ed25519);
        var otherKeys = new EnvelopeVerifier(new Dictionary<string, string>
        {
            [standIn.Handoff.PublicKeys.Keys.Single()] = Convert.ToBase64String(stranger.PublicKey.Export(KeyBlobFormat.RawPublicKey)),
        });
        Assert.Equal(0, await Uploader(await standIn.SignedInAsync(), otherKeys).CollectAsync());
    }

    [Fact]
    public async Task RefusedPacketsAreDroppedAndUnsentOnesKept()
    {
        string refused = Packet("refused", DateTime.UtcNow);
        // The service refuses the packet, the send still reports success with zero sent, and the
        // file is deleted.
        Assert.Equal((0, true), await Uploader(await standIn.SignedInAsync()).SendQueueAsync());
        Assert.False(File.Exists(refused));

        // A second service is started, a client signs in, and then the service is shut down, so
        // sends from that client cannot reach it and report failure.
        var down = new StandInFixture();
        await down.InitializeAsync();
        LicensingClient client = await down.SignedInAsync();
        await down.DisposeAsync();
        string kept = Packet("kept", DateTime.UtcNow);
        Assert.Equal((0, false), await Uploader(client).SendQueueAsync());
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public async Task QueueKeepsOnlyTheNewestPackets()
    {
        // Two packets aged two hours and one hour, with the limit set to 2. Collecting one new
        // packet leaves two files, so the oldest is removed.
        string oldest = Packet("oldest", DateTime.UtcNow.AddHours(-2));
        string older = Packet("older", DateTime.UtcNow.AddHours(-1));
        DiagnosticsUploader uploader = Uploader(await standIn.SignedInAsync(), maxQueueFiles: 2);
        File.WriteAllText(Path.Combine(Logs, "rotation-1.log"), "line\n");

        Assert.Equal(1, await uploader.CollectAsync());
        Assert.Equal(2, uploader.QueueCount);
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(older));
    }
}
