/*
 * Holds shared test helpers: a backend process wired to Api through ELLEFENGUARD_API, a temporary
 * home that redirects the user's folders, and a progress collector. Each of them changes
 * process-wide state, which is why parallel test runs are switched off for the assembly.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EllefenGuard.Tests;

// Starts the backend stand-in from stubs/ on loopback and points Api at it through ELLEFENGUARD_API.
public sealed class Backend : IDisposable
{
    private readonly Process _process;

    public Backend(params (string name, string value)[] settings)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "EllefenGuardApi.dll");
        // Port 0 lets the server pick a free port; the real address is read from its startup
        // output.
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0") { RedirectStandardOutput = true };
        foreach (var (name, value) in settings) psi.Environment[name] = value;
        _process = Process.Start(psi)!;
        string? line;
        // Reading blocks until the listening line appears; if the process exits first, line is
        // null and the following Split throws.
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        Environment.SetEnvironmentVariable("ELLEFENGUARD_API", line!.Split("Now listening on: ")[1].Trim() + "/");
        // The rest of the output is drained in the background, so a full pipe never stalls the
        // server.
        _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
        Environment.SetEnvironmentVariable("ELLEFENGUARD_API", null);
    }
}

// A temp folder as HOME (with Desktop and Downloads) and TMPDIR, so the user's folders are the test's own.
public sealed class TempHome : IDisposable
{
    public const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private static readonly string[] Variables = ["HOME", "TMPDIR", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    /// <summary>
    /// The variables are saved when the home is created and restored on dispose, so each test hands
    /// the environment back unchanged.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("eg-home").FullName;
    public string Desktop => Path.Combine(Root, "Desktop");
    public string Temp => Path.Combine(Root, "tmp");

    public TempHome()
    {
        Directory.CreateDirectory(Desktop);
        Directory.CreateDirectory(Path.Combine(Root, "Downloads"));
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Temp);
        // With the XDG variables cleared, .NET falls back to folders under HOME, so local app
        // data, and with it the quarantine folder, lands under Root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, true);
    }
}

public sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    /// <summary>
    /// Scanner reports from thread-pool threads, so the list is locked.
    /// </summary>
    public void Report(T value) { lock (Items) Items.Add(value); }
}
