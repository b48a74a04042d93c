/*
 * Checks the helpers behind the window's server list and links, using a fresh temp folder.
 * Manuals.For and Manuals.Guide return a PDF found in an install folder and fall back to a web
 * address when none is there. InstalledServers.Folders drops entries whose folder no longer
 * exists.
 */
using System.Collections.Generic;
using System.IO;

using Obrenix.Licensing;

using Xunit;

namespace Obrenix.McpManager.Tests;

/// <summary>What the window's list and links are built from: the installed folders and the manuals in them.</summary>
public class ServerListTests
{
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void ForFindsThePrintedManualElseTheWebPage()
    {
        var installed = new InstalledServer("1.0", _folder);
        // With no docs folder yet, the product's web manual is returned.
        Assert.Equal("https://products.example/Mcp/GitMcp/Manual", Manuals.For(Products.GitMcp, installed));

        // The manual is looked for in a docs subfolder, under a file name specific to the product.
        var manual = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "docs")).FullName, "OBRENIX-MCP-Git-Manual.pdf");
        File.WriteAllText(manual, "");
        Assert.Equal(manual, Manuals.For(Products.GitMcp, installed));
    }

    [Fact]
    public void GuideFindsThePrintedGuideElseTheWebPage()
    {
        var installed = new Dictionary<ushort, InstalledServer> { [Products.BlenderMcp.Id] = new("2.1", _folder) };
        Assert.Equal(Manuals.GuideUrl, Manuals.Guide(installed));

        // The guide is looked for at the top of an installed folder, not in docs.
        var guide = Path.Combine(_folder, Manuals.GuidePdf);
        File.WriteAllText(guide, "");
        Assert.Equal(guide, Manuals.Guide(installed));
    }

    [Fact]
    public void FoldersLeavesOutAServerWhoseFolderIsMissing()
    {
        var installed = new Dictionary<ushort, InstalledServer>
        {
            [Products.GitMcp.Id] = new("1.0", _folder),
            [Products.VsMcp.Id] = new("1.0", Path.Combine(_folder, "gone")),
        };

        var folders = InstalledServers.Folders(installed);

        // The VsMcp entry points at a folder that was never created, so only GitMcp remains.
        Assert.Equal(KeyValuePair.Create(Products.GitMcp.Id, _folder), Assert.Single(folders));
    }
}
