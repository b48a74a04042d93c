using System.Windows.Media;

using Obrenix.Licensing;

namespace Obrenix.McpManager;

/// <summary>One row of the window's server table: the product, what is installed of it, and its licence.</summary>
public sealed class ProductRow
{
    public required Product Product { get; init; }
    public required string Name { get; init; }
    public required string Installed { get; init; }
    public required string Licence { get; init; }
    public required string Detail { get; init; }
    public required Brush Colour { get; init; }
    public InstalledServer? Server { get; init; }

    /// <summary>What the Buy button says, and where it goes.</summary>
    public required string BuyText { get; init; }
    public required string BuyUrl { get; init; }

    /// <summary>The folder that would be registered, or <c>null</c> while none was found, which is what its register button is gated on.</summary>
    public string? Folder { get; init; }
    /// <summary>
    /// A server can be installed and still have no folder, so the button depends on the folder and
    /// not on the install.
    /// </summary>
    public bool CanRegister => Folder is not null;
    /// <summary>
    /// The tip tells "not installed" (no server) apart from "installed but no folder found", which
    /// needs a reinstall.
    /// </summary>
    public string RegisterTip => CanRegister
        ? $"Puts the {Name} back into Claude Desktop and Claude Code, repairing a broken config file (a backup is made first)"
        : Server is null ? $"The {Name} is not installed" : $"The {Name}'s install folder was not found: reinstall it";
}
