/*
 * Checks server-signed envelopes with Ed25519 against public keys looked up by key id, then parses
 * the JSON payload and checks it against what the caller expects. TryOpen is the shared first step
 * and checks in a fixed order: kind, key lookup, base64 decoding, then the signature. Each Verify
 * method then deserializes, requires Format 1, checks binding fields and expiry, and returns a
 * VerifyResult whose Error is a short code. Two static helpers compute SHA-256 hex digests of a
 * file or of profile text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace AmeisenBotX.Licensing;

/// <summary>
/// What verification of a signed envelope yielded: whether it succeeded, the reason if not,
/// and the parsed payload if so.
/// </summary>
public sealed record VerifyResult<T>(bool Ok, string Error, T? Value) where T : class
{
    /// <summary>
    /// A failure always carries a null Value, so callers should read Value only after checking Ok.
    /// </summary>
    public static VerifyResult<T> Fail(string error) => new(false, error, null);
}

/// <summary>
/// Verifies everything the server signed with its private key, against the public keys handed
/// to the constructor.
/// </summary>
public sealed class EnvelopeVerifier
{
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// Key ids match only under ordinal comparison, so "K1" and "k1" are different keys.
    /// </summary>
    private readonly Dictionary<string, PublicKey> keys = new(StringComparer.Ordinal);

    public EnvelopeVerifier(IReadOnlyDictionary<string, string> publicKeys)
    {
        foreach (var (keyId, b64) in publicKeys)
        {
            // A value that is not valid base64 throws FormatException out of the constructor, so
            // no verifier is built.
            keys[keyId] = PublicKey.Import(Ed25519, Convert.FromBase64String(b64), KeyBlobFormat.RawPublicKey);
        }
    }

    /// <summary>
    /// The payload is signed as a canonical string of bytes, not as a struct, so serializer
    /// layout never decides whether a signature still checks out.
    /// </summary>
    public bool TryOpen(SignedEnvelope envelope, string expectedKind, out byte[] payload, out string error)
    {
        payload = [];
        // A null envelope is reported as wrong_kind rather than getting an error of its own.
        if (envelope is null || envelope.Kind != expectedKind)
        {
            error = "wrong_kind";
            return false;
        }
        // A null KeyId is looked up as the empty string, which fails unless a key was registered
        // under an empty id.
        if (!keys.TryGetValue(envelope.KeyId ?? string.Empty, out var key))
        {
            error = "unknown_key";
            return false;
        }

        byte[] bytes;
        byte[] signature;
        try
        {
            bytes = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            error = "corrupt";
            return false;
        }

        // Ed25519 signatures have a fixed size, so a signature of any other length is rejected as
        // bad_signature before Verify is called.
        if (signature.Length != Ed25519.SignatureSize || !Ed25519.Verify(key, bytes, signature))
        {
            error = "bad_signature";
            return false;
        }

        // The out payload holds decoded bytes only on success; on every failure path it stays the
        // empty array set at the start.
        payload = bytes;
        error = string.Empty;
        return true;
    }

    public VerifyResult<PackagePayload> VerifyPackage(SignedEnvelope envelope, Guid userId, Guid deviceId,
        string rotationKey, string characterClass, int engineVersion, DateTime nowUtc)
    {
        if (!TryOpen(envelope, EnvelopeKinds.Package, out var bytes, out var error))
        {
            return VerifyResult<PackagePayload>.Fail(error);
        }

        PackagePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<PackagePayload>(bytes, ApiInfo.Json);
        }
        catch (JsonException)
        {
            return VerifyResult<PackagePayload>.Fail("corrupt");
        }
        if (payload is null || payload.Format != 1)
        {
            return VerifyResult<PackagePayload>.Fail("unsupported_format");
        }
        // A genuine package for someone else is a splice.
        if (payload.UserId != userId || payload.DeviceId != deviceId)
        {
            return VerifyResult<PackagePayload>.Fail("not_for_this_account");
        }
        if (!string.Equals(payload.RotationKey, rotationKey, StringComparison.Ordinal))
        {
            return VerifyResult<PackagePayload>.Fail("wrong_rotation");
        }
        if (!string.Equals(payload.Class, characterClass, StringComparison.OrdinalIgnoreCase))
        {
            return VerifyResult<PackagePayload>.Fail("class_mismatch");
        }
        // The bound is inclusive: with MinEngine 3, engine 3 passes and engine 2 fails.
        if (engineVersion < payload.MinEngine)
        {
            return VerifyResult<PackagePayload>.Fail("engine_too_old");
        }
        // Expiry is exclusive: when nowUtc equals ExpiresAt, the package already counts as
        // expired.
        if (nowUtc >= payload.ExpiresAt)
        {
            return VerifyResult<PackagePayload>.Fail("expired");
        }

        // The outer signature already vouches for the profile; the inner sha is the belt to that braces.
        var computed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.Profile.GetRawText())));
        // ToHexString yields uppercase, and the comparison ignores case, so a lowercase Sha256 in
        // the payload still matches.
        if (!string.Equals(computed, payload.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return VerifyResult<PackagePayload>.Fail("hash_mismatch");
        }

        return new VerifyResult<PackagePayload>(true, string.Empty, payload);
    }

    public VerifyResult<LeasePayload> VerifyLease(SignedEnvelope envelope, Guid userId, Guid deviceId,
        string rotationKey, DateTime nowUtc)
    {
        if (!TryOpen(envelope, EnvelopeKinds.Lease, out var bytes, out var error))
        {
            return VerifyResult<LeasePayload>.Fail(error);
        }

        LeasePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LeasePayload>(bytes, ApiInfo.Json);
        }
        catch (JsonException)
        {
            return VerifyResult<LeasePayload>.Fail("corrupt");
        }
        if (payload is null || payload.Format != 1)
        {
            return VerifyResult<LeasePayload>.Fail("unsupported_format");
        }
        // Unlike VerifyPackage, a rotation key mismatch here reports not_for_this_account rather
        // than wrong_rotation.
        if (payload.UserId != userId || payload.DeviceId != deviceId ||
            !string.Equals(payload.RotationKey, rotationKey, StringComparison.Ordinal))
        {
            return VerifyResult<LeasePayload>.Fail("not_for_this_account");
        }
        // No grace window on the receiving side.
        if (nowUtc >= payload.ExpiresAt)
        {
            return VerifyResult<LeasePayload>.Fail("expired");
        }

        return new VerifyResult<LeasePayload>(true, string.Empty, payload);
    }

    public VerifyResult<UpdateManifestPayload> VerifyUpdateManifest(SignedEnvelope envelope, string channel, DateTime nowUtc)
    {
        if (!TryOpen(envelope, EnvelopeKinds.Update, out var bytes, out var error))
        {
            return VerifyResult<UpdateManifestPayload>.Fail(error);
        }

        UpdateManifestPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<UpdateManifestPayload>(bytes, ApiInfo.Json);
        }
        catch (JsonException)
        {
            return VerifyResult<UpdateManifestPayload>.Fail("corrupt");
        }
        if (payload is null || payload.Format != 1)
        {
            return VerifyResult<UpdateManifestPayload>.Fail("unsupported_format");
        }
        // The channel is compared ordinally, so "Stable" does not match a manifest for "stable".
        if (!string.Equals(payload.Channel, channel, StringComparison.Ordinal))
        {
            return VerifyResult<UpdateManifestPayload>.Fail("wrong_channel");
        }

        if (nowUtc >= payload.ExpiresAt)
        {
            return VerifyResult<UpdateManifestPayload>.Fail("expired");
        }

        return new VerifyResult<UpdateManifestPayload>(true, string.Empty, payload);
    }

    /// <summary>
    /// A missing or unreadable file makes File.OpenRead throw to the caller instead of returning
    /// false.
    /// </summary>
    public static bool FileMatches(string path, string expectedSha256)
    {
        using var stream = File.OpenRead(path);
        var computed = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(computed, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The hash of the profile as received, not as rewritten.
    /// </summary>
    public static string ProfileHash(string profileJson)
    {
        // This uses the same digest formula as the check in VerifyPackage, so the two agree only
        // when profileJson is exactly the raw text the payload carried.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profileJson)));
    }
}
