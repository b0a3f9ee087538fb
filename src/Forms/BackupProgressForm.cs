/*
 * Runs a database backup as soon as the dialog is shown and reports the stage, the percentage and
 * an estimated time remaining. RunBackupAsync passes a progress callback to
 * BackupService.BackupAsync, and each report is routed to the UI thread, where Apply updates the
 * controls. When the backup returns, a message box shows the result and the dialog closes with OK
 * on success or Cancel on failure.
 */
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Progress dialog for database backup.</summary>
public sealed class BackupProgressForm : Form
{
    private readonly bool _uploadToServer;
    private readonly ProgressBar _bar = new();
    private readonly Label _lblStage = new();
    private readonly Label _lblEta = new();

    public BackupProgressForm(bool uploadToServer = true)
    {
        _uploadToServer = uploadToServer;
        Text = "Database backup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no close button, the dialog stays open until the backup finishes and closes it.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 140);

        _lblStage.Location = new Point(16, 16);
        _lblStage.Size = new Size(428, 40);
        _lblStage.Text = "Preparing backup…";

        _bar.Location = new Point(16, 62);
        _bar.Size = new Size(428, 22);
        _bar.Style = ProgressBarStyle.Continuous;

        _lblEta.Location = new Point(16, 92);
        _lblEta.AutoSize = true;
        _lblEta.Text = "Estimated time: calculating…";

        Controls.Add(_lblStage);
        Controls.Add(_bar);
        Controls.Add(_lblEta);

        // Starting on Shown rather than in the constructor means the window handle already exists,
        // so BeginInvoke and owner-parented message boxes work.
        Shown += async (_, _) => await RunBackupAsync();
    }

    private async Task RunBackupAsync()
    {
        var started = DateTime.UtcNow;
        var progress = new Progress<BackupProgressInfo>(p =>
        {
            // Any report that arrives off the UI thread is sent through BeginInvoke before it
            // touches the controls.
            if (InvokeRequired)
                BeginInvoke(() => Apply(p, started));
            else
                Apply(p, started);
        });

        // The third element of the returned tuple is discarded.
        var (ok, message, _) = await BackupService.BackupAsync(
            BackupService.GetAutoBackupLocalFolder(),
            _uploadToServer,
            manualUpload: true,
            progress: progress);

        if (ok)
        {
            MessageBox.Show(this, message + (_uploadToServer ? "\n\nUploaded to DorreVia server." : ""),
                "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            MessageBox.Show(this, message, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void Apply(BackupProgressInfo p, DateTime started)
    {
        // Clamped because a ProgressBar throws when set outside its 0–100 default range.
        _bar.Value = Math.Clamp(p.Percent, 0, 100);
        _lblStage.Text = p.Stage;
        // At 5 percent or below, no estimate is computed and the label keeps its previous text.
        if (p.Percent > 5 && p.Percent < 100)
        {
            var elapsed = DateTime.UtcNow - started;
            // Scales elapsed time to 100 percent: 30 s elapsed at 25 percent gives 120 s total, so
            // 90 s remains and is shown as 01:30.
            var estTotal = TimeSpan.FromTicks(elapsed.Ticks * 100 / Math.Max(1, p.Percent));
            var remaining = estTotal - elapsed;
            if (remaining < TimeSpan.Zero)
                remaining = TimeSpan.Zero;
            _lblEta.Text =
                $"Estimated time remaining: {remaining:mm\\:ss}";
        }
        else if (p.Percent >= 100)
        {
            // At 100 percent or above, the label reads Complete instead of a time.
            _lblEta.Text = "Complete";
        }
    }
}
