/*
 * Immutable records hold the data exchanged with a licensing service: subscriptions, a shop
 * catalog, client heartbeats and diagnostic uploads.
 */
using System;
using System.Collections.Generic;

namespace AmeisenBotX.Licensing;

/// <summary>
/// Both device timestamps are nullable, so readers must handle a null value for each.
/// </summary>
public sealed record SubscriptionsResponse(
    IReadOnlyList<SubscriptionRotation> Active,
    IReadOnlyList<SubscriptionHistoryItem> History,
    DateTime? DeviceBoundAt,
    DateTime? DeviceChangeAllowedAt);

public sealed record CatalogItem(
    string Class,
    string Spec,
    string Mode,
    string Name);

public sealed record ShopInfo(
    string TelegramUser,
    string TelegramUrl,
    string Instructions,
    IReadOnlyList<CatalogItem> Catalog);

public sealed record HeartbeatRequest(
    string State,
    string RotationKey,
    string CharacterClass,
    string Spec,
    string ClientVersion,
    string DllVersion);

public sealed record DiagnosticKeyPayload(
    int Format,
    string KeyId,
    string PublicKey,
    DateTime IssuedAt);

public sealed record DiagnosticUploadRequest(string UploadId, string Sealed);

/// <summary>
/// The response carries a Duplicate flag next to Id, so callers can tell whether the upload was
/// marked as a repeat.
/// </summary>
public sealed record DiagnosticUploadResponse(Guid Id, bool Duplicate);
