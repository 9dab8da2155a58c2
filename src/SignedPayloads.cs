using System;

namespace AmeisenBotX.Licensing
{
    /// <summary>
    /// A rotation package issued for a user, a device and a license, carrying the rotation profile.
    /// </summary>
    public sealed record PackagePayload(
        int Format,
        Guid PackageId,
        string RotationKey,
        int Version,
        string Sha256,
        int MinEngine,
        string Class,
        string Spec,
        string Mode,
        Guid UserId,
        Guid DeviceId,
        Guid LicenseId,
        DateTime IssuedAt,
        DateTime ExpiresAt,
        System.Text.Json.JsonElement Profile);

    /// <summary>
    /// A lease contains the authorization for a device to run a specific rotation.
    /// </summary>
    public sealed record LeasePayload(
        int Format,
        Guid LeaseId,
        Guid UserId,
        Guid DeviceId,
        Guid LicenseId,
        string RotationKey,
        int Version,
        DateTime IssuedAt,
        DateTime ExpiresAt);

    /// <summary>
    /// Represents an update entry that can be downloaded.
    /// </summary>
    public sealed record UpdateEntry(
        Guid BuildId,
        string Kind,
        string Version,
        string Channel,
        string Sha256,
        long Size,
        string FileName,
        string? Notes,
        DateTime PublishedAt,
        bool HasFile);
}
