/*
 * Asks the backend's api/update for a version and a download URL and compares that version with
 * the running assembly's. On request, it streams the installer into the temp folder and starts it
 * through the shell. Both methods report their outcome as German user-facing text rather than
 * throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace BelriVia
{
    public static class Updater
    {
        public record UpdateInfo(string version, string url);

        private static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

        public static async Task<(UpdateInfo? info, bool available, string status)> CheckAsync()
        {
            var info = await Api.ReadAsync<UpdateInfo>(HttpMethod.Get, "api/update");
            if (info == null || !Version.TryParse(info.version, out var latest))
                return (null, false, "Update-Prüfung fehlgeschlagen. Server nicht erreichbar oder keine Version gefunden.");
            return latest > CurrentVersion
                ? (info, true, $"Neue Version {info.version} verfügbar.")
                : (info, false, $"EllefenGuard ist aktuell (v{CurrentVersion.ToString(3)}).");
        }

        public static async Task<(bool ok, string message)> DownloadAndRunAsync(UpdateInfo info, IProgress<double> progress)
        {
            var path = Path.Combine(Path.GetTempPath(), $"EllefenGuard-Setup-{info.version}.exe");
            try
            {
                // Reading headers only lets the body be copied in chunks rather than buffered
                // whole.
                using var res = await Api.SendAsync(HttpMethod.Get, info.url, completion: HttpCompletionOption.ResponseHeadersRead);
                if (res is not { IsSuccessStatusCode: true }) return (false, "Download fehlgeschlagen.");
                var total = res.Content.Headers.ContentLength;
                await using var source = await res.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                progress.Report(0);
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // A percentage is reported only when the length is known and non-zero; for
                    // example, 81920 of 200000 bytes reports 40.96. Otherwise only 0 and 100 are
                    // reported.
                    if (total > 0) progress.Report(100.0 * done / total.Value);
                }
                progress.Report(100);
            }
            catch (Exception ex) { return (false, "Download fehlgeschlagen: " + ex.Message); }
            // The launch is kept apart from the download, so that a failed start still tells the
            // user the path of the saved installer.
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return (true, $"Update {info.version} heruntergeladen, Installer gestartet.");
            }
            catch (Exception ex) { return (false, $"Update heruntergeladen ({path}), Installer konnte nicht gestartet werden: {ex.Message}"); }
        }
    }
}
