/*
 * Shows a small window with two buttons that back up the database into a chosen folder or restore
 * it from a chosen backup file. Backup runs asynchronously through BackupService, while restore
 * runs synchronously after a confirmation prompt. The theme is applied once InitializeComponent
 * has built the controls.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public class DatabaseForm : Form
    {
        private GroupBox grpDatabase;
        private Button btnBackup;
        private Button btnRestore;

        public DatabaseForm()
        {
            InitializeComponent();
            ManagementScreenTheme.Apply(this);
        }

        private async void btnBackup_Click(object sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // Disabling the button stops a second click from starting another backup while this
            // one is awaited; the finally block re-enables it even if BackupAsync throws.
            btnBackup.Enabled = false;
            try
            {
                var (ok, message, _) = await BackupService.BackupAsync(dlg.SelectedPath);
                MessageBox.Show(message, ok ? "Backup" : "Error", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }
            finally { btnBackup.Enabled = true; }
        }

        private void btnRestore_Click(object sender, EventArgs e)
        {
            using var d = new OpenFileDialog { Filter = "Database files (*.db)|*.db|All files|*.*", Title = "Select backup file" };
            if (d.ShowDialog() != DialogResult.OK) return;
            if (MessageBox.Show("Restore will replace current database. Application may need to restart. Continue?", "Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            var (ok, msg) = BackupService.Restore(d.FileName);
            MessageBox.Show(msg, ok ? "Restore" : "Error", MessageBoxButtons.OK);
            // The application exits only when the restore succeeded, and only after the user
            // dismisses the modal result message.
            if (ok) Application.Exit();
        }

        private void InitializeComponent()
        {
            this.grpDatabase = new GroupBox();
            this.btnBackup = new Button();
            this.btnRestore = new Button();
            this.grpDatabase.SuspendLayout();
            this.SuspendLayout();

            var fontBold = new Font("Segoe UI", 11f, FontStyle.Bold);
            var fontNormal = new Font("Segoe UI", 10f);

            this.grpDatabase.Text = "Database backup && restore";
            this.grpDatabase.Font = fontBold;
            this.grpDatabase.ForeColor = Color.FromArgb(50, 50, 50);
            this.grpDatabase.Location = new Point(24, 20);
            this.grpDatabase.Size = new Size(420, 100);
            this.grpDatabase.BackColor = UITheme.PanelBackColor;
            this.grpDatabase.Padding = new Padding(12, 16, 12, 12);

            this.btnBackup.Text = "Backup database";
            this.btnBackup.Location = new Point(24, 32);
            this.btnBackup.Size = new Size(140, 38);
            this.btnBackup.Font = fontNormal;
            this.btnBackup.Click += btnBackup_Click;
            UITheme.ApplyPrimaryButton(this.btnBackup);

            this.btnRestore.Text = "Restore database";
            this.btnRestore.Location = new Point(180, 32);
            this.btnRestore.Size = new Size(140, 38);
            this.btnRestore.Font = fontNormal;
            this.btnRestore.Click += btnRestore_Click;
            UITheme.ApplyStandardButton(this.btnRestore);

            this.grpDatabase.Controls.Add(this.btnBackup);
            this.grpDatabase.Controls.Add(this.btnRestore);

            this.BackColor = UITheme.FormBackColor;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.ClientSize = new Size(468, 140);
            this.Controls.Add(this.grpDatabase);
            this.Text = "Database";
            this.StartPosition = FormStartPosition.CenterParent;
            this.grpDatabase.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
