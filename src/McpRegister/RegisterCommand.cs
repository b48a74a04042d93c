using System;
using System.Collections.Generic;
using System.Linq;

using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>The <c>--register CODE</c> and <c>--register-all</c> switches: register without opening the window.</summary>
public static class RegisterCommand
{
    /// <summary>Registers what the arguments name; <c>null</c>, with the output left as it was, when they hold neither switch.</summary>
    /// <param name="folders">The install folder of each installed server, asked only when a switch is there.</param>
    /// <returns>0 when no config failed, else 1.</returns>
    public static int? RunFromArgs(string[] args, Func<IReadOnlyDictionary<ushort, string>> folders, ref string output, RegisterEnvironment? environment)
    {
        List<ServerInstall> servers;
        var at = Array.IndexOf(args, "--register");
        if (at >= 0)
        {
            var code = at + 1 < args.Length ? args[at + 1] : null;
            if (Products.ByCode(code) is not { } product)
            {
                output = Products.UnknownCode(code);
                return 1;
            }
            if (!folders().TryGetValue(product.Id, out var folder))
            {
                output = $"The {product.Name} is not installed.";
                return 1;
            }
            servers = [new(product, folder)];
        }
        else if (args.Contains("--register-all"))
        {
            var installed = folders();
            servers = Products.SpinOffs.Where(p => installed.ContainsKey(p.Id)).Select(p => new ServerInstall(p, installed[p.Id])).ToList();
            if (servers.Count == 0)
            {
                output = "No OBRENIX MCP servers are installed.";
                return 1;
            }
        }
        else
        {
            return null;
        }
        // No question is asked here: with nobody to answer, a damaged Claude Code file is left alone.
        var report = Registrar.Register(servers, environment ?? RegisterEnvironment.Current());
        output = report.ToText();
        return report.AnyFailed ? 1 : 0;
    }
}
