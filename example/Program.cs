/*
 * Runs the licensing client through a fixed session, reading the service address, client secret
 * and public signing keys from a handoff JSON file. One LicensingClient signs its requests with
 * the handoff secret and keeps its refresh token in a file beside the handoff file. One
 * EnvelopeVerifier checks what the service signs. Eight numbered steps run in order, each through
 * Step, which prints the step number with either the step's result or the API error. Only a failed
 * step 2 stops the run, with exit code 1; bad usage gives 2, and otherwise the run ends with 0.
 */
using System.Text.Json;
using AmeisenBotX.Licensing;
using AmeisenBotX.Licensing.Example;

// Four arguments are required: handoff file, login, password and log folder; the promo code and
// the word logout are optional.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: Example HANDOFF_FILE LOGIN PASSWORD LOG_FOLDER [PROMO_CODE] [logout]");
    return 2;
}
string login = args[1], password = args[2], logFolder = args[3];
// The promo code is the first optional argument that is not the literal logout, so either order
// works: both "X logout" and "logout X" give X.
string? promo = args.Skip(4).FirstOrDefault(a => a != "logout");
string version = typeof(FileTokenStore).Assembly.GetName().Version!.ToString(3);
string dllVersion = typeof(LicensingClient).Assembly.GetName().Version!.ToString(3);

// 1. The stand-in's handoff file; the session and the diagnostics queue live beside it.
Handoff handoff = JsonSerializer.Deserialize<Handoff>(File.ReadAllText(args[0]), ApiInfo.Json)!;
// The handoff file's folder holds the refresh-token file and the diagnostics queue, so a later run
// with the same handoff file can resume the session.
string home = Path.GetDirectoryName(Path.GetFullPath(args[0]))!;
// SecretBytes reads the handoff secret as base64, or as UTF-8 text when it is not base64, and the
// guard built from it is what lets the service accept each request.
var client = new LicensingClient(new HttpClient { BaseAddress = new Uri(handoff.BaseAddress) },
    new FileTokenStore(Path.Combine(home, "refresh-token")), guard: new ClientGuard(ClientSignature.SecretBytes(handoff.Secret)));
var verifier = new EnvelopeVerifier(handoff.PublicKeys);
Console.WriteLine($"1 service {handoff.BaseAddress}, signing keys {string.Join(", ", handoff.PublicKeys.Keys)}");

// 2. Resume the stored session, else register and sign in.
bool signedIn = await Step(2, async () =>
{
    // A false result means there was no stored token or the service refused it, so the run falls
    // back to registering and signing in.
    bool resumed = await client.TryResumeAsync();
    if (!resumed)
    {
        try
        {
            // A 409 means the login already exists, for example from an earlier run, so it is
            // ignored and sign-in follows; any other API error fails step 2.
            await client.RegisterAsync(login, password, login + "@example.org");
        }
        catch (LicensingApiException e) when (e.Status == 409)
        {
        }
        await client.LoginAsync(login, password, DeviceIdentity.Fingerprint(), Environment.MachineName, HardwareIdentity.Collect(), clientVersion: version);
    }
    // Account is read only after resume or login has succeeded.
    AccountInfo a = client.Account!;
    return $"{(resumed ? "resumed" : "signed in")} as {a.Login} ({a.UserId}), role {a.Role}, status {a.Status}, device {a.DeviceId}, notice: {client.LastNotice ?? "none"}";
});
// Every later step needs a session, so the run stops here.
if (!signedIn)
{
    return 1;
}

