/*
 * Drives the sign-in window and its dialogs through their private controls while a local portal
 * stub answers online calls. Helpers imported from TestUi open forms, fetch controls by field
 * name, poll until a condition holds, and answer message boxes while recording their captions.
 * Each test resets the database and starts the portal first. Some tests also sign a user up before
 * the form opens. The restore test registers handlers for forms before they appear, then runs the
 * sign-in window modally on a Windows Forms synchronization context, as the program itself does.
 */
using System.Reflection;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The sign-in screen and its dialogs, driven against the portal stand-in.</summary>
public class LoginTests
{
    /// <summary>
    /// Resets the database, starts the portal and signs its test user up before returning it, so
    /// sign-in can succeed. The caller disposes the returned portal.
    /// </summary>
    private static PortalStub StartSignedUp()
    {
        TestDb.Reset();
        var portal = PortalStub.Start();
        // Runs the async sign-up on the thread pool and blocks until it finishes, so its
        // continuations do not wait on the calling thread.
        Task.Run(portal.SignUpAsync).GetAwaiter().GetResult();
        return portal;
    }

    [Fact]
    public void Sign_in_shows_the_portal_refusal_for_a_wrong_password_then_returns_the_user()
    {
        using var portal = StartSignedUp();
        using var form = Open(new LoginForm());
        var message = Field<Label>(form, "_lblMessage");
        Field<TextBox>(form, "_txtUsername").Text = PortalStub.User;
        Field<TextBox>(form, "_txtPassword").Text = "not-it";
        Field<Button>(form, "_btnSignIn").PerformClick();
        // The message label stays empty until the portal's answer arrives, so the test polls for
        // it.
        Until(() => message.Text != "");
        // The portal's refusal text is shown word for word, and the form neither closes with OK
        // nor sets a user.
        Assert.Equal("Invalid licence key, username or password.", message.Text);
        Assert.Null(form.LoggedInUser);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);

