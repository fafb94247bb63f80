/*
 * A detected file with its threat name; Action starts as "detected" and callers overwrite it, for
 * example with "quarantined".
 */
namespace BelriVia
{
    public class ScanHit
    {
        public ScanHit(string filePath, string threatName)
        {
            FilePath = filePath;
            ThreatName = threatName;
        }

        public string FilePath { get; }
        public string ThreatName { get; }
        public string Action { get; set; } = "detected";
    }
}
