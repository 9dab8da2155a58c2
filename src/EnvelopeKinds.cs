/*
 * Holds string constants naming four envelope kinds: package, lease, update and diagkey.
 */
namespace AmeisenBotX.Licensing;

public static class EnvelopeKinds
{
    public const string Package = "package";
    public const string Lease = "lease";
    public const string Update = "update";
    public const string DiagnosticKey = "diagkey";
}