        Field<TextBox>(form, "_txtPassword").Text = PortalStub.Password;
        Field<Button>(form, "_btnSignIn").PerformClick();
        Until(() => form.DialogResult == DialogResult.OK);
        Assert.Equal(PortalStub.User, form.LoggedInUser!.Username);
        // A positive UserId shows the signed-in user was stored locally.
        Assert.True(form.LoggedInUser.UserId > 0);
        // Sign-in leaves the backup schedule sync running; the next test's fresh database waits for it.
        Until(() => Run(() => AppServices.BackupScheduleRepository.GetAsync()) is not null);
    }

    [Fact]
    public void Registration_form_registers_the_user_with_the_portal()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        Task.Run(async () =>
        {
            // Registration reads the licence key and secret from settings, so they are stored
            // before the form opens.
            await AppServices.AppSettingsRepository.SetValueAsync("DorreviaLicenseKey", PortalStub.License);
            await AppServices.AppSettingsRepository.SetValueAsync("DorreviaApiSecret", PortalStub.Secret);
        }).GetAwaiter().GetResult();
        var captions = new List<string>();
        using var form = Open(new RegistrationForm());
        // Records every message box caption, so the test can check that exactly one box appeared
        // and which one.
        using var dismiss = AnswerMessageBoxes(captions);
        Field<TextBox>(form, "txtUsername").Text = "cashier";
        Field<TextBox>(form, "txtPassword").Text = "pw-1";
        Field<TextBox>(form, "txtConfirmPassword").Text = "pw-1";
        Field<Button>(form, "btnRegister").PerformClick();
        Until(() => form.DialogResult == DialogResult.OK);
        // Only the part of each caption before the first colon is compared.
        Assert.Equal(new[] { "Registration" }, captions.Select(c => c.Split(':')[0]));
        var user = Task.Run(() => AppServices.UserRepository.GetByUsernameAsync("cashier")).GetAwaiter().GetResult();
        // The registered user is approved and given the Admin role.
        Assert.True(user!.IsApproved);
        Assert.Equal("Admin", user.Role);
    }

    [Fact]
    public void Settings_dialog_shows_the_machine_id_and_saves_the_licence_key_and_secret()
    {
        TestDb.Reset();
        using var portal = PortalStub.Start();
        var captions = new List<string>();
        using var form = Open(new LoginPortalSettingsDialog());
        using var dismiss = AnswerMessageBoxes(captions);
        var deviceId = Field<TextBox>(form, "_txtDeviceId");
        // The device id box is filled after the dialog opens, so the test waits for it.
        Until(() => deviceId.Text != "");
        Assert.Equal(MachineIdProvider.GetMachineId(), deviceId.Text);
        // The licence key is saved trimmed ("  LIC-9 " becomes "LIC-9"), while the secret below is
        // saved with its leading space intact.
        Field<TextBox>(form, "_txtLicense").Text = "  LIC-9 ";
        Field<TextBox>(form, "_txtSecret").Text = " s3cret";
        Field<Button>(form, "_btnSave").PerformClick();
        Until(() => form.DialogResult == DialogResult.OK);
        Assert.Equal(new[] { "Online license settings" }, captions.Select(c => c.Split(':')[0]));
        var settings = AppServices.AppSettingsRepository;
        Assert.Equal("LIC-9", Task.Run(() => settings.GetValueAsync("DorreviaLicenseKey")).GetAwaiter().GetResult());
        Assert.Equal(" s3cret", Task.Run(() => settings.GetValueAsync("DorreviaApiSecret")).GetAwaiter().GetResult());
    }

    [Fact]
    public void Restore_from_sign_in_lists_the_portal_backups_restores_one_and_ends_sign_in()
    {
        using var portal = StartSignedUp();
        // Puts one 3 × 1048576-byte backup file in the portal's backup folder for the test
        // licence.
        var folder = Directory.CreateDirectory(Path.Combine(portal.DataDir, "backups", PortalStub.License));
        File.WriteAllBytes(Path.Combine(folder.FullName, "RBillingApp_20260101.db"), new byte[3 * 1048576]);
        var row = "";
        // Handles the restore dialog once it opens: it fills in the credentials and loads the
        // list. A nested handler waits until the status reports one backup, then selects that
        // backup and restores it.
        WhenShown<LoginRestoreForm>(_ => true, form =>
        {
            Field<TextBox>(form, "_txtUsername").Text = PortalStub.User;
            Field<TextBox>(form, "_txtPassword").Text = PortalStub.Password;
            Field<Button>(form, "_btnLoad").PerformClick();
            WhenShown<LoginRestoreForm>(f => Field<Label>(f, "_lblStatus").Text == "1 backup(s) found.", f =>
            {
                var list = Field<ListBox>(f, "_lstBackups");
                row = (string)list.Items[0];
                list.SelectedIndex = 0;
                Field<Button>(f, "_btnRestore").PerformClick();
            });
        });
        var captions = new List<string>();
        // Answers Yes to each confirmation box that appears during the restore.
        using var answer = AnswerMessageBoxes(captions, "Yes");
        // The sign-in window runs modal as Program does; its restore link opens the dialog above.
        WhenShown<LoginForm>(_ => true, login =>
        {
            var link = login.Controls.OfType<LinkLabel>().Single(l => l.Text == "Restore database from server backup");
            // LinkLabel has no public click method, so the protected OnLinkClicked is invoked
            // through reflection with the first link.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
        });
        OwnUiContext();
        // Makes awaited continuations in the forms resume on this thread's message loop, the same
        // way a modal window runs in the program.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var signIn = new LoginForm();
        // A sign-in window left open after the restore fails the run instead of hanging it.
        using (new System.Threading.Timer(_ => Environment.FailFast("The sign-in window stayed open after the restore."), null, 30000, Timeout.Infinite))
            Assert.NotEqual(DialogResult.OK, signIn.ShowDialog());
        // The sign-in window must end its own modal loop after the restore without being disposed
        // from inside that loop.
        Assert.False(signIn.IsDisposed, "Application.Exit tore the modal sign-in window down inside its own loop.");
        // 3 × 1048576 bytes is listed as 3.0 MB, so the listing counts a megabyte as 1048576
        // bytes.
        Assert.EndsWith("—  RBillingApp_20260101.db  (3.0 MB)", row);
        Assert.Equal(["Restore database", "Restore"], captions.Select(c => c.Split(':')[0]));
        // The local database file now has the backup's size, which shows the downloaded file
        // replaced it.
        Assert.Equal(3 * 1048576, new FileInfo(Database.DatabaseInitializer.GetDatabasePath()).Length);
    }
}
