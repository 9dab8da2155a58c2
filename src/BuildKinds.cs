/*
 * Defines the two build-kind names, Client and Dll, as string constants.
 */
namespace AmeisenBotX.Licensing;

public static class BuildKinds
{
    public const string Client = "Client";
    public const string Dll = "Dll";
}
