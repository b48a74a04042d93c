using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrenix.McpRegister;

/// <summary>How registering went in one config file.</summary>
public enum RegisterStatus
{
    Registered,
    AlreadyOk,
    Repaired,
    Skipped,
    Failed,
}

/// <summary>What happened to one config file, and the copy made of it before it was rewritten (<c>null</c> when none was).</summary>
public sealed record ConfigResult(string Where, string Path, RegisterStatus Status, string Message, string? BackupPath);

/// <summary>Asked before a damaged file that holds more than the servers is replaced.</summary>
public sealed record RegisterQuestion(string Text);

/// <summary>What registering did to each config file, and the servers that could not be registered anywhere.</summary>
public sealed record RegisterReport(IReadOnlyList<ConfigResult> Configs, IReadOnlyList<string> ServerProblems)
{
    public bool AnyFailed => Configs.Any(c => c.Status == RegisterStatus.Failed);

    /// <summary>Whether a file was written, which is when Claude needs a restart.</summary>
    public bool AnyChanged => Configs.Any(c => c.Status is RegisterStatus.Registered or RegisterStatus.Repaired);

    /// <summary>The report as lines of text, for the console and the clipboard.</summary>
    public string ToText()
    {
        return string.Join(Environment.NewLine, Configs
            .Select(c => $"{c.Where}: {c.Status}: {c.Path}: {c.Message}" + (c.BackupPath is null ? "" : $" Backup: {c.BackupPath}"))
            .Concat(ServerProblems.Select(p => "Not registered: " + p)));
    }
}

/// <summary>Puts the MCP servers into Claude Desktop's and Claude Code's config files, keeping everything else in them.</summary>
public static class Registrar
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Registers the servers whose programs exist in both config files.</summary>
    /// <param name="question">Asked before Claude Code's damaged file is replaced; without it, the file is left alone.</param>
    public static RegisterReport Register(IReadOnlyList<ServerInstall> servers, RegisterEnvironment environment, Func<RegisterQuestion, bool>? question = null)
    {
        // A server whose program is missing would only make Claude report a failed start.
        var present = servers.Where(s => File.Exists(s.Program)).ToList();
        var problems = servers.Except(present).Select(s => $"{s.Product.Name}: {s.Program} is missing.").ToList();
        if (present.Count == 0)
        {
            return new([], problems);
        }
        // Claude Desktop makes its folder when it is installed, Claude Code its file on its first run.
        // Claude Code's file holds all its own state, so it is not replaced without asking.
        var desktopFolder = Path.GetDirectoryName(environment.ClaudeDesktopConfig)!;
        return new([
            Config("Claude Desktop", environment.ClaudeDesktopConfig, present,
                Directory.Exists(desktopFolder) ? null : $"Claude Desktop is not installed: {desktopFolder} does not exist.", null),
            Config("Claude Code", environment.ClaudeCodeConfig, present,
                File.Exists(environment.ClaudeCodeConfig) ? null : "Claude Code has not been run: the file does not exist.", question ?? (_ => false)),
        ], problems);
    }

    /// <summary>Registers the servers in one file.</summary>
    /// <param name="skip">Why the file is not for this user, or <c>null</c>.</param>
    /// <param name="question">For a file that must not be replaced without asking; <c>null</c> repairs at once.</param>
    static ConfigResult Config(string where, string path, List<ServerInstall> servers, string? skip, Func<RegisterQuestion, bool>? question)
    {
        if (skip is not null)
        {
            return new(where, path, RegisterStatus.Skipped, skip, null);
        }
        try
        {
            JsonObject root;
            var repaired = false;
            if (!File.Exists(path))
            {
                root = [];
            }
            else if (Damage(File.ReadAllText(path), out var parsed) is { } damage)
            {
                if (question is not null && !question(new($"{path} is damaged ({damage}). It holds all of Claude Code's own settings. Repairing it replaces it with a new file that holds only the MCP servers; a copy of the old one is kept beside it. Repair it?")))
                {
                    return new(where, path, RegisterStatus.Skipped, $"The file is damaged ({damage}) and was left as it was.", null);
                }
                root = [];
                repaired = true;
            }
            else
            {
                root = parsed!;
            }

            if (root["mcpServers"] is not JsonObject entries)
            {
                root["mcpServers"] = entries = [];
            }
            var written = new List<string>();
            foreach (var server in servers)
            {
                if ((entries[server.Product.Code] as JsonObject)?["command"] is JsonValue command && command.TryGetValue(out string? program) && program == server.Program)
                {
                    continue;
                }
                entries[server.Product.Code] = new JsonObject { ["command"] = server.Program, ["args"] = new JsonArray() };
                written.Add(server.Product.Code);
            }
            if (written.Count == 0 && !repaired)
            {
                return new(where, path, RegisterStatus.AlreadyOk, "Every server is registered already.", null);
            }

            string? backup = null;
            if (File.Exists(path))
            {
                backup = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".bak";
                File.Copy(path, backup);
            }
            File.WriteAllText(path, root.ToJsonString(Indented));
            return repaired
                ? new(where, path, RegisterStatus.Repaired, $"The damaged file was replaced by one that holds only the servers: {string.Join(", ", written)}.", backup)
                : new(where, path, RegisterStatus.Registered, $"Added or updated: {string.Join(", ", written)}.", backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(where, path, RegisterStatus.Failed, ex.Message, null);
        }
    }

    /// <summary>What is wrong with a config file's text, or <c>null</c> with its root when the servers can be added to it.</summary>
    static string? Damage(string text, out JsonObject? root)
    {
        root = null;
        try
        {
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException ex)
        {
            return $"not JSON: {ex.Message}";
        }
        return root is null ? "its root is not an object"
            : root["mcpServers"] is null or JsonObject ? null
            : "its mcpServers is not an object";
    }
}
