namespace AmeisenBotX.Licensing.Example;

/// <summary>Keeps the refresh token in a file that only its owner may read (0600); saving null removes it.</summary>
public sealed class FileTokenStore(string path) : ITokenStore
{
    public string? Load() => File.Exists(path) ? File.ReadAllText(path) : null;

    public void Save(string? refreshToken)
    {
        File.Delete(path);
        if (refreshToken is null)
        {
            return;
        }
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        using var writer = new StreamWriter(file);
        writer.Write(refreshToken);
    }
}
