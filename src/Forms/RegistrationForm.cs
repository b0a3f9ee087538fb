/*
 * Collects a username and password and passes them, with the confirmation text and the fixed value
 * "Admin", to the auth service's RegisterAsync. On success it shows the returned message and
 * closes with OK; otherwise it shows the message and stays open.
 */
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class RegistrationForm : Form
{
    public RegistrationForm()
    {
        InitializeComponent();
    }

    private async void btnRegister_Click(object? sender, EventArgs e)
    {
        var username = txtUsername.Text?.Trim() ?? "";
        var password = txtPassword.Text ?? "";
        var confirm = txtConfirmPassword.Text ?? "";

        if (string.IsNullOrEmpty(username))
        {
            MessageBox.Show("Username is required.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            MessageBox.Show("Password is required.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled during the call so a second click cannot start another
        // registration, and the finally block re-enables it even if the call throws.
        btnRegister.Enabled = false;
        try
        {
            var (success, message) = await AppServices.AuthService.RegisterAsync(username, password, confirm, "Admin");
            if (success)
            {
                MessageBox.Show(message, "Registration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(message, "Registration Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            btnRegister.Enabled = true;
        }
    }
}
