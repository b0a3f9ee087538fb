using System.Diagnostics;
using BillingApp.Services;

namespace BillingApp.Tests;

/// <summary>
/// The portal stand-in (stubs/portal_stub.py) for one test: <c>using var portal = PortalStub.Start();</c>
/// runs it on a free 127.0.0.1 port with a fresh temp data folder (<see cref="DataDir"/>, e.g. for
/// schedule.json) and points BILLINGAPP_PORTAL_URL at it (<see cref="Url"/>); Dispose stops it and
/// unsets the variable. After TestDb.Reset(), <c>await portal.SignUpAsync()</c> stores the licence
/// key/secret in AppSettings and registers <see cref="User"/>/<see cref="Password"/> through AuthService.
/// </summary>
public sealed class PortalStub : IDisposable
{
    public const string License = "LIC-TEST-1", Secret = "secret-1", User = "owner", Password = "pass123";
    private readonly Process _process;
    public string Url { get; }
    public string DataDir { get; }

    private PortalStub(Process process, string url, string dataDir) => (_process, Url, DataDir) = (process, url, dataDir);

    public static PortalStub Start()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "portal_stub.py")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/')) ?? throw new FileNotFoundException("stubs/portal_stub.py");
        var data = Path.Combine(Path.GetTempPath(), "portal-stub-" + Guid.NewGuid().ToString("N"));
        var process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(dir, "stubs", "portal_stub.py")}\" --port 0 --quiet --data \"{data}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var url = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Portal stand-in did not start.");
        Environment.SetEnvironmentVariable("BILLINGAPP_PORTAL_URL", url);
        return new PortalStub(process, url, data);
    }

    public async Task SignUpAsync()
    {
        await AppServices.AppSettingsRepository.SetValueAsync("DorreviaLicenseKey", License);
        await AppServices.AppSettingsRepository.SetValueAsync("DorreviaApiSecret", Secret);
        var (ok, message) = await AppServices.AuthService.RegisterAsync(User, Password, Password, "Admin");
        Assert.True(ok, message);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BILLINGAPP_PORTAL_URL", null);
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
