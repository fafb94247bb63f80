/*
 * Runs the main window of a desktop protection client and ties a real-time file watcher, a tray
 * icon and the dashboard panels to backend calls through Api, driver checks through DriverService,
 * registry reads, and scans through Scanner and Quarantine. On load it shows the version, starts
 * loading signatures, enables the watcher and fills the dashboard. Each action that changes
 * protection ends with CheckStatuses, so the status cards show the new state. While _closeToTray
 * is true, closing or minimizing only hides the window to the tray. The tray exit entry and Logout
 * clear that flag so Close really ends the window and disposes the icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Microsoft.Win32;
using System.Reflection;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace BelriVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Token source of the running scan. StartScanAsync cancels the previous one before replacing
    /// it, so starting any scan cancels one still in progress.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Created by SetupTray inside the constructor, before any handler that uses it with the
    /// null-forgiving operator can run.
    /// </summary>
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// While true, the Closing handler cancels the close and hides the window instead.
    /// </summary>
    private bool _closeToTray = true;
    /// <summary>
    /// The single user-mode watcher: ToggleProtection and ToggleWatcher both flip this same
    /// instance, and CheckStatuses reads its IsEnabled.
    /// </summary>
    private RealtimeWatcher _watcher = new();
    /// <summary>
    /// Null means the process list is off; ToggleProcessGuard uses this null check as its on/off
    /// state.
    /// </summary>
    private System.Timers.Timer? _procTimer;


    public MainWindow()
    {
        InitializeComponent();
        // The window icon is optional; if the file is missing the window keeps its default icon.
        var ico = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sayfeguard.ico");
        if (System.IO.File.Exists(ico)) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico));
        SetupTray();
        _watcher.ThreatDetected += hit =>
        {
            // Fire-and-forget: the discard lets the UI update run without waiting on the backend,
            // and a failed post is not observed here.
            _ = Api.AddEventAsync("threat", $"Echtzeit: {hit.FilePath} ({hit.ThreatName})");
            // Controls and the tray icon are touched only through the Dispatcher, so the handler
            // works whichever thread raises ThreatDetected.
            Dispatcher.Invoke(() =>
            {
                Log("Echtzeit-Block: " + hit.FilePath);
                _tray!.ShowBalloonTip(1500, "EllefenGuard", "Bedrohung blockiert: " + hit.ThreatName, Forms.ToolTipIcon.Warning);
                CheckStatuses();
            });
        };

        Loaded += async (s, e) =>
        {
            VersionLabel.Text = "v" + GetAppVersion();
            // Not awaited, so the watcher is enabled and the dashboard loads without waiting for
            // the signatures to finish loading.
            Scanner.LoadSignaturesAsync();
            _watcher.SetEnabled(true);
            await LoadDashboardAsync();
        };
        StateChanged += (s, e) =>
        {
            // Minimizing hides the window from the taskbar only while close-to-tray is active;
            // otherwise it minimizes normally.
            if (WindowState == WindowState.Minimized && _closeToTray)
            {
                Hide();
                _tray!.ShowBalloonTip(1500, "EllefenGuard", "Läuft im Hintergrund weiter.", Forms.ToolTipIcon.Info);
            }
        };
        Closing += (s, e) =>
        {
            if (_closeToTray)
            {
                // Cancelling the close keeps the window object and the watcher alive, so the tray
                // entries can show it again.
                e.Cancel = true;
                Hide();
                _tray!.Visible = true;
            }
            else _tray!.Dispose();
        };
    }

    private string GetAppVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // If the assembly has no version, each part formats as empty and the result is "..".
        return $"{v?.Major}.{v?.Minor}.{v?.Build}";
    }

    private void SetupTray()
    {
        var trayIco = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sayfeguard-tray.ico");
        _tray = new Forms.NotifyIcon
        {
            Icon = System.IO.File.Exists(trayIco) ? new Drawing.Icon(trayIco) : Drawing.SystemIcons.Shield,
            Visible = true,
            Text = "EllefenGuard",
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        // Show alone would bring back a hidden minimized window still minimized, so the state is
        // reset to Normal before activating.
        _tray.ContextMenuStrip.Items.Add("Öffnen", null, (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); });
        // Goes through StartScanAsync like the buttons, so it cancels any running scan, but it
        // does not switch to the scan page.
        _tray.ContextMenuStrip.Items.Add("Schnellscan", null, async (s, e) => await StartScanAsync(Scanner.QuickScanAsync, "Schnellscan"));
        // The flag is cleared first so the Closing handler disposes the tray icon instead of
        // hiding the window.
        _tray.ContextMenuStrip.Items.Add("Beenden", null, (s, e) => { _closeToTray = false; Close(); });
        _tray.DoubleClick += (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); };
    }

    private async Task LoadDashboardAsync()
    {
        try
        {
            // The locally known email is shown at once, before the awaited server calls fill in
            // the rest.
            UserLabel.Text = App.CurrentUserEmail ?? "...";
            AccountEmail.Text = App.CurrentUserEmail ?? "...";
            var me = await Api.MeAsync();
            if (me != null)
            {
                // "lifetime" becomes "Lifetime", a null type becomes "Free", and any other value
                // is shown as it came.
                LicenseLabel.Text = me.license_type == "lifetime" ? "Lifetime" : (me.license_type ?? "Free");
                // Takes the first ten characters, which assumes a date string with a yyyy-MM-dd
                // prefix. A shorter value throws into the catch below and skips the rest of the
                // dashboard.
                if (me.license_expires != null) LicenseLabel.Text += " bis " + me.license_expires.Substring(0, 10);
            }
            var stats = await Api.StatsAsync();
            if (stats != null)
            {
                ThreatsLabel.Text = stats.threats.ToString();
                if (!string.IsNullOrEmpty(stats.last_scan)) {
                    // A parsable timestamp is reformatted to minutes; otherwise the first ten
                    // characters are shown as they are.
                    LastScanDate.Text = DateTime.TryParse(stats.last_scan, out var dt) ? dt.ToString("yyyy-MM-dd HH:mm") : stats.last_scan.Substring(0, 10);
                    ScanSummary.Text = "Letzter Scan abgeschlossen";
                }
            }
            // Any exception in the steps above skips the events and status refresh and is only
            // written to the log.
            await LoadEventsAsync();
            CheckStatuses();
        }
        catch (Exception ex) { Log("Dashboard-Fehler: " + ex.Message); }
    }

    private async Task LoadEventsAsync()
    {
        try
        {
            // Awaited before the panel is cleared, so a failing call leaves the old history
            // entries in place; the empty catch hides the error.
            var events = await Api.EventsAsync();
            HistoryStack.Children.Clear();
            // Both a null and an empty result show the same placeholder.
            if (events == null || events.Length == 0) { HistoryStack.Children.Add(new TextBlock { Text = "Keine Ereignisse", Foreground = Brushes.Gray }); return; }
            foreach (var ev in events)
            {
                var card = new Border { Background = new SolidColorBrush(Color.FromRgb(20, 20, 32)), CornerRadius = new CornerRadius(12), BorderBrush = new SolidColorBrush(Color.FromRgb(36,36,54)), BorderThickness = new Thickness(1), Padding = new Thickness(14), Margin = new Thickness(0,0,0,8) };
                card.Child = new TextBlock { Text = "[" + ev.type + "] " + ev.message, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap };
                HistoryStack.Children.Add(card);
            }
        }
        catch {}
    }

    private void CheckStatuses()
    {
        // Branch priority is driver installed and loaded, then watcher on, then driver only
        // installed, then neither. For example, an installed but unloaded driver with the watcher
        // on shows "User-Mode", not "Installiert".
        bool driverInstalled = DriverService.IsInstalled();
        bool driverLoaded = DriverService.IsLoadedInFilterManager();
        bool testSigning = DriverService.IsTestSigningEnabled();
        bool watcherOn = _watcher.IsEnabled;
        if (driverInstalled && driverLoaded) { DriverLabel.Text = "Aktiv"; DriverLabel.Foreground = new SolidColorBrush(Colors.LimeGreen); DriverDetail.Text = "Kernel-Minifilter geladen"; StatusBig.Text = "Aktiv"; StatusBig.Foreground = new SolidColorBrush(Colors.LimeGreen); StatusDetail.Text = "Kernel-Minifilter + Echtzeitscan aktiv"; }
        else if (watcherOn) { DriverLabel.Text = "User-Mode"; DriverLabel.Foreground = new SolidColorBrush(Colors.Cyan); DriverDetail.Text = "Echtzeitschutz ohne Kernel-Treiber. TestSigning: " + (testSigning ? "An" : "Aus / Secure Boot blockiert"); StatusBig.Text = "Aktiv"; StatusBig.Foreground = new SolidColorBrush(Colors.LimeGreen); StatusDetail.Text = "Echtzeitschutz aktiv (User-Mode Watcher)"; }
        else if (driverInstalled) { DriverLabel.Text = "Installiert"; DriverLabel.Foreground = new SolidColorBrush(Colors.Orange); DriverDetail.Text = "Treiber installiert, aber nicht geladen. TestSigning: " + (testSigning ? "An" : "Aus / Secure Boot blockiert"); StatusBig.Text = "Eingeschränkt"; StatusBig.Foreground = new SolidColorBrush(Colors.Orange); StatusDetail.Text = "Treiber nicht aktiv"; }
        else { DriverLabel.Text = "Fehlt"; DriverLabel.Foreground = new SolidColorBrush(Colors.Red); DriverDetail.Text = "Kein Treiber / User-Mode Watcher aus. TestSigning: " + (testSigning ? "An" : "Aus / Secure Boot blockiert"); StatusBig.Text = "Inaktiv"; StatusBig.Foreground = new SolidColorBrush(Colors.Red); StatusDetail.Text = "Kein Echtzeitschutz"; }
        // Unlike the driver card, the firewall and autostart cards are refreshed on every path.
        var (fwOn, fwDetail) = GetFirewallStatus();
        FirewallLabel.Text = fwOn ? "An" : "Aus"; FirewallLabel.Foreground = fwOn ? new SolidColorBrush(Colors.LimeGreen) : new SolidColorBrush(Colors.Orange); FirewallDetail.Text = fwDetail;
        bool autostart = IsAutostartEnabled();
        AutostartLabel.Text = autostart ? "An" : "Aus"; AutostartLabel.Foreground = autostart ? new SolidColorBrush(Colors.LimeGreen) : new SolidColorBrush(Colors.Gray); AutostartDetail.Text = autostart ? "Startet mit Windows" : "Startet nicht automatisch";
    }

    private (bool on, string detail) GetFirewallStatus()
    {
        try
        {
            // Reads only the standard profile, although EnableFirewall switches on all profiles.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");
            // A missing key or value, or a value that is not a DWORD, gives null and counts as
            // off. Only an exception yields "Unbekannt".
            var val = key?.GetValue("EnableFirewall") as int?;
            return (val == 1, "Standardprofil");
        }
        catch { return (false, "Unbekannt"); }
    }

    private bool IsAutostartEnabled()
    {
        // Only the presence of an "EllefenGuard" value under the current user's Run key counts;
        // its command text is not checked.
        try { using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return key?.GetValue("EllefenGuard") != null; }
        catch { return false; }
    }

    /// <summary>
    /// Calls the parameterless Window.DragMove, not itself; dragging is skipped while maximized.
    /// </summary>
    private void DragMove(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left && WindowState != WindowState.Maximized) DragMove(); }
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeRestore(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    /// <summary>
    /// Unlike the Closing handler, this only hides the window and does not change _closeToTray.
    /// </summary>
    private void CloseToTray(object sender, RoutedEventArgs e) { Hide(); _tray!.ShowBalloonTip(1200, "EllefenGuard", "Im Hintergrund aktiv", Forms.ToolTipIcon.Info); }
    /// <summary>
    /// Goes through Dispatcher.Invoke so it can be called from background threads; each message is
    /// appended after a newline.
    /// </summary>
    private void Log(string msg) => Dispatcher.Invoke(() => LogBox.Text += "\n" + msg);

    private void NavClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            string? page = btn.Tag?.ToString();
            // An unknown tag is shown as the title and collapses every page, because none of the
            // comparisons below match.
            HeaderTitle.Text = page switch { "Status" => "Dashboard", "Scan" => "Scan & Schutz", "History" => "Verlauf", "Tools" => "Tools", "Account" => "Konto", _ => page };
            PageStatus.Visibility = page == "Status" ? Visibility.Visible : Visibility.Collapsed;
            PageScan.Visibility = page == "Scan" ? Visibility.Visible : Visibility.Collapsed;
            PageHistory.Visibility = page == "History" ? Visibility.Visible : Visibility.Collapsed;
            PageTools.Visibility = page == "Tools" ? Visibility.Visible : Visibility.Collapsed;
            PageAccount.Visibility = page == "Account" ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ToggleProtection(object sender, RoutedEventArgs e)
    {
        // Flips the same watcher as ToggleWatcher, but does not update the WatcherToggle button
        // text.
        _watcher.SetEnabled(!_watcher.IsEnabled);
        var state = _watcher.IsEnabled ? "AN" : "AUS";
        System.Windows.MessageBox.Show($"Echtzeitschutz (User-Mode) ist jetzt {state}.", "EllefenGuard");
        Log($"Echtzeitschutz: {state}");
        CheckStatuses();
    }

    private async void TestEicar(object sender, RoutedEventArgs e)
    {
        // Writes the standard EICAR test file to the desktop; protection counts as working if the
        // file is gone half a second later.
        var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "eicar_test.com");
        // An earlier copy is removed first, so a leftover file is not mistaken for one that
        // survived.
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
        try
        {
            System.IO.File.WriteAllText(path, "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            // Gives the watcher or driver time to act on the new file before existence is checked.
            await Task.Delay(500);
            if (System.IO.File.Exists(path))
            {
                System.Windows.MessageBox.Show("EICAR wurde NICHT blockiert.\n\nMögliche Ursachen:\n- Treiber nicht geladen (Button 'Treiber installieren')\n- TestSigning ist aus (nur selbstsignierter Treiber)\n- Windows Defender oder anderer AV hat die Datei zuerst erstellt", "EllefenGuard");
                // The surviving test file is removed so it does not stay on the desktop.
                try { System.IO.File.Delete(path); } catch { }
            }
            else { System.Windows.MessageBox.Show("EICAR wurde blockiert.", "EllefenGuard"); await Api.AddEventAsync("threat", "EICAR blockiert: " + path); }
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("EICAR blockiert: " + ex.Message, "EllefenGuard"); await Api.AddEventAsync("threat", "EICAR blockiert: " + path); }
    }

    private async void InstallDriver(object sender, RoutedEventArgs e)
    {
        var (_, msg) = await DriverService.InstallAsync();
        System.Windows.MessageBox.Show(msg, "EllefenGuard");
        Log(msg);
        CheckStatuses();
    }

    private async void RunQuickScan(object sender, RoutedEventArgs e)
    {
        // Passes the scan nav button so the Scan page is shown via that button's Tag.
        NavClick(NavScan, new RoutedEventArgs());
        await StartScanAsync(Scanner.QuickScanAsync, "Schnellscan");
    }

    private async void RunFullScan(object sender, RoutedEventArgs e)
    {
        await StartScanAsync(Scanner.FullScanAsync, "Vollständiger Scan");
    }

    private async Task StartScanAsync(Func<IProgress<ScanProgress>, CancellationToken, Task<List<ScanHit>>> scan, string name)
    {
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        // The Progress is created on the UI thread, so its callback updates the controls there
        // even while the scan runs elsewhere.
        var progress = new Progress<ScanProgress>(p =>
        {
            ScanProgress.Maximum = p.Total;
            // Clamped so a Scanned count above Total cannot push the bar past its Maximum.
            ScanProgress.Value = Math.Min(p.Scanned, p.Total);
            ScanText.Text = p.Phase == "done" ? $"{name} abgeschlossen – {p.Threats} Bedrohungen" : $"{name}: {p.CurrentFile}";
        });
        try
        {
            ScanProgress.Value = 0;
            ScanText.Text = $"{name} startet...";
            var hits = await scan(progress, _scanCts.Token);
            if (hits.Count > 0)
            {
                // Hits are handled one at a time: each is marked quarantined, moved, then
                // reported. An exception stops the remaining hits and goes to the generic error
                // catch.
                foreach (var h in hits) { h.Action = "quarantined"; await Quarantine.QuarantineFileAsync(h); await Api.ReportThreatAsync(h); }
                System.Windows.MessageBox.Show($"{hits.Count} Bedrohung(en) erkannt und in Quarantäne verschoben.", "EllefenGuard");
            }
            else
            {
                System.Windows.MessageBox.Show("Keine Bedrohungen gefunden.", "EllefenGuard");
            }
            await Api.AddEventAsync("scan", $"{name} abgeschlossen – {hits.Count} Bedrohungen");
            // Reloading the dashboard also refreshes the threat count, last-scan date and history
            // from the backend.
            await LoadDashboardAsync();
        }
        catch (OperationCanceledException) { ScanText.Text = "Scan abgebrochen"; }
        catch (Exception ex) { System.Windows.MessageBox.Show("Scan-Fehler: " + ex.Message, "EllefenGuard"); }
    }

    private async void CheckUpdate(object sender, RoutedEventArgs e)
    {
        UpdateStatus.Text = "Suche...";
        // The status text is always shown; the dialog appears only when an update is available and
        // its info is present.
        var (info, available, status) = await Updater.CheckAsync();
        UpdateStatus.Text = status;
        if (available && info != null)
        {
            var r = System.Windows.MessageBox.Show("Update auf " + info.version + " verfügbar. Jetzt herunterladen?", "EllefenGuard", MessageBoxButton.YesNo);
            // The percentage is formatted with no decimals, so 42.7 shows as "Download 43%...".
            if (r == MessageBoxResult.Yes) { UpdateStatus.Text = "Download..."; var prog = new Progress<double>(p => UpdateStatus.Text = $"Download {p:0}%..."); var (_, msg) = await Updater.DownloadAndRunAsync(info, prog); UpdateStatus.Text = msg; }
        }
    }

    private void Logout(object sender, RoutedEventArgs e)
    {
        // The session is cleared in App before the login window opens, so it starts without the
        // old token.
        App.IsLoggedIn = false; App.CurrentUserToken = null; App.CurrentUserEmail = null;
        // Clearing the flag makes Close really close this window and dispose the tray icon.
        new LoginWindow().Show(); _closeToTray = false; Close();
    }

    private void ToggleWatcher(object sender, RoutedEventArgs e)
    {
        _watcher.SetEnabled(!_watcher.IsEnabled);
        WatcherToggle.Content = _watcher.IsEnabled ? "Watcher stoppen" : "Watcher starten";
        Log(_watcher.IsEnabled ? "Ordner-Watcher aktiv" : "Ordner-Watcher gestoppt");
        CheckStatuses();
    }

    private async void EnableFirewall(object sender, RoutedEventArgs e)
    {
        // The "runas" verb needs UseShellExecute and asks for elevation; a refused elevation
        // prompt throws and is caught below.
        var psi = new ProcessStartInfo("netsh", "advfirewall set allprofiles state on") { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
        // WaitForExit runs on a pool thread so the UI stays responsive; the log line is sent back
        // through the Dispatcher.
        await Task.Run(() =>
        {
            try { Process.Start(psi)?.WaitForExit(); }
            catch (Exception ex) { Dispatcher.Invoke(() => Log("Firewall: " + ex.Message)); }
        });
        // Runs even if netsh failed, so the card shows the real registry state afterwards.
        CheckStatuses();
        System.Windows.MessageBox.Show("Firewall-Status aktualisiert.", "EllefenGuard");
    }

    private async void LoadQuarantine(object sender, RoutedEventArgs e)
    {
        try
        {
            var items = await Quarantine.ListAsync();
            QuarantineStack.Children.Clear();
            // Each entry shows only the original file name and the time it was quarantined.
            foreach (var it in items)
            {
                var card = new Border { Background = new SolidColorBrush(Color.FromRgb(20, 20, 32)), CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(Color.FromRgb(36, 36, 54)), BorderThickness = new Thickness(1), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
                card.Child = new TextBlock { Text = $"{Path.GetFileName(it.OriginalPath)}\n{it.QuarantinedAt:yyyy-MM-dd HH:mm}", Foreground = Brushes.White, FontSize = 12 };
                QuarantineStack.Children.Add(card);
            }
            if (!items.Any()) QuarantineStack.Children.Add(new TextBlock { Text = "Quarantäne ist leer", Foreground = Brushes.Gray });
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Quarantäne-Fehler: " + ex.Message, "EllefenGuard"); }
    }

    private void ToggleProcessGuard(object sender, RoutedEventArgs e)
    {
        // A second click stops and disposes the timer, and clears it so the next click starts a
        // new one.
        if (_procTimer != null)
        {
            _procTimer.Stop(); _procTimer.Dispose(); _procTimer = null;
            ProcessToggle.Content = "Prozessschutz starten";
            Log("Prozessschutz gestoppt");
            return;
        }
        // Elapsed first fires 30000 ms (30 s) after Start, so the list stays empty for the first
        // half minute.
        _procTimer = new System.Timers.Timer(30000);
        _procTimer.Elapsed += async (s, ev) =>
        {
            // Runs on a timer thread; names are gathered and sorted there, and only the UI update
            // goes through the Dispatcher.
            var procs = System.Diagnostics.Process.GetProcesses().Select(p => p.ProcessName).Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n).ToList();
            await Dispatcher.InvokeAsync(() =>
            {
                ProcessStack.Children.Clear();
                // Shows only the first 40 names in alphabetical order; processes with several
                // instances appear once per instance.
                foreach (var n in procs.Take(40)) ProcessStack.Children.Add(new TextBlock { Text = n, Foreground = Brushes.White, FontSize = 12 });
            });
        };
        _procTimer.Start();
        ProcessToggle.Content = "Prozessschutz stoppen";
        Log("Prozessschutz Demo aktiv (30 s)");
    }
}
