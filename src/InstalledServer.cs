namespace Obrenix.McpManager;
/// <summary>One of OBRENIX's MCP servers as the uninstaller saw it.</summary>
public sealed record InstalledServer(string Version, string Folder);
