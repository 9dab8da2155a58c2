/*
 * Builds a Windows device fingerprint by hashing the registry machine GUID with the machine and
 * user names. A failed registry read leaves the GUID empty, so a fingerprint is still returned.
 */
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace AmeisenBotX.Licensing;

/// <summary>
/// Stable per-user fingerprint: machine GUID + computer + account name hashed, uppercase hex with a platform prefix.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DeviceIdentity
{
    public static string Fingerprint()
    {
        var machineGuid = string.Empty;
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch (Exception)
        {
        }

        var raw = $"{machineGuid}|{Environment.MachineName}|{Environment.UserName}";
        // SHA-256 gives 32 bytes, so the result is "win-" followed by 64 uppercase hex characters.
        return "win-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
