/*
 * Tests the updater against a backend configured with a version and an installer file. A newer
 * version is found and downloaded byte for byte into temp with progress from 0 to 100, and a URL
 * on another host name fails. An equal version, or no configured update, is reported as not
 * available.
 */
using BelriVia;

namespace EllefenGuard.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task NewerVersionIsDownloaded()
    {
        using var home = new TempHome();
        var installer = Path.Combine(home.Root, "setup.bin");
        // The 200000 bytes take three 81920-byte reads, so progress also passes through values
        // between 0 and 100.
        File.WriteAllBytes(installer, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        using var backend = new Backend(("UPDATE_VERSION", "99.1.0"), ("UPDATE_FILE", installer));
        Api.Token = (await Api.RegisterAsync(ApiTests.NewEmail(), "geheim1"))!.token;

        var (info, available, status) = await Updater.CheckAsync();
        Assert.True(available);
        Assert.Contains("99.1.0", status);

        var progress = new Collect<double>();
        var (_, message) = await Updater.DownloadAndRunAsync(info!, progress);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(home.Temp, "EllefenGuard-Setup-99.1.0.exe")));
        Assert.Equal([0.0, 100.0], new[] { progress.Items[0], progress.Items[^1] });
        Assert.Contains("heruntergeladen", message);

        // This is the same server under another host name: no token is sent, api/me refuses, and
        // the download fails.
        var otherHost = Api.BaseAddress.ToString().Replace("127.0.0.1", "localhost");
        (_, message) = await Updater.DownloadAndRunAsync(new Updater.UpdateInfo("99.1.1", otherHost + "api/me"), progress);
        Assert.StartsWith("Download fehlgeschlagen", message);
    }

    [Fact]
    public async Task RunningVersionOrNoUpdateIsNotAvailable()
    {
        using var home = new TempHome();
        var installer = Path.Combine(home.Root, "setup.bin");
        File.WriteAllText(installer, "setup");
        using (new Backend(("UPDATE_VERSION", "1.0.0.0"), ("UPDATE_FILE", installer)))
        {
            var (info, available, status) = await Updater.CheckAsync();
            Assert.False(available);
            Assert.Equal("1.0.0.0", info?.version);
            Assert.Contains("aktuell", status);
        }
        // Without settings, api/update answers not found, which ReadAsync turns into null.
        using (new Backend())
        {
            var (info, available, status) = await Updater.CheckAsync();
            Assert.False(available);
            Assert.Null(info);
            Assert.Contains("fehlgeschlagen", status);
        }
    }
}
