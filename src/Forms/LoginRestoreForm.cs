/*
 * Lets a user on the login screen fetch a database backup from the portal and restore it over the
 * local database. It works in two steps. LoadBackupsAsync reads the stored license key and API
 * secret, calling the recovery service when either is blank, checks the typed username and
 * password with the portal, and fills the list box from the returned files kept in _files.
 * RestoreSelectedAsync then downloads the entry at the selected index to a temporary file, passes
 * it to BackupService.Restore, and exits the application on success. The list rows and _files must
 * stay in the same order, because the selected index is what picks the file.
 */
using BillingApp.Helpers;
using BillingApp.Services;
using static BillingApp.Services.AppServices;

namespace BillingApp.Forms;

/// <summary>Download and restore a backup from the DorreVia portal on the login screen.</summary>
public sealed class LoginRestoreForm : Form
{
    /// <summary>
    /// Base address for every portal call in this form, resolved through AppConstants.PortalUrl
    /// with the built-in address as its argument.
    /// </summary>
    private static string PortalApiBaseUrl => AppConstants.PortalUrl("https://pos-portal.example/SmartPOSAPI");

    private readonly TextBox _txtUsername = new();
    private readonly TextBox _txtPassword = new();
    private readonly ListBox _lstBackups = new();
    private readonly Label _lblStatus = new();
    private readonly Button _btnLoad = new();
    private readonly Button _btnRestore = new();
    private readonly Button _btnClose = new();
    /// <summary>
    /// Results of the last successful listing; row i of _lstBackups describes _files[i]. It stays
    /// empty until a listing succeeds, so pressing Restore before that ends at the selection check.
    /// </summary>
    private List<DorreviaPosApiClient.ServerBackupFileDto> _files = new();

    public LoginRestoreForm()
    {
        Text = "Restore database from DorreVia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 468);
        Font = new Font("Segoe UI", 9.5f);
        ManagementScreenTheme.Apply(this);

        // Layout offset advanced after each row; each text box is placed 20 pixels below its label
        // at y + 20.
        var y = 12;
        Controls.Add(MkLabel("Sign in with your portal username and password for this installation.", 12, y, 536));
        y += 28;
        Controls.Add(MkLabel("Username", 12, y));
        _txtUsername.Location = new Point(12, y + 20);
        _txtUsername.Size = new Size(536, 28);
        Controls.Add(_txtUsername);
        y += 56;

        Controls.Add(MkLabel("Password", 12, y));
        _txtPassword.Location = new Point(12, y + 20);
        _txtPassword.Size = new Size(536, 28);
        _txtPassword.UseSystemPasswordChar = true;
        Controls.Add(_txtPassword);
        y += 56;

        _btnLoad.Text = "Load backups";
        _btnLoad.Location = new Point(12, y);
        _btnLoad.Size = new Size(120, 34);
        ManagementScreenTheme.StyleSecondaryButton(_btnLoad);
        _btnLoad.Click += async (_, _) => await LoadBackupsAsync();
        Controls.Add(_btnLoad);
        y += 42;

        Controls.Add(MkLabel("Available backups (newest first)", 12, y));
        y += 22;
        _lstBackups.Location = new Point(12, y);
        _lstBackups.Size = new Size(536, 168);
        Controls.Add(_lstBackups);
        y += 176;

        _lblStatus.Location = new Point(12, y);
        _lblStatus.Size = new Size(536, 32);
        _lblStatus.ForeColor = Color.FromArgb(100, 100, 110);
        Controls.Add(_lblStatus);
        y += 38;

        _btnRestore.Text = "Restore selected";
        _btnRestore.Location = new Point(12, y);
        _btnRestore.Size = new Size(160, 36);
        ManagementScreenTheme.StylePrimaryButton(_btnRestore);
        _btnRestore.Click += async (_, _) => await RestoreSelectedAsync();

        _btnClose.Text = "Close";
        _btnClose.DialogResult = DialogResult.Cancel;
        _btnClose.Location = new Point(448, y);
        _btnClose.Size = new Size(100, 36);
        ManagementScreenTheme.StyleSecondaryButton(_btnClose);

        Controls.Add(_btnRestore);
        Controls.Add(_btnClose);
        CancelButton = _btnClose;
    }

