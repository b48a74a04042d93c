using System;
using System.Collections.Generic;
using System.Linq;

using Obrenix.Licensing;

using Microsoft.Win32;

namespace Obrenix.McpManager;

/// <summary>What the uninstaller knows about each server, matched by the name it is listed under.</summary>
public static class InstalledServers
{
    /// <summary>Each server's uninstall entry, found by its display name, with its version and install folder.</summary>
    public static Dictionary<ushort, InstalledServer> Find()
    {
        var found = new Dictionary<ushort, InstalledServer>();
        // Current user comes before local machine and the 64-bit view before the 32-bit one, so
        // when a server is listed in several places, the first place searched supplies its entry.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null)
                    {
                        continue;
                    }
                    foreach (var id in uninstall.GetSubKeyNames())
                    {
                        using var entry = OpenReadable(uninstall, id);
                        // Skips subkeys that cannot be opened or have no text display name.
                        if (entry?.GetValue("DisplayName") is not string name)
                        {
                            continue;
                        }
                        foreach (var (serverId, names) in Names)
                        {
                            // The first match is kept, and later places never overwrite it. A
                            // display name matches when it starts with a listed name in any letter
                            // case, so "Blender MCP 4.2" matches "Blender MCP".
                            if (!found.ContainsKey(serverId) && names.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                            {
                                // A missing version or location becomes empty. The location loses
                                // surrounding spaces and trailing backslashes, so "
                                // C:\Apps\GitMcp\ " becomes "C:\Apps\GitMcp".
                                found[serverId] = new(entry.GetValue("DisplayVersion") as string ?? "", (entry.GetValue("InstallLocation") as string ?? "").Trim().TrimEnd('\\'));
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
                {
                    // One hive being unreadable is not a reason to give up on the others.
                }
            }
        }
        return found;
    }

    /// <summary>The existing install folder of each server the uninstaller knows: the folder it reported first, then the folders the installer is known to use.</summary>
    public static IReadOnlyDictionary<ushort, string> Folders()
    {
        return Folders(Find());
    }

    /// <summary><inheritdoc cref="Folders()"/></summary>
    public static IReadOnlyDictionary<ushort, string> Folders(IReadOnlyDictionary<ushort, InstalledServer> installed)
    {
        var folders = new Dictionary<ushort, string>();
        foreach (var (id, server) in installed)
        {
            // Servers with no existing folder are left out, so the result can have fewer entries
            // than the uninstaller reported.
            if (Manuals.InstallFolder(id, server) is { } folder)
            {
                folders[id] = folder;
            }
        }
        return folders;
    }

    /// <summary>The subkey, or null when it is missing or the current user may not read it.</summary>
    static RegistryKey? OpenReadable(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch (System.Security.SecurityException)
        {
            // One entry the user may not read should not end the scan of the entries after it.
            return null;
        }
    }

    static readonly Dictionary<ushort, string[]> Names = new()
    {
        [Products.GitMcp.Id] = ["GitMcp"],
        [Products.VsMcp.Id] = ["VsMcp", "Visual Studio MCP"],
        [Products.BlenderMcp.Id] = ["BlenderMcp", "Blender MCP"],
        [Products.PcHardwareMcp.Id] = ["PCHardwareMcp", "PC Hardware MCP"],
        [Products.UnrealMcp.Id] = ["UnrealMcp", "Unreal MCP"],
        [Products.AsMcp.Id] = ["AsMcp", "Android Studio MCP"],
    };
}
