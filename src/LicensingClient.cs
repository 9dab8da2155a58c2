using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AmeisenBotX.Licensing;

/// <summary>
/// Talks to the licensing service.  Holds the short-lived access token in memory and the long-lived refresh token in
/// the configured <see cref="ITokenStore"/>, refreshing the access token on demand; retries once when the server
/// reports the access token expired.  Refusals surface as <see cref="LicensingApiException"/>.
/// </summary>
public sealed class LicensingClient
{
    private HttpClient http;
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    private readonly TimeProvider time;
    private ITokenStore? store;
    private ClientGuard? guard;
    private string? accessToken;
    private DateTime accessExpiresAt;

    private string? refreshToken;

    public LicensingClient(HttpClient http, ITokenStore? store = null, TimeProvider? clock = null, ClientGuard? guard = null)
    {
        this.http = http;
        this.store = store;
        this.guard = guard;
        time = clock ?? TimeProvider.System;
        // The refresh token is read from the store here, so HasStoredSession can answer before any
        // network call is made.
        refreshToken = this.store?.Load();
    }

    public AccountInfo? Account { get; private set; }
    public Guid DeviceId => Account?.DeviceId ?? Guid.Empty;
    /// <summary>
    /// This does not look at the access token's expiry; an expired token still counts as signed in
    /// until SendAsync refreshes it.
    /// </summary>
    public bool IsSignedIn => Account is not null && accessToken is not null;
    public bool HasStoredSession => !string.IsNullOrEmpty(refreshToken);
    public HttpClient Http => http;
    /// <summary>No access token is held, or the one held is within 30 seconds of its expiry.</summary>
    private bool AccessTokenDue => accessToken is null || time.GetUtcNow().UtcDateTime >= accessExpiresAt.AddSeconds(-30);

    // ---- auth ----

    public async Task RegisterAsync(string login, string password, string email, CancellationToken ct = default, string? telegram = null) =>
        await SendAsync<JsonElement>(HttpMethod.Post, "/auth/register", new RegisterRequest(login, password, email, telegram), authenticated: false, ct: ct);

    /// <summary>Lists the account's subscriptions.</summary>
    public async Task<SubscriptionsResponse> SubscriptionsAsync(CancellationToken ct = default) =>
        await SendAsync<SubscriptionsResponse>(HttpMethod.Get, "/subscriptions", null, authenticated: true, ct: ct);

    /// <summary>What the shop offers.  Fetched anonymously.</summary>
    public async Task<ShopInfo> ShopAsync(CancellationToken ct = default) =>
        await SendAsync<ShopInfo>(HttpMethod.Get, "/shop", null, authenticated: false, ct: ct);

    /// <summary>Reports the account's presence.</summary>
    public async Task HeartbeatAsync(HeartbeatRequest r, CancellationToken ct = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, "/presence/heartbeat", r, authenticated: true, ct: ct);

    /// <summary>Clears the presence on a graceful logout.</summary>
    public async Task OfflineAsync(CancellationToken ct = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, "/presence/offline", new { }, authenticated: true, ct: ct);

    /// <summary>
    /// The diagnostics sealing key as a signed envelope.  Fetched anonymously, so it is available before anyone
    /// signs in.
    /// </summary>
    public async Task<SignedEnvelope> DiagnosticKeyAsync(CancellationToken ct = default) =>
        await SendAsync<SignedEnvelope>(HttpMethod.Get, "/diagnostics/key", null, authenticated: false, ct: ct);

    /// <summary>Stores a sealed diagnostic bundle.</summary>
    public async Task<DiagnosticUploadResponse> UploadDiagnosticAsync(DiagnosticUploadRequest r, CancellationToken ct = default) =>
        await SendAsync<DiagnosticUploadResponse>(HttpMethod.Post, "/diagnostics/upload", r, authenticated: true, ct: ct);

    public async Task<AccountInfo> LoginAsync(string login, string password, string deviceFingerprint, string deviceName,
        string? hardwareId = null, string? clientHash = null, string? dllHash = null, string? clientVersion = null,
        CancellationToken ct = default)
    {
        TokenResponse t = await SendAsync<TokenResponse>(HttpMethod.Post, "/auth/login",
            new LoginRequest(login, password, deviceFingerprint, deviceName, hardwareId, clientHash, dllHash, clientVersion), authenticated: false, ct: ct);
        // Accept runs before LastNotice is set, so a sign-in whose token handling throws leaves
        // the previous notice in place.
        Accept(t);
        LastNotice = t.Notice;
        return t.Account;
    }

    /// <summary>The notice from the most recent sign-in, or <c>null</c>.</summary>
    public string? LastNotice { get; private set; }

