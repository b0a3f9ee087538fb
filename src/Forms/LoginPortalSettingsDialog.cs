/*
 * Lets the user edit the portal license key and API secret kept in the local settings repository,
 * and shows this PC's machine id so it can be copied. The constructor lays the controls out top to
 * bottom by passing a running y offset through AddLabeledTextBox. LoadAsync runs on the form's
 * Load event: it first asks the recovery service to restore any missing values, then reads both
 * settings into the boxes. SaveAsync writes both values back and closes with DialogResult.OK, so a
 * caller can tell a save from a cancel.
 */
using BillingApp.Helpers;
using BillingApp.Services;
using static BillingApp.Services.AppServices;

namespace BillingApp.Forms;

/// <summary>Stores DorreVia portal license key and API secret locally.</summary>
public sealed class LoginPortalSettingsDialog : Form
{
    private readonly TextBox _txtLicense = new();
    private readonly TextBox _txtSecret = new();
    /// <summary>
    /// Read-only; LoadAsync fills it with the same machine id that the Copy button puts on the
    /// clipboard.
    /// </summary>
    private readonly TextBox _txtDeviceId = new();
    private readonly Button _btnCopyDevice = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnCancel = new();

    public LoginPortalSettingsDialog()
    {
        Text = "Online license settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 430);
        Font = new Font("Segoe UI", 10f);
        UITheme.ApplyForm(this);

        var hint = new Label
        {
            Text =
                "Sign-in and new accounts use the DorreVia online portal. API base URL is built-in for safety. " +
                "Values below are stored locally on this PC; anyone who can use this computer may view or change them.",
            ForeColor = Color.FromArgb(100, 100, 110),
            Location = new Point(16, 12),
            Size = new Size(488, 52),
            AutoSize = false
        };
        Controls.Add(hint);

        // Running vertical offset: each AddLabeledTextBox call advances it by 62. From 72 the
        // license box sits at 94 and the secret caption at 134; the secret box then sits at 156,
        // leaving y at 196.
        var y = 72;
        AddLabeledTextBox("License key", _txtLicense, ref y);

        // Only masks the characters on screen; the text that is read and saved is unchanged.
        _txtSecret.UseSystemPasswordChar = true;
        AddLabeledTextBox("API secret", _txtSecret, ref y);

        Controls.Add(new Label
        {
            Text = "XQ-LINK",
            Location = new Point(16, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(60, 60, 65)
        });
        // The caption sits at y=196, and the device box and Copy button share the next row at
        // y=218.
        y += 22;
        _txtDeviceId.ReadOnly = true;
        _txtDeviceId.BackColor = Color.FromArgb(248, 248, 250);
        _txtDeviceId.Font = new Font("Consolas", 8.5f);
        _txtDeviceId.Location = new Point(16, y);
        _txtDeviceId.Size = new Size(392, 30);
        _btnCopyDevice.Text = "Copy";
        _btnCopyDevice.Location = new Point(416, y);
        _btnCopyDevice.Size = new Size(88, 38);
        _btnCopyDevice.FlatStyle = FlatStyle.Flat;
        // Copy asks MachineIdProvider for the id again instead of reading the text box. Any
        // exception from that lookup or from the clipboard is swallowed, so the caption stays
        // "Copy" when it fails.
        _btnCopyDevice.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(MachineIdProvider.GetMachineId());
                _btnCopyDevice.Text = "Copied";
            }
            catch { }
        };
        Controls.Add(_txtDeviceId);
        Controls.Add(_btnCopyDevice);
        // Together these two steps leave 76 pixels below the device row, putting the Save and
        // Cancel row at y=294, inside the 430-pixel client height.
        y += 48;
        y += 28;

        _btnSave.Text = "Save";
        _btnSave.Size = new Size(100, 34);
        _btnSave.Location = new Point(288, y);
        UITheme.ApplyPrimaryButton(_btnSave);
        // The handler awaits SaveAsync, so the dialog closes only after both settings have been
        // written.
        _btnSave.Click += async (_, _) => await SaveAsync();

        _btnCancel.Text = "Cancel";
        // Closes without saving. Because it is also the CancelButton, pressing Esc does the same.
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Size = new Size(100, 34);
        _btnCancel.Location = new Point(404, y);
        _btnCancel.FlatStyle = FlatStyle.Flat;

        Controls.Add(_btnSave);
        Controls.Add(_btnCancel);

        // Loading waits for the Load event, so the boxes are filled and any recovery message is
        // shown only once the dialog exists as an owner.
        Load += async (_, _) => await LoadAsync();
        CancelButton = _btnCancel;
    }

    private async Task LoadAsync()
    {
        // Set only when the recovery service reports that it restored values.
        string? recoveredMessage = null;
        var license = await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey");
        var secret = await AppSettingsRepository.GetValueAsync("DorreviaApiSecret");
        // Recovery is tried only when either setting is blank.
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            var (recovered, message) = await PortalSettingsRecoveryService.TryRecoverAsync(AppSettingsRepository, false);
            if (recovered)
                recoveredMessage = message;
        }

        // Reads both settings again after any recovery, so the boxes show restored values rather
        // than the blanks read above.
        _txtLicense.Text = await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey");
        _txtSecret.Text = await AppSettingsRepository.GetValueAsync("DorreviaApiSecret");
        _txtDeviceId.Text = MachineIdProvider.GetMachineId();
        if (!string.IsNullOrWhiteSpace(recoveredMessage))
        {
            MessageBox.Show(this, recoveredMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async Task SaveAsync()
    {
        // The license key is trimmed, but the secret is stored exactly as typed, including any
        // surrounding spaces.
        await AppSettingsRepository.SetValueAsync("DorreviaLicenseKey", _txtLicense.Text.Trim());
        await AppSettingsRepository.SetValueAsync("DorreviaApiSecret", _txtSecret.Text);
        MessageBox.Show(this, "Saved. Sign-in uses the online portal with these settings.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Places the caption at y and the editor 22 pixels lower at full width, then moves y a further
    /// 40 down, 62 in total, for the next field.
    /// </summary>
    private void AddLabeledTextBox(string caption, Control editor, ref int y)
    {
        Controls.Add(new Label { Text = caption, Location = new Point(16, y), AutoSize = true, ForeColor = Color.FromArgb(60, 60, 65) });
        y += 22;
        editor.Location = new Point(16, y);
        editor.Size = new Size(488, 28);
        editor.Font = new Font("Segoe UI", 9.5f);
        Controls.Add(editor);
        y += 40;
    }
}
