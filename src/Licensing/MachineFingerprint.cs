using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace Obrenix.Licensing;

/// <summary>What ties a licence to this PC: its machine ID, and whether it belongs to a domain.</summary>
public static class MachineFingerprint
{
    /// <summary>How many bytes of the hash make the machine ID; a licence key carries the same bytes.</summary>
    internal const int Length = 10;

    /// <summary>The machine ID as the user reads it out to buy a key, such as "ABCD-EFGH-IJKL-MNOP".</summary>
    public static string MachineId()
    {
        // The operating system's own id is hashed so that the ID says nothing about it.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(OwnId()));
        return Format(hash.AsSpan(0, Length));
    }

    /// <summary>Ten machine bytes in base32, as four groups of four.</summary>
    internal static string Format(ReadOnlySpan<byte> bytes)
    {
        var text = Base32.Encode(bytes);
        return string.Join("-", text[..4], text[4..8], text[8..12], text[12..16]);
    }

    /// <summary>Whether this PC is joined to a domain, which makes it a company PC that needs commercial licences.</summary>
    public static bool DomainJoined(out string domain)
    {
        domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        return !string.IsNullOrEmpty(domain);
    }

    /// <summary>The id the operating system gave this installation.</summary>
    static string OwnId()
    {
        if (!OperatingSystem.IsWindows())
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }
        // The 64-bit view, so a 32-bit process reads the same value as a 64-bit one.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? "";
    }
}