    /// <summary>
    /// Restores the session from a stored refresh token.  Returns false when there is nothing to resume OR the
    /// refresh token has been rejected, in which case the user simply logs in again.
    /// </summary>
    public async Task<bool> TryResumeAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(refreshToken))
        {
            return false;
        }

        try
        {
            await RefreshAsync(ct);
            return true;
        }
        catch (LicensingApiException ex) when (ex.IsRefusal)
        {
            return false;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // Only a session we still hold an access token for can be revoked.
            if (accessToken is not null)
            {
                // A token about to expire is refreshed before the body is built, so the body holds the
                // refresh token that is current after the refresh.
                if (AccessTokenDue)
                {
                    await RefreshAsync(ct);
                }
                // The refresh token goes in the body so the server can revoke that specific
                // session, not just the access token.
                await SendAsync<JsonElement>(HttpMethod.Post, "/auth/logout", new LogoutRequest(refreshToken), authenticated: true, ct: ct);
            }
        }
        catch (LicensingApiException)
        {
            // Logging out is a local act: even a refusal clears the local session.
        }
        finally
        {
            // This runs even on cancellation or network failure, so the local and stored tokens
            // are always cleared.
            Forget();
        }
    }

    public async Task<AccountInfo> MeAsync(CancellationToken ct = default)
    {
        Account = await SendAsync<AccountInfo>(HttpMethod.Get, "/auth/me", null, authenticated: true, ct: ct);
        return Account;
    }

    // ---- licensing ----

    public async Task<ActivateResponse> ActivateAsync(string code, CancellationToken ct = default) =>
        await SendAsync<ActivateResponse>(HttpMethod.Post, "/promo/activate", new ActivateRequest(code), authenticated: true, ct: ct);

    public async Task<List<LicenseInfo>> LicensesAsync(CancellationToken ct = default) =>
        await SendAsync<List<LicenseInfo>>(HttpMethod.Get, "/licenses", null, authenticated: true, ct: ct);

    public async Task<List<RotationInfo>> AllowedRotationsAsync(CancellationToken ct = default) =>
        await SendAsync<List<RotationInfo>>(HttpMethod.Get, "/rotations/allowed", null, authenticated: true, ct: ct);

    /// <summary>Returns the sealed package; the caller opens it with its private key.</summary>
    public async Task<SignedEnvelope> PackageAsync(string rotationKey, string characterClass, int engineVersion, CancellationToken ct = default) =>
        await SendAsync<SignedEnvelope>(HttpMethod.Post, "/rotations/" + Uri.EscapeDataString(rotationKey) + "/package",
            new PackageRequest(DeviceId, characterClass, engineVersion), authenticated: true, ct: ct);

    public async Task<SignedEnvelope> LeaseAsync(string rotationKey, CancellationToken ct = default) =>
        await SendAsync<SignedEnvelope>(HttpMethod.Post, "/licenses/lease",
            new LeaseRequest(rotationKey, DeviceId), authenticated: true, ct: ct);

    // ---- updater ----

    public async Task<VersionResponse> VersionAsync(string client, string dll, int engine, CancellationToken ct = default)
    {
        // A null client or dll is sent as an empty value rather than being dropped from the query.
        string path = $"/version?client={Uri.EscapeDataString(client ?? string.Empty)}&dll={Uri.EscapeDataString(dll ?? string.Empty)}&engine={engine}";
        return await SendAsync<VersionResponse>(HttpMethod.Get, path, null, authenticated: false, ct: ct);
    }

    /// <summary>Fetches the signed manifest for one release channel (stable by default).</summary>
    public async Task<SignedEnvelope> UpdateManifestAsync(string channel = "stable", CancellationToken ct = default) =>
        await SendAsync<SignedEnvelope>(HttpMethod.Get, "/updates?channel=" + Uri.EscapeDataString(channel), null, authenticated: IsSignedIn, ct: ct);

    /// <summary>Streams one build's file to <paramref name="targetFile"/>.</summary>
    public async Task DownloadBuildAsync(Guid buildId, string targetFile, CancellationToken ct = default, IProgress<(long, long)>? progress = null)
    {
        using HttpResponseMessage r = await RawAsync(HttpMethod.Get, $"/updates/{buildId}/file", null, authenticated: IsSignedIn, ct: ct);
        await ThrowIfFailed(r);
        // The partial file sits beside the target, so the final Move is a rename within the same
        // directory.
        string part = targetFile + ".part";
        // When the server sends no Content-Length, progress reports -1 as the total.
        long total = r.Content.Headers.ContentLength ?? -1;
        long done = 0;
        // File.Create truncates any leftover partial file from an earlier interrupted download.
        await using (FileStream fs = File.Create(part))
        await using (Stream src = await r.Content.ReadAsStreamAsync(ct))
        {
            byte[] buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                progress?.Report((done, total));
            }
        }
        // Only a complete file replaces the installed one; a cancelled download leaves the old build untouched.
        File.Move(part, targetFile, overwrite: true);
    }

    // ---- plumbing ----

    private void Accept(TokenResponse t)
    {
        accessToken = t.AccessToken;
        accessExpiresAt = t.AccessExpiresAt;
        refreshToken = t.RefreshToken;
        Account = t.Account;
        // The server may return a new refresh token on every refresh, so each one is persisted at
        // once.
        store?.Save(refreshToken);
    }

    private void Forget()
    {
        accessToken = null;
        refreshToken = null;
        Account = null;
        // Saving null clears the persisted session, so the next start has nothing to resume.
        store?.Save(null);
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        // Only one refresh in flight: concurrent refreshes would otherwise rotate the refresh token under each other.
        string? used = refreshToken;
        await refreshLock.WaitAsync(ct);
        try
        {
            if (!ReferenceEquals(used, refreshToken) && accessToken is not null)
            {
                return; // another caller refreshed while we waited
            }
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new LicensingApiException(401, "unauthorized", "Нужно войти.");
            }
            try
            {
                // The call is made with authenticated: false, so refreshing never re-enters
                // RefreshAsync through SendAsync.
                Accept(await SendAsync<TokenResponse>(HttpMethod.Post, "/auth/refresh", new RefreshRequest(refreshToken), authenticated: false, ct: ct));
            }
            catch (LicensingApiException ex) when (ex.IsRefusal)
            {
                // A refused refresh token is dead. Dropping it prevents every later call from
                // retrying it.
                Forget();
                throw;
            }
        }
        finally
        {
            refreshLock.Release();
        }
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated, CancellationToken ct)
    {
        if (authenticated)
        {
            // Refresh ahead of the clock, so a token that is about to expire is not sent.
            if (AccessTokenDue)
            {
                await RefreshAsync(ct);
            }
        }

        HttpResponseMessage r = await RawAsync(method, path, body, authenticated, ct);

        // A valid-looking token can still be rejected (clock skew with the server); refresh once and retry.
        if (authenticated && r.StatusCode == System.Net.HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(refreshToken))
        {
            // The first response is disposed here because the using below covers only the response
            // that is kept.
            r.Dispose();
            await RefreshAsync(ct);
            r = await RawAsync(method, path, body, authenticated, ct);
        }

        using (r)
        {
            await ThrowIfFailed(r);
            // An empty or 204 reply yields default, which is null for reference types, rather than
            // a JSON parse error.
            if (r.StatusCode == System.Net.HttpStatusCode.NoContent || r.Content.Headers.ContentLength == 0)
            {
                return default;
            }
            return await r.Content.ReadFromJsonAsync<T>(ApiInfo.Json, ct);
        }
    }

    private async Task<HttpResponseMessage> RawAsync(HttpMethod method, string path, object? body, bool authenticated, CancellationToken ct)
    {
        // The path signed is the exact request target the client sends (the API root + the endpoint).
        string apiPath = "/api/v1" + path;
        using HttpRequestMessage req = new(method, apiPath);

        // Requests without a body are signed over an empty byte array, never null.
        byte[] bytes = [];
        if (body is not null)
        {
            // Serializing by runtime type keeps all members of anonymous and derived types. The
            // same bytes are both signed and sent.
            bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), ApiInfo.Json);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }

        // Every request carries the client signature, authenticated or not.
        guard?.Sign(req, apiPath, bytes);

        if (authenticated && accessToken is not null)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        try
        {
            // Returning once headers arrive lets DownloadBuildAsync stream large files instead of
            // buffering them.
            return await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks failures where no HTTP response was received.
            throw new LicensingApiException(0, "network", $"Сервер недоступен: {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new LicensingApiException(0, "timeout", "Сервер не ответил вовремя.");
        }
    }

    private static async Task ThrowIfFailed(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode)
        {
            return;
        }

        ErrorResponse? err = null;
        try
        {
            err = await r.Content.ReadFromJsonAsync<ErrorResponse>(ApiInfo.Json);
        }
        catch (Exception)
        {
            // Not every failure carries JSON — fall through to a generic error.
        }

        int code = (int)r.StatusCode;
        // For example, a 503 without a JSON body becomes "http_503" with a generic message.
        string error = err?.Error ?? (code == 429 ? "rate_limited" : $"http_{code}");
        string message = err?.Message ?? (code == 429 ? "Слишком много запросов, подождите минуту." : $"Ошибка сервера ({code}).");
        throw new LicensingApiException(code, error, message);
    }
}
