/*
 * Edits the two licence server settings stored in AppSettings and shows a summary of the local
 * licence. On load, each text box is filled from the setting whose key equals the box's Name, and
 * then the licence summary is shown. Only after that are Save and sync enabled, so neither can
 * write the settings before they have been read. Save writes both trimmed values. Sync first saves
 * them, then calls the sync service, shows its result message and re-reads the licence so the
 * summary reflects any change.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// The local licence row (read only), the licence server settings, and a sync with that server
/// (<see cref="ServerLicenseSyncService.TrySyncAsync"/>).
/// </summary>
public sealed class LicenseEditForm : Form
{
    private readonly Label _lblLicense = new() { Name = "lblLicense", AutoSize = true };
    private readonly TextBox _txtUrl = new() { Name = "LicenseServerBaseUrl", Width = 320 };
    private readonly TextBox _txtSystemId = new() { Name = "LicenseSystemId", Width = 320 };
    /// <summary>
    /// Disabled until the Load handler has filled the boxes.
    /// </summary>
    private readonly Button _btnSave = new() { Name = "btnSave", Text = "Save", Width = 100, Height = 32, Enabled = false };
    /// <summary>
    /// A single &amp; in button text marks a keyboard mnemonic; the doubled &amp;&amp; shows one
    /// literal ampersand.
    /// </summary>
    private readonly Button _btnSync = new() { Name = "btnSync", Text = "Save && sync now", Width = 140, Height = 32, Enabled = false };
    /// <summary>
    /// A maximum width of 340 with height 0 lets the AutoSize label wrap long server messages
    /// downward instead of growing wider.
    /// </summary>
    private readonly Label _lblStatus = new() { Name = "lblStatus", AutoSize = true, MaximumSize = new Size(340, 0) };

    public LicenseEditForm()
    {
        Text = "License";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 250);
        UITheme.ApplyForm(this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), ColumnCount = 2 };
        void Row(string label, Control input)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
            layout.Controls.Add(input);
        }
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _btnSave, _btnSync });
        Row("This licence", _lblLicense);
        Row("Licence server URL", _txtUrl);
        Row("System ID", _txtSystemId);
        Row("", buttons);
        Row("", _lblStatus);
        Controls.Add(layout);
        ManagementScreenTheme.StylePrimaryButton(_btnSave);
        ManagementScreenTheme.StyleSecondaryButton(_btnSync);

        _btnSave.Click += async (_, _) =>
        {
            await SaveServerSettingsAsync();
            _lblStatus.Text = "Saved.";
        };
        _btnSync.Click += async (_, _) =>
        {
            // The button is disabled for the whole round trip, so a second click cannot start
            // another sync while one is running.
            _btnSync.Enabled = false;
            await SaveServerSettingsAsync();
            _lblStatus.Text = "Checking with the licence server…";
            // Only the second and third tuple elements are used: the flag picks the prefix, and
            // the message is appended to it.
            var (_, synced, message) = await AppServices.ServerLicenseSyncService.TrySyncAsync();
            _lblStatus.Text = (synced ? "Licence updated. " : "Not synced: ") + message;
            await ShowLicenseAsync();
            _btnSync.Enabled = true;
        };
        Load += async (_, _) =>
        {
            // Each box's Name doubles as its settings key, so these keys must match the ones
            // written in SaveServerSettingsAsync.
            foreach (var box in new[] { _txtUrl, _txtSystemId })
            {
                var raw = (await AppServices.AppSettingsRepository.GetValueAsync(box.Name))?.Trim() ?? "";
                // A missing setting and a stored "0" both show as an empty box.
                box.Text = raw == "0" ? "" : raw;
            }
            await ShowLicenseAsync();
            _btnSave.Enabled = _btnSync.Enabled = true;
        };
    }

    /// <summary>
    /// These literal keys must stay equal to the text box Names used by the Load handler.
    /// </summary>
    private async Task SaveServerSettingsAsync()
    {
        await AppServices.AppSettingsRepository.SetValueAsync("LicenseServerBaseUrl", _txtUrl.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("LicenseSystemId", _txtSystemId.Text.Trim());
    }

    private async Task ShowLicenseAsync()
    {
        var l = await AppServices.LicenseService.GetCurrentLicenseAsync();
        // A null result means there is no licence row. Otherwise the label shows three lines: the
        // validity range, the trial days with ", expired" added when IsTrialExpired, and the last
        // check time, or "never" when LastCheckedDate is null.
        _lblLicense.Text = l == null
            ? "No licence row."
            : $"Valid {l.ValidFromDate:dd-MMM-yyyy} to {l.ValidToDate:dd-MMM-yyyy}\n" +
              $"Trial: {l.TrialDays} days{(l.IsTrialExpired ? ", expired" : "")}\n" +
              $"Last checked: {l.LastCheckedDate?.ToString("dd-MMM-yyyy HH:mm") ?? "never"}";
    }
}
