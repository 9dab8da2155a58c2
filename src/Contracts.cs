/*
 * Immutable records for licensing data: an account holds its licenses and allowed rotations, each
 * license lists rotation keys, and a diagnostic report carries a kind, message and client version.
 */
using System;
using System.Collections.Generic;

namespace AmeisenBotX.Licensing;

public sealed record DiagnosticReport(string Kind, string Message, string ClientVersion);

/// <summary>
/// Trial defaults to false when a caller leaves it out, and ExpiresAt may be null.
/// </summary>
public sealed record LicenseInfo(Guid Id, string Type, IReadOnlyList<string> RotationKeys, string Class, string Channel,
  DateTime StartsAt, DateTime? ExpiresAt, string Status, bool Trial = false);

public sealed record RotationInfo(string Key, string Name, string Class, string Spec, string Mode, string Role,
  int Version, string Patch);

public sealed record AccountInfo(Guid UserId, string Login, string Role, string Status, Guid? DeviceId,
  IReadOnlyList<LicenseInfo> Licenses, IReadOnlyList<RotationInfo> AllowedRotations);
