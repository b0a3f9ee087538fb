/*
 * Builds and lays out the billing window. The constructor creates the extra toolbar buttons,
 * configures the combos and tab chrome, subscribes to column-width setting changes, loads
 * settings, opens the first bill tab and attaches resize handlers. Work that needs a window handle
 * is queued through BeginInvoke or deferred to HandleCreated or Shown, because during construction
 * no handle exists yet. The special-price editor is one shared overlay per tab state: opening it
 * on a new row first commits and hides it on the old row. Toolbar sizes are scaled from design
 * pixels, and footer layout is debounced through one 80 ms timer that each request restarts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Design-pixel sizes for the toolbar. They are always passed through ScaledToolbarPx
        /// before use, so 50 here is the size at 144 DPI and not the on-screen size.
        /// </summary>
        const int BillingToolbarBtnHeight = 50;
        const int BillingToolbarIconSize = 50;
        const int BillingToolbarTextMinWidth = 86;
        const int BillingToolbarTextHorizontalPad = 36;

        private readonly List<BillingTabState> _tabStates = new();
        private readonly User _currentUser;

        bool _allowMRPChange;
        bool _allowSellingPriceChange;
        bool _showPurchasePriceInBilling;
        bool _printUnitOnReceiptPreview;
        bool _printUnitOnBillPrint;
        bool _printUnitOnBillingGrid;
        bool _showStockInBillingGrid;
        bool _addExactBarcodeMatchDirect;
        bool _roundOffAmount;
        bool _showWhatsAppButton;
        string _billShareMode = "Print";

        Button btnSmsIcon;
        Button btnDeliveryVanIcon;
        Button btnBillHold;
        Button btnRecallBills;
        Panel pnlHoldActions;
        CheckBox _chkPrint;
        CheckBox _chkSms;
        CheckBox _chkWhatsApp;
        CheckBox _chkDeliveryVan;

        string _shopName = "My Billing Store";
        string _shopAddress = "";
        string _shopPhone = "";
        int _invoiceDueDays = 30;
        string _shopLogoPath = "";
        string _shopQrCodePath = "";
        int _thermalLogoScalePercent = 100;
        int _thermalQrScalePercent = 100;
        float _thermalTotalPayableLabelFontPt = 9f;
        float _thermalTotalPayableAmountFontPt = 9f;
        bool _useCustomTaxInvoice;
        bool _printShopLogoOnBill;
        bool _printShopQrOnBill;
        bool _useGeneratedUpiQrOnBill;
        bool _upiQrIncludePayableAmount;
        string _upiId = "";
        string _upiPayeeName = "";
        string _signatureImagePath = "";
        string _profileBankName = "";
        string _profileBankIfsc = "";
        string _profileBankAccount = "";
        string _profileBankHolder = "";
        bool _printDueAmountInBill = true;
        bool _customerComboUpdating;
        bool _customerComboSuppressTextUpdate;
        bool _customerDropDownRefreshing;
        string _customerComboEditorText = "";
        int _customerSearchToken;
        bool _customerComboCommittingSelection;
        bool _updatingDiscount;
        bool _updatingPaidInputs;
        bool _updatingRewardUi;
        bool _updatingPaymentModeCombo;
        bool _applyingProfessionalLayout;
        bool _applyingBillingGridColumnLayout;
        /// <summary>
        /// Keys use an ordinal comparer, so two names that differ only in letter case count as
        /// separate entries.
        /// </summary>
        Dictionary<string, int> _billingColWidths = new(StringComparer.Ordinal);
        System.Windows.Forms.Timer? _billingColWidthSaveTimer;
        bool _syncingFooterLayout;
        System.Windows.Forms.Timer? _billingFooterLayoutTimer;
        bool _rewardAwardOnPaidOnly;
        decimal _rewardPointsRedeemPerRupee = 100;
        decimal _rewardMaxRedeemPercent = 100;
        decimal _rewardPointsPerHundred = 1m;
        decimal _rewardAmountFor100Points = 1500;
        int _billingTabCloseCaptureIndex = -1;
        TabPage? _billingTabPrevPage;
        DateTime? _lastBareCtrlDownUtc;
        bool _bareCtrlHeld;
        const int DoubleCtrlFocusSearchMaxMs = 450;
        int? _pendingInvoiceIdToLoad;
        DateTime _billingSearchLastKeyUtc = DateTime.MinValue;
        int _billingSearchRapidCharCount;
        bool _billingSearchLooksLikeScanner;
        Label? _lblItemsQtyLabel;
        Label? _lblItemsQty;
        /// <summary>
        /// The two Sp*Mrp and Sp*Custom pairs keep the displayed selector text ("MRP", "Custom")
        /// apart from the lower-case keys, so changing a label does not change the key.
        /// </summary>
        const string SpSelectorMrp = "MRP";
        const string SpSelectorCustom = "Custom";
        const string SpKeyMrp = "mrp";
        const string SpKeyCustom = "custom";
        /// <summary>
        /// Both fonts are static, so every BillingForm instance shares one Font object of each.
        /// MeasureToolbarTextButtonWidth measures with BillingToolbarFont for every kind of button.
        /// </summary>
        static readonly Font BillingToolbarFont = new("Cambria", 11f, FontStyle.Bold);
        static readonly Font BillingToolbarPrimaryFont = new("Segoe UI", 10F, FontStyle.Bold);
        const int ProductSearchSuggestionRowHeight = 38;
        const int DefaultBillingSearchSuggestionVisibleRows = 20;
        /// <summary>
        /// Starts at the default of 20 visible suggestion rows; at 38 px per row that is 760 px of
        /// list height before any change.
        /// </summary>
        int _billingSearchSuggestionVisibleRows = DefaultBillingSearchSuggestionVisibleRows;
        bool _allowCustomSpecialPrice = true;
        bool _showMrpInBillingSpDropdown = true;
        bool _billingCustomerShowName = true;
        bool _billingCustomerShowBlock = true;
        bool _billingCustomerShowMobile = true;
        bool _printCustomerDetailsOnBill = true;
        bool _showCustomerPriorBalancePopup = true;
        bool _gstIncludeInCalculations;
        bool _showGstOnBilling;
        bool _showGstOnInvoice;
        bool _showHsnOnBilling;
        bool _showHsnOnInvoice;
        /// <summary>
        /// Cache of special-price options keyed by an int id, with one list per key.
        /// </summary>
        readonly Dictionary<int, List<SpecialPriceOption>> _specialPriceCache = new();
        List<SpecialPriceType> _specialPriceTypes;

        TabControl tabsBilling;
        Panel pnlBillingBody;
        Panel pnlBillingFooter;
        TableLayoutPanel tlpBillingFooter;
        FlowLayoutPanel flpBillingToolbar;
        Panel loadingOverlay;
        Label loadingLabel;
        Panel pnlPayment;
        Label lblTotalLabel;
        Label lblTotal;
        Panel pnlDiscHost;
        ComboBox cmbDiscountMode;
        NumericUpDown numDiscountValue;
        Label lblFinalLabel;
        Label lblFinalAmount;
        Label lblPaid;
        Label lblBalanceLabel;
        Label lblBalance;
        Button btnSavePrint;
        Button btnNewBill;
        Button btnCloseBill;
        Button btnAddProduct;
        Button btnPrintIcon;
        Button btnViewBillIcon;
        Button btnWhatsApp;
        Label lblRoundOffLabel;
        Label lblRoundOffAmt;
        Label lblPaymentMode;
        ComboBox cmbPaymentMode;
        Label lblPaymentFee;
        CheckBox chkCredit;
        Label lblCustomer;
        ComboBox cmbCustomer;
        ToolTip tt;
        IContainer components;
        Label lblDiscount;
        Panel pnlRewardPayRow;
        Panel pnlRewardPoints;
        Label lblRewardPointsHeader;
        TableLayoutPanel tlpRewardInner;
        Label lblAvailableRewardPoints;
        Label lblEarnThisBill;
        Label lblRedeem;
        NumericUpDown numRedeemPoints;
        Label lblRedeemValue;
        Panel pnlPaidHost;
        NumericUpDown numPaidValue;

        /// <summary>
        /// The order of calls matters. The extra buttons are created before the theme and the tab
        /// order are applied, so those steps find them. LoadSettings runs before AddNewBillTab, so
        /// the first tab is built after settings are read. Footer sync requests made now do nothing
        /// because there is no handle yet, which is why Shown also schedules one.
        /// </summary>
        public BillingForm(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            CreateSmsAndDeliveryIconButtons();
            ConfigureShareToolbarButtons();
            ApplyCustomIconsFromFiles();
            CreateHoldRecallButtons();
            UITheme.ApplyForm(this);
            ConfigureCustomerCombo();
            ConfigurePaymentModeCombo();
            ConfigureDiscountPaidCombos();
            ConfigureBillingTabChrome();

            // The event is static, so it would keep a reference to this form after it closes.
            // Unsubscribing in FormClosed lets the closed form be collected and stops it from
            // reacting to later width changes.
            BillingApp.Helpers.BillingGridColumnSettings.WidthsChangedFromSettings +=
                BillingGridColumnSettings_WidthsChangedFromSettings;
            FormClosed += (_, _) =>
                BillingApp.Helpers.BillingGridColumnSettings.WidthsChangedFromSettings -=
                    BillingGridColumnSettings_WidthsChangedFromSettings;
            LoadSettings();
            AddNewBillTab();
            SetupRewardPointsUi();
            ApplyBillingProfessionalTheme();
            // The payment panel is realigned on its own layout and resize, on a body resize and on
            // a form resize. AlignPaymentPanelContent ignores widths under 200 px and calls made
            // while its layout flag is set.
            pnlPayment.Layout += (_, _) => AlignPaymentPanelContent();
            pnlPayment.SizeChanged += (_, _) => AlignPaymentPanelContent();
            if (pnlBillingBody != null)
                pnlBillingBody.SizeChanged += (_, _) => AlignPaymentPanelContent();
            SizeChanged += (_, _) => AlignPaymentPanelContent();
            SizeChanged += (_, _) => ScheduleBillingFooterLayoutSync();
            Shown += (_, _) => ScheduleBillingFooterLayoutSync();
            AlignPaymentPanelContent();
            ConfigureBillingTabOrder();
        }

        /// <summary>
        /// BeginInvoke needs a window handle. With a handle, the action is queued and runs later
        /// even when the caller is already on the UI thread. Without one, it is queued once
        /// HandleCreated fires. A disposed form drops the action.
        /// </summary>
        private void RunOnUiWhenReady(Action action)
        {
            if (IsDisposed)
                return;

            if (IsHandleCreated)
            {
                BeginInvoke(action);
                return;
            }

            HandleCreated += (_, _) => BeginInvoke(action);
        }

        /// <summary>
        /// Applies the column mode from settings, then restores saved widths, so the widths are set
        /// after the mode has configured the columns. The footer is then resynced because column
        /// sizes affect it. Without a grid handle, all of this waits for HandleCreated.
        /// </summary>
        private void FinalizeBillingGridColumnMode(DataGridView grid)
        {
            void ApplyLayout()
            {
                ApplyBillingGridColumnModeFromSettings(grid);
                BillingGridColumnSettings.RestoreSavedWidths(grid);
                ScheduleBillingFooterLayoutSync();
            }

            if (grid.IsHandleCreated)
            {
                ApplyLayout();
                return;
            }

            grid.HandleCreated += (_, _) => ApplyLayout();
        }

        /// <summary>
        /// TabIndex orders controls only among siblings in the same container. Each control is
        /// null-checked because this runs both from the constructor and again after the toolbar is
        /// rebuilt. Payment inputs are numbered from 10 and footer buttons from 40. A missing
        /// control is skipped without leaving a gap: if cmbDiscountMode is null, numDiscountValue
        /// gets 10.
        /// </summary>
        private void ConfigureBillingTabOrder()
        {
            if (pnlBillingBody != null)
                pnlBillingBody.TabIndex = 0;
            if (pnlBillingFooter != null)
                pnlBillingFooter.TabIndex = 1;
            if (tabsBilling != null)
            {
                tabsBilling.TabIndex = 0;
                tabsBilling.TabStop = true;
            }

            if (pnlPayment != null)
            {
                pnlPayment.TabIndex = 1;
                // Only direct children of the payment panel are visited. Labels there are taken
                // out of the Tab sequence so Tab moves between inputs only.
                foreach (Control c in pnlPayment.Controls.OfType<Control>())
                {
                    if (c is Label)
                        c.TabStop = false;
                }
            }

            int op = 10;
            if (cmbDiscountMode != null)
                cmbDiscountMode.TabIndex = op++;
            if (numDiscountValue != null)
                numDiscountValue.TabIndex = op++;
            if (numPaidValue != null)
                numPaidValue.TabIndex = op++;
            if (chkCredit != null)
                chkCredit.TabIndex = op++;
            if (cmbPaymentMode != null)
                cmbPaymentMode.TabIndex = op++;
            if (cmbCustomer != null)
                cmbCustomer.TabIndex = op++;
            if (numRedeemPoints != null)
                numRedeemPoints.TabIndex = op++;

            int ft = 40;
            if (btnPrintIcon != null)
            {
                btnPrintIcon.TabIndex = ft++;
                btnPrintIcon.TabStop = true;
            }
            if (btnViewBillIcon != null)
            {
                btnViewBillIcon.TabIndex = ft++;
                btnViewBillIcon.TabStop = true;
            }
            if (btnWhatsApp != null)
            {
                btnWhatsApp.TabIndex = ft++;
                btnWhatsApp.TabStop = true;
            }
            if (btnSmsIcon != null)
            {
                btnSmsIcon.TabIndex = ft++;
                btnSmsIcon.TabStop = true;
            }
            if (btnDeliveryVanIcon != null)
            {
                btnDeliveryVanIcon.TabIndex = ft++;
                btnDeliveryVanIcon.TabStop = true;
            }
            if (btnNewBill != null)
                btnNewBill.TabIndex = ft++;
            if (btnCloseBill != null)
                btnCloseBill.TabIndex = ft++;
            if (btnAddProduct != null)
                btnAddProduct.TabIndex = ft++;
            if (btnBillHold != null)
                btnBillHold.TabIndex = ft++;
            if (btnRecallBills != null)
                btnRecallBills.TabIndex = ft++;
            // Save is numbered last without incrementing, so it ends the footer tab sequence.
            if (btnSavePrint != null)
                btnSavePrint.TabIndex = ft;
        }

        /// <summary>
        /// A null control is ignored. Text boxes get all their text selected. A NumericUpDown gets
        /// the range from 0 to its text length, so typing replaces the old value. If the owning
        /// form has a handle and the caller is on another thread, the work is marshalled with
        /// BeginInvoke. Otherwise it runs directly.
        /// </summary>
        private static void FocusBillingControl(Control? c, bool selectAll = true)
        {
            if (c == null)
                return;

            void FocusCore()
            {
                c.Focus();
                if (selectAll && c is TextBoxBase tb && tb.CanSelect)
                    tb.SelectAll();
                else if (selectAll && c is NumericUpDown nud)
                    nud.Select(0, nud.Text?.Length ?? 0);
            }

            var fx = c.FindForm();
            if (fx != null && fx.IsHandleCreated && fx.InvokeRequired)
                fx.BeginInvoke(new Action(FocusCore));
            else
                FocusCore();
        }
        /// <summary>
        /// Does nothing for an out-of-range row or when the selected tab's Tag is not a
        /// BillingTabState. The editor is opened for the currently selected tab page.
        /// </summary>
        private void FocusGridSpecialPriceCell(DataGridView grid, int rowIndex)
        {
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;

            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
                return;

            // Shared overlay (like grid qty selector) — no cell edit / no per-row combo.
            void ShowEditor() => ShowSpEditor(state, tabsBilling.SelectedTab, grid, rowIndex);

            if (InvokeRequired)
            {
                BeginInvoke(new Action(ShowEditor));
                return;
            }

            ShowEditor();
        }

        /// <summary>
        /// If the editor already shows this row, it is only repositioned, so edits in progress
        /// stay. If it shows another row, HideSpEditor commits that row and recalculates the total
        /// before the editor moves. Open then receives callbacks: row options, current key, current
        /// rate, commit and a rate-edit check.
        /// </summary>
        private void ShowSpEditor(BillingTabState state, TabPage tab, DataGridView grid, int rowIndex, bool focusRate = false)
        {
            if (state.SpEditor == null)
                return;

            if (state.SpEditor.Visible && state.SpEditor.IsEditingRow(rowIndex))
            {
                state.SpEditor.Reposition();
                return;
            }

            if (state.SpEditor.Visible)
                HideSpEditor(state, tab);

            state.SpEditor.Open(
                grid,
                rowIndex,
                row => BuildSpItemsForRow(row),
                row => GetRowSpKey(row),
                row => decimal.TryParse(row.Cells["SpRate"].Value?.ToString(),
                                        System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.CurrentCulture,
                                        out var r) ? r : 0m,
                (row, key, rate) =>
                {
                    // Each commit writes the key and rate into the row and then recalculates the
                    // whole tab total, so the footer matches the grid after every special-price
                    // change.
                    CommitSpValuesOnly(row, key, rate);
                    RecalcTabTotal(tab);
                },
                row => CanEditSpRateForSelector(row),
                focusRate: focusRate);
        }

        /// <summary>
        /// Does nothing when there is no editor or it is already hidden. Otherwise it commits
        /// pending values before hiding, then recalculates the total.
        /// </summary>
        private void HideSpEditor(BillingTabState state, TabPage tab)
        {
            if (state.SpEditor == null || !state.SpEditor.Visible)
                return;

            state.SpEditor.CommitAndHide();
            RecalcTabTotal(tab);
        }

        /// <summary>
        /// Needs an in-range row and a "Qty" column. Calls from another thread re-enter this method
        /// through BeginInvoke. The grid's container is brought to the front of its siblings before
        /// focus, so the focused grid is not covered by them.
        /// </summary>
        private static void FocusGridQtyCell(DataGridView grid, int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !grid.Columns.Contains("Qty"))
                return;

            if (grid.InvokeRequired)
            {
                grid.BeginInvoke(new Action(() => FocusGridQtyCell(grid, rowIndex)));
                return;
            }

            grid.CurrentCell = grid.Rows[rowIndex].Cells["Qty"];
            grid.Parent?.BringToFront();
            grid.Focus();
        }

        /// <summary>
        /// rowIndex is only range-checked. The scroll always targets the last row and selects only
        /// that row. Both branches use BeginInvoke, so the scroll always runs after the current
        /// event finishes.
        /// </summary>
        private static void ScrollGridToRevealAddedRow(DataGridView grid, int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;

            void ScrollToBottom()
            {
                if (grid.Rows.Count <= 0)
                    return;

                int last = grid.Rows.Count - 1;
                try
                {
                    grid.ClearSelection();
                    if (last >= 0 && last < grid.Rows.Count)
                        grid.Rows[last].Selected = true;

                    int first = grid.FirstDisplayedScrollingRowIndex;
                    if (first < 0)
                        first = 0;
                    // DisplayedRowCount(true) also counts a partially shown row. Example: 30 rows
                    // with 12 displayed gives maxFirst 18. If the first displayed row is 5, it
                    // jumps to 18. If it is already 18 or more, it stays put.
                    int visible = Math.Max(1, grid.DisplayedRowCount(true));
                    int maxFirst = Math.Max(0, grid.Rows.Count - visible);
                    if (first < maxFirst)
                        grid.FirstDisplayedScrollingRowIndex = maxFirst;
                }
                catch
                {
                    /* ignore */
                }
            }

            if (grid.InvokeRequired)
            {
                grid.BeginInvoke(new MethodInvoker(ScrollToBottom));
                return;
            }

            // Grid rows may not have final bounds yet when invoked inside grid events.
            grid.BeginInvoke(new MethodInvoker(ScrollToBottom));
        }

        /// <summary>
        /// Returns while _applyingProfessionalLayout is set, so layout events raised during that
        /// pass do not start another. The usable width is the client width minus horizontal
        /// padding. A 210 px panel with 10 px padding on each side gives 190, which is under the
        /// 200 px floor, so nothing is done.
        /// </summary>
        private void AlignPaymentPanelContent()
        {
            if (_applyingProfessionalLayout)
                return;

            if (pnlPayment == null)
                return;
            int inner = pnlPayment.ClientSize.Width - pnlPayment.Padding.Horizontal;
            if (inner < 200)
                return;

            ApplyProfessionalPaymentLayout(inner);
        }

        /// <summary>
        /// Rebuilds the toolbar from scratch. It clears it, then re-adds the buttons in display
        /// order: two icon buttons, three share buttons, four action buttons and Save as the
        /// primary button last. Wrapping is on and scrolling off, so a narrow window moves buttons
        /// onto a new row instead of hiding them.
        /// </summary>
        private void NormalizeBillingActionStrip()
        {
            if (flpBillingToolbar == null)
                return;

            flpBillingToolbar.SuspendLayout();
            flpBillingToolbar.Controls.Clear();
            flpBillingToolbar.Padding = new Padding(2, 6, 4, 6);
            flpBillingToolbar.FlowDirection = FlowDirection.LeftToRight;
            flpBillingToolbar.WrapContents = true;
            flpBillingToolbar.AutoScroll = false;

            AddBillingToolbarIconButton(btnPrintIcon, "Save and print bill");
            AddBillingToolbarIconButton(btnViewBillIcon, "Preview bill");
            AddBillingToolbarShareButton(btnDeliveryVanIcon, "Delivery", "Mark as delivery van bill");
            AddBillingToolbarShareButton(btnSmsIcon, "SMS", "Send bill via SMS");
            AddBillingToolbarShareButton(btnWhatsApp, "WhatsApp", "Send bill via WhatsApp");
            AddBillingToolbarActionButton(btnNewBill, "New Tab", "Open a new bill tab");
            AddBillingToolbarActionButton(btnCloseBill, "Close", "Close current bill tab");
            AddBillingToolbarActionButton(btnBillHold, "Hold", "Put current bill on hold");
            AddBillingToolbarActionButton(btnRecallBills, "Recall", "Recall a held bill");

            if (btnSavePrint != null)
            {
                ConfigureBillingToolbarButton(btnSavePrint, "Save Bill", "Save bill", BillingToolbarButtonKind.Primary);
                flpBillingToolbar.Controls.Add(btnSavePrint);
            }

            // Capture focused tab before removal.
            if (btnCloseBill != null)
            {
                // Removing the handler before adding it keeps exactly one subscription when the
                // toolbar is rebuilt more than once.
                btnCloseBill.MouseDown -= BillingTabCloseCapture_MouseDown;
                btnCloseBill.MouseDown += BillingTabCloseCapture_MouseDown;
            }

            flpBillingToolbar.ResumeLayout(true);
            // The footer layout is set up and a sync is scheduled after the toolbar's layout
            // resumes, so the sync sees the final button sizes.
            ConfigureBillingFooterLayout();
            ScheduleBillingFooterLayoutSync();

            // Add Product is moved into the payment panel once, as a square sized like the toolbar
            // buttons. The parent check keeps later rebuilds from moving it again.
            if (btnAddProduct != null && pnlPayment != null && btnAddProduct.Parent != pnlPayment)
            {
                pnlPayment.Controls.Add(btnAddProduct);
                btnAddProduct.BringToFront();
                btnAddProduct.Size = new Size(ScaledToolbarPx(BillingToolbarBtnHeight), ScaledToolbarPx(BillingToolbarBtnHeight));
            }

            // Tab order is applied again because the buttons were just re-added and Add Product
            // may have moved to a new parent.
            ConfigureBillingTabOrder();
        }

        /// <summary>
        /// Settings shared by every kind are applied first, then the switch sets size and colours.
        /// Icon buttons are square at the icon size. Share buttons are measured to fit their text
        /// and lose any image. Action buttons are white with a 2 px border. The primary button is
        /// green with white text and a wider minimum.
        /// </summary>
        private void ConfigureBillingToolbarButton(Button btn, string text, string tooltip, BillingToolbarButtonKind kind)
        {
            btn.Dock = DockStyle.None;
            btn.AutoSize = false;
            btn.Text = text;
            btn.TextAlign = ContentAlignment.MiddleCenter;
            btn.Margin = new Padding(3);
            btn.Padding = new Padding(4, 2, 4, 2);
            btn.UseVisualStyleBackColor = false;
            btn.Cursor = Cursors.Hand;
            tt.SetToolTip(btn, tooltip);

            var blue = BillingScreenTheme.PrimaryBlue;
            btn.FlatStyle = FlatStyle.Flat;

            int pxBtn = ScaledToolbarPx(BillingToolbarBtnHeight);
            int pxIcon = ScaledToolbarPx(BillingToolbarIconSize);
            switch (kind)
            {
                case BillingToolbarButtonKind.Icon:
                    btn.Height = pxIcon;
                    btn.Width = pxIcon;
                    btn.Font = BillingToolbarFont;
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = blue;
                    btn.BackColor = BillingScreenTheme.PrimaryBlueLight;
                    btn.ForeColor = blue;
                    btn.ImageAlign = ContentAlignment.MiddleCenter;
                    break;
                case BillingToolbarButtonKind.Share:
                    btn.Height = pxBtn;
                    btn.Width = MeasureToolbarTextButtonWidth(text);
                    btn.Font = BillingToolbarFont;
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = blue;
                    btn.BackColor = BillingScreenTheme.PrimaryBlueLight;
                    btn.ForeColor = blue;
                    btn.Image = null;
                    break;
                case BillingToolbarButtonKind.Action:
                    btn.Height = pxBtn;
                    btn.Width = MeasureToolbarTextButtonWidth(text);
                    btn.Font = BillingToolbarFont;
                    btn.FlatAppearance.BorderSize = 2;
                    btn.FlatAppearance.BorderColor = blue;
                    btn.BackColor = Color.White;
                    btn.ForeColor = blue;
                    break;
                case BillingToolbarButtonKind.Primary:
                    btn.Height = pxBtn;
                    btn.Width = MeasureToolbarTextButtonWidth(text, 92);
                    // The primary button has a font of its own, not shared with the other toolbar
                    // buttons.
                    btn.Font = BillingToolbarPrimaryFont;
                    btn.FlatAppearance.BorderSize = 0;
                    btn.BackColor = BillingScreenTheme.AccentGreen;
                    btn.ForeColor = Color.White;
                    break;
            }
        }

        /// <summary>
        /// Every value is scaled first. Empty text returns the scaled minimum. At 96 DPI the
        /// default minimum 86 becomes 57 and the padding 36 becomes 24, so text measuring 40 px
        /// gives 64, which is larger than 57 and is returned.
        /// </summary>
        private int MeasureToolbarTextButtonWidth(string text, int minWidth = BillingToolbarTextMinWidth)
        {
            minWidth = ScaledToolbarPx(minWidth);
            if (string.IsNullOrEmpty(text))
                return minWidth;

            int pxH = ScaledToolbarPx(BillingToolbarBtnHeight);
            int w = TextRenderer.MeasureText(text, BillingToolbarFont,
                new Size(int.MaxValue, pxH), TextFormatFlags.SingleLine).Width
                    + ScaledToolbarPx(BillingToolbarTextHorizontalPad);
            return Math.Max(minWidth, w);
        }

        /// <summary>
        /// Debounces footer layout. The timer is created lazily at 80 ms. Removing and re-adding
        /// the Tick handler keeps one subscription. Stopping and restarting means a burst of calls
        /// yields a single sync 80 ms after the last call. Without a handle, or after disposal, the
        /// request is dropped.
        /// </summary>
        private void ScheduleBillingFooterLayoutSync()
        {
            if (!IsHandleCreated || IsDisposed)
                return;

            if (_billingFooterLayoutTimer == null)
                _billingFooterLayoutTimer = new System.Windows.Forms.Timer { Interval = 80 };

            _billingFooterLayoutTimer.Tick -= BillingFooterLayoutTimer_Tick;
            _billingFooterLayoutTimer.Tick += BillingFooterLayoutTimer_Tick;
            _billingFooterLayoutTimer.Stop();
            _billingFooterLayoutTimer.Start();
        }

        /// <summary>
        /// Stopping before syncing makes each scheduled request run once rather than repeat every
        /// 80 ms.
        /// </summary>
        private void BillingFooterLayoutTimer_Tick(object? sender, EventArgs e)
        {
            _billingFooterLayoutTimer?.Stop();
            SyncBillingFooterLayout();
        }

        private int ScaledToolbarPx(int designPx)
        {
            // Toolbar sizes are designed at 144 DPI, so they halve at 96 DPI and grow above 144.
            // At 96 DPI a 50 px design height becomes round(50 * 96 / 144) = 33 px; at 192 DPI it
            // becomes 67 px. The result is never below 1.
            // CurrentAutoScaleDimensions is the screen DPI here (AutoScaleMode.Dpi); Mono has no DeviceDpi.
            var dpi = CurrentAutoScaleDimensions.Width;
            return Math.Max(1, (int)Math.Round(designPx * (dpi / 144.0)));
        }

        /// <summary>
        /// Returns at least 120. It prefers the form's client width minus the footer's horizontal
        /// padding. With 8 px padding on each side and a 1000 px form, the result is 984. If the
        /// form is no wider than padding plus 120, the footer's own client width is used instead. A
        /// 90 px footer gives 74, which is raised to 120.
        /// </summary>
        private int GetBillingFooterInnerWidth()
        {
            if (pnlBillingFooter == null)
                return 120;

            int pad = pnlBillingFooter.Padding.Horizontal;
            if (ClientSize.Width > pad + 120)
                return ClientSize.Width - pad;

            int w = pnlBillingFooter.ClientSize.Width - pad;
            return Math.Max(120, w);
        }
    }
}
