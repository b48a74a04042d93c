using System;
using System.IO;
using System.Windows;

using Obrenix.Licensing;
using Obrenix.McpRegister;

namespace Obrenix.McpManager;

/// <summary>
/// Entry point. A command-line switch acts once and exits; otherwise the app opens its window.
/// </summary>
public partial class App : Application
{
    /// <summary>Runs a command-line action, or opens the window if there is none.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        string output;
        int? code;
        try
        {
            // The trial commands run first; a null result means neither set of commands applied,
            // and only then does the window open.
            code = TrialStarter.RunFromArgs(e.Args, out output, null);
            code ??= RegisterCommand.RunFromArgs(e.Args, InstalledServers.Folders, ref output, null);
        }
        catch (Exception ex)
        {
            // Any failure still counts as a command that ran, so a bad command line exits with
            // code 1 instead of opening the window.
            code = 1;
            output = ex.Message;
        }

        if (code is { } ran)
        {
            // A failed write to the console must not stop the exit code from being returned.
            try { Console.Out.WriteLine(output); } catch (IOException) { }
            Shutdown(ran);
            return;
        }

        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
