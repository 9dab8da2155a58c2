/*
 * Checks the device identity strings. The fingerprint must be "win-" plus 64 uppercase hex digits,
 * the width of SHA-256, and must be the same on repeated calls. The collected string is split on
 * "|": it starts with "v1", each part is a name with 32 lowercase hex digits, and an optional
 * flags part must come last and be sorted in ordinal order.
 */
using System.Text.RegularExpressions;

namespace AmeisenBotX.Licensing.Tests;

public class IdentityTests
{
    [Fact]
    public void FingerprintIsStablePrefixedSha256()
    {
        string fingerprint = DeviceIdentity.Fingerprint();
        Assert.Matches("^win-[0-9A-F]{64}$", fingerprint);
        Assert.Equal(fingerprint, DeviceIdentity.Fingerprint());
    }

    [Fact]
    public void CollectListsHashedPartsThenSortedFlags()
    {
        string[] parts = HardwareIdentity.Collect().Split('|');
        Assert.Equal("v1", parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].StartsWith("flags:", StringComparison.Ordinal))
            {
                Assert.Equal(parts.Length - 1, i);
                string[] flags = parts[i]["flags:".Length..].Split(',');
                Assert.Equal(flags.Order(StringComparer.Ordinal), flags);
            }
            else
            {
                Assert.Matches(new Regex("^[a-z]+:[0-9a-f]{32}$"), parts[i]);
            }
        }
    }
}
