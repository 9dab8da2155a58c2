/*
 * Integration tests that drive LicensingClient against a running service shared through
 * StandInFixture, each test registering a fresh login from NewLogin so accounts never collide.
 * They check sign-in and device binding, the status and error code of each refusal, how refresh
 * tokens rotate on resume and end on logout, that an access token the client's clock sees as
 * expired is refreshed before use, that unsigned requests are refused, and that shop, presence and
 * subscriptions work while every licence request is refused.
 */
namespace AmeisenBotX.Licensing.Tests;

/// <summary>
/// xUnit gives every test in this collection the same fixture instance and runs them one after
/// another.
/// </summary>
[Collection(nameof(StandInFixture))]
public class ClientTests(StandInFixture standIn)
{
    [Fact]
    public async Task RegisterLoginAndMe()
    {
        LicensingClient client = standIn.Client();
        string login = StandInFixture.NewLogin();
        await client.RegisterAsync(login, "secret pw", login + "@example.org", telegram: "@someone");
        AccountInfo account = await client.LoginAsync(login, "secret pw", "fp-1", "box");
        Assert.True(client.IsSignedIn);
        Assert.NotEqual(Guid.Empty, client.DeviceId);

        AccountInfo me = await client.MeAsync();
        Assert.Equal((account.UserId, login, account.DeviceId), (me.UserId, me.Login, me.DeviceId));
        // The same fingerprint from a new client maps back to the same device id, and a new
        // fingerprint binds a second device.
        Assert.Equal(account.DeviceId, (await standIn.Client().LoginAsync(login, "secret pw", "fp-1", "box")).DeviceId);
        Assert.NotEqual(account.DeviceId, (await standIn.Client().LoginAsync(login, "secret pw", "fp-2", "box")).DeviceId);
    }

    [Fact]
    public async Task SignInRefusals()
    {
        LicensingClient client = standIn.Client();
        string login = StandInFixture.NewLogin();
        await client.RegisterAsync(login, "pw", login + "@example.org");

        var wrong = await Assert.ThrowsAsync<LicensingApiException>(() => client.LoginAsync(login, "other", "fp", "box"));
        Assert.Equal((401, "invalid_credentials"), (wrong.Status, wrong.Error));
        // A second registration of the same login is refused with 409 even when the email differs.
        var taken = await Assert.ThrowsAsync<LicensingApiException>(() => client.RegisterAsync(login, "pw", "x@example.org"));
        Assert.Equal((409, "login_taken"), (taken.Status, taken.Error));
        // An empty email is refused with 400 as a missing field.
        var empty = await Assert.ThrowsAsync<LicensingApiException>(() => client.RegisterAsync("someone", "pw", ""));
        Assert.Equal((400, "missing_field"), (empty.Status, empty.Error));
        // Registering alone and failed calls leave the client signed out.
        Assert.False(client.IsSignedIn);
    }

    [Fact]
    public async Task ResumeRotatesTheRefreshTokenAndLogoutEndsIt()
    {
        var store = new MemoryStore();
        LicensingClient first = await standIn.SignedInAsync(store);
        // Keeps a copy of the refresh token as it stood right after sign-in.
        var stale = new MemoryStore();
        stale.Save(store.Value!);

        LicensingClient second = standIn.Client(store);
        // Resuming spends that token and saves a new one, so the copy kept in stale is no longer
        // valid.
        Assert.True(await second.TryResumeAsync());
        Assert.Equal(first.Account!.UserId, (await second.MeAsync()).UserId);
        Assert.False(await standIn.Client(stale).TryResumeAsync());
        // A refused resume clears the token from its store.
        Assert.Null(stale.Value);

        // Logout both ends the token on the service and clears the store, so a later resume fails.
        await second.LogoutAsync();
        Assert.Null(store.Value);
        Assert.False(await standIn.Client(store).TryResumeAsync());
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedFirst()
    {
        var store = new MemoryStore();
        var clock = new ManualClock();
        LicensingClient client = await standIn.SignedInAsync(store, clock);
        string firstRefresh = store.Value!;

        // Only the client's clock moves. 16 minutes is past the service's 15-minute access
        // lifetime, so the client must refresh before MeAsync, which saves a second token: one
        // save at sign-in and one at the refresh.
        clock.Now += TimeSpan.FromMinutes(16);
        Assert.Equal(client.Account!.UserId, (await client.MeAsync()).UserId);
        Assert.Equal(2, store.Saved.Count);
        Assert.NotEqual(firstRefresh, store.Value);
    }

    [Fact]
    public async Task UnsignedRequestsAreRefused()
    {
        // The shop needs no sign-in, yet an unsigned request is still refused with 401
        // bad_signature.
        var e = await Assert.ThrowsAsync<LicensingApiException>(() => standIn.Client(signed: false).ShopAsync());
        Assert.Equal((401, "bad_signature"), (e.Status, e.Error));
    }

    [Fact]
    public async Task ShopPresenceAndSubscriptions()
    {
        ShopInfo shop = await standIn.Client().ShopAsync();
        Assert.NotEmpty(shop.Catalog);
        Assert.All(shop.Catalog, c => Assert.False(string.IsNullOrEmpty(c.Name)));
        Assert.StartsWith("@", shop.TelegramUser);

        LicensingClient client = await standIn.SignedInAsync();
        await client.HeartbeatAsync(new HeartbeatRequest(PresenceStates.InGame, "warrior-arms", "Warrior", "Arms", "1.0.0", "1.0.0"));
        await client.OfflineAsync();

        SubscriptionsResponse subscriptions = await client.SubscriptionsAsync();
        Assert.Empty(subscriptions.Active);
        Assert.Empty(subscriptions.History);
        // The device was bound by this test's own sign-in, so its time falls within the last
        // minute.
        Assert.InRange(subscriptions.DeviceBoundAt!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task LicencesAreRefused()
    {
        LicensingClient client = await standIn.SignedInAsync();
        // Both the 404 for the promo code and the 403 for the lease count as refusals.
        Assert.True((await Assert.ThrowsAsync<LicensingApiException>(() => client.ActivateAsync("PROMO-1"))).IsRefusal);
        Assert.True((await Assert.ThrowsAsync<LicensingApiException>(() => client.LeaseAsync("warrior-arms"))).IsRefusal);
        Assert.Empty(await client.LicensesAsync());

        var session = new ServerRotationSession(client, standIn.Verifier(), RotationEngineInfo.Version);
        int changed = 0;
        session.Changed += () => changed++;
        // A refresh that finds no rotations returns 0 but still raises Changed once.
        Assert.Equal(0, await session.RefreshAsync());
        Assert.Equal(1, changed);
        Assert.False(session.IsValid("warrior-arms"));
    }
}
