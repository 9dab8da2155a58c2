namespace AmeisenBotX.Licensing;

/// <summary>A rotation mid-assembly: what we asked for, and what arrived.</summary>
public sealed class LoadedRotation
{
    public required RotationInfo Info { get; init; }

    /// <summary>Decrypted, pending signature verification.</summary>
    public required PackagePayload Package { get; init; }

    /// <summary>
    /// The profile exactly as signed, as canonical JSON.  It is served verbatim — re-serializing it would change the
    /// bytes and break the signature.
    /// </summary>
    public required string ProfileJson { get; init; }

    /// <summary>The server's expiry for this package's key.</summary>
    public DateTime ValidUntil { get; internal set; }
}
