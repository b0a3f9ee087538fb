/*
 * Builds the main MDI shell window for a signed-in user. The constructor wires the sidebar buttons
 * either to open a single instance of a module form inside this window or to show a modal dialog.
 * It also hooks up sign-out, sidebar toggling and the backup status indicator. Two static events
 * are subscribed here and removed on Disposed, and the auto-backup scheduler runs from
 * construction until FormClosed. The configured home screen opens on Load, and the sidebar widths
 * are reset on Shown.
 */
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms
{
    public partial class MainForm : Form
    {
        private readonly User _currentUser;
        /// <summary>
        /// Holds the highlighted nav button. SetActive resets the previous one's colour and font
        /// through this field, and ToggleSidebar reapplies the highlight. It stays null until the
        /// first navigation.
        /// </summary>
        private Button? _activeNavButton;
        private bool _sidebarCollapsed;
        /// <summary>
        /// Remembers the open accordion section so that expanding the sidebar again can restore it
        /// through SetExpandedSection.
        /// </summary>
        private Label? _expandedSection;
        private BillingApp.Services.AutoBackupScheduler? _autoBackupScheduler;

        public MainForm(User currentUser)
        {
            _currentUser = currentUser;
            // InitializeComponent sets IsMdiContainer, which adds the MdiClient control the loop
            // below looks for. Running the loop before it would find nothing to restyle.
            InitializeComponent();
            foreach (Control c in Controls)
            {
                if (c is MdiClient md)
                {
                    try
                    {
                        md.BackgroundImage = null;
                        md.BackgroundImageLayout = ImageLayout.None;
                        md.BackColor = UITheme.FormBackColor;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            UITheme.ApplyForm(this);

            Text = "DorreVia SmartPOS  –  " + _currentUser.Username;
            lblCurrentUser.Text = "👤  " + _currentUser.Username;
            lblCurrentRole.Text = _currentUser.Role == "SuperAdmin" ? "Super Admin" : "Admin";

            // This is hidden here for other roles. SetupAccordionMenu leaves it out of the System
            // section for them, so expanding that section never shows it again.
            btnNavUserMgmt.Visible = _currentUser.Role == "SuperAdmin";

            SetupAccordionMenu();

            Register(btnNavDashboard, () => new DashboardForm(_currentUser));
            Register(btnNavBilling, () => new BillingForm(_currentUser));
            Register(btnNavCustomers, () => new CustomerForm());
            Register(btnNavCategories, () => new CategoryForm());
            Register(btnNavProducts, () => new ProductForm());
            Register(btnNavStockAvail, () => new StockAvailabilityForm());
            Register(btnNavPaymentModes, () => new PaymentModeForm());
            Register(btnNavUnits, () => new UnitsForm());
            btnNavBarcodeGen.Visible = false;
            Register(btnNavMyProfile, () => new MyProfileForm());
            Register(btnNavSignature, () => new SignatureForm());
            Register(btnNavBillReports, () => new BillReportForm(_currentUser));
            Register(btnNavDayClosing, () => new DayClosingReportForm(_currentUser));
            Register(btnNavRewardPoints, () => new RewardPointsForm());
            Register(btnNavMilkCoupons, () => new MilkCouponReportForm());
            Register(btnNavSettings, () => new SettingsForm());
            
            // Opens as a modal dialog instead of an MDI child, so the using block disposes it once
            // ShowDialog returns.
            btnNavBillNumbers.Click += (_, _) =>
            {
                SetActive(btnNavBillNumbers);
                using var frm = new BillNumberSettingsForm();
                frm.ShowDialog(this);
            };
            
            Register(btnNavDatabase, () => new DatabaseForm());
            // The guard returns false for any role other than SuperAdmin, so the click opens
            // nothing even if the button were visible.
            Register(btnNavUserMgmt, () => new UserManagementForm(), () => _currentUser.Role == "SuperAdmin");

            btnNavShortcuts.Click += (_, _) =>
            {
                SetActive(btnNavShortcuts);
                ShowBillingShortcutsDialog();
            };
            btnNavSubscription.Click += async (_, _) =>
            {
                SetActive(btnNavSubscription);
                await ShowSubscriptionAsync();
            };
            btnNavHelp.Click += (_, _) =>
            {
                SetActive(btnNavHelp);
                using var frm = new HelpSupportForm();
                frm.ShowDialog(this);
            };

            // The day-closing dialog runs first, and SkipSignOut cancels the whole sign-out. An
            // unsaved closing needs an extra confirmation, and both prompts default to No. Only
            // after the session is cleared is RequestedSignOut set to true before Close, so a
            // plain window close leaves it false.
            btnExit.Click += async (_, _) =>
            {
                using var closing = new DayClosingForm(_currentUser, isSignOutFlow: true);
                closing.ShowDialog(this);
                if (closing.SkipSignOut)
                {
                    return;
                }
                if (!closing.SavedSuccessfully)
                {
                    if (MessageBox.Show("Day closing was not saved.\n\nSign out anyway?", "Sign Out",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }
                }

                if (MessageBox.Show("Sign out now?", "Sign Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                await BillingApp.Services.AppServices.AuthService.ClearPortalSessionAsync();
                RequestedSignOut = true;
                Close();
            };

            btnToggleSidebar.Click += (_, _) => ToggleSidebar();
            // The handler is kept in a variable so the same delegate instance can be removed on
            // Disposed. An inline lambda could not be unsubscribed.
            EventHandler navigationSaved = async (_, _) => await ApplyNavigationSettingsAsync();
            SettingsForm.NavigationSettingsSaved += navigationSaved;
            BillingApp.Services.BackupService.InProgressChanged += OnBackupInProgressChanged;
            // Both static events outlive this window (sign-out opens a new one): unhook them when
            // it goes, or a later backup or settings save reaches a disposed form.
            Disposed += (_, _) =>
            {
                SettingsForm.NavigationSettingsSaved -= navigationSaved;
                BillingApp.Services.BackupService.InProgressChanged -= OnBackupInProgressChanged;
            };

            // The scheduler lives as long as this window. Setting it to null after Stop and
            // Dispose makes any later null-conditional calls do nothing.
            _autoBackupScheduler = new BillingApp.Services.AutoBackupScheduler();
            _autoBackupScheduler.Start();
            FormClosed += (_, _) =>
            {
                _autoBackupScheduler?.Stop();
                _autoBackupScheduler?.Dispose();
                _autoBackupScheduler = null;
            };

            // Every nav button gets its label as a tooltip, which is the only place the label
            // appears once the collapsed rail shows icons alone.
            var toolTip = new ToolTip { ShowAlways = true };
            foreach (var (btn, icon, label) in _navItems)
            {
                toolTip.SetToolTip(btn, label);
            }
            toolTip.SetToolTip(btnNavBillNumbers, "Bill numbers");
            toolTip.SetToolTip(btnExit, "Sign Out");
            toolTip.SetToolTip(btnToggleSidebar, "Toggle sidebar");

            WindowState = FormWindowState.Maximized;
            Load += async (_, _) =>
            {
                // A HomeScreen setting that is missing or unrecognised opens the dashboard.
                await OpenHomeScreenAsync();
            };

            // Once the window is first displayed, every button, section label and divider is set
            // back to NavBtnWidth (228 − 20 = 208), and the flow and sidebar are laid out again.
            Shown += (_, _) =>
            {
                flowNav.SuspendLayout();
                foreach (var (btn, _, _) in _navItems)
                {
                    btn.Width = NavBtnWidth;
                }

                foreach (var lbl in _sectionLabels)
                {
                    lbl.Width = NavBtnWidth;
                }

                foreach (var d in _dividers)
                {
                    d.Width = NavBtnWidth;
                }

                prgBackupBusy.Width = NavBtnWidth;
                flowNav.ResumeLayout(performLayout: true);
                flowNav.PerformLayout();
                pnlSidebar.PerformLayout();
            };
        }

        /// <summary>
        /// The event may be raised off the UI thread. BeginInvoke re-enters this method on the UI
        /// thread without blocking the raiser, and only then are the controls touched.
        /// </summary>
        private void OnBackupInProgressChanged(object? sender, bool busy)
        {
            if (InvokeRequired)
            {
                BeginInvoke(() => OnBackupInProgressChanged(sender, busy));
                return;
            }

            // While busy is true, the marquee bar under BackUp shows and the BackUp button is
            // disabled. Both revert when busy becomes false.
            prgBackupBusy.Visible = busy;
            btnNavDatabase.Enabled = !busy;
        }
    }
}
