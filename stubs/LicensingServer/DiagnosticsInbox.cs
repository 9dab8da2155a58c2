// Stand-in for the licensing service: the diagnostics sealing key and the store of uploaded logs.
using System.IO.Compression;
using System.Text.Json;

namespace AmeisenBotX.Licensing.StandIn;

/// <summary>One upload as stored, a JSON file each.</summary>
internal sealed record StoredDiagnostic(Guid Id, string UploadId, Guid UserId, DateTime ReceivedAt, DiagnosticPlain Plain);

internal sealed class DiagnosticsInbox
{
    private readonly (byte[] PublicKey, byte[] SecretKey) key = SealedBox.CreateKeyPair();
    private readonly string keyId = "x25519-" + Guid.NewGuid().ToString("N")[..8];
    private readonly DateTime issuedAt = DateTime.UtcNow;
    private readonly string folder;
    private readonly Dictionary<string, Guid> uploads = new(StringComparer.Ordinal);

    public DiagnosticsInbox(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
    }

    public DiagnosticKeyPayload KeyPayload => new(1, keyId, Convert.ToBase64String(key.PublicKey), issuedAt);

    public IResult Upload(Session caller, DiagnosticUploadRequest r)
    {
        DiagnosticPlain? plain = null;
        try
        {
            if (SealedBox.Open(Convert.FromBase64String(r.Sealed), key.PublicKey, key.SecretKey) is { } gz)
            {
                using var unzip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
                plain = JsonSerializer.Deserialize<DiagnosticPlain>(unzip, ApiInfo.Json);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or JsonException)
        {
        }
        if (plain is null)
        {
            return StandInServer.Error(400, "bad_blob", "The diagnostics blob does not open with this server's key or does not unpack.");
        }
        lock (uploads)
        {
            if (uploads.TryGetValue(r.UploadId, out Guid earlier))
            {
                return Results.Json(new DiagnosticUploadResponse(earlier, true), ApiInfo.Json);
            }
            var stored = new StoredDiagnostic(Guid.NewGuid(), r.UploadId, caller.User.Id, DateTime.UtcNow, plain);
            File.WriteAllText(Path.Combine(folder, stored.Id + ".json"), JsonSerializer.Serialize(stored, ApiInfo.Json));
            uploads[r.UploadId] = stored.Id;
            return Results.Json(new DiagnosticUploadResponse(stored.Id, false), ApiInfo.Json);
        }
    }
}
