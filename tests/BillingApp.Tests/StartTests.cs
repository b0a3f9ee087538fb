/*
 * Runs the program's real entry point, and its main window, on the test thread. In the start test,
 * a timer inside the program's own message loop fills in and submits the first sign-in form and
 * closes the second. Meanwhile, another timer answers and records message boxes. The other tests
 * open MainForm directly for a signed-in SuperAdmin and work its sidebar, dialogs, sign-out and
 * backups. Timers drive the UI because modal dialogs and message boxes run nested loops that block
 * the code that opened them.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The program's start and its main window.</summary>
public class StartTests
{
    private static readonly User Admin = new() { UserId = 1, Username = "owner", Role = "SuperAdmin", IsApproved = true };

    [Fact]
    public void Start_signs_in_through_the_portal_then_shows_the_licence_refusal_and_offers_sign_in_again()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        Run(async () => { await portal.SignUpAsync(); return 0; });
        var seen = new List<string>();
        var logins = 0;
        var driver = new System.Windows.Forms.Timer { Interval = 100 };
        // Each visible login form gets a Tag the first time it is seen, so it is handled in only
        // one tick. The first form is signed in with the portal user; the second, offered after
        // the licence refusal, is closed.
        driver.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<LoginForm>().FirstOrDefault(f => f.Visible && f.Tag is null) is not { } login) return;
            login.Tag = ++logins;
            if (logins > 1) { login.Close(); return; }
            Field<TextBox>(login, "_txtUsername").Text = PortalStub.User;
            Field<TextBox>(login, "_txtPassword").Text = PortalStub.Password;
            Field<Button>(login, "_btnSignIn").PerformClick();
        };
        driver.Start();
        using var boxes = AnswerMessageBoxes(seen);

        // As in the program, the forms' async work resumes on this thread's WinForms context.
        OwnUiContext();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The entry point is invoked with no arguments and blocks this thread, so all driving
        // happens in the timers above.
        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null);

        driver.Dispose();
        Assert.Equal(2, logins);
        Assert.Contains(seen, s => s.StartsWith("License: Subscription not active: the local portal stand-in refuses"));
        // The portal sign-in must leave a local user named owner. The backup schedule may be
        // stored later, so it is waited for.
        Assert.Equal("owner", Run(() => AppServices.UserRepository.GetByUsernameAsync("owner"))!.Username);
        Until(() => Run(() => AppServices.BackupScheduleRepository.GetAsync()) is not null);
    }

    [Fact]
    public void Main_window_behind_the_licence_opens_every_sidebar_screen_and_its_dialogs()
    {
        TestDb.Reset();
        using var main = Open(new MainForm(Admin));
        // The dashboard opens as an MDI child on its own after start-up.
        Until(() => main.MdiChildren.OfType<DashboardForm>().Any());
        var seen = new List<string>();
        using var boxes = AnswerMessageBoxes(seen);
        var screens = new Dictionary<string, Type>
        {
            ["btnNavBilling"] = typeof(BillingForm), ["btnNavCustomers"] = typeof(CustomerForm), ["btnNavCategories"] = typeof(CategoryForm),
            ["btnNavProducts"] = typeof(ProductForm), ["btnNavStockAvail"] = typeof(StockAvailabilityForm), ["btnNavPaymentModes"] = typeof(PaymentModeForm),
            ["btnNavUnits"] = typeof(UnitsForm), ["btnNavMyProfile"] = typeof(MyProfileForm), ["btnNavSignature"] = typeof(SignatureForm),
            ["btnNavBillReports"] = typeof(BillReportForm), ["btnNavDayClosing"] = typeof(DayClosingReportForm), ["btnNavRewardPoints"] = typeof(RewardPointsForm),
            ["btnNavMilkCoupons"] = typeof(MilkCouponReportForm), ["btnNavSettings"] = typeof(SettingsForm), ["btnNavDatabase"] = typeof(DatabaseForm),
            ["btnNavUserMgmt"] = typeof(UserManagementForm), ["btnNavDashboard"] = typeof(DashboardForm)
        };
        foreach (var screen in screens)
        {
            Click(Field<Button>(main, screen.Key));
            Until(() => main.ActiveMdiChild?.GetType() == screen.Value);
        }
        // Seventeen buttons and seventeen children, with the start-up dashboard among them, means
        // no click opened a second window of a screen already open.
        Assert.Equal(screens.Count, main.MdiChildren.Length);

        var dialogs = new List<string>();
        var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            // Modal windows other than message boxes are logged by type and closed. Clicking a
            // dialog's button blocks in its modal loop until this timer closes it.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.GetType().Name != "MessageBoxForm").ToList())
            {
                dialogs.Add(f.GetType().Name);
                f.Close();
            }
        };
        closer.Start();
        foreach (var button in new[] { "btnNavBillNumbers", "btnNavHelp", "btnNavShortcuts", "btnNavSubscription" })
            Click(Field<Button>(main, button));
        // Two of the four buttons show message boxes and the other two show modal dialogs, which
        // the closer records in click order.
        Until(() => seen.Count >= 2);
        closer.Dispose();
        Assert.Equal(new[] { "BillNumberSettingsForm", "HelpSupportForm" }, dialogs);
        Assert.Contains(seen, s => s.StartsWith("Billing Shortcuts: "));
        Assert.Contains(seen, s => s.StartsWith("Subscription: "));

        var sidebar = Field<Panel>(main, "pnlSidebar");
        var width = sidebar.Width;
        Click(Field<Button>(main, "btnToggleSidebar"));
        // The toggle must narrow the sidebar.
        Assert.True(sidebar.Width < width);
    }

    [Fact]
    public void Sign_out_runs_the_day_closing_and_returns_to_sign_in()
    {
        TestDb.Reset();
        using var main = Open(new MainForm(Admin));
        var seen = new List<string>();
        var closing = new System.Windows.Forms.Timer { Interval = 50 };
        closing.Tick += (_, _) =>
        {
            // Saves the day closing that sign-out opens as a modal dialog, once its Save button is
            // enabled.
            if (Application.OpenForms.OfType<DayClosingForm>().FirstOrDefault(f => f.Modal) is { } day && Get<Button>(day, "btnSave").Enabled)
                Get<Button>(day, "btnSave").PerformClick();
        };
        closing.Start();
        // Every message box is answered with Yes; the only one expected is the sign-out prompt.
        using var boxes = AnswerMessageBoxes(seen, "Yes");
        Click(Field<Button>(main, "btnExit"));
        Until(() => main.RequestedSignOut);
        closing.Dispose();
        // Substring(0, 10) keeps exactly "Sign Out" and the ": " separator, so exactly one box
        // with that caption may appear.
        Assert.Equal(new[] { "Sign Out: " }, seen.Select(s => s.Substring(0, 10)));
        Assert.NotNull(Run(() => AppServices.DayClosingRepository.GetByBusinessDateAsync(DateTime.Today)));
    }

    [Fact]
    public void A_backup_after_sign_out_and_back_in_completes()
    {
        TestDb.Reset();
        // Sign-out closes the main window; the next sign-in opens a new one.
        Open(new MainForm(Admin)).Close();
        using var main = Open(new MainForm(Admin));
        // The backup runs on the pool while Until pumps this thread, so any work it posts to the
        // UI context can still run.
        var backup = Task.Run(() => BackupService.RunScheduledBackupAsync("local"));
        Until(() => backup.IsCompleted);
        Assert.True(backup.Result.Success, backup.Result.Message);
    }

    [Fact]
    public void A_weekly_backup_due_now_is_written_to_the_auto_backup_folder()
    {
        TestDb.Reset();
        var tz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        // After second 50, the test waits 11 seconds, so the minute taken from now is still
        // current when the scheduler runs.
        if (now.Second > 50) { Thread.Sleep(11000); now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz); }
        // The server numbers weekdays Monday=1..Sunday=7.
        var weekday = now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek;
        Run(async () =>
        {
            // Worked: .NET's DayOfWeek has Sunday as 0 and Monday to Saturday as 1 to 6, so only
            // Sunday is remapped, to 7; a Wednesday stays 3. RunAtTime is the current Kolkata
            // minute with seconds zeroed, so the weekly slot is due now.
            await AppServices.BackupScheduleRepository.UpsertAsync(new PosBackupSchedule
            {
                IsEnabled = true, Destination = "local", Frequency = "weekly", RunWeekday = weekday,
                RunAtTime = now.ToString("HH:mm:00"), TimezoneName = "Asia/Kolkata"
            });
            return 0;
        });
        var folder = BackupService.GetAutoBackupLocalFolder();
        // Counting files first lets the test assert that exactly one backup file was added.
        var before = Directory.GetFiles(folder).Length;

        Run(async () => { await AutoBackupScheduler.TryRunScheduledBackupAsync(); return 0; });

        Assert.Equal(before + 1, Directory.GetFiles(folder).Length);
        // The run must also record a slot key on the schedule.
        Assert.NotNull(Run(() => AppServices.BackupScheduleRepository.GetAsync())!.LastRunSlotKey);
    }
}
