/*
 * Recognizes known files by SHA-256: signatures.txt beside the app maps hex hashes to threat
 * names, and CheckFileAsync hashes a file and looks its hash up. Quick and full scans first
 * collect every file under their roots and then check the files one by one on the thread pool.
 * They report progress after each file and once more when done. The signature table is read into
 * one shared task, either early through LoadSignaturesAsync or on the first check.
 */
using System.IO;
using System.Security.Cryptography;

namespace BelriVia
{
    public static class Scanner
    {
        /// <summary>
        /// Sharing the task lets a check await a read that is already running; a failed read stays
        /// cached, so later checks rethrow its error until LoadSignaturesAsync replaces it.
        /// </summary>
        private static Task<Dictionary<string, string>>? _signatures;

        /// <summary>
        /// Skipping reparse points keeps the walk out of link loops, and IgnoreInaccessible skips
        /// folders that deny access instead of aborting the walk.
        /// </summary>
        private static readonly EnumerationOptions Walk = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        public static Task LoadSignaturesAsync() => _signatures = ReadSignaturesAsync();

        private static async Task<Dictionary<string, string>> ReadSignaturesAsync()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "signatures.txt");
            var signatures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in await File.ReadAllLinesAsync(path))
            {
                // For example, "AB12 Some Name" gives the key AB12 and the name "Some Name". A
                // line without a name is ignored, and a repeated hash keeps its last name.
                var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2) signatures[parts[0]] = parts[1];
            }
            return signatures;
        }

        internal static string[] UserFolders() =>
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
        ];

        public static Task<List<ScanHit>> QuickScanAsync(IProgress<ScanProgress> progress, CancellationToken ct) =>
            ScanAsync([.. UserFolders(), Path.GetTempPath()], progress, ct);

        public static Task<List<ScanHit>> FullScanAsync(IProgress<ScanProgress> progress, CancellationToken ct) =>
            ScanAsync(DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName),
                progress, ct);

        private static Task<List<ScanHit>> ScanAsync(IEnumerable<string> roots, IProgress<ScanProgress> progress, CancellationToken ct) =>
            Task.Run(async () =>
            {
                var files = new List<string>();
                foreach (var root in roots.Where(Directory.Exists))
                    foreach (var file in Directory.EnumerateFiles(root, "*", Walk))
                    {
                        ct.ThrowIfCancellationRequested();
                        files.Add(file);
                    }

                var hits = new List<ScanHit>();
                for (var i = 0; i < files.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (await CheckFileAsync(files[i], ct) is { } hit) hits.Add(hit);
                    // Scanned counts from 1: with 2 files, the reports say 1 and then 2, followed
                    // by the done report with an empty current file.
                    progress.Report(new ScanProgress(files.Count, i + 1, hits.Count, files[i], "scan"));
                }
                progress.Report(new ScanProgress(files.Count, files.Count, hits.Count, "", "done"));
                return hits;
            }, ct);

        public static async Task<ScanHit?> CheckFileAsync(string path, CancellationToken ct = default)
        {
            var signatures = await (_signatures ??= ReadSignaturesAsync());
            try
            {
                // Sharing read-write and delete lets files that other processes hold open still be
                // hashed; locked or vanished files fall into the catch and count as clean.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                return signatures.TryGetValue(hash, out var name) ? new ScanHit(path, name) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}
