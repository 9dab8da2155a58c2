namespace AmeisenBotX.Licensing;

/// <summary>This build's rotation-engine compatibility. Bump Version on
/// any breaking change to the rotation schema or its Lua validation. Old
/// clients then simply don't see newer server rotations ("engine_too_old").</summary>
public static class RotationEngineInfo
{
    /// <summary>
    /// A single integer that moves one step per breaking schema or validation change.
    /// </summary>
    public const int Version = 1;
}
