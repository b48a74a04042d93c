/*
 * Shows one row per OBRENIX MCP server product in WPF, with its install state and licence status,
 * and lets the user register installed servers with Claude, open buy and manual links, copy the
 * machine ID and install licence keys. Refresh builds the rows from InstalledServers.Find and a
 * ProductLicense check per product, and stores the install map in _installed for Guide_Click. Key
 * installs end in another Refresh, so the list reflects the new licence state. Registration goes
 * through Registrar.Register, and its RegisterReport is shown in RegisterResultsWindow, which
 * wraps each config result in a RegisterResultRow for the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Obrenix.Licensing;
using Obrenix.McpRegister;

namespace Obrenix.McpManager;

// A window with a Register with Claude and a Buy button for each MCP server.
public partial class MainWindow : Window
                         {
  /// <summary>
  /// The last key taken from the clipboard into KeyBox, so the same clipboard text is not offered
  /// again on every activation, even after the user clears the box.
  /// </summary>
  private string                                      _lastClipboardKey = "";
  /// <summary>
  /// Installed servers keyed by product Id, as found by the latest Refresh; Guide_Click reads it
  /// without searching again.
  /// </summary>
  private Dictionary<ushort, InstalledServer>         _installed        = new ();

  public MainWindow ()
                                                                     {
  InitializeComponent ();
  Title = $"OBRENIX MCP Manager {typeof (MainWindow).Assembly.GetName ().Version?.ToString (3)}";
  // The pattern rejects both a missing and an empty variable, so only a real test root changes the
  // title.
  if (Environment.GetEnvironmentVariable ("OBRENIX_MCPMANAGER_TEST_ROOT") is {Length: > 0} root)
  Title += $" (test run: Claude configs under {root})";
  // Refresh writes to named controls, so it has to come after InitializeComponent.
  Refresh ();
                                                                     }

  private void Refresh ()
                                                                     {
  // The same map goes into the local and the field, so the rows and a later Guide_Click agree.
  var installed  = _installed = InstalledServers.Find ();
  var machineId  = MachineFingerprint.MachineId ();

  MachineIdBox.Text = machineId;

  var domainJoined  = MachineFingerprint.DomainJoined (out var domain);

  PcStatus.Text = domainJoined ? $"This PC is joined to {domain}, so it counts as commercial: the MCP servers need commercial licences after their trials."
                               : "Personal licences cover this PC (it is not joined to a domain).";

  var rows = new List <ProductRow> ();

  foreach (var product in Products.SpinOffs)
                                                                     {
    // TryGetValue leaves server null for a product that is not installed, and the version then
    // falls back to an empty string.
    installed.TryGetValue (product.Id, out var server);
    var version     = server?.Version ?? "";
    var status      = new ProductLicense (product).Check ();
    var good        = status.State == ProductLicenseState.Valid;

    // A Valid state can still carry a past key date: with a key to a customer and KeyDaysLeft of
    // -2, the text reads "Licensed to" the customer, the through date if one is set, then
    // "(expired: renew)". A Trial only shows a day count once the product is installed.
    var licence  = status.State switch
                   {
                   ProductLicenseState.Valid         => status.Key is null ? "Licensed"
                                                        : $"Licensed to {status.Key.Customer}" + (status.Key.Expires is {} until ? $", through {until:yyyy-MM-dd}" : "") +
                                                        (status.KeyDaysLeft is < 0 ? " (expired: renew)" : ""),
                   ProductLicenseState.Trial         => installed.ContainsKey (product.Id) ? $"Free trial, {status.TrialDaysLeft} day(s) left" : "Free trial when installed",
                   ProductLicenseState.TrialExpired  => "Trial ended: needs a licence",
                   ProductLicenseState.NeedCommercial  => "Trial ended: needs a commercial licence",
                   ProductLicenseState.KeyExpired    => "Licence expired: renew",
                   _                                   => status.State.ToString ()
                   };

    // Green needs Valid with no day count or a non-negative one, Trial stays black, and anything
    // else turns red, including Valid with KeyDaysLeft of -2.
    var colour  = good && status.KeyDaysLeft is null or >= 0 ? Brushes.DarkGreen
                                                              : status.State == ProductLicenseState.Trial ? Brushes.Black
                                                                                                            : Brushes.Firebrick;

    // Installed shows the version, "yes" when installed without one, or "no". The buy button reads
    // "View on website" only for a Valid licence with no day count or 31 or more days left, so at
    // 30 days it turns to "Quick licence"; both open BuyUrl. Folder stays null for products that
    // are not installed.
    rows.Add (new ProductRow
              {
              Product   = product,
              Name      = product.Name,
              Installed = installed.ContainsKey (product.Id) ? version.Length > 0 ? version : "yes" : "no",
              Licence   = licence,
              Detail    = status.Message,
              Colour    = colour,
              BuyText   = status.State == ProductLicenseState.Valid && status.KeyDaysLeft is null or >= 31 ? "View on website" : "Quick licence",
              BuyUrl    = status.BuyUrl,
              Server    = server,
              Folder    = installed.ContainsKey (product.Id) ? Manuals.InstallFolder (product.Id, server) : null
              });
                                                                     }

  ProductList.ItemsSource      = rows;
  // The Register all button is enabled only if at least one row reports CanRegister.
  RegisterAllButton.IsEnabled  = rows.Any (r => r.CanRegister);
                                                                     }

  private void Register_Click (object sender, RoutedEventArgs e)
  {
  // The button's Tag carries its row; a row with no folder is not installed, so the click does
  // nothing.
  if (sender is FrameworkElement {Tag: ProductRow row} && row.Folder is {} folder)
  RegisterWithClaude ([new ServerInstall (row.Product, folder)], row.Name);
  }

  private void RegisterAll_Click (object sender, RoutedEventArgs e)
  {
  // A null ItemsSource is read as an empty list, and rows without a folder are dropped, so the
  // Folder! that follows is never null.
  var servers  = (ProductList.ItemsSource as IEnumerable <ProductRow> ?? []).Where (r => r.Folder is not null).Select (r => new ServerInstall (r.Product, r.Folder!)).ToList ();

  if (servers.Count is 0)
                                                                     {
    SetStatus ("No OBRENIX MCP servers are installed.", false);

    return;
                                                                     }

  RegisterWithClaude (servers, "all installed MCP servers");
  }

  // This changes Claude's settings, so it happens here on an explicit click,
  // and the results window shows what changed.
  //
  private void RegisterWithClaude (IReadOnlyList <ServerInstall> servers, String what)
  {
  var environment  = RegisterEnvironment.Current ();

  RegisterReport report;

  try
  {
  Mouse.OverrideCursor  = Cursors.Wait;
  // The wait cursor is cleared before the question box appears, and the box defaults to No, so the
  // callback returns true only when the user picks Yes.
  report                = Registrar.Register (servers, environment, question: q =>
                                                                            {
                                                                            Mouse.OverrideCursor = null;

                                                                            return MessageBox.Show (this, q.Text, "Claude Code settings file is damaged", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                                                                                   is MessageBoxResult.Yes;
                                                                            }
                                   );
                                                                             }
  catch (Exception ex)
                                                                     {
    SetStatus ($"Register with Claude failed: {ex.Message}", false);

    return;
                                                                     }
  finally
                                                                     {
    // Runs on success and on the exception path alike, so the wait cursor never stays on.
    Mouse.OverrideCursor = null;
                                                                     }

  // Failure takes priority over change: one failed config gives the red failure text even if
  // others changed, and the status is green only when nothing failed.
  SetStatus (report.AnyFailed  ? "Register with Claude: some configs could not be updated (see the results)."
                               : report.AnyChanged ? "Registered with Claude. Restart Claude Desktop (Quit from the tray icon)."
                                                   : "Register with Claude: nothing needed changing.",
             !report.AnyFailed);

  // The results window opens modally even after partial failures; after an exception the method
  // has already returned, so it does not open.
  new RegisterResultsWindow (report, what) {Owner = this}.ShowDialog ();
  }

  private void Buy_Click (object sender, RoutedEventArgs e)
  {
  if (sender is FrameworkElement {Tag: ProductRow row})
    Open (row.BuyUrl);
  }

  private void Manual_Click (object sender, RoutedEventArgs e)
  {
  if (sender is FrameworkElement {Tag: ProductRow row})
    Open (Manuals.For (row.Product, row.Server));
  }

  private void Guide_Click (object sender, RoutedEventArgs e) => Open (Manuals.Guide (_installed));

  // UseShellExecute opens a page or a file with whatever the user has; if
  // nothing is set to handle it, say so (and leave the address in the box
  // so it can still be pasted into a browser).
  //
  private void Open (String target)
  {
  try
    {
    Process.Start (new ProcessStartInfo (target) {UseShellExecute = true});
    }
  catch (Exception e) when (e is Win32Exception or InvalidOperationException)
    {
    var web = target.StartsWith ("https://", StringComparison.OrdinalIgnoreCase);

    SetStatus ((web ? "Could not open the browser: " : "Could not open the file: ") + e.Message + (web ? ". The link: " : ". The file: ") + target, false);
    }
  }

  private void CopyMachineId_Click (object sender, RoutedEventArgs e)
  {
  try
    {
    Clipboard.SetText (MachineIdBox.Text);
    SetStatus ("Machine ID copied.", true);
    }
  catch (COMException)
    {
    // The clipboard can sit owned by another program.
    SetStatus ("The clipboard is busy: select the Machine ID and copy it by hand.", false);
    }
  }

  private void Refresh_Click (object sender, RoutedEventArgs e) => Refresh ();

  // Coming back to the window, check the clipboard for a key you have just copied.
  //
  private void Window_Activated (Object sender, EventArgs e)
  {
  try
    {
    // The clipboard is read on each activation; COMException from a busy clipboard and
    // FormatException from a bad key are swallowed, so the check fails silently.
    if (!Clipboard.ContainsText ())
      return;

    var text  = Clipboard.GetText ();

    // A cheap substring test screens out unrelated clipboard text before the key is parsed.
    if (!text.Contains ("OBRENIX1-", StringComparison.Ordinal))
      return;

    var key  = LicenseKey.Canonical (text);

    // Skips a key already offered or already in the box, so returning to the window does not
    // overwrite the box again with the same key.
    if (key == _lastClipboardKey || KeyBox.Text.Contains (key, StringComparison.Ordinal))
      return;

    _lastClipboardKey  = key;
    KeyBox.Text        = key;

    SetStatus ("A licence key was found on the clipboard. Click Install key.", true);
    }
  catch (Exception ex) when (ex is FormatException or COMException) {}
  }

  private void Install_Click (Object sender, RoutedEventArgs e)
  {
  var key = KeyBox.Text;

  if (String.IsNullOrWhiteSpace (key))
                                                                     {
    SetStatus ("Paste a licence key first.", false);

    return;
                                                                     }

  DecodedKey decoded;

  try
  {
  // Decode throws FormatException for text it cannot read, and that message is shown to the user.
  decoded = LicenseKey.Decode (key);
  }
  catch (FormatException ex)
                                                                     {
    SetStatus ($"Not a licence key: {ex.Message}", false);

    return;
                                                                     }

  // Keys that are not spin-off keys belong to the main OBRENIX program, so they are turned away
  // here.
  if (!decoded.IsSpinOff)
                                                                     {
    SetStatus ("This is an OBRENIX licence key: install it in OBRENIX (Licence...).", false);

    return;
                                                                     }

  // Takes the first product the key covers; none means the key is for a product missing from
  // Products.SpinOffs.
  var product  = Products.SpinOffs.FirstOrDefault (decoded.Covers);

  if (product is null)
                                                                     {
    SetStatus ("This key is for a product this version of the manager does not know. Update the MCP Manager.", false);

    return;
                                                                     }

  // The key is passed as typed in the box, not in its canonical form.
  var result  = new ProductLicense (product).Install (key);

  SetStatus (result.Message, result.Ok);

  // The box is cleared only on success, so a rejected key stays there to be fixed.
  if (result.Ok)
    KeyBox.Clear ();

  // Refresh runs whether or not the install worked, so the rows show the current licence state.
  Refresh ();
  }

  private void SetStatus (String text, Boolean ok)
                                                                     {
  InstallStatus.Text        = text;
  // Every status message shares one text block, and the ok flag only chooses green or red.
  InstallStatus.Foreground  = ok ? Brushes.DarkGreen : Brushes.Firebrick;
                                                                     }
}

// What one register action comes back with: the shape the register window
// shows, with how it went in text, not a code.
//
public sealed class RegisterResultRow
                         {
  /// <summary>
  /// Wraps one ConfigResult so the results list can bind to readable text and a colour.
  /// </summary>
  public RegisterResultRow (ConfigResult r) => Result = r;

  public ConfigResult Result { get; }

  public String Where => Result.Where;

  public String Path => Result.Path;

  /// <summary>
  /// Any status not listed here, including new ones, shows as Failed.
  /// </summary>
  public String StatusText  =>  Result.Status switch
                                  {
                                  RegisterStatus.Registered => "Registered",
                                  RegisterStatus.AlreadyOk  => "Already OK",
                                  RegisterStatus.Repaired   => "Repaired",
                                  RegisterStatus.Skipped    => "Skipped",
                                  _                         => "Failed"
                                  };

  public Brush Colour  =>  Result.Status switch
                                  {
                                  RegisterStatus.Registered or RegisterStatus.AlreadyOk  => Brushes.DarkGreen,
                                  RegisterStatus.Repaired                                => Brushes.DarkOrange,
                                  RegisterStatus.Skipped                                 => Brushes.DimGray,
                                  _                                                      => Brushes.Firebrick
                                  };

  /// <summary>
  /// The backup line appears only when the result has a BackupPath.
  /// </summary>
  public String Details => Result.Path + "\n" + Result.Message + (Result.BackupPath is null ? "" : "\nBackup: " + Result.BackupPath);
}

public partial class RegisterResultsWindow : Window
                                  {
  /// <summary>
  /// The report is kept so Copy_Click can put its full text on the clipboard.
  /// </summary>
  private readonly RegisterReport _report;

  public RegisterResultsWindow (RegisterReport report, String what)
                                                                     {
  InitializeComponent ();

  _report  = report;

  Heading.Text  = $"Register with Claude: {what}" + (Environment.GetEnvironmentVariable ("OBRENIX_MCPMANAGER_TEST_ROOT") is {Length: > 0} root ? $" (test run: configs under {root})" : "");

  Results.ItemsSource = report.Configs.Select (c => new RegisterResultRow (c)).ToList ();

  // Server problems are joined with two spaces, and the line is collapsed when there are none.
  Problems.Text        = report.ServerProblems.Count > 0 ? "Not registered: " + String.Join ("  ", report.ServerProblems) : "";
  Problems.Visibility  = report.ServerProblems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

  Restart.Text  = report.AnyChanged ? "Restart Claude Desktop to load the servers: right-click the Claude icon in the taskbar tray and choose Quit (closing the window is not enough), then start it again. Start a new Claude Code session too."
                                    : "Nothing was changed, so Claude does not need restarting.";
                                                                     }

  private void Copy_Click (Object sender, RoutedEventArgs e)
  {
  try
    {
    Clipboard.SetText (_report.ToText ());
    }
  catch (COMException)
    {
    MessageBox.Show (this, "The clipboard is busy: try again.", Title);
    }
  }

  private void OpenFolder_Click (Object sender, RoutedEventArgs e)
  {
  // Uses the selected row, or else the first row, so the button works with no selection; with no
  // rows at all it reports a missing folder.
  var row = Results.SelectedItem as RegisterResultRow ?? (Results.ItemsSource as IEnumerable <RegisterResultRow>)?.FirstOrDefault ();

  // GetDirectoryName returns null for a root path, and the folder must also exist before Explorer
  // is started.
  if (row is null || Path.GetDirectoryName (row.Path) is not {} folder || !Directory.Exists (folder))
                                                                     {
    MessageBox.Show (this, "That folder does not exist.", Title);

    return;
                                                                     }

  try
    {
    // The folder is quoted so paths with spaces reach Explorer as one argument.
    Process.Start (new ProcessStartInfo ("explorer.exe", $"\"{folder}\"") {UseShellExecute = true});
    }
  catch (Win32Exception ex)
    {
    MessageBox.Show (this, ex.Message, Title);
    }
  }

  private void Close_Click (Object sender, RoutedEventArgs e) => Close ();
}
