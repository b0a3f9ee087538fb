using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Services;
using System.ComponentModel;

namespace BillingApp.Forms
{
    partial class MainForm
    {
        private static readonly Color ClrActive = Color.FromArgb(0, 112, 200);
        private static readonly Color ClrNormal = Color.FromArgb(15, 32, 65);
        private static readonly Color ClrSidebar = Color.FromArgb(15, 32, 65);
        private static readonly Color ClrHeaderBg = Color.FromArgb(10, 22, 48);
        private static readonly Color ClrHover = Color.FromArgb(30, 60, 120);
        private static readonly Color ClrActiveNav = Color.FromArgb(0, 112, 200);
        private static readonly Color ClrSectionText = Color.FromArgb(95, 130, 175);
        private static readonly Color ClrNavText = Color.White;
        private static readonly Color ClrDivider = Color.FromArgb(35, 65, 110);
        // Shared by every click and sidebar toggle, so no new Font is made each time.
        private static readonly Font FntNav = new("Segoe UI", 9.5f);
        private static readonly Font FntNavActive = new("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font FntRail = new("Segoe UI", 11f);
        private static readonly Font FntRailActive = new("Segoe UI", 11f, FontStyle.Bold);
        private static readonly Font FntAppName = new("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Font FntExit = new("Segoe UI", 9f, FontStyle.Bold);
        private static readonly Font FntExitRail = new("Segoe UI", 12f, FontStyle.Bold);

        internal const int ExpandedWidth = 228;
        internal const int CollapsedWidth = 52;
        internal const int NavBtnH = 36;
        internal const int NavSecH = 22;
        internal const int NavBtnWidth = ExpandedWidth - 20;

        private readonly Dictionary<Label, List<Button>> _sectionButtons = new();
        private readonly Dictionary<Button, Label> _buttonToSection = new();
        private bool _dashboardNavVisible = true;
        private readonly List<(Button btn, string icon, string label)> _navItems = new();
        private readonly List<Label> _sectionLabels = new();
        private readonly List<Panel> _dividers = new();

        public bool RequestedSignOut { get; private set; }

        private async Task ApplyNavigationSettingsAsync()
        {
            var show = await AppServices.AppSettingsRepository.GetValueAsync("ShowDashboard") != "0";
            _dashboardNavVisible = show;
            btnNavDashboard.Visible = show;
            lblSecHome.Visible = show;
        }

        private async Task OpenHomeScreenAsync()
        {
            var homeScreen = await AppServices.AppSettingsRepository.GetValueAsync("HomeScreen");
            switch (homeScreen?.Trim())
            {
                case "Billing":
                    OpenModule(() => new BillingForm(_currentUser));
                    SetActive(btnNavBilling);
                    break;
                case "Customers":
                    OpenModule(() => new CustomerForm());
                    SetActive(btnNavCustomers);
                    break;
                case "Products":
                    OpenModule(() => new ProductForm());
                    SetActive(btnNavProducts);
                    break;
                case "BillReports":
                    OpenModule(() => new BillReportForm(_currentUser));
                    SetActive(btnNavBillReports);
                    break;
                default:
                    OpenModule(() => new DashboardForm(_currentUser));
                    SetActive(btnNavDashboard);
                    break;
            }

            _dashboardNavVisible = await AppServices.AppSettingsRepository.GetValueAsync("ShowDashboard") != "0";
            btnNavDashboard.Visible = _dashboardNavVisible;
            lblSecHome.Visible = _dashboardNavVisible;
        }

        private void Register<T>(Button btn, Func<T> create, Func<bool>? guard = null) where T : Form
        {
            btn.Click += (_, _) =>
            {
                if (guard != null && !guard())
                {
                    return;
                }
                OpenModule(create);
                SetActive(btn);
            };
        }

        private Form OpenModule<T>(Func<T> create) where T : Form
        {
            var existing = MdiChildren.OfType<T>().FirstOrDefault();
            if (existing != null)
            {
                existing.BringToFront();
                existing.Focus();
                return existing;
            }
            var frm = create();
            frm.MdiParent = this;
            frm.WindowState = FormWindowState.Maximized;
            frm.Show();
            return frm;
        }

        private void SetActive(Button btn)
        {
            ExpandSectionForButton(btn);
            if (_activeNavButton != null)
            {
                _activeNavButton.BackColor = ClrNormal;
                _activeNavButton.Font = FntNav;
            }
            _activeNavButton = btn;
            btn.BackColor = ClrActive;
            btn.Font = FntNavActive;
        }

        private void ToggleSidebar()
        {
            _sidebarCollapsed = !_sidebarCollapsed;
            SuspendLayout();
            pnlSidebar.SuspendLayout();
            flowNav.SuspendLayout();

            if (_sidebarCollapsed)
            {
                pnlSidebar.Width = CollapsedWidth;
                pnlFooter.Height = 54;
                flowNav.Padding = new Padding(0);

                foreach (var (btn, icon, _) in _navItems)
                {
                    btn.Text = icon;
                    btn.TextAlign = ContentAlignment.MiddleCenter;
                    btn.Padding = Padding.Empty;
                    btn.Size = new Size(CollapsedWidth, NavBtnH);
                    btn.Font = btn == _activeNavButton ? FntRailActive : FntRail;
                }

                foreach (var lbl in _sectionLabels)
                {
                    lbl.Visible = false;
                }

                foreach (var d in _dividers)
                {
                    d.Size = new Size(CollapsedWidth, 1);
                }

                foreach (var (_, buttons) in _sectionButtons)
                {
                    foreach (var b in buttons)
                    {
                        b.Visible = IsNavButtonShownInCollapsedRail(b);
                    }
                }

                lblAppName.Text = "CB";
                lblAppName.Font = FntRailActive;
                lblAppName.Location = new Point(8, 10);
                lblAppSub.Visible = false;
                btnToggleSidebar.Text = "►";
                btnToggleSidebar.Location = new Point(10, 38);
                btnToggleSidebar.Size = new Size(32, 22);

                lblCurrentUser.Visible = false;
                lblCurrentRole.Visible = false;
                btnExit.Text = "✕";
                btnExit.Location = new Point(6, 7);
                btnExit.Size = new Size(40, 40);
                btnExit.Font = FntExitRail;
            }
            else
            {
                pnlSidebar.Width = ExpandedWidth;
                pnlFooter.Height = 98;
                flowNav.Padding = new Padding(0, 4, 0, 0);

                foreach (var (btn, icon, label) in _navItems)
                {
                    btn.Text = "  " + icon + "  " + label;
                    btn.TextAlign = ContentAlignment.MiddleLeft;
                    btn.Padding = new Padding(4, 0, 0, 0);
                    btn.Size = new Size(NavBtnWidth, NavBtnH);
                    btn.Font = btn == _activeNavButton ? FntNavActive : FntNav;
                }

                foreach (var lbl in _sectionLabels)
                {
                    lbl.Visible = true;
                    lbl.Width = NavBtnWidth;
                }

                foreach (var d in _dividers)
                {
                    d.Size = new Size(NavBtnWidth, 1);
                }

                lblAppName.Text = "DorreVia";
                lblAppName.Font = FntAppName;
                lblAppName.Location = new Point(12, 10);
                lblAppSub.Visible = true;
                btnToggleSidebar.Text = "◄";
                btnToggleSidebar.Location = new Point(ExpandedWidth - 44, 22);
                btnToggleSidebar.Size = new Size(32, 26);

                lblCurrentUser.Visible = true;
                lblCurrentRole.Visible = true;
                lblCurrentUser.Size = new Size(ExpandedWidth - 14, 20);
                lblCurrentRole.Size = new Size(ExpandedWidth - 14, 16);
                btnExit.Text = "Sign Out";
                btnExit.Location = new Point(10, 54);
                btnExit.Size = new Size(ExpandedWidth - 14, 34);
                btnExit.Font = FntExit;

                if (_expandedSection != null)
                {
                    SetExpandedSection(_expandedSection);
                }
            }

            if (_activeNavButton != null)
            {
                _activeNavButton.BackColor = ClrActive;
            }

            flowNav.ResumeLayout(performLayout: true);
            pnlSidebar.ResumeLayout(performLayout: true);
            ResumeLayout(performLayout: true);
        }

        #region Accordion menu

        private void SetupAccordionMenu()
        {
            _sectionButtons.Clear();
            _buttonToSection.Clear();

            Link(lblSecHome, btnNavDashboard);
            Link(lblSecBillReports, btnNavBillReports);
            Link(lblSecBilling, btnNavBilling);
            Link(
                lblSecMasters,
                btnNavCustomers,
                btnNavCategories,
                btnNavProducts,
                btnNavPaymentModes,
                btnNavUnits,
                btnNavMyProfile,
                btnNavSignature);
            Link(
                lblSecReports,
                btnNavStockAvail,
                btnNavRewardPoints,
                btnNavMilkCoupons,
                btnNavDayClosing);
            if (_currentUser.Role == "SuperAdmin")
            {
                Link(
                    lblSecSystem,
                    btnNavSettings,
                    btnNavBillNumbers,
                    btnNavDatabase,
                    btnNavShortcuts,
                    btnNavSubscription,
                    btnNavHelp,
                    btnNavUserMgmt);
            }
            else
            {
                Link(
                    lblSecSystem,
                    btnNavSettings,
                    btnNavBillNumbers,
                    btnNavDatabase,
                    btnNavShortcuts,
                    btnNavSubscription,
                    btnNavHelp);
            }

            SetExpandedSection(lblSecBilling);
        }

        private void SetExpandedSection(Label sectionLabel)
        {
            _expandedSection = sectionLabel;
            foreach (var (header, buttons) in _sectionButtons)
            {
                var isExpanded = ReferenceEquals(header, sectionLabel);
                header.Text = isExpanded
                    ? "▼ " + TrimSectionTitle(header.Text)
                    : "▶ " + TrimSectionTitle(header.Text);

                if (!_sidebarCollapsed)
                {
                    foreach (var btn in buttons)
                    {
                        btn.Visible = isExpanded;
                    }
                }
            }
        }

        private bool IsNavButtonShownInCollapsedRail(Button b)
        {
            if (ReferenceEquals(b, btnNavUserMgmt) && _currentUser.Role != "SuperAdmin")
            {
                return false;
            }
            if (ReferenceEquals(b, btnNavDashboard) && !_dashboardNavVisible)
            {
                return false;
            }

            return true;
        }

        private void ExpandSectionForButton(Button button)
        {
            if (_buttonToSection.TryGetValue(button, out var section))
            {
                SetExpandedSection(section);
            }
        }

        private static string TrimSectionTitle(string text)
        {
            if (text.StartsWith("▼ ") || text.StartsWith("▶ "))
            {
                return text[2..];
            }
            return text;
        }
        #endregion

        #region Subscription & shortcuts dialogs
        private async Task ShowSubscriptionAsync()
        {
            var (valid, message, days) = await AppServices.LicenseService.ValidateLicenseAsync();
            var license = await AppServices.LicenseService.GetCurrentLicenseAsync();

            var text = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(message))
            {
                text.AppendLine(message);
            }

            if (license != null)
            {
                text.AppendLine($"Start date: {license.ValidFromDate:dd-MM-yyyy}");
                text.AppendLine($"End date: {license.ValidToDate:dd-MM-yyyy}");
            }

            if (days.HasValue)
            {
                text.AppendLine(days.Value >= 0
                    ? $"Days remaining: {days.Value} day(s)."
                    : $"Expired {-days.Value} day(s) ago.");
            }

            MessageBox.Show(text.ToString(), "Subscription", MessageBoxButtons.OK, valid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void ShowBillingShortcutsDialog()
        {
            var text =
                "Billing Screen Shortcuts" + Environment.NewLine + Environment.NewLine +
                "Ctrl+F  - Focus product search" + Environment.NewLine +
                "Ctrl+N  - New bill tab" + Environment.NewLine +
                "Ctrl+S  - Save and print" + Environment.NewLine +
                "F2      - Focus quantity" + Environment.NewLine +
                "F3      - Focus discount value" + Environment.NewLine +
                "F4      - Focus paid value" + Environment.NewLine +
                "Ctrl+L  - Focus customer" + Environment.NewLine +
                "Alt+B   - Open bill reports";

            MessageBox.Show(text, "Billing Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Layout helpers

        private Label MakeSectionLabel(string text)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = false,
                Size = new Size(NavBtnWidth, NavSecH),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = ClrSectionText,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                BackColor = ClrSidebar,
                Margin = new Padding(0, 4, 0, 0)
            };
            _sectionLabels.Add(l);
            return l;
        }

        private Button MakeNavButton(string icon, string label)
        {
            var b = new Button
            {
                Text = "  " + icon + "  " + label,
                AutoSize = false,
                Size = new Size(NavBtnWidth, NavBtnH),
                FlatStyle = FlatStyle.Flat,
                BackColor = ClrSidebar,
                ForeColor = ClrNavText,
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.Hand,
                Padding = new Padding(4, 0, 0, 0),
                Margin = new Padding(0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ClrHover;
            b.FlatAppearance.MouseDownBackColor = ClrActiveNav;
            _navItems.Add((b, icon, label));
            return b;
        }

        private Panel MakeDivider()
        {
            var d = new Panel { Size = new Size(NavBtnWidth, 1), BackColor = ClrDivider, Margin = new Padding(0, 2, 0, 1) };
            _dividers.Add(d);
            return d;
        }

        #endregion

        private void InitializeComponent()
        {
            SuspendLayout();

            // Container setup
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1280, 800);
            IsMdiContainer = true;
            StartPosition = FormStartPosition.WindowsDefaultBounds;
            WindowState = FormWindowState.Maximized;
            Text = "DorreVia SmartPOS";
            BackColor = Color.FromArgb(230, 234, 240);

            // ---------------------------------------------------------- Sidebar
            pnlSidebar = new Panel { Dock = DockStyle.Left, Width = ExpandedWidth, BackColor = ClrSidebar };

            // Header area
            pnlHeader = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = ClrHeaderBg };
            lblAppName = new Label
            {
                Text = "DorreVia",
                AutoSize = false,
                Location = new Point(12, 10),
                Size = new Size(158, 26),
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White
            };
            lblAppSub = new Label
            {
                Text = "SmartPOS",
                AutoSize = false,
                Location = new Point(12, 36),
                Size = new Size(158, 18),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(130, 175, 230)
            };
            btnToggleSidebar = new Button
            {
                Text = "◄",
                Location = new Point(ExpandedWidth - 44, 22),
                Size = new Size(32, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 55, 105),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnToggleSidebar.FlatAppearance.BorderSize = 0;
            btnToggleSidebar.FlatAppearance.MouseOverBackColor = ClrHover;
            pnlHeader.Controls.Add(btnToggleSidebar);
            pnlHeader.Controls.Add(lblAppSub);
            pnlHeader.Controls.Add(lblAppName);

            // Footer area
            pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 98, BackColor = ClrHeaderBg };
            lblCurrentUser = new Label
            {
                AutoSize = false,
                Location = new Point(10, 10),
                Size = new Size(ExpandedWidth - 14, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 210, 240),
                Text = "User"
            };
            lblCurrentRole = new Label
            {
                AutoSize = false,
                Location = new Point(10, 30),
                Size = new Size(ExpandedWidth - 14, 16),
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(95, 130, 175),
                Text = ""
            };
            btnExit = new Button
            {
                Text = "Sign Out",
                Location = new Point(10, 54),
                Size = new Size(ExpandedWidth - 14, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 45, 45),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExit.FlatAppearance.BorderSize = 0;
            pnlFooter.Controls.Add(btnExit);
            pnlFooter.Controls.Add(lblCurrentRole);
            pnlFooter.Controls.Add(lblCurrentUser);

            // Flow of nav buttons/labels
            flowNav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = ClrSidebar,
                Padding = new Padding(0, 4, 0, 0)
            };

            lblSecHome = MakeSectionLabel("HOME");
            btnNavDashboard = MakeNavButton("🏠", "Dashboard");
            flowNav.Controls.Add(lblSecHome);
            flowNav.Controls.Add(btnNavDashboard);
            flowNav.Controls.Add(MakeDivider());

            lblSecBillReports = MakeSectionLabel("BILL REPORTS");
            btnNavBillReports = MakeNavButton("📊", "Bill Reports");
            flowNav.Controls.Add(lblSecBillReports);
            flowNav.Controls.Add(btnNavBillReports);
            flowNav.Controls.Add(MakeDivider());

            lblSecBilling = MakeSectionLabel("BILLING");
            btnNavBilling = MakeNavButton("🧾", "New Bill");
            flowNav.Controls.Add(lblSecBilling);
            flowNav.Controls.Add(btnNavBilling);
            flowNav.Controls.Add(MakeDivider());

            lblSecMasters = MakeSectionLabel("MASTERS");
            btnNavCustomers = MakeNavButton("👥", "Customers");
            btnNavCategories = MakeNavButton("🏷", "Categories");
            btnNavProducts = MakeNavButton("📦", "Products");
            btnNavPaymentModes = MakeNavButton("💳", "Payment modes");
            btnNavUnits = MakeNavButton("⚖", "UOM");
            btnNavBarcodeGen = MakeNavButton("🏷", "Barcode");
            btnNavMyProfile = MakeNavButton("👤", "My Profile");
            btnNavSignature = MakeNavButton("✏", "Signature");
            flowNav.Controls.Add(lblSecMasters);
            flowNav.Controls.Add(btnNavCustomers);
            flowNav.Controls.Add(btnNavCategories);
            flowNav.Controls.Add(btnNavProducts);
            flowNav.Controls.Add(btnNavPaymentModes);
            flowNav.Controls.Add(btnNavUnits);
            flowNav.Controls.Add(btnNavBarcodeGen);
            flowNav.Controls.Add(btnNavMyProfile);
            flowNav.Controls.Add(btnNavSignature);
            flowNav.Controls.Add(MakeDivider());

            lblSecReports = MakeSectionLabel("REPORTS & ANALYTICS");
            btnNavStockAvail = MakeNavButton("🔍", "Stock check");
            btnNavRewardPoints = MakeNavButton("⭐", "Reward Points");
            btnNavMilkCoupons = MakeNavButton("🧨", "Coupons");
            btnNavDayClosing = MakeNavButton("📊", "Day closing");
            flowNav.Controls.Add(lblSecReports);
            flowNav.Controls.Add(btnNavStockAvail);
            flowNav.Controls.Add(btnNavRewardPoints);
            flowNav.Controls.Add(btnNavMilkCoupons);
            flowNav.Controls.Add(btnNavDayClosing);
            flowNav.Controls.Add(MakeDivider());

            lblSecSystem = MakeSectionLabel("SYSTEM");
            btnNavSettings = MakeNavButton("⚙", "Settings");
            btnNavBillNumbers = MakeNavButton("📝", "Bill numbers");
            btnNavDatabase = MakeNavButton("💾", "BackUp");
            btnNavShortcuts = MakeNavButton("⌨", "Shortcuts");
            btnNavSubscription = MakeNavButton("📋", "Subscription");
            btnNavHelp = MakeNavButton("❓", "Help");
            btnNavUserMgmt = MakeNavButton("🔐", "User Management");
            flowNav.Controls.Add(lblSecSystem);
            flowNav.Controls.Add(btnNavSettings);
            flowNav.Controls.Add(btnNavBillNumbers);
            flowNav.Controls.Add(btnNavDatabase);
            prgBackupBusy = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28,
                Height = 6,
                Width = NavBtnWidth,
                Visible = false,
                Margin = new Padding(0, 0, 0, 2)
            };
            flowNav.Controls.Add(prgBackupBusy);
            flowNav.Controls.Add(btnNavShortcuts);
            flowNav.Controls.Add(btnNavSubscription);

            flowNav.Controls.Add(btnNavHelp);
            flowNav.Controls.Add(btnNavUserMgmt);

            pnlSidebar.Controls.Add(flowNav);
            pnlSidebar.Controls.Add(pnlFooter);
            pnlSidebar.Controls.Add(pnlHeader);
            Controls.Add(pnlSidebar);

            ResumeLayout(false);
        }

        private void Link(Label label, params Button[] buttons)
        {
            _sectionButtons[label] = buttons.ToList();
            foreach (var btn in buttons)
            {
                _buttonToSection[btn] = label;
            }
            label.Cursor = Cursors.Hand;
            label.Click += (_, _) =>
            {
                if (_sidebarCollapsed)
                {
                    return;
                }
                SetExpandedSection(label);
            };
        }

        #region Controls

        private IContainer? components = null;

        private Panel pnlSidebar = null!;
        private Panel pnlHeader = null!;
        private Panel pnlFooter = null!;
        private FlowLayoutPanel flowNav = null!;
        private Label lblAppName = null!, lblAppSub = null!;
        private Label lblCurrentUser = null!, lblCurrentRole = null!;
        private Button btnExit = null!;
        private Button btnToggleSidebar = null!;

        private Label lblSecHome = null!;
        private Label lblSecBillReports = null!;
        private Label lblSecBilling = null!;
        private Label lblSecMasters = null!;
        private Label lblSecReports = null!;
        private Label lblSecSystem = null!;

        private Button btnNavDashboard = null!;
        private Button btnNavBilling = null!;
        private Button btnNavCustomers = null!;
        private Button btnNavCategories = null!;
        private Button btnNavProducts = null!;
        private Button btnNavStockAvail = null!;
        private Button btnNavPaymentModes = null!;
        private Button btnNavUnits = null!;
        private Button btnNavBarcodeGen = null!;
        private Button btnNavMyProfile = null!;
        private Button btnNavSignature = null!;
        private Button btnNavBillReports = null!;
        private Button btnNavRewardPoints = null!;
        private Button btnNavMilkCoupons = null!;
        private Button btnNavDayClosing = null!;
        private Button btnNavSettings = null!;
        private Button btnNavBillNumbers = null!;
        private Button btnNavDatabase = null!;
        private ProgressBar prgBackupBusy = null!;
        private Button btnNavShortcuts = null!;
        private Button btnNavSubscription = null!;
        private Button btnNavHelp = null!;
        private Button btnNavUserMgmt = null!;

        #endregion
    }
}
