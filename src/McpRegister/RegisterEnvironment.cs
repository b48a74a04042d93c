using System;
using System.IO;

using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>An installed server: the product and the folder its program is in.</summary>
public sealed record ServerInstall(Product Product, string Folder)
{
    /// <summary>The server's program, which Claude starts.</summary>
    public string Program => Path.Combine(Folder, Product.Code + ".exe");
}

/// <summary>Where Claude Desktop and Claude Code keep the config files the servers are registered in.</summary>
public sealed record RegisterEnvironment(string ClaudeDesktopConfig, string ClaudeCodeConfig)
{
    /// <summary>This user's config files, or both under OBRENIX_MCPMANAGER_TEST_ROOT when it is set, so a trial run cannot touch the real ones.</summary>
    public static RegisterEnvironment Current()
    {
        if (Environment.GetEnvironmentVariable("OBRENIX_MCPMANAGER_TEST_ROOT") is { Length: > 0 } root)
        {
            return new(Path.Combine(root, "Claude", "claude_desktop_config.json"), Path.Combine(root, ".claude.json"));
        }
        return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json"));
    }
}
