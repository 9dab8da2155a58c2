/*
 * Immutable record describing one diagnostic entry: its metadata plus Text; RotationVersion, Class
 * and Spec may be null.
 */
namespace AmeisenBotX.Licensing;
public sealed record DiagnosticPlain(
    int Format, string Kind, string FileName, DateTime CreatedAt,
    string ClientVersion, string DllVersion, int EngineVersion,
    string RotationKey, int? RotationVersion, string? Class, string? Spec,
    string Text);
