using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrenix.Licensing;

/// <summary>A product a licence key can cover: its number in the key, its code in file names and web addresses, and its name.</summary>
public sealed record Product(ushort Id, string Code, string Name);

/// <summary>The MCP servers this manager looks after.</summary>
public static class Products
{
    public static readonly Product GitMcp = new(101, "GitMcp", "Git MCP");
    public static readonly Product VsMcp = new(102, "VsMcp", "Visual Studio MCP");
    public static readonly Product BlenderMcp = new(103, "BlenderMcp", "Blender MCP");
    public static readonly Product PcHardwareMcp = new(104, "PCHardwareMcp", "PC Hardware MCP");
    public static readonly Product UnrealMcp = new(105, "UnrealMcp", "Unreal MCP");
    public static readonly Product AsMcp = new(106, "AsMcp", "Android Studio MCP");

    /// <summary>The six servers, in the order the window lists them.</summary>
    public static readonly IReadOnlyList<Product> SpinOffs = [GitMcp, VsMcp, BlenderMcp, PcHardwareMcp, UnrealMcp, AsMcp];

    /// <summary>The server a command line names, in any letter case, or <c>null</c> for a missing or unknown code.</summary>
    internal static Product? ByCode(string? code)
    {
        return SpinOffs.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>What a command line with a missing or unknown code is told, so the user can see what to type.</summary>
    internal static string UnknownCode(string? code)
    {
        return (code is null ? "No product code given." : $"Unknown product code: {code}.") + " Known codes: " + string.Join(", ", SpinOffs.Select(p => p.Code));
    }
}
