using System.Diagnostics;
using BillingApp.Services;

namespace BillingApp.Tests;

/// <summary>
/// The portal stand-in (stubs/portal_stub.py) for one test: <c>using var portal = PortalStub.Start();</c>
/// runs it on a free 127.0.0.1 port with a fresh temp data folder (<see cref="DataDir"/>, e.g. for
/// schedule.json) and points BILLINGAPP_PORTAL_URL at it (<see cref="Url"/>); Dispose stops it and
/// unsets the variable; Stop() alone leaves the variable pointing at the stopped port. After
/// TestDb.Reset(), <c>await portal.SignUpAsync()</c> stores the licence key/secret in AppSettings and
/// registers <see cref="User"/>/<see cref="Password"/> through AuthService; <c>SignInAsync()</c> then
/// signs in through AuthService and waits for the backup schedule sync that sign-in starts.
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

    public async Task<Models.User> SignInAsync()
    {
        var (ok, message, user) = await AppServices.AuthService.LoginAsync(User, Password);
        Assert.True(ok, message);
        for (var i = 0; i < 100 && await AppServices.BackupScheduleRepository.GetAsync() is null; i++)
            await Task.Delay(100);
        return user!;
    }

    /// <summary>Holds the stand-in's answers (SIGSTOP) until <see cref="Resume"/>, so requests stay in flight.</summary>
    public void Pause() => Signal("STOP");

    public void Resume() => Signal("CONT");

    private void Signal(string signal)
    {
        using var kill = Process.Start(new ProcessStartInfo("kill", $"-{signal} {_process.Id}") { UseShellExecute = false })!;
        kill.WaitForExit();
    }

    public void Stop()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BILLINGAPP_PORTAL_URL", null);
        Stop();
        _process.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
