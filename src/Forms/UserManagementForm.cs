/*
 * Shows every user from the user repository in a read-only grid. It lets an administrator approve,
 * enable or disable the selected user, and extend or edit the current license. _list holds the
 * full User objects while the grid binds a projection of them. Each user action looks the selected
 * id up in _list, changes that object, saves it and reruns the Load handler to refresh both.
 */
using System.Linq;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public class UserManagementForm : Form
    {
        private DataGridView dgUsers;
        private Button btnApprove, btnDisable, btnEnable, btnExtendTrial, btnManageLicense;
        private List<User> _list = new();

        public UserManagementForm()
        {
            InitializeComponent();
            ManagementScreenTheme.Apply(this);
            ManagementScreenTheme.StylePrimaryButton(btnApprove);
            ManagementScreenTheme.StyleSecondaryButton(btnEnable);
            ManagementScreenTheme.StyleDangerButton(btnDisable);
            ManagementScreenTheme.StyleSecondaryButton(btnExtendTrial);
            ManagementScreenTheme.StyleSecondaryButton(btnManageLicense);
        }

        private async void UserManagementForm_Load(object? sender, EventArgs? e)
        {
            // Reloaded on every refresh, so _list and the bound rows stay in step after each save.
            _list = await AppServices.UserRepository.GetAllUsersAsync();
            // The grid shows an anonymous projection with Yes/No text in place of the booleans, so
            // the selected row's bound item is not a User.
            dgUsers.DataSource = _list.Select(u => new
            {
                u.UserId,
                u.Username,
                u.Role,
                Approved = u.IsApproved ? "Yes" : "No",
                Enabled = u.IsActive ? "Yes" : "No",
                u.CreatedDate,
                u.LastLogin
            }).ToList();
        }

        /// <summary>
        /// Reads UserId by reflection because the bound item is the anonymous projection. Returns 0
        /// when no row is current or the value is not an int.
        /// </summary>
        private int GetSelectedId()
        {
            if (dgUsers.CurrentRow?.DataBoundItem != null)
            {
                var id = dgUsers.CurrentRow.DataBoundItem.GetType().GetProperty("UserId")?.GetValue(dgUsers.CurrentRow.DataBoundItem);
                if (id is int i) return i;
            }
            return 0;
        }

        private async void btnApprove_Click(object? sender, EventArgs e)
        {
            var id = GetSelectedId();
            if (id == 0) return;
            var u = _list.FirstOrDefault(x => x.UserId == id);
            if (u == null) return;
            u.IsApproved = true;
            await AppServices.UserRepository.UpdateAsync(u);
            // Calls the Load handler directly to re-fetch and rebind. It is not awaited, so this
            // method returns before the refresh finishes.
            UserManagementForm_Load(null, null);
        }

        private async void btnDisable_Click(object? sender, EventArgs e)
        {
            var id = GetSelectedId();
            if (id == 0) return;
            var u = _list.FirstOrDefault(x => x.UserId == id);
            if (u == null) return;
            u.IsActive = false;
            await AppServices.UserRepository.UpdateAsync(u);
            UserManagementForm_Load(null, null);
        }

        private async void btnEnable_Click(object? sender, EventArgs e)
        {
            var id = GetSelectedId();
            if (id == 0) return;
            var u = _list.FirstOrDefault(x => x.UserId == id);
            if (u == null) return;
            u.IsActive = true;
            await AppServices.UserRepository.UpdateAsync(u);
            UserManagementForm_Load(null, null);
        }

        /// <summary>
        /// Works on the single current license, not on the selected user, and does nothing when
        /// there is none.
        /// </summary>
        private async void btnExtendTrial_Click(object? sender, EventArgs e)
        {
            var license = await AppServices.LicenseService.GetCurrentLicenseAsync();
            if (license == null) return;
            // Adds 30 days to the existing end date rather than to today, e.g. a license ending in
            // 10 days then ends in 40.
            license.ValidToDate = license.ValidToDate.AddDays(30);
            await AppServices.LicenseService.UpdateLicenseAsync(license);
            MessageBox.Show("Trial extended by 30 days.", "License");
        }

        private void btnManageLicense_Click(object? sender, EventArgs e)
        {
            using var f = new LicenseEditForm();
            f.ShowDialog();
        }

        private void InitializeComponent()
        {
            dgUsers = new DataGridView();
            btnApprove = new Button();
            btnDisable = new Button();
            btnEnable = new Button();
            btnExtendTrial = new Button();
            btnManageLicense = new Button();
            ((System.ComponentModel.ISupportInitialize)dgUsers).BeginInit();
            SuspendLayout();
            dgUsers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgUsers.Location = new Point(12, 12);
            dgUsers.Size = new Size(560, 280);
            dgUsers.AllowUserToAddRows = false;
            dgUsers.ReadOnly = true;
            dgUsers.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            btnApprove.Text = "Approve";
            btnApprove.Location = new Point(12, 300);
            btnApprove.Click += btnApprove_Click;
            btnDisable.Text = "Disable";
            btnDisable.Location = new Point(100, 300);
            btnDisable.Click += btnDisable_Click;
            btnEnable.Text = "Enable";
            btnEnable.Location = new Point(188, 300);
            btnEnable.Click += btnEnable_Click;
            btnExtendTrial.Text = "Extend Trial 30 days";
            btnExtendTrial.Location = new Point(276, 300);
            btnExtendTrial.Click += btnExtendTrial_Click;
            btnManageLicense.Text = "Manage License";
            btnManageLicense.Location = new Point(420, 300);
            btnManageLicense.Click += btnManageLicense_Click;
            AutoScaleDimensions = new SizeF(7F, 15F);
            ClientSize = new Size(584, 341);
            Controls.Add(dgUsers);
            Controls.Add(btnApprove);
            Controls.Add(btnDisable);
            Controls.Add(btnEnable);
            Controls.Add(btnExtendTrial);
            Controls.Add(btnManageLicense);
            Text = "User Management (Super Admin)";
            StartPosition = FormStartPosition.CenterParent;
            Load += UserManagementForm_Load;
            ((System.ComponentModel.ISupportInitialize)dgUsers).EndInit();
            ResumeLayout(false);
        }
    }
}
