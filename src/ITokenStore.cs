namespace AmeisenBotX.Licensing;

/// <summary>Persists only the refresh token (DPAPI blob on Windows,
/// 0600 file elsewhere). Never any other credential.</summary>
public interface ITokenStore
{
    /// <summary>
    /// The result is nullable, so callers must handle having no saved refresh token.
    /// </summary>
    string? Load();
    void Save(string refreshToken);
}
