/*
 * One scan progress report: counts, the current file and the phase, which is "scan" or "done".
 */
namespace BelriVia
{
    public record ScanProgress(int Total, int Scanned, int Threats, string CurrentFile, string Phase);
}
