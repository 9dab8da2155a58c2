/*
 * Provides test fixtures. StandInFixture starts the service on a free loopback port and reads the
 * handoff file it writes to learn the base address, public keys and secret, then builds clients
 * and signed-in accounts from them. MemoryStore, ManualClock and ListProgress are in-memory
 * doubles for token storage, time and progress reports.
 */
using System.Text.Json;
using AmeisenBotX.Licensing.StandIn;
using Microsoft.AspNetCore.Builder;

namespace AmeisenBotX.Licensing.Tests;

/// <summary>The stand-in service on a free loopback port, as a client program meets it through its handoff file.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private readonly string folder = Directory.CreateTempSubdirectory("standin-").FullName;
    private WebApplication? app;

    public Handoff Handoff { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        string handoffFile = Path.Combine(folder, "handoff.json");
        // Port 0 lets the operating system pick a free port. The handoff file, read on the next
        // line, is how the fixture learns which address was chosen.
        app = await StandInServer.StartAsync(["--urls", "http://127.0.0.1:0", "--handoff", handoffFile, "--diagnostics", DiagnosticsFolder]);
        Handoff = JsonSerializer.Deserialize<Handoff>(File.ReadAllText(handoffFile), ApiInfo.Json)!;
    }

    public async Task DisposeAsync()
    {
        // The app is disposed before its folder is deleted, because the service was given this
        // folder's diagnostics path.
        await app!.DisposeAsync();
        Directory.Delete(folder, true);
    }

    public string DiagnosticsFolder => Path.Combine(folder, "diagnostics");

    public static string NewLogin() => "user-" + Guid.NewGuid().ToString("N");

    public EnvelopeVerifier Verifier() => new(Handoff.PublicKeys);

    /// <summary>
    /// With signed set, the client gets a ClientGuard keyed from the handoff secret. Passing false
    /// builds a client without one.
    /// </summary>
    public LicensingClient Client(ITokenStore? store = null, TimeProvider? clock = null, bool signed = true) =>
        new(new HttpClient { BaseAddress = new Uri(Handoff.BaseAddress) }, store, clock,
            signed ? new ClientGuard(ClientSignature.SecretBytes(Handoff.Secret)) : null);

    /// <summary>
    /// Registers a fresh unique login and signs in with a fingerprint derived from it, so each call
    /// yields a distinct account on the shared service.
    /// </summary>
    public async Task<LicensingClient> SignedInAsync(ITokenStore? store = null, TimeProvider? clock = null)
    {
        LicensingClient client = Client(store, clock);
        string login = NewLogin();
        await client.RegisterAsync(login, "pw", login + "@example.org");
        await client.LoginAsync(login, "pw", "fp-" + login, "box");
        return client;
    }
}

/// <summary>
/// Test classes marked with this collection share one fixture instance, and so one running service.
/// </summary>
[CollectionDefinition(nameof(StandInFixture))]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;

public sealed class MemoryStore : ITokenStore
{
    public string? Value { get; private set; }
    /// <summary>
    /// Saved keeps every token in order, while Value holds only the latest.
    /// </summary>
    public List<string?> Saved { get; } = [];

    public string? Load() => Value;

    public void Save(string refreshToken)
    {
        Value = refreshToken;
        Saved.Add(refreshToken);
    }
}

public sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// Starts at the real current time, and tests move it forward by assigning Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Records each report as it comes, unlike Progress, which posts it to the synchronization context.</summary>
public sealed class ListProgress<T> : List<T>, IProgress<T>
{
    public void Report(T value) => Add(value);
}
