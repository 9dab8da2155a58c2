using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AmeisenBotX.Licensing;

/// <summary>
/// Reads hardware identifiers straight from the OS, without any helper process and without
/// WMI, and hashes each of them into a fingerprint string.
///
/// The inputs in one line each:
///  - sys / smb : SMBIOS system serial number and system UUID
///  - brd : SMBIOS baseboard manufacturer and serial number
///  - cpu : SMBIOS processor ID
///  - ram : SMBIOS memory device manufacturer and serial number
///  - dsk : product and serial of fixed, non-USB physical drives
///  - mac : MAC addresses of physical Ethernet and Wi-Fi adapters
///  - mg : Registry Cryptography\MachineGuid
///  - vol : the system volume's serial number
/// Flags (vm, smbios_zero, smbios_mismatch, disk_no_serial, spoof_mac) follow the identifiers.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareIdentity
{
    // Claims that nobody made; anything copying them would otherwise mint identical devices.
    private static readonly string[] Placeholders =
    [
        "", "0", "none", "null", "default string", "to be filled by o.e.m.", "to be filled by oem",
        "system serial number", "base board serial number", "chassis serial number", "not specified",
        "not applicable", "not available", "n/a", "123456789", "0123456789", "1234567890",
        "oem", "o.e.m.", "serial number", "system product name", "unknown", "invalid",
    ];

    // BIOS/board/manufacturer versions that give the machine away as a guest.
    private static readonly string[] VmMarks =
        ["vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine", "hyper-v", "bhyve"];

    // Adapters that can answer with anything; they count for neither stability nor flags.
    private static readonly string[] VirtualAdapters =
    [
        "virtual", "vmware", "hyper-v", "vpn", "tap-", "tap ", "tun", "loopback", "bluetooth", "wan miniport",
        "pseudo", "teredo", "npcap", "wireguard", "zerotier", "hamachi", "radmin", "openvpn", "tailscale",
        "vethernet", "kernel debug",
    ];

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize,
        byte[] outBuffer, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string? root, StringBuilder? volumeName, int nameSize,
        out uint serial, out uint maxLength, out uint flags, StringBuilder? fsName, int fsSize);

    /// <summary>
    /// The result looks like "v1|sys:&lt;32 hex&gt;|mg:&lt;32 hex&gt;|flags:spoof_mac,vm". Kinds
    /// appear in the order they are collected, so reordering these calls changes the string for an
    /// unchanged machine.
    /// </summary>
    public static string Collect()
    {
        var parts = new List<(string Kind, string Raw)>();
        var flags = new HashSet<string>();

        Try(() => Smbios(parts, flags));
        Try(() => Disks(parts, flags));
        Try(() => Macs(parts, flags));
        Try(() => MachineGuid(parts));
        Try(() => Volume(parts));

        var sb = new StringBuilder("v1");
        // Distinct drops repeated pairs, such as two drives with the same product and serial, and
        // keeps the first-seen order.
        foreach (var (kind, raw) in parts.Distinct())
        {
            // Each value is hashed together with its kind, so the same raw text under two kinds
            // gives two different entries. Only the first 16 hash bytes are kept, which is 32
            // lowercase hex characters.
            sb.Append('|').Append(kind).Append(':').Append(Hash(kind, raw));
        }
        // Flags are sorted, so HashSet enumeration order never changes the string.
        if (flags.Count > 0)
        {
            // Posture, not identity: its own section, after every actual identifier.
            sb.Append("|flags:").Append(string.Join(",", flags.Order()));
        }
        return sb.ToString();
    }

    private static void Try(Action action)
    {
        // Entries a collector added before it threw stay in parts.
        try { action(); }
        catch (Exception)
        {
            // A kind that could not be read is simply absent. Identification never hard-fails.
        }
    }

    /// <summary>
    /// Fixed prefix is this client's wire format.
    /// </summary>
    private static string Hash(string kind, string raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("booster-hw|" + kind + "|" + raw)), 0, 16).ToLowerInvariant();

    /// <summary>
    /// Whitespace is trimmed first, then NULs, then the text is lowercased with invariant rules.
    /// </summary>
    private static string Norm(string? s) => (s ?? string.Empty).Trim().Trim('\0').ToLowerInvariant();

    /// <summary>
    /// Shorter than four characters, a known placeholder, or fewer than three distinct
    /// characters — all mean the value identifies nothing.
    /// </summary>
    private static bool IsReal(string? s)
    {
        var v = Norm(s);
        // For example, "abcd" passes, while "aaaa" (one distinct character), "abab" (two) and
        // "n/a" fail.
        return v.Length >= 4 && Array.IndexOf(Placeholders, v) < 0 && v.Distinct().Count() > 2;
    }

    // ---------------------------------------------------------------- SMBIOS

    private static void Smbios(List<(string, string)> parts, HashSet<string> flags)
    {
        // The first call, with no buffer, returns the size needed. Zero means the table is
        // unavailable.
        var size = GetSystemFirmwareTable(0x52534D42u, 0u, null, 0u); // 'RSMB'
        if (size == 0)
        {
            return;
        }
        var buf = new byte[size];
        if (GetSystemFirmwareTable(0x52534D42u, 0u, buf, size) == 0)
        {
            return;
        }

        // The raw SMBIOS data has a header whose bytes 4-7 give the table length, followed by the
        // table from byte 8. The limit also caps a length that claims more than was returned.
        var tableLength = BitConverter.ToInt32(buf, 4);
        var offset = 8;
        var limit = Math.Min(buf.Length, 8 + tableLength);

        string system = string.Empty, product = string.Empty, baseboard = string.Empty, bios = string.Empty;

        while (offset + 4 <= limit)
        {
            var type = buf[offset];
            var len = buf[offset + 1];
            // Every structure is at least its 4-byte header. A length that runs past the table
            // stops parsing instead of reading beyond it.
            if (len < 4 || offset + len > limit)
            {
                break;
            }

            // Strings sit right after the fixed area, single-zero-terminated; a zero byte alone means none.
            var strings = new List<string>();
            // String fields hold 1-based indexes into this structure's string set. Str is valid
            // only after the loop below has filled strings.
            string Str(int field)
            {
                if (field >= len || buf[offset + field] == 0 || buf[offset + field] > strings.Count)
                {
                    return string.Empty;
                }
                return strings[buf[offset + field] - 1];
            }
            var p = offset + len;
            while (p < limit && buf[p] != 0)
            {
                var end = p;
                while (end < limit && buf[end] != 0)
                {
                    end++;
                }
                strings.Add(Encoding.ASCII.GetString(buf, p, end - p));
                p = end + 1;
            }

            switch (type)
            {
                case 0: bios = Str(0x04); break;
                case 1: // System Information
                    system = Str(0x04);
                    product = Str(0x05);
                    if (IsReal(Str(0x07))) // serial number
                    {
                        parts.Add(("sys", Norm(Str(0x07))));
                    }
                    // UUID at 0x08-0x17. All 0x00 or all 0xFF: unset, identifies nothing.
                    if (len >= 0x19)
                    {
                        var uuid = buf[(offset + 8)..(offset + 24)];
                        if (uuid.All(b => b == 0) || uuid.All(b => b == 0xFF))
                        {
                            flags.Add("smbios_zero");
                        }
                        else if (uuid.Distinct().Count() > 4)
                        {
                            // This is reached only with at least five distinct bytes. A
                            // low-variety UUID is neither kept nor flagged.
                            parts.Add(("smb", Convert.ToHexString(uuid)));
                        }
                    }
                    break;
                case 2: // Board
                    baseboard = Str(0x05);
                    if (IsReal(Str(0x07)))
                    {
                        parts.Add(("brd", Norm(Str(0x04)) + "/" + Norm(Str(0x07))));
                    }
                    break;
                case 4: // Processor: ID field in the fixed area
                    // The processor ID occupies bytes 0x08-0x0F, so len must reach 16.
                    if (len >= 16)
                    {
                        parts.Add(("cpu", Convert.ToHexString(buf, offset + 8, 8)));
                    }
                    break;
                case 17: // Memory Device: populated slots only, manufacturer/serial number
                    // A size of zero at 0x0C marks an empty slot. Requiring len > 0x18 keeps the
                    // serial index at 0x18 inside the fixed area.
                    if (len > 0x18 && BitConverter.ToUInt16(buf, offset + 0x0C) != 0 && IsReal(Str(0x18)))
                    {
                        parts.Add(("ram", Norm(Str(0x17)) + "/" + Norm(Str(0x18))));
                    }
                    break;
                default: break;
            }

            // With strings, p ends on the second zero of the terminating pair. With none, the set
            // is a lone double zero at p and p+1. For example, with len 0x18 and no strings, the
            // next structure starts at offset+0x1A.
            offset = p + 1;
            if (p < limit && buf[p] == 0 && strings.Count == 0)
            {
                offset = p + 2;
            }
            // Type 127 marks the end of the table.
            if (type == 127)
            {
                break;
            }
        }

        // Virtualization shows in the firmware strings.
        var fields = Norm(system + " " + product + " " + bios + " " + baseboard);
        if (VmMarks.Any(fields.Contains))
        {
            flags.Add("vm");
        }

        // The registry's copy of the firmware strings disagreeing with the raw tables.
        using var hk = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        if (hk is not null)
        {
            if (Differs(hk.GetValue("SystemManufacturer") as string, system)
                || Differs(hk.GetValue("SystemProductName") as string, product)
                || Differs(hk.GetValue("BaseBoardProduct") as string, baseboard))
            {
                flags.Add("smbios_mismatch");
            }
        }
    }

    private static bool Differs(string? registry, string smbios)
    {
        var r = Norm(registry);
        var s = Norm(smbios);
        // A value missing on either side does not count as a mismatch.
        return r.Length > 0 && s.Length > 0 && r != s;
    }

    // ---------------------------------------------------------------- storage

    /// <summary>
    /// Product and serial number from each physical drive's storage device descriptor.
    /// </summary>
    private static void Disks(List<(string, string)> parts, HashSet<string> flags)
    {
        var found = 0;
        var usable = 0;
        // Only drive numbers 0-7 are probed. A number that cannot be opened is skipped and does
        // not end the loop.
        for (var n = 0; n < 8; n++)
        {
            // With zero access rights requested, the descriptor query still works without read
            // access to the drive.
            using var h = CreateFile($@"\\.\PhysicalDrive{n}", 0, 3, nint.Zero, 3, 0, nint.Zero);
            if (h.IsInvalid)
            {
                continue;
            }

            // IOCTL_STORAGE_QUERY_PROPERTY, StorageDeviceProperty, standard query.
            var query = new byte[12];
            var outBuf = new byte[1024];
            // Bytes 0-31 must be present to read the flags and offsets used below. The all-zero
            // query selects the descriptor and standard query named above.
            if (!DeviceIoControl(h, 0x2D1400u, query, query.Length, outBuf, outBuf.Length, out var ret, nint.Zero) || ret < 32)
            {
                continue;
            }

            // Removable media and USB-attached drives move between machines; they are not part of the binding.
            if (outBuf[10] != 0 || BitConverter.ToInt32(outBuf, 28) == 0x07)
            {
                continue;
            }
            // found counts fixed drives whether or not their serial turns out usable.
            found++;

            // An offset of zero means the field is absent, and ret keeps reads within what the
            // driver wrote.
            var product = ReadAnsi(outBuf, BitConverter.ToInt32(outBuf, 16), ret);
            var serial = ReadAnsi(outBuf, BitConverter.ToInt32(outBuf, 24), ret);
            if (!IsReal(serial))
            {
                continue;
            }
            usable++;
            parts.Add(("dsk", Norm(product) + "/" + Norm(serial)));
        }
        if (found > 0 && usable == 0)
        {
            // This is set only when fixed drives were seen and none gave a serial. If no drive
            // opened at all, nothing is set.
            flags.Add("disk_no_serial");
        }
    }

    private static string ReadAnsi(byte[] buf, int offset, int limit)
    {
        if (offset <= 0 || offset >= limit)
        {
            return string.Empty;
        }
        var end = offset;
        while (end < limit && buf[end] != 0)
        {
            end++;
        }
        return Encoding.ASCII.GetString(buf, offset, end - offset).Trim();
    }

    // ---------------------------------------------------------------- network

    /// <summary>
    /// A locally administered MAC on a Wi-Fi adapter is address randomization, not spoofing, so
    /// the flag is reserved for other physical adapters reporting one, and for a preset on a driver
    /// class that has no legitimate reason to set one at all.
    /// </summary>
    private static void Macs(List<(string, string)> parts, HashSet<string> flags)
    {
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType is not (System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet))
            {
                continue;
            }
            var name = (nic.Description + " " + nic.Name).ToLowerInvariant();
            // This is a substring match over the lowercased description plus name.
            if (VirtualAdapters.Any(name.Contains))
            {
                continue;
            }

            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            if (bytes.Length != 6 || bytes.All(b => b == 0))
            {
                continue;
            }
            // Bit 0x02 of the first byte is the locally administered bit. Such addresses never
            // become identifiers, whatever the adapter type.
            if ((bytes[0] & 0x02) != 0)
            {
                // Locally administered.
                if (nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    flags.Add("spoof_mac");
                }
                continue;
            }
            parts.Add(("mac", Convert.ToHexString(bytes)));
        }

        // A preset NetworkAddress on these classes exists for spoofing and for nothing else.
        using var classes = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
        // The NetworkAddress check covers every subkey, Wi-Fi adapters included.
        foreach (var sub in classes?.GetSubKeyNames() ?? [])
        {
            try
            {
                // Each subkey is tried on its own, so one that denies access is skipped and the
                // rest are still checked.
                using var k = classes!.OpenSubKey(sub);
                var preset = k?.GetValue("NetworkAddress") as string;
                if (preset is not null && preset.Trim().Length > 0)
                {
                    flags.Add("spoof_mac");
                }
            }
            catch (Exception)
            {
                // A class key we cannot read contributes nothing rather than failing the rest.
            }
        }
    }

    private static void MachineGuid(List<(string, string)> parts)
    {
        // The 64-bit view makes a 32-bit process read the same value instead of the redirected
        // WOW6432Node copy.
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = hk?.GetValue("MachineGuid") as string;
        if (IsReal(guid))
        {
            parts.Add(("mg", Norm(guid)));
        }
    }

    /// <summary>The system volume's own serial.</summary>
    private static void Volume(List<(string, string)> parts)
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // A serial of zero counts as unavailable. X8 pads to eight digits, so 0x1A2B becomes
        // "00001A2B".
        if (GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0) && serial != 0)
        {
            parts.Add(("vol", serial.ToString("X8")));
        }
    }
}
