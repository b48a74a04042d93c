/*
 * Exercises the register switches and the Registrar against two Claude config paths placed under a
 * fresh temp folder. Each test builds fake installs with Installed, which creates a product folder
 * holding an empty program file. It then seeds the config files with JSON and calls
 * RegisterCommand.RunFromArgs or Registrar.Register with the test's RegisterEnvironment. Finally
 * it inspects the rewritten files, the report and the printed output. Command reads back the
 * program path a config records for one product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

using Obrenix.Licensing;
using Obrenix.McpRegister;

using Xunit;

namespace Obrenix.McpManager.Tests;

/// <summary>The register switches and the registrar's rules, on config files under a temp folder.</summary>
public class RegisterTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with its own empty temp
    /// root.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    readonly RegisterEnvironment _environment;

    public RegisterTests()
    {
        // The Claude Desktop config sits in a Claude subfolder while the Claude Code config sits
        // directly in the root; the backup count in ASecondRunIsAlreadyOkAndMakesNoBackup depends
        // on that split.
        _environment = new(Path.Combine(_root, "Claude", "claude_desktop_config.json"), Path.Combine(_root, ".claude.json"));
        // The Claude folder exists from the start, so the desktop config counts as present;
        // MissingClaudeInstallsAreSkipped deletes it to cover the other case.
        Directory.CreateDirectory(Path.Combine(_root, "Claude"));
    }

    /// <summary>An installed server: its folder, with its program in it.</summary>
    ServerInstall Installed(Product product)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, product.Code)).FullName;
        // The program file is written empty; AServerWithoutItsProgramIsWrittenNowhere covers a
        // folder that lacks it.
        File.WriteAllText(Path.Combine(folder, product.Code + ".exe"), "");
        return new(product, folder);
    }

    /// <summary>
    /// Walks mcpServers, then the product code, then command; if an object along the way is
    /// missing, indexing it throws rather than returning null.
    /// </summary>
    static string? Command(string config, Product product) => (string?)JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]![product.Code]!["command"];

    [Fact]
    public void RegisterAllWritesEveryInstalledServerAndKeepsTheRest()
    {
        var git = Installed(Products.GitMcp);
        var blender = Installed(Products.BlenderMcp);
        // Both configs get unrelated entries and top-level keys, checked at the end to show that
        // registering merges into the files instead of overwriting them.
        File.WriteAllText(_environment.ClaudeDesktopConfig, """{"mcpServers": {"other": {"command": "x.exe"}}, "theme": "dark"}""");
        File.WriteAllText(_environment.ClaudeCodeConfig, """{"projects": {"C:/work": {"allowedTools": []}}}""");
        // The lookup handed to RunFromArgs maps product ids to install folders.
        var folders = new Dictionary<ushort, string> { [git.Product.Id] = git.Folder, [blender.Product.Id] = blender.Folder };
        var output = "";

        Assert.Equal(0, RegisterCommand.RunFromArgs(["--register-all"], () => folders, ref output, _environment));

        foreach (var config in new[] { _environment.ClaudeDesktopConfig, _environment.ClaudeCodeConfig })
        {
            Assert.Equal(git.Program, Command(config, Products.GitMcp));
            Assert.Equal(blender.Program, Command(config, Products.BlenderMcp));
            // The output names each config path it wrote.
            Assert.Contains(config, output);
        }
        var desktop = JsonNode.Parse(File.ReadAllText(_environment.ClaudeDesktopConfig))!;
        Assert.Equal("dark", (string?)desktop["theme"]);
        Assert.Equal("x.exe", (string?)desktop["mcpServers"]!["other"]!["command"]);
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(_environment.ClaudeCodeConfig))!["projects"]!["C:/work"]);
        Assert.Contains("Claude Desktop: Registered", output);
    }

    [Fact]
    public void ASecondRunIsAlreadyOkAndMakesNoBackup()
    {
        var servers = new[] { Installed(Products.VsMcp) };
        File.WriteAllText(_environment.ClaudeCodeConfig, "{}");
        var first = Registrar.Register(servers, _environment);
        // Configs lists Claude Desktop first, then Claude Code. The desktop file did not exist, so
        // it is created without a backup, while the existing "{}" Claude Code file is backed up
        // before it changes.
        Assert.Equal([RegisterStatus.Registered, RegisterStatus.Registered], first.Configs.Select(c => c.Status));
        Assert.Null(first.Configs[0].BackupPath);
        Assert.NotNull(first.Configs[1].BackupPath);
        Assert.True(first.AnyChanged);

        var second = Registrar.Register(servers, _environment);

        Assert.All(second.Configs, c => Assert.Equal(RegisterStatus.AlreadyOk, c.Status));
        Assert.All(second.Configs, c => Assert.Null(c.BackupPath));
        Assert.False(second.AnyChanged);
        // GetFiles searches only the root, where the Claude Code config and its backup live; a
        // single .bak there means the second run wrote none.
        Assert.Single(Directory.GetFiles(_root, "*.bak"));
    }

    [Fact]
    public void ADamagedClaudeDesktopFileIsRepairedWithABackup()
    {
        // mcpServers is an array, not an object, so the file parses but has the wrong shape; for
        // the desktop config this is repaired without asking.
        File.WriteAllText(_environment.ClaudeDesktopConfig, """{"mcpServers": [1, 2]}""");

        var result = Registrar.Register([Installed(Products.AsMcp)], _environment).Configs[0];

        Assert.Equal(RegisterStatus.Repaired, result.Status);
        Assert.Equal("""{"mcpServers": [1, 2]}""", File.ReadAllText(result.BackupPath!));
        // The backup is written beside the config it copies.
        Assert.Equal(Path.GetDirectoryName(result.Path), Path.GetDirectoryName(result.BackupPath));
        Assert.NotNull(Command(result.Path, Products.AsMcp));
    }

    [Fact]
    public void ADamagedClaudeCodeFileIsRepairedOnlyOnYes()
    {
        var servers = new[] { Installed(Products.GitMcp) };
        File.WriteAllText(_environment.ClaudeCodeConfig, "{ not json");
        string? asked = null;

        // For the Claude Code config the registrar asks through the callback, and the question
        // text names the file; answering false leaves the file as it was, with no backup.
        var no = Registrar.Register(servers, _environment, q => { asked = q.Text; return false; }).Configs[1];

        Assert.Equal(RegisterStatus.Skipped, no.Status);
        Assert.Contains(_environment.ClaudeCodeConfig, asked);
        Assert.Equal("{ not json", File.ReadAllText(_environment.ClaudeCodeConfig));
        Assert.Null(no.BackupPath);

        var yes = Registrar.Register(servers, _environment, q => true).Configs[1];

        Assert.Equal(RegisterStatus.Repaired, yes.Status);
        Assert.Equal("{ not json", File.ReadAllText(yes.BackupPath!));
        Assert.Equal(servers[0].Program, Command(_environment.ClaudeCodeConfig, Products.GitMcp));
    }

    [Fact]
    public void AServerWithoutItsProgramIsWrittenNowhere()
    {
        // The folder was never created, so the program is missing; the server is reported as a
        // problem and no config is touched or even created.
        var report = Registrar.Register([new(Products.UnrealMcp, Path.Combine(_root, "gone"))], _environment);

        Assert.Empty(report.Configs);
        Assert.Contains("Unreal MCP", Assert.Single(report.ServerProblems));
        Assert.False(File.Exists(_environment.ClaudeDesktopConfig));
        Assert.Contains("Not registered: Unreal MCP", report.ToText());
    }

    [Fact]
    public void MissingClaudeInstallsAreSkipped()
    {
        Directory.Delete(Path.Combine(_root, "Claude"));

        var report = Registrar.Register([Installed(Products.GitMcp)], _environment);

        Assert.All(report.Configs, c => Assert.Equal(RegisterStatus.Skipped, c.Status));
        Assert.False(report.AnyChanged || report.AnyFailed);
        Assert.False(File.Exists(_environment.ClaudeCodeConfig));
    }

    [Fact]
    public void RegisterRefusesMissingUnknownAndUninstalledServers()
    {
        var none = new Dictionary<ushort, string>();
        var output = "";
        // Without a code the switch fails and lists the known codes.
        Assert.Equal(1, RegisterCommand.RunFromArgs(["--register"], () => none, ref output, _environment));
        Assert.Contains("Known codes: GitMcp", output);
        Assert.Equal(1, RegisterCommand.RunFromArgs(["--register", "Nope"], () => none, ref output, _environment));
        Assert.Contains("Nope", output);
        // "vsmcp" reaches the not-installed message, so the code is matched regardless of case.
        // Assert.Equal shows the output is replaced, not appended to.
        Assert.Equal(1, RegisterCommand.RunFromArgs(["--register", "vsmcp"], () => none, ref output, _environment));
        Assert.Equal("The Visual Studio MCP is not installed.", output);
        Assert.Equal(1, RegisterCommand.RunFromArgs(["--register-all"], () => none, ref output, _environment));
        Assert.Equal("No OBRENIX MCP servers are installed.", output);

        output = "kept";
        // A switch this command does not handle returns null without calling the folder lookup,
        // which would throw, and leaves output unchanged.
        Assert.Null(RegisterCommand.RunFromArgs(["--start-trial", "GitMcp"], () => throw new InvalidOperationException(), ref output, _environment));
        Assert.Equal("kept", output);
    }

    [Fact]
    public void TheTestRootPutsBothConfigsUnderOneFolder()
    {
        // The variable is process-wide, so the finally block clears it for the tests that follow.
        Environment.SetEnvironmentVariable("OBRENIX_MCPMANAGER_TEST_ROOT", _root);
        try
        {
            Assert.Equal(_environment, RegisterEnvironment.Current());
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBRENIX_MCPMANAGER_TEST_ROOT", null);
        }
    }
}
