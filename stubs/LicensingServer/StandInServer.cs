// Stand-in for the licensing service: keys, handoff file, request signatures and the /api/v1 routes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using NSec.Cryptography;

namespace AmeisenBotX.Licensing.StandIn;

/// <summary>What a client needs to talk to the stand-in: its address, the client secret in base64
/// and its public signing keys by key id.</summary>
public sealed record Handoff(string BaseAddress, string Secret, Dictionary<string, string> PublicKeys);

public static class StandInServer
{
    private const int SkewSeconds = 300;

    /// <summary>Starts the stand-in on the addresses of --urls and writes its handoff file (setting
    /// Handoff, by default .stand-in/handoff.json); uploads go to the folder of setting Diagnostics.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        WebApplication app = builder.Build();
        string handoffFile = Path.GetFullPath(app.Configuration["Handoff"] ?? Path.Combine(".stand-in", "handoff.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(handoffFile)!);
        File.Delete(handoffFile);

        byte[] secret = RandomNumberGenerator.GetBytes(32);
        var signingKey = Key.Create(SignatureAlgorithm.Ed25519);
        string keyId = "ed25519-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        var nonces = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
        var accounts = new Accounts();
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        ShopInfo shop = JsonSerializer.Deserialize<ShopInfo>(File.ReadAllBytes(Path.Combine(data, "shop.json")), ApiInfo.Json)!;
        var updates = new UpdateFeed(data);
        var diagnostics = new DiagnosticsInbox(Path.GetFullPath(app.Configuration["Diagnostics"] ?? Path.Combine(".stand-in", "diagnostics")));
        // Signs the update manifest and the diagnostics key; nothing here signs a package or a lease.
        SignedEnvelope Sign(string kind, object payload)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, ApiInfo.Json);
            return new SignedEnvelope(kind, keyId, Convert.ToBase64String(bytes),
                Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(signingKey, bytes)));
        }

        app.UseStatusCodePages(async sc =>
        {
            int code = sc.HttpContext.Response.StatusCode;
            await Error(code, $"http_{code}", ReasonPhrases.GetReasonPhrase(code)).ExecuteAsync(sc.HttpContext);
        });
        // Every request must carry an X-Sig over the raw request target and body, and no nonce counts twice.
        app.Use(async (ctx, next) =>
        {
            ctx.Request.EnableBuffering();
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            ctx.Request.Body.Position = 0;
            string target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
            if (!ClientSignature.Verify(secret, ctx.Request.Headers[ClientSignature.Header], ctx.Request.Method, target, body.ToArray(),
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), SkewSeconds, out string nonce, out long ts) || !nonces.TryAdd(nonce, ts))
            {
                await Error(401, "bad_signature", "The request signature is missing, wrong, stale or replayed.").ExecuteAsync(ctx);
                return;
            }
            await next(ctx);
        });

        RouteGroupBuilder api = app.MapGroup("/api/v1");
        api.MapPost("/auth/register", (RegisterRequest r) => accounts.Register(r));
        api.MapPost("/auth/login", (LoginRequest r) => accounts.Login(r));
        api.MapPost("/auth/refresh", (RefreshRequest r) => accounts.Refresh(r));
        api.MapGet("/shop", () => Results.Json(shop, ApiInfo.Json));
        api.MapGet("/version", (string? client, string? dll, int? engine) => Results.Json(updates.Version(client, dll, engine ?? 0), ApiInfo.Json));
        api.MapGet("/updates", (string? channel) => channel == updates.Channel
            ? Results.Json(Sign(EnvelopeKinds.Update, updates.Manifest(DateTime.UtcNow)), ApiInfo.Json)
            : Error(404, "unknown_channel", "There is no such update channel."));
        api.MapGet("/updates/{buildId:guid}/file", (Guid buildId) => updates.FileOf(buildId) is { } bytes
            ? Results.Bytes(bytes, "application/octet-stream")
            : Error(404, "unknown_build", "There is no such build."));
        api.MapGet("/diagnostics/key", () => Results.Json(Sign(EnvelopeKinds.DiagnosticKey, diagnostics.KeyPayload), ApiInfo.Json));

        RouteGroupBuilder user = api.MapGroup("").AddEndpointFilter(async (ic, next) =>
        {
            if (accounts.Authorize(ic.HttpContext) is not { } session)
            {
                return Error(401, "unauthorized", "Sign in first.");
            }
            ic.HttpContext.Items[nameof(Session)] = session;
            return await next(ic);
        });
        user.MapPost("/auth/logout", (HttpContext ctx, LogoutRequest r) =>
        {
            accounts.Logout(Caller(ctx), r);
            return Results.NoContent();
        });
        user.MapGet("/auth/me", (HttpContext ctx) => Results.Json(Accounts.Info(Caller(ctx)), ApiInfo.Json));
        user.MapPost("/diagnostics/upload", (HttpContext ctx, DiagnosticUploadRequest r) => diagnostics.Upload(Caller(ctx), r));
        user.MapPost("/presence/heartbeat", (HttpContext ctx, HeartbeatRequest r) =>
        {
            accounts.Heartbeat(Caller(ctx), r);
            return Results.NoContent();
        });
        user.MapPost("/presence/offline", (HttpContext ctx) =>
        {
            accounts.Offline(Caller(ctx));
            return Results.NoContent();
        });

        // A stand-in for a licence server always refuses: it grants, signs and lists no licence.
        user.MapPost("/promo/activate", (ActivateRequest r) => Error(404, "invalid_code", "This promo code is not valid."));
        user.MapPost("/rotations/{key}/package", (string key) => Error(403, "no_license", "No licence covers this rotation."));
        user.MapPost("/licenses/lease", (LeaseRequest r) => Error(403, "no_license", "No licence covers this rotation."));
        user.MapGet("/licenses", () => Results.Json(Array.Empty<LicenseInfo>(), ApiInfo.Json));
        user.MapGet("/rotations/allowed", () => Results.Json(Array.Empty<RotationInfo>(), ApiInfo.Json));
        user.MapGet("/subscriptions", (HttpContext ctx) =>
            Results.Json(new SubscriptionsResponse([], [], Caller(ctx).Device.BoundAt, null), ApiInfo.Json));

        await app.StartAsync();
        var handoff = new Handoff(app.Urls.First(), Convert.ToBase64String(secret),
            new() { [keyId] = Convert.ToBase64String(signingKey.PublicKey.Export(KeyBlobFormat.RawPublicKey)) });
        File.WriteAllText(handoffFile + ".tmp", JsonSerializer.Serialize(handoff, ApiInfo.Json));
        File.Move(handoffFile + ".tmp", handoffFile, overwrite: true);
        return app;
    }

    internal static IResult Error(int status, string error, string message) =>
        Results.Json(new ErrorResponse(error, message), ApiInfo.Json, statusCode: status);

    private static Session Caller(HttpContext ctx) => (Session)ctx.Items[nameof(Session)]!;
}
