namespace Obrenix.McpManager;
/// <summary>One of the host's own servers as the uninstaller saw it.</summary>
public sealed record InstalledServer(string Version, string Folder);
