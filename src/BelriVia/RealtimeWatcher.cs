/*
 * Watches the Desktop and Downloads trees and, for each file that is created, changed or renamed,
 * hashes it through Scanner and quarantines a match. ThreatDetected is raised only when the
 * quarantine succeeded. SetEnabled disposes every existing watcher first, so repeated calls never
 * stack handlers.
 */
using System.IO;

namespace BelriVia
{
    public class RealtimeWatcher
    {
        private readonly List<FileSystemWatcher> _watchers = new();

        public event Action<ScanHit>? ThreatDetected;

        public bool IsEnabled { get; private set; }

        public void SetEnabled(bool enabled)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            IsEnabled = enabled;
            if (!enabled) return;
            foreach (var folder in Scanner.UserFolders().Where(Directory.Exists))
            {
                var w = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                w.Created += OnFile;
                w.Changed += OnFile;
                w.Renamed += OnFile;
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
        }

        /// <summary>
        /// This is async void, so the catch is what keeps an exception from escaping onto a
        /// thread-pool thread and ending the process.
        /// </summary>
        private async void OnFile(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (await Scanner.CheckFileAsync(e.FullPath) is not { } hit) return;
                hit.Action = "quarantined";
                if (await Quarantine.QuarantineFileAsync(hit)) ThreatDetected?.Invoke(hit);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }
    }
}
