/*
 * A sign-in window laid out with absolute positions. The sign-in handler passes the typed username
 * and password to AuthService.LoginAsync and acts on the returned flag, message and user. On
 * failure the message stays in the label under the password box and the window remains open. Three
 * links each create a fresh dialog through a factory and show it modally over this window. Only a
 * restore dialog that returns OK closes this window as well.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Sign-in through the portal; closes with OK and <see cref="LoggedInUser"/> set only on success.
/// Also opens the licence settings, registration and restore dialogs.
/// </summary>
public sealed class LoginForm : Form
{
    private readonly TextBox _txtUsername = new();
    /// <summary>
    /// UseSystemPasswordChar masks the typed characters.
    /// </summary>
    private readonly TextBox _txtPassword = new() { UseSystemPasswordChar = true };
    private readonly Label _lblMessage = new();
    private readonly Button _btnSignIn = new();
    private readonly Button _btnClose = new();

    /// <summary>
    /// Null until a successful sign-in; callers read it after ShowDialog returns OK.
    /// </summary>
    public User? LoggedInUser { get; private set; }

    public LoginForm()
    {
        Text = "Sign in";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 372);
        UITheme.ApplyForm(this);

        Controls.Add(new Label
        {
            Text = "DorreVia SmartPOS",
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
            Location = new Point(24, 16),
            AutoSize = true
        });

        Controls.Add(new Label { Text = "Username", Location = new Point(24, 64), AutoSize = true });
        _txtUsername.Location = new Point(24, 86);
        _txtUsername.Size = new Size(352, 28);
        Controls.Add(_txtUsername);

        Controls.Add(new Label { Text = "Password", Location = new Point(24, 124), AutoSize = true });
        _txtPassword.Location = new Point(24, 146);
        _txtPassword.Size = new Size(352, 28);
        Controls.Add(_txtPassword);

        _lblMessage.Location = new Point(24, 182);
        _lblMessage.Size = new Size(352, 40);
        _lblMessage.ForeColor = BillingScreenTheme.DiscountFore;
        Controls.Add(_lblMessage);

        _btnSignIn.Text = "Sign in";
        _btnSignIn.Location = new Point(24, 226);
        _btnSignIn.Size = new Size(170, 36);
        UITheme.ApplyPrimaryButton(_btnSignIn);
        _btnSignIn.Click += async (_, _) => await SignInAsync();
        Controls.Add(_btnSignIn);

        _btnClose.Text = "Close";
        // The Cancel result closes the modal window without setting LoggedInUser.
        _btnClose.DialogResult = DialogResult.Cancel;
        _btnClose.Location = new Point(206, 226);
        _btnClose.Size = new Size(170, 36);
        UITheme.ApplyStandardButton(_btnClose);
        Controls.Add(_btnClose);

        // The links sit 26 pixels apart below the buttons; the second argument is each link's top
        // position.
        AddLink("Online license settings", 278, () => new LoginPortalSettingsDialog());
        AddLink("Register new user", 304, () => new RegistrationForm());
        AddLink("Restore database from server backup", 330, () => new LoginRestoreForm());

        // Enter runs Sign in and Escape runs Close.
        AcceptButton = _btnSignIn;
        CancelButton = _btnClose;
        // Application.Exit from the restore dialog would dispose this modal window under Mono and
        // leave its message loop waiting for good; it is refused here and the link closes it instead.
        FormClosing += (_, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
    }

    /// <summary>
    /// open is called on every click, so each click gets a new dialog, which the using disposes
    /// once it closes.
    /// </summary>
    private void AddLink(string text, int y, Func<Form> open)
    {
        var link = new LinkLabel { Text = text, Location = new Point(24, y), AutoSize = true };
        link.LinkClicked += (_, _) =>
        {
            using var dialog = open();
            // A finished restore ends the app: this window closes, so Program ends (see FormClosing).
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog is LoginRestoreForm) Close();
        };
        Controls.Add(link);
    }

    private async Task SignInAsync()
    {
        // Clears the previous error before the new attempt.
        _lblMessage.Text = "";
        // Disabled during the await so that Enter or a second click cannot start another login.
        // The finally block re-enables it on every path, including the early return and any
        // exception.
        _btnSignIn.Enabled = false;
        try
        {
            var (success, message, user) = await AppServices.AuthService.LoginAsync(_txtUsername.Text, _txtPassword.Text);
            // A false flag and a null user both count as failure.
            if (!success || user is null)
            {
                _lblMessage.Text = message;
                return;
            }

            LoggedInUser = user;
            // Setting DialogResult on a modal form closes it, returning OK to the caller.
            DialogResult = DialogResult.OK;
        }
        finally
        {
            _btnSignIn.Enabled = true;
        }
    }
}
