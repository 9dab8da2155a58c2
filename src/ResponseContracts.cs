/*
 * Immutable positional records that describe licensing replies: a signed envelope, plus token,
 * activation and version responses, with build details nested in the version reply.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AmeisenBotX.Licensing
{
    public sealed record SignedEnvelope(string Kind, string KeyId, string Payload, string Signature);

    /// <summary>
    /// Each token carries its own expiry, and Notice may be omitted because it defaults to null.
    /// </summary>
    public sealed record TokenResponse(string AccessToken, DateTime AccessExpiresAt, string RefreshToken, DateTime RefreshExpiresAt, AccountInfo Account, string? Notice = null);
    public sealed record ActivateResponse(LicenseInfo License, IReadOnlyList<RotationInfo> AllowedRotations);
    /// <summary>
    /// Client and DLL minimums are strings, but the engine minimum is an integer.
    /// </summary>
    public sealed record VersionResponse(int Api, bool Compatible, string MinClient, string MinDll, int MinEngine, BuildInfo LatestClient, BuildInfo LatestDll);
    public sealed record BuildInfo(string Kind, string Version, string Channel, string Sha256, string Notes, DateTime PublishedAt);
}
