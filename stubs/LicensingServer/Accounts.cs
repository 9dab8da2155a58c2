// Stand-in for the licensing service: accounts, device bindings, tokens and presence, in memory.
using System.Security.Cryptography;
using System.Text;

namespace AmeisenBotX.Licensing.StandIn;

internal sealed record Device(Guid Id, DateTime BoundAt);

internal sealed record Session(User User, Device Device, DateTime ExpiresAt);

internal sealed class User(string login, byte[] salt, byte[] passwordHash, string email, string? telegram)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Login { get; } = login;
    public byte[] Salt { get; } = salt;
    public byte[] PasswordHash { get; } = passwordHash;
    public string Email { get; } = email;
    public string? Telegram { get; } = telegram;
    /// <summary>One device per fingerprint, bound at the first sign-in from it.</summary>
    public Dictionary<string, Device> Devices { get; } = new(StringComparer.Ordinal);
}

internal sealed class Accounts
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    private readonly object sync = new();
    private readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, (HeartbeatRequest State, DateTime At)> presence = [];

    public IResult Register(RegisterRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Login) || string.IsNullOrEmpty(r.Password) || string.IsNullOrWhiteSpace(r.Email))
        {
            return StandInServer.Error(400, "missing_field", "Login, password and email are required.");
        }
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        lock (sync)
        {
            if (users.ContainsKey(r.Login))
            {
                return StandInServer.Error(409, "login_taken", "This login is taken.");
            }
            users[r.Login] = new User(r.Login, salt, Hash(r.Password, salt), r.Email, r.TelegramUsername);
        }
        return Results.NoContent();
    }

    public IResult Login(LoginRequest r)
    {
        lock (sync)
        {
            if (r.Login is null || !users.TryGetValue(r.Login, out User? user)
                || !CryptographicOperations.FixedTimeEquals(Hash(r.Password ?? string.Empty, user.Salt), user.PasswordHash))
            {
                return StandInServer.Error(401, "invalid_credentials", "Wrong login or password.");
            }
            string fingerprint = r.DeviceFingerprint ?? string.Empty;
            if (!user.Devices.TryGetValue(fingerprint, out Device? device))
            {
                device = user.Devices[fingerprint] = new Device(Guid.NewGuid(), DateTime.UtcNow);
            }
            return Results.Json(Issue(user, device), ApiInfo.Json);
        }
    }

    public IResult Refresh(RefreshRequest r)
    {
        lock (sync)
        {
            if (r.RefreshToken is null || !refreshTokens.Remove(r.RefreshToken, out Session? old) || old.ExpiresAt <= DateTime.UtcNow)
            {
                return StandInServer.Error(401, "invalid_refresh_token", "The session has ended; sign in again.");
            }
            return Results.Json(Issue(old.User, old.Device), ApiInfo.Json);
        }
    }

    public void Logout(Session caller, LogoutRequest r)
    {
        lock (sync)
        {
            if (r.RefreshToken is not null && refreshTokens.TryGetValue(r.RefreshToken, out Session? s) && s.User == caller.User)
            {
                refreshTokens.Remove(r.RefreshToken);
            }
        }
    }

    /// <summary>The session of a live access token in the Authorization header, or null.</summary>
    public Session? Authorize(HttpContext ctx)
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }
        lock (sync)
        {
            return accessTokens.TryGetValue(header["Bearer ".Length..], out Session? s) && s.ExpiresAt > DateTime.UtcNow ? s : null;
        }
    }

    public void Heartbeat(Session caller, HeartbeatRequest r)
    {
        lock (sync) presence[caller.User.Id] = (r, DateTime.UtcNow);
    }

    public void Offline(Session caller)
    {
        lock (sync) presence.Remove(caller.User.Id);
    }

    /// <summary>The stand-in sells nothing, so every account holds no licence and no rotation.</summary>
    public static AccountInfo Info(Session s) => new(s.User.Id, s.User.Login, "User", "Active", s.Device.Id, [], []);

    private TokenResponse Issue(User user, Device device)
    {
        DateTime now = DateTime.UtcNow;
        var access = new Session(user, device, now + AccessLifetime);
        var refresh = new Session(user, device, now + RefreshLifetime);
        string accessToken = NewToken(), refreshToken = NewToken();
        accessTokens[accessToken] = access;
        refreshTokens[refreshToken] = refresh;
        return new TokenResponse(accessToken, access.ExpiresAt, refreshToken, refresh.ExpiresAt, Info(access));
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
}