    /// <summary>
    /// Fixed-size, non-autosizing label with a default width of 200; only the intro line passes 536
    /// to span the form.
    /// </summary>
    private static Label MkLabel(string text, int x, int y, int w = 200) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 20),
        AutoSize = false
    };

    private async Task LoadBackupsAsync()
    {
        // Disabled for the whole operation and re-enabled in the finally block on every path,
        // including each early return.
        _btnLoad.Enabled = false;
        _lblStatus.Text = "Verifying credentials…";
        try
        {
            var license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
            var secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
            // When either value is blank, the recovery service is asked to restore them and both
            // are read again. Its result is ignored here, so the checks below decide what happens.
            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
            {
                await PortalSettingsRecoveryService.TryRecoverAsync(AppSettingsRepository, false);
                license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
                secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
            }
            // The license is checked before login because PortalLoginAsync needs it. The secret is
            // checked only after the credentials pass, so a wrong password is reported first.
            if (string.IsNullOrWhiteSpace(license))
            {
                MessageBox.Show(this, "License key is not configured. Use Online license settings first.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var login = await DorreviaPosApiClient.PortalLoginAsync(
                PortalApiBaseUrl,
                license,
                _txtUsername.Text.Trim(),
                _txtPassword.Text);
            if (!login.ok)
            {
                // A null error from the portal falls back to a generic invalid-credentials
                // message.
                MessageBox.Show(this, login.error ?? "Invalid username or password.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(secret))
            {
                MessageBox.Show(this, "API secret is missing. Configure Online license settings on this PC.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _lblStatus.Text = "Loading backup list…";
            // The listing is authorised by license and secret; the username and password only
            // served to pass the login check above.
            var list = await DorreviaPosApiClient.ListBackupsAsync(PortalApiBaseUrl, license, secret);
            if (!list.ok)
            {
                MessageBox.Show(this, list.error ?? "Could not load backups.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Replaces any earlier results and rebuilds the rows in the same order, keeping list
            // indices aligned with _files.
            _files = list.files;
            _lstBackups.Items.Clear();
            foreach (var file in _files)
            {
                // Sizes are shown in mebibytes, for example SizeBytes 5,767,168 / 1,048,576 = 5.5,
                // displayed as "5.5 MB" by the N1 format.
                var sizeMb = file.SizeBytes / 1048576.0;
                _lstBackups.Items.Add($"{file.BackupDate}  —  {file.FileName}  ({sizeMb:N1} MB)");
            }

            if (_files.Count == 0)
            {
                // For an empty result, the status shows the folder the server searched, falling
                // back to the shop slug, plus at most the first three searched directories joined
                // with "; ".
                var searched = !string.IsNullOrWhiteSpace(list.searchedFolder)
                    ? list.searchedFolder
                    : list.shopSlug;
                var extra = !string.IsNullOrWhiteSpace(searched)
                    ? $" Expected folder: {searched}."
                    : string.Empty;
                if (list.searchedDirs.Count > 0)
                    extra += $" Server searched: {string.Join("; ", list.searchedDirs.Take(3))}";
                _lblStatus.Text = "No backups found for this installation." + extra;
            }
            else
                _lblStatus.Text = $"{_files.Count} backup(s) found.";
        }
        finally
        {
            _btnLoad.Enabled = true;
        }
    }

    private async Task RestoreSelectedAsync()
    {
        var index = _lstBackups.SelectedIndex;
        // Rejects both no selection (-1) and any index beyond the loaded files.
        if (index < 0 || index >= _files.Count)
        {
            MessageBox.Show(this, "Select a backup file to restore.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this,
                "Restore will replace the current local database.\nThe application will restart.\n\nContinue?",
                "Restore database", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        var file = _files[index];
        // Settings are read again at this point rather than reused from the listing, so the
        // download uses whatever is stored now.
        var license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        var secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        // A new GUID in "N" format (32 hex digits, no dashes) gives each restore its own temporary
        // file name.
        var tempPath = Path.Combine(Path.GetTempPath(), "dorrevia_restore_" + Guid.NewGuid().ToString("N") + ".db");

        _lblStatus.Text = "Downloading backup…";
        _btnRestore.Enabled = false;
        // Progress<T> captures the synchronization context it is created on. The InvokeRequired
        // check still routes any off-thread call through BeginInvoke before the label is touched.
        var progress = new Progress<BackupProgressInfo>(p =>
        {
            if (InvokeRequired)
                BeginInvoke(new Action(() => _lblStatus.Text = p.Stage));
            else
                _lblStatus.Text = p.Stage;
        });

        var download = await DorreviaPosApiClient.DownloadBackupAsync(
            PortalApiBaseUrl,
            license,
            secret,
            file.RelativePath,
            file.ShopFolder,
            tempPath,
            progress);

        // Re-enabled before the result is checked, so after a failed download the button can be
        // used to try again.
        _btnRestore.Enabled = true;
        if (!download.ok)
        {
            MessageBox.Show(this, download.error ?? "Download failed.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var (ok, msg) = BackupService.Restore(tempPath);
        // The temporary file is deleted once Restore returns, whether or not it succeeded; errors
        // from the delete are ignored.
        try { File.Delete(tempPath); } catch { }
        MessageBox.Show(this, msg, ok ? "Restore" : "Error", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        // On success the result is set to OK, and Application.Exit ends the message loop, closing
        // every open form.
        if (ok)
        {
            DialogResult = DialogResult.OK;
            Application.Exit();
        }
    }
}
