/*
 * Runs a quick scan in a temp home and quarantines the EICAR hit. It then checks that quarantining
 * the same hit again fails, that the encoded .bin no longer matches, and that a file too long to
 * read stays in place; a second test cancels before the scan starts.
 */
using BelriVia;

namespace EllefenGuard.Tests;

public class ScannerTests
{
    [Fact]
    public async Task QuickScanFindsEicarAndQuarantineTakesIt()
    {
        using var home = new TempHome();
        var eicar = Path.Combine(home.Temp, "eicar.com");
        File.WriteAllText(eicar, TempHome.Eicar);
        File.WriteAllText(Path.Combine(home.Desktop, "notiz.txt"), "harmlos");
        _ = Scanner.LoadSignaturesAsync();

        var progress = new Collect<ScanProgress>();
        var hit = Assert.Single(await Scanner.QuickScanAsync(progress, CancellationToken.None));
        Assert.Equal(eicar, hit.FilePath);
        Assert.Equal("EICAR-Test-File", hit.ThreatName);
        // Two files exist, the Desktop note and eicar.com in temp, so the last report is 2 of 2
        // with 1 threat.
        Assert.Equal(new ScanProgress(2, 2, 1, "", "done"), progress.Items[^1]);

        Assert.True(await Quarantine.QuarantineFileAsync(hit));
        Assert.False(File.Exists(eicar));
        var entry = Assert.Single(await Quarantine.ListAsync());
        Assert.Equal(eicar, entry.OriginalPath);
        Assert.False(await Quarantine.QuarantineFileAsync(hit));

        // With temp pointed at the quarantine folder, the rescan walks the .bin and .json files:
        // with the note, that makes 3 files, none of which match, because XOR changed the hash.
        Environment.SetEnvironmentVariable("TMPDIR", Quarantine.Folder);
        var rescan = new Collect<ScanProgress>();
        Assert.Empty(await Scanner.QuickScanAsync(rescan, CancellationToken.None));
        Assert.Equal(3, rescan.Items[^1].Total);

        var large = Path.Combine(home.Root, "gross.iso");
        // A file of int.MaxValue + 1 bytes is too long for ReadAllBytesAsync, so quarantine must
        // move it back and add no record.
        using (var stream = File.Create(large)) stream.SetLength(int.MaxValue + 1L);
        Assert.False(await Quarantine.QuarantineFileAsync(new ScanHit(large, "EICAR-Test-File")));
        Assert.True(File.Exists(large));
        Assert.Single(await Quarantine.ListAsync());
    }

    [Fact]
    public async Task CancelledScanThrows()
    {
        using var home = new TempHome();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Scanner.QuickScanAsync(new Collect<ScanProgress>(), new CancellationToken(true)));
    }
}
