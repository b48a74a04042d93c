using System;
using System.Collections.Generic;
using System.Linq;

using Obrenix.Licensing;

namespace Obrenix.McpManager;

/// <summary>Where each server's own manual lives: in the folder the uninstaller reported first, then in the installer's usual folders, a printed manual if one is there, otherwise the page on the website.</summary>
public static class Manuals
{
    /// <summary>The printed manual of each server, looked for in its docs folder or beside it.</summary>
    static readonly Dictionary<ushort, string> Pdfs = new()
    {
        [Products.GitMcp.Id] = "OBRENIX-MCP-Git-Manual.pdf",
        [Products.VsMcp.Id] = "OBRENIX-MCP-VisualStudio-Manual.pdf",
        [Products.BlenderMcp.Id] = "OBRENIX-MCP-Blender-Manual.pdf",
        [Products.PcHardwareMcp.Id] = "OBRENIX-MCP-PCHardware-Manual.pdf",
        [Products.UnrealMcp.Id] = "OBRENIX-MCP-Unreal-Manual.pdf",
        [Products.AsMcp.Id] = "OBRENIX-MCP-AndroidStudio-Manual.pdf",
    };

    /// <summary>Where each installer is known to put its files, in case the uninstaller does not say.</summary>
    static readonly Dictionary<ushort, string[]> KnownFolders = new()
    {
        [Products.GitMcp.Id] = [@"%APPDATA%\GitMcp"],
        [Products.VsMcp.Id] = [@"%APPDATA%\VsMcp"],
        [Products.BlenderMcp.Id] = [@"%APPDATA%\BlenderMcp"],
        [Products.PcHardwareMcp.Id] = [@"%APPDATA%\PCHardwareMcp"],
        [Products.UnrealMcp.Id] = [@"%APPDATA%\UnrealMcp"],
        [Products.AsMcp.Id] = [@"%LOCALAPPDATA%\AsMcp", @"%LOCALAPPDATA%\AsMcp\setup"],
    };

    /// <summary>The getting-started guide on the website.</summary>
    public const string GuideUrl = "https://products.example/Mcp/Guide";
    public const string GuidePdf = "OBRENIX-MCP-Getting-Started.pdf";

    /// <summary>The web manual for a product.</summary>
    public static string WebUrl(Product p)
    {
        return $"https://products.example/Mcp/{p.Code}/Manual";
    }

    /// <summary>The folders a server may be installed in, in the order they should be looked at: the one the uninstaller reported, then the usual ones, expanded.</summary>
    static IEnumerable<string> Folders(ushort id, InstalledServer? installed)
    {
        // The uninstaller's folder outranks the usual ones. An empty location is skipped, so the
        // usual folders are still tried.
        if (installed is not null && !string.IsNullOrEmpty(installed.Folder))
        {
            yield return installed.Folder;
        }
        if (KnownFolders.TryGetValue(id, out var names))
        {
            foreach (var name in names)
            {
                // Unknown variables stay as written, and a folder named that way is then simply
                // not found.
                yield return Environment.ExpandEnvironmentVariables(name);
            }
        }
    }

    public static string? InstallFolder(ushort id, InstalledServer? installed)
    {
        // Returns null when none of the folders exists, including for a server that is not
        // installed and has no usual folders.
        return Folders(id, installed).FirstOrDefault(System.IO.Directory.Exists);
    }

    /// <summary>Looks for a file in each folder, first in its docs, then directly in it.</summary>
    static string? Look(IEnumerable<string> folders, string file)
    {
        foreach (var folder in folders)
        {
            // Within each folder the docs subfolder is checked first, and the first folder holding
            // the file wins over any later one.
            foreach (var path in new[] { System.IO.Path.Combine(folder, "docs", file), System.IO.Path.Combine(folder, file) })
            {
                if (System.IO.File.Exists(path))
                {
                    return path;
                }
            }
        }
        return null;
    }

    /// <summary>A server's own manual: the printed one where it is installed, otherwise the web page.</summary>
    public static string For(Product p, InstalledServer? installed)
    {
        // A product with no printed manual listed goes straight to its web page.
        string? local = Pdfs.TryGetValue(p.Id, out var file) ? Look(Folders(p.Id, installed), file) : null;
        return local ?? WebUrl(p);
    }

    /// <summary>The guide is looked for in the launcher's own folder, then in those of whatever is installed, and on the website only when neither has it.</summary>
    public static string Guide(IReadOnlyDictionary<ushort, InstalledServer> installed)
    {
        // The launcher's own folder is searched first. Only installed products that are also in
        // the spin-off list add their folders, so other installed entries are ignored.
        IEnumerable<string> folders = new[] { AppContext.BaseDirectory.TrimEnd('\\') }
            .Concat(Products.SpinOffs.Where(p => installed.ContainsKey(p.Id)).SelectMany(p => Folders(p.Id, installed[p.Id])));
        return Look(folders, GuidePdf) ?? GuideUrl;
    }
}
