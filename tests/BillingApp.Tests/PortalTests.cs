using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests;

/// <summary>The program's portal calls against the local stand-in (stubs/portal_stub.py).</summary>
public class PortalTests
{
    private static string Api => AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl);

    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read) where T : class
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (await read() is { } value) return value;
        throw new TimeoutException();
    }

    [Fact]
    public async Task Register_then_sign_in_brings_the_backup_schedule_and_a_wrong_password_is_refused()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        File.WriteAllText(Path.Combine(portal.DataDir, "schedule.json"),
            "{\"is_enabled\": true, \"destination\": \"both\", \"frequency\": \"weekly\", \"run_at_time\": \"9:05\", \"run_weekday\": 3, \"retention_days\": 14}");
        await portal.SignUpAsync();

        var (ok, message, user) = await AppServices.AuthService.LoginAsync(PortalStub.User, PortalStub.Password);
        Assert.True(ok, message);
        Assert.Equal("Admin", user!.Role);
        // Sign-in fetches the server's backup schedule in the background.
        var schedule = await WaitForAsync(() => AppServices.BackupScheduleRepository.GetAsync());
        Assert.True(schedule.IsEnabled);
        Assert.Equal(("both", "weekly", "09:05:00", 3, 14, 1),
            (schedule.Destination, schedule.Frequency, schedule.RunAtTime, schedule.RunWeekday, schedule.RetentionDays, schedule.InstallationId));

        var wrong = await AppServices.AuthService.LoginAsync(PortalStub.User, "not-it");
        Assert.False(wrong.Success);
        Assert.Equal("Invalid licence key, username or password.", wrong.Message);
    }
}
