/*
 * Runs Api against a backend process started per test. The tests cover register, login and me with
 * right and wrong credentials, the null and false results when nothing answers, and how scan and
 * threat events show up in stats and history. Api.Token is static, so each test sets it itself.
 */
using BelriVia;

namespace EllefenGuard.Tests;

public class ApiTests
{
    internal static string NewEmail() => $"{Guid.NewGuid():N}@example.org";

    [Fact]
    public async Task RegisterLoginAndMe()
    {
        using var backend = new Backend();
        var email = NewEmail();
        var registered = await Api.RegisterAsync(email, "geheim1");
        Assert.Equal(email, registered?.email);
        // A second registration with the same address is refused, which Api reports as null.
        Assert.Null(await Api.RegisterAsync(email, "anderes1"));
        Assert.Null(await Api.LoginAsync(email, "falsch1"));
        Assert.Null(await Api.LoginAsync(NewEmail(), "geheim1"));

        var login = await Api.LoginAsync(email, "geheim1");
        // With Token cleared, me gets no Bearer header and must fail.
        Api.Token = null;
        Assert.Null(await Api.MeAsync());
        Api.Token = login!.token;
        var me = await Api.MeAsync();
        Assert.NotNull(me);
        Assert.Null(me.license_type);
        Assert.Null(me.license_expires);
    }

    [Fact]
    public async Task UnreachableBackendGivesNull()
    {
        // The test expects nothing to accept connections here, so SendAsync's catch yields null
        // for the read and false for the post.
        Environment.SetEnvironmentVariable("ELLEFENGUARD_API", "http://127.0.0.1:9/");
        try
        {
            Assert.Null(await Api.LoginAsync(NewEmail(), "geheim1"));
            Assert.False(await Api.AddEventAsync("scan", "x"));
        }
        finally { Environment.SetEnvironmentVariable("ELLEFENGUARD_API", null); }
    }

    [Fact]
    public async Task ScanEventAndThreatShowInStatsAndHistory()
    {
        using var backend = new Backend();
        Api.Token = (await Api.RegisterAsync(NewEmail(), "geheim1"))!.token;
        Assert.Null((await Api.StatsAsync())!.last_scan);

        Assert.True(await Api.AddEventAsync("scan", "Schnellscan abgeschlossen – 1 Bedrohungen"));
        Assert.True(await Api.ReportThreatAsync(new ScanHit("/tmp/eicar.com", "EICAR-Test-File") { Action = "quarantined" }));

        var stats = await Api.StatsAsync();
        Assert.Equal(1, stats!.threats);
        Assert.True(DateTime.TryParse(stats.last_scan, out _));
        var events = await Api.EventsAsync();
        // History is newest first, so the threat reported after the scan comes first.
        Assert.Equal(["threat", "scan"], events!.Select(e => e.type));
        Assert.Contains("EICAR-Test-File", events![0].message);
    }
}
