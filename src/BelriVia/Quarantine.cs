/*
 * Moves a flagged file into a per-user folder under local app data, where it is stored XOR-encoded
 * as <id>.bin next to an <id>.json record of its original path, threat name and time. ListAsync
 * reads those records back newest first. QuarantineFileAsync moves the file under a random id
 * first, then writes both outputs and deletes the moved copy. If any of that fails, it removes the
 * outputs and moves the file back.
 */
using System.IO;
using System.Text.Json;

namespace BelriVia
{
    public static class Quarantine
    {
        public record Entry(string OriginalPath, string ThreatName, DateTime QuarantinedAt);

        private const byte Key = 0xA5;

        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "EllefenGuard", "Quarantine");

        public static async Task<bool> QuarantineFileAsync(ScanHit hit)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var id = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
                File.Move(hit.FilePath, id);
                try
                {
                    var bytes = await File.ReadAllBytesAsync(id);
                    // XOR with one byte is its own inverse, so applying it again restores the
                    // content; for example, 0x41 becomes 0xE4 and then 0x41 again.
                    for (var i = 0; i < bytes.Length; i++) bytes[i] ^= Key;
                    await File.WriteAllBytesAsync(id + ".bin", bytes);
                    var entry = new Entry(hit.FilePath, hit.ThreatName, DateTime.Now);
                    await File.WriteAllTextAsync(id + ".json", JsonSerializer.Serialize(entry));
                    File.Delete(id);
                }
                catch
                {
                    File.Delete(id + ".bin");
                    File.Delete(id + ".json");
                    File.Move(id, hit.FilePath);
                    throw;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        public static async Task<List<Entry>> ListAsync()
        {
            var entries = new List<Entry>();
            if (!Directory.Exists(Folder)) return entries;
            // Only the .json records are read; a record that deserializes to null is skipped, but
            // malformed JSON throws out of ListAsync.
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
                if (JsonSerializer.Deserialize<Entry>(await File.ReadAllTextAsync(file)) is { } entry) entries.Add(entry);
            return entries.OrderByDescending(e => e.QuarantinedAt).ToList();
        }
    }
}