// 3. Version check, then the signed manifest and its builds.
await Step(3, async () =>
{
    VersionResponse v = await client.VersionAsync(version, dllVersion, RotationEngineInfo.Version);
    string line = $"version {version}: compatible {v.Compatible}, latest client {v.LatestClient.Version}, dll {v.LatestDll.Version}";
    // The manifest must verify for the stable channel at the current UTC time; a refused manifest
    // ends the step before anything is downloaded.
    VerifyResult<UpdateManifestPayload> manifest = verifier.VerifyUpdateManifest(await client.UpdateManifestAsync(), "stable", DateTime.UtcNow);
    if (!manifest.Ok)
    {
        return $"{line}; manifest refused: {manifest.Error}";
    }
    // Each run makes a new temporary folder whose name starts with builds-.
    string folder = Directory.CreateTempSubdirectory("builds-").FullName;
    // Only the client and dll entries that carry a file are downloaded.
    foreach (UpdateEntry entry in new[] { manifest.Value!.Client, manifest.Value.Dll }.Where(e => e.HasFile))
    {
        string target = Path.Combine(folder, entry.FileName);
        await client.DownloadBuildAsync(entry.BuildId, target);
        // The hash check is printed, not acted on; a mismatch still counts as a completed step.
        line += $"; {entry.Kind} {entry.Version} downloaded, matches {EnvelopeVerifier.FileMatches(target, entry.Sha256)}";
    }
    return line;
});

// 4. Shop and subscriptions.
await Step(4, async () =>
{
    ShopInfo shop = await client.ShopAsync();
    SubscriptionsResponse s = await client.SubscriptionsAsync();
    return $"shop: {shop.Catalog.Count} offers from {shop.TelegramUser}; subscriptions: {s.Active.Count} active, {s.History.Count} past, device bound {s.DeviceBoundAt:u}";
});

// 5. Presence.
await Step(5, async () =>
{
    // The three empty strings are the fields that stay unused in the launcher state.
    await client.HeartbeatAsync(new HeartbeatRequest(PresenceStates.Launcher, string.Empty, string.Empty, string.Empty, version, dllVersion));
    return $"heartbeat sent: {PresenceStates.Launcher}";
});

// 6. Server rotations, then the promo code.
await Step(6, async () =>
{
    // RefreshAsync returns how many rotations were loaded and records per-key failures in Errors
    // instead of throwing them.
    var session = new ServerRotationSession(client, verifier, RotationEngineInfo.Version);
    int count = await session.RefreshAsync();
    return $"rotations loaded: {count}, errors: {(session.Errors.Count == 0 ? "none" : string.Join(", ", session.Errors.Select(e => $"{e.Key} {e.Value}")))}";
});
if (promo is not null)
{
    // The promo activation prints under the same step number as the rotations.
    await Step(6, async () =>
    {
        ActivateResponse r = await client.ActivateAsync(promo);
        return $"promo {promo}: licence {r.License.Type} {r.License.Status}, {r.AllowedRotations.Count} rotations";
    });
}

// 7. Diagnostics of the log folder.
await Step(7, async () =>
{
    // The uploader reads logs from the log folder and queues them beside the handoff file; Context
    // supplies the three versions and leaves the other four fields null.
    var uploader = new DiagnosticsUploader(client, verifier, new DiagnosticsUploaderOptions
    {
        LogFolder = logFolder,
        QueueFolder = Path.Combine(home, "diagnostics-queue"),
        Context = () => new DiagnosticContext(version, dllVersion, RotationEngineInfo.Version, null, null, null, null),
    });
    (int packed, int sent, bool ok) = await uploader.RunOnceAsync();
    return $"diagnostics: packed {packed}, sent {sent}, ok {ok}";
});

// 8. Offline, keeping the session for the next run, or log out.
await Step(8, async () =>
{
    // Logging out ends the session and clears the stored token, so the next run signs in again;
    // going offline only clears presence and keeps the token file.
    if (args.Contains("logout"))
    {
        await client.LogoutAsync();
        return "logged out";
    }
    await client.OfflineAsync();
    return "offline; the session is kept for the next run";
});
return 0;

// Only LicensingApiException is caught and printed; any other exception ends the program. Only
// step 2 uses the returned flag.
static async Task<bool> Step(int n, Func<Task<string>> step)
{
    try
    {
        Console.WriteLine($"{n} {await step()}");
        return true;
    }
    catch (LicensingApiException e)
    {
        Console.WriteLine($"{n} {e.Error}: {e.Message}");
        return false;
    }
}

/// <summary>
/// Read from the handoff JSON with the web serializer options, so the file's camelCase names match
/// these properties.
/// </summary>
internal sealed record Handoff(string BaseAddress, string Secret, Dictionary<string, string> PublicKeys);
