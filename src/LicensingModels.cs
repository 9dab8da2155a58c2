/*
 * Immutable request records for login, token refresh and logout, code activation, rotation leasing
 * and package requests.
 */
using System.Text.Json.Serialization;
namespace AmeisenBotX.Licensing;
/// <summary>
/// The hash, hardware and version fields default to null, so callers may omit them.
/// </summary>
public sealed record LoginRequest(
    string Login, string Password, string DeviceFingerprint, string DeviceName,
    string? HardwareId = null, string? ClientHash = null, string? DllHash = null,
    string? ClientVersion = null);
/// <summary>
/// The property: target applies JsonPropertyName to the generated property, fixing the JSON name as
/// refreshToken regardless of naming policy.
/// </summary>
public sealed record RefreshRequest([property: JsonPropertyName("refreshToken")] string RefreshToken);
public sealed record LogoutRequest([property: JsonPropertyName("refreshToken")] string RefreshToken);
public sealed record ActivateRequest(string Code);
/// <summary>
/// DeviceId is a Guid, serialized under the fixed name deviceId.
/// </summary>
public sealed record LeaseRequest(
    string RotationKey,
    [property: JsonPropertyName("deviceId")] Guid DeviceId);
public sealed record PackageRequest(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    string CharacterClass,
    int EngineVersion);
