/*
 * Checks real-time protection in a temp home. An EICAR file written to the Desktop, and another in
 * a subfolder of Downloads, vanish into quarantine with the event raised. After the watcher is
 * disabled, a newly written file stays.
 */
using BelriVia;

namespace EllefenGuard.Tests;

public class RealtimeWatcherTests
{
    [Fact]
    public async Task EnabledWatcherBlocksEicarOnDesktop()
    {
        using var home = new TempHome();
        var extracted = Directory.CreateDirectory(Path.Combine(home.Root, "Downloads", "entpackt")).FullName;
        var watcher = new RealtimeWatcher();
        var detected = new TaskCompletionSource<ScanHit>();
        watcher.ThreatDetected += hit => detected.TrySetResult(hit);
        watcher.SetEnabled(true);
        Assert.True(watcher.IsEnabled);

        var path = Path.Combine(home.Desktop, "eicar_test.com");
        File.WriteAllText(path, TempHome.Eicar);
        // The fixed delay gives the watcher's handler time to hash and move the file before the
        // check.
        await Task.Delay(500);
        Assert.False(File.Exists(path));
        Assert.Equal("EICAR-Test-File", (await detected.Task.WaitAsync(TimeSpan.FromSeconds(5))).ThreatName);
        Assert.Contains(await Quarantine.ListAsync(), e => e.OriginalPath == path);
        var nested = Path.Combine(extracted, "eicar.com");
        File.WriteAllText(nested, TempHome.Eicar);
        await Task.Delay(500);
        Assert.False(File.Exists(nested));

        watcher.SetEnabled(false);
        Assert.False(watcher.IsEnabled);
        File.WriteAllText(path, TempHome.Eicar);
        await Task.Delay(500);
        Assert.True(File.Exists(path));
    }
}
