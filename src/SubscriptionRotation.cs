/*
 * Immutable records for a rotation activated under a license and for one license history entry,
 * where ExpiresAt may be null.
 */
namespace AmeisenBotX.Licensing;

public sealed record SubscriptionRotation(
    string Key,
    string Name,
    string Class,
    string Spec,
    string Mode,
    int Version,
    Guid LicenseId,
    DateTime ActivatedAt,
    DateTime? ExpiresAt,
    string Status
);

public sealed record SubscriptionHistoryItem(
    Guid LicenseId,
    string Type,
    IReadOnlyList<string> Rotations,
    DateTime StartsAt,
    DateTime? ExpiresAt,
    string Status,
    string Reason
);
