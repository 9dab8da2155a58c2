/*
 * Holds the six license type names as string constants and gathers them in All, in declaration
 * order, so code can check or list every type.
 */
namespace AmeisenBotX.Licensing;

public static class LicenseTypes
{
    public const string SingleRotation = "SingleRotation";
    public const string ClassPackage = "ClassPackage";
    public const string FullPackage = "FullPackage";
    public const string BuildAccess = "BuildAccess";
    public const string TimeLimited = "TimeLimited";
    public const string AllRotations = "AllRotations";

    public static readonly string[] All =
    {
        SingleRotation, ClassPackage, FullPackage, BuildAccess, TimeLimited, AllRotations
    };
}
