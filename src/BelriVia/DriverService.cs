/*
 * Detects and installs a file system minifilter driver named EllefenGuard by running Windows
 * command-line tools and searching their text output. Each check method starts a hidden process,
 * reads its standard output and turns any exception into false. InstallAsync first calls
 * TryEnableTestSigning, which checks IsTestSigningEnabled itself. It then runs an elevated
 * PowerShell install script and finally asks the filter manager whether the driver is loaded.
 * Outcomes come back as tuples with a German user-facing message rather than as exceptions.
 */
using System.Diagnostics;
using System.IO;

namespace BelriVia
{
    public static class DriverService
    {
        /// <summary>
        /// Reports whether the service control manager knows a service named EllefenGuard by
        /// matching the name lines in sc query output; if sc cannot be started, the result is
        /// false.
        /// </summary>
        public static bool IsInstalled()
        {
            try
            {
                var psi = new ProcessStartInfo("sc", "query EllefenGuard")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                p.WaitForExit();
                var output = p.StandardOutput.ReadToEnd();
                return output.Contains("SERVICE_NAME: EllefenGuard") ||
                       output.Contains("DISPLAY_NAME: EllefenGuard");
            }
            catch { return false; }
        }

        /// <summary>
        /// A driver can be registered as a service yet not attached, so this checks the filter
        /// manager's list of loaded filters instead, using a plain substring match on the name.
        /// </summary>
        public static bool IsLoadedInFilterManager()
        {
            try
            {
                var psi = new ProcessStartInfo("fltmc", "filters")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                p.WaitForExit();
                var output = p.StandardOutput.ReadToEnd();
                return output.Contains("EllefenGuard");
            }
            catch { return false; }
        }

        public static bool IsTestSigningEnabled()
        {
            try
            {
                var psi = new ProcessStartInfo("bcdedit", "/enum")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                };
                using var p = Process.Start(psi)!;
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A line counts only if it holds both testsigning and Yes, so an entry set to No,
                // or no entry at all, yields false.
                return output.Split('\n').Any(line => line.Contains("testsigning") && line.Contains("Yes"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns ok, whether Secure Boot appears to block the change, and a message. When the
        /// setting is already on, it returns early without any elevation prompt.
        /// </summary>
        public static (bool ok, bool secureBootBlocked, string message) TryEnableTestSigning()
        {
            try
            {
                if (IsTestSigningEnabled())
                    return (true, false, "TestSigning ist bereits aktiviert.");

                var errFile = Path.Combine(Path.GetTempPath(), "EllefenGuard-bcdedit.err");
                // Elevation through the runas verb needs UseShellExecute, which rules out
                // redirecting streams. So cmd writes stderr to a temp file, which is read back
                // after exit.
                var psi = new ProcessStartInfo("cmd.exe", $"/c bcdedit /set testsigning on 2> \"{errFile}\"")
                {
                    UseShellExecute        = true,
                    WindowStyle            = ProcessWindowStyle.Hidden,
                    Verb                   = "runas"
                };
                using var p = Process.Start(psi)!;
                p.WaitForExit();
                var err = File.Exists(errFile) ? File.ReadAllText(errFile) : "";

                // Either a zero exit code or a fresh check that shows the setting on counts as
                // success; the change takes effect only after a reboot.
                if (p.ExitCode == 0 || IsTestSigningEnabled())
                    return (true, false, "TestSigning aktiviert. Ein Neustart ist erforderlich, damit der Treiber lädt.");

                // Secure Boot blockiert bcdedit
                if (err.Contains("Secure Boot") || err.Contains("sicheres Starten") ||
                    err.Contains("protected") || err.Contains("geschützt"))
                {
                    return (false, true,
                        "Secure Boot blockiert TestSigning.\n\n" +
                        "Für die Beta: Secure Boot im BIOS/UEFI deaktivieren und Setup wiederholen.\n" +
                        "Für Produktion: EllefenGuard braucht ein EV-CodeSigning-Zertifikat, damit der Treiber ohne TestSigning lädt.");
                }

                // Any other failure passes the trimmed stderr text on to the caller; it is empty
                // when the temp file was never written.
                return (false, false, $"TestSigning konnte nicht aktiviert werden.\nFehler: {err.Trim()}");
            }
            catch (Exception ex)
            {
                // Process.Start throws when the user declines the elevation prompt, and that case
                // ends up here.
                return (false, false, $"Fehler beim Aktivieren von TestSigning: {ex.Message}");
            }
        }

        /// <summary>
        /// Test signing is enabled before the script runs. Success is judged by whether the filter
        /// is loaded afterwards, not by the script's exit code.
        /// </summary>
        public static async Task<(bool ok, string message)> InstallAsync()
        {
            // Erst TestSigning aktivieren
            var (tsOk, _, tsMsg) = TryEnableTestSigning();
            // The Secure Boot flag from TryEnableTestSigning is discarded here; only its message
            // reaches the caller.
            if (!tsOk)
                return (false, tsMsg + "\n\nLogdatei: C:\\ProgramData\\EllefenGuard\\install-driver.log");

            // The script is expected in a scripts folder next to the application binaries.
            var scriptPath = Path.Combine(AppContext.BaseDirectory, "scripts", "install-driver.ps1");
            if (!File.Exists(scriptPath))
                return (false, $"Install-Script nicht gefunden: {scriptPath}");

            try
            {
                var psi = new ProcessStartInfo("powershell.exe",
                    $"-ExecutionPolicy Bypass -File \"{scriptPath}\"")
                {
                    Verb        = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi);
                if (proc == null)
                    return (false, "Konnte powershell nicht als Admin starten.");

                // WaitForExit blocks, so it runs on a thread pool thread and the awaiting caller's
                // thread stays free.
                await Task.Run(() => proc.WaitForExit());

                // The exit code appears only in the failure message.
                var loaded = IsLoadedInFilterManager();
                var msg = loaded
                    ? "Treiber erfolgreich installiert und geladen."
                    : $"Setup beendet (exit {proc.ExitCode}), aber Treiber ist nicht aktiv.\nLog: C:\\ProgramData\\EllefenGuard\\install-driver.log";
                return (loaded, msg);
            }
            catch (Exception ex)
            {
                return (false, "Treiber-Installationsfehler: " + ex.Message);
            }
        }
    }
}
