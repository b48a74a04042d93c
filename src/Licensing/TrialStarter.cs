using System;
using System.Globalization;
using System.IO;

namespace Obrenix.Licensing;

/// <summary>The <c>--start-trial CODE</c> switch: starts a server's 14-day trial without opening the window.</summary>
public static class TrialStarter
{
    /// <summary>Starts the trial the arguments name; <c>null</c> when they hold no <c>--start-trial</c>.</summary>
    /// <returns>0 when the product may be used (licensed or in its trial), else 1.</returns>
    public static int? RunFromArgs(string[] args, out string output, string? folder)
    {
        output = "";
        var at = Array.IndexOf(args, "--start-trial");
        if (at < 0)
        {
            return null;
        }
        var code = at + 1 < args.Length ? args[at + 1] : null;
        if (Products.ByCode(code) is not { } product)
        {
            output = Products.UnknownCode(code);
            return 1;
        }
        var licence = new ProductLicense(product, folder);
        // A recorded start is never moved, so running the switch again cannot renew a trial.
        if (!File.Exists(licence.TrialFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licence.TrialFile)!);
            File.WriteAllText(licence.TrialFile, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        var status = licence.Check();
        output = $"{product.Name}: {status.Message}";
        return status.State is ProductLicenseState.Valid or ProductLicenseState.Trial ? 0 : 1;
    }
}
