/*
 * Asserts that all three DriverService checks return false and that InstallAsync fails with a
 * message containing the install-log path.
 */
using BelriVia;

namespace EllefenGuard.Tests;

public class DriverServiceTests
{
    [Fact]
    public async Task WithoutWindowsToolsChecksAreFalseAndInstallFails()
    {
        Assert.False(DriverService.IsInstalled());
        Assert.False(DriverService.IsLoadedInFilterManager());
        Assert.False(DriverService.IsTestSigningEnabled());
        var (ok, message) = await DriverService.InstallAsync();
        Assert.False(ok);
        Assert.Contains(@"C:\ProgramData\EllefenGuard\install-driver.log", message);
    }
}
