/*
 * Lays out, styles and decorates the billing screen's payment panel and footer toolbar.
 * ConfigureBillingFooterLayout turns the footer table into one cell filled by a wrapping flow
 * panel, and SyncBillingFooterLayout then sets the footer height from where the toolbar's children
 * wrap. ApplyProfessionalPaymentLayout places every payment control at fixed coordinates down a
 * running y offset, and ApplyBillingProfessionalTheme recolours the controls and hooks
 * PnlPayment_DrawBillingOuterBoxes to paint frames around the payment inputs. The flags
 * _syncingFooterLayout and _applyingProfessionalLayout are set only while their methods run and
 * are cleared in finally blocks. Button icons come either from PNG files in the Images folder or
 * from text-only styling.
 */
using Microsoft.Web.WebView2.WinForms;
using BillingApp.Helpers;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Microsoft.Web.WebView2.Core;

namespace BillingApp.Forms;

public partial class BillingForm
{
    // Keeps footer wrapped in two compact rows and auto-grows its height safely.
    private void SyncBillingFooterLayout()
    {
        // The guard flag stays set for the whole try block, so any call that reaches this method
        // again while it is resizing the footer returns here instead of recursing.
        if (_syncingFooterLayout || pnlBillingFooter == null || flpBillingToolbar == null)
        {
            return;
        }
        // Avoid layout recalculations during initialization or when hidden
        if (!IsHandleCreated || !Visible || ClientSize.Height < 150 || ClientSize.Width < 200)
        {
            return;
        }

        // Avoid redundant layout calculation if no controls are present
        if (flpBillingToolbar.Controls.Count == 0) return;

        _syncingFooterLayout = true;
        // Both panels are suspended so that the MaximumSize change and the height change do not
        // each trigger a separate layout pass.
        pnlBillingFooter.SuspendLayout();
        flpBillingToolbar.SuspendLayout();
        try
        {
            int innerWidth = GetBillingFooterInnerWidth();
            var wrapSize = new Size(innerWidth, 0);
            // A MaximumSize height of 0 leaves the height unlimited while the width cap makes the
            // flow panel wrap. It is only assigned when it differs, so no layout is triggered when
            // nothing has changed.
            if (flpBillingToolbar.MaximumSize != wrapSize)
            {
                flpBillingToolbar.MaximumSize = wrapSize;
            }

            Size preferred = flpBillingToolbar.GetPreferredSize(new Size(innerWidth, 0));
            // Starts at Padding.Top, so a toolbar whose children are all hidden still yields a
            // small non-negative bottom.
            int contentBottom = flpBillingToolbar.Padding.Top;
            foreach (Control child in flpBillingToolbar.Controls)
            {
                if (child.Visible)
                {
                    // Measures the real bottom edge of each visible child, margin included, as a
                    // check on GetPreferredSize, which may report less than the wrapped rows
                    // occupy.
                    contentBottom = Math.Max(contentBottom, child.Bottom + child.Margin.Bottom);
                }
            }

            // Example: if ScaledToolbarPx gives 40 and the toolbar padding is 4 above and 4 below,
            // the toolbar is never shorter than 48.
            int minToolbarHeight = ScaledToolbarPx(BillingToolbarBtnHeight) + flpBillingToolbar.Padding.Vertical;
            int toolbarHeight = Math.Max(preferred.Height, Math.Max(contentBottom + flpBillingToolbar.Padding.Bottom, minToolbarHeight));
            // Worked example with footer padding 10 and ScaledToolbarPx returning 40, 12 and 4
            // unchanged: the floor is 40+10+12=62, and a toolbar height of 90 gives 90+10+4=104,
            // so the target is 104.
            int targetHeight = Math.Max(ScaledToolbarPx(BillingToolbarBtnHeight) + pnlBillingFooter.Padding.Vertical + ScaledToolbarPx(12), toolbarHeight + pnlBillingFooter.Padding.Vertical + ScaledToolbarPx(4));
            // Differences of 2 pixels or less are ignored, so small rounding differences between
            // passes do not keep resizing the panel.
            if (targetHeight > 0 && Math.Abs(pnlBillingFooter.Height - targetHeight) > 2)
            {
                pnlBillingFooter.Height = targetHeight;
            }
        }
        finally
        {
            // Only the outer resume performs layout, so the new height is laid out in a single
            // pass.
            flpBillingToolbar.ResumeLayout(performLayout: false);
            pnlBillingFooter.ResumeLayout(performLayout: true);
            // Cleared in finally so that an exception during measuring cannot leave the guard set
            // and block every later sync.
            _syncingFooterLayout = false;
        }
    }

    /// <summary>
    /// Takes btnSavePrint out of the footer table and collapses the table to one 100% cell. The
    /// flow panel fills that cell and wraps left to right, and its AutoSize is off, so its height
    /// follows the footer height that SyncBillingFooterLayout sets.
    /// </summary>
    private void ConfigureBillingFooterLayout()
    {
        if (tlpBillingFooter == null || flpBillingToolbar == null)
        {
            return;
        }

        if (btnSavePrint != null && tlpBillingFooter.Controls.Contains(btnSavePrint))
        {
            tlpBillingFooter.Controls.Remove(btnSavePrint);
        }

        tlpBillingFooter.ColumnStyles.Clear();
        tlpBillingFooter.ColumnCount = 1;
        tlpBillingFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpBillingFooter.RowCount = 1;
        tlpBillingFooter.RowStyles.Clear();
        tlpBillingFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        flpBillingToolbar.Dock = DockStyle.Fill;
        flpBillingToolbar.FlowDirection = FlowDirection.LeftToRight;
        flpBillingToolbar.WrapContents = true;
        flpBillingToolbar.AutoSize = false;
        flpBillingToolbar.AutoSizeMode = AutoSizeMode.GrowOnly;
    }

    /// <summary>
    /// Places the payment controls at absolute positions. Captions go in a left column at x=12 that
    /// is 100 wide, and values go at x=112 with width w-100. Example: innerWidth 400 gives w=376
    /// and a value width of 276. innerWidth 150 is raised to the 200 floor, so values are 100 wide.
    /// </summary>
    private void ApplyProfessionalPaymentLayout(int innerWidth)
    {
        if (pnlPayment == null)
        {
            return;
        }
        _applyingProfessionalLayout = true;
        try
        {
        {
            int w = Math.Max(200, innerWidth - 12 - 12);
            int y = 14;
            // Must run before the two items-quantity fields are read, because the null checks
            // below skip any label that does not exist yet.
            EnsureItemsQtyLabels();
            if (_lblItemsQtyLabel != null)
            {
                _lblItemsQtyLabel.SetBounds(12, y + 2, 100, 24);
            }
            if (_lblItemsQty != null)
            {
                _lblItemsQty.SetBounds(112, y, w - 100, 28);
            }
            // One-line rows advance by 40. Rows holding a 40-high input host advance by 50, and
            // the 32-high final amount advances by 44.
            y += 40;
            if (lblTotalLabel != null)
            {
                lblTotalLabel.SetBounds(12, y + 2, 100, 24);
            }

            if (lblTotal != null)
            {
                lblTotal.SetBounds(112, y, w - 100, 28);
            }

            y += 40;
            if (lblDiscount != null)
            {
                lblDiscount.SetBounds(12, y + 4, 100, 24);
            }

            // Width shared by the discount and paid host panels, the same width as the value
            // labels.
            int fieldW = w - 100;
            if (pnlDiscHost != null)
            {
                pnlDiscHost.SetBounds(112, y, fieldW, 40);
            }

            y += 50;
            if (lblFinalLabel != null)
            {
                lblFinalLabel.SetBounds(12, y + 2, 100, 24);
            }

            if (lblFinalAmount != null)
            {
                lblFinalAmount.SetBounds(112, y, w - 100, 32);
            }

            y += 44;
            if (lblPaid != null)
            {
                lblPaid.SetBounds(12, y + 4, 100, 24);
            }

            if (pnlPaidHost != null)
            {
                pnlPaidHost.SetBounds(112, y, fieldW, 40);
            }

            y += 50;
            if (lblBalanceLabel != null)
            {
                lblBalanceLabel.SetBounds(12, y + 2, 100, 24);
            }

            if (lblBalance != null)
            {
                lblBalance.SetBounds(112, y, w - 100, 28);
            }

            y += 38;
            if (lblRoundOffLabel != null)
            {
                lblRoundOffLabel.SetBounds(12, y + 2, 100, 24);
            }

            if (lblRoundOffAmt != null)
            {
                lblRoundOffAmt.SetBounds(112, y, w - 100, 28);
            }

            // This step leaves space for the round-off row above the credit checkbox, and the
            // round-off caption text is reset on every layout.
            y += 38;
            if (lblRoundOffLabel != null)
            {
                lblRoundOffLabel.Text = "R/O:";
            }

            if (chkCredit != null)
            {
                chkCredit.SetBounds(12, y, w, 32);
            }

            y += 42;
            if (lblPaymentMode != null)
            {
                lblPaymentMode.SetBounds(12, y + 2, 100, 24);
            }

            if (cmbPaymentMode != null)
            {
                // The payment-mode combo sits 26 pixels below its caption's row, using the full
                // width w instead of the value column.
                cmbPaymentMode.SetBounds(12, y + 26, w, 36);
            }

            if (btnAddProduct != null)
            {
                // The button's top is 14 pixels below the 36-high combo. Example: y=500 puts the
                // combo at 526 to 562 and the button at 576 to 620, so y continues at 626. Without
                // the button, y simply advances by 70.
                int qtyAddRowTop = y + 26 + 50;
                btnAddProduct.SetBounds(12, qtyAddRowTop, 44, 44);
                y = btnAddProduct.Bottom + 6;
            }
            else
            {
                y += 70;
            }

            if (lblPaymentFee != null)
            {
                lblPaymentFee.SetBounds(12, y, w, 22);
            }

            y += 30;
            if (lblCustomer != null)
            {
                lblCustomer.SetBounds(12, y + 2, 100, 24);
            }

            if (cmbCustomer != null)
            {
                cmbCustomer.SetBounds(12, y + 28, w, 36);
            }

            // The customer combo ends at y+64, so the 74-pixel step leaves a 10-pixel gap.
            y += 74;

            if (pnlRewardPoints != null)
            {
                // Fixed height to prevent overlap
                pnlRewardPoints.SetBounds(12, y, w, 240);
                y += 246;
            }

            if (pnlRewardPayRow != null)
            {
                // Keeps the pay row's current height but clamps it to 40 to 100. For example, 120
                // becomes 100 and 20 becomes 40.
                int payRowH = Math.Min(100, Math.Max(40, pnlRewardPayRow.Height));
                pnlRewardPayRow.SetBounds(12, y, w, payRowH);
                y += payRowH + 6;
            }
            // The scroll extent is the final y plus 20 extra pixels, so the last row can be
            // scrolled fully into view.
            pnlPayment.AutoScrollMinSize = new Size(0, y + 20);
            // Repaints so the frames drawn by PnlPayment_DrawBillingOuterBoxes follow the
            // controls' new positions.
            pnlPayment.Invalidate();
        }
        }
        finally
        {
            // Cleared in finally so that a failure partway through the placement cannot leave the
            // layout flag set.
            _applyingProfessionalLayout = false;
        }
    }

    /// <summary>
    /// Sets the base colours, then styles the DataGridViews in each tab and walks the payment panel
    /// and footer with the recursive local function. It then applies explicit per-control
    /// overrides, which come last so they win over what the walk set, and finishes with
    /// NormalizeBillingActionStrip.
    /// </summary>
    private void ApplyBillingProfessionalTheme()
    {
        var textDark = BillingScreenTheme.TextDark;
        var borderBlue = BillingScreenTheme.BorderBlue;

        void StylePaymentChildren(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // Buttons sitting directly in the toolbar or the footer table are skipped, and the
                // continue also skips recursion into their children.
                if (child is Button && (child.Parent == flpBillingToolbar || child.Parent == tlpBillingFooter))
                {
                    // Toolbar and footer buttons are styled explicitly by each layout method.
                    continue;
                }
                else if (child is Button b && b != btnSavePrint)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderSize = 2;
                    b.FlatAppearance.BorderColor = borderBlue;
                    b.BackColor = Color.White;
                    b.ForeColor = BillingScreenTheme.PrimaryBlue;
                    b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                }
                else if (child is TextBox tb)
                {
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    tb.BackColor = Color.White;
                    tb.ForeColor = textDark;
                }
                else if (child is ComboBox cb)
                {
                    cb.FlatStyle = FlatStyle.Flat;
                    cb.BackColor = Color.White;
                    cb.ForeColor = textDark;
                }
                else if (child is NumericUpDown nud)
                {
                    // Discount row wraps this control in a thin border panel; using FixedSingle here would
                    // paint BorderStyle 1 again and stack two inset frames.
                    if (nud == numDiscountValue || nud == numPaidValue || nud == numRedeemPoints)
                        nud.BorderStyle = BorderStyle.None;
                    else
                        nud.BorderStyle = BorderStyle.FixedSingle;

                    nud.BackColor = Color.White;
                    nud.ForeColor = textDark;
                }
                else if (child is GroupBox gb)
                {
                    gb.ForeColor = textDark;
                }
                else if (child is CheckBox chk)
                {
                    chk.ForeColor = textDark;
                    chk.BackColor = Color.Transparent;
                }

                // Only non-transparent panels other than the loading overlay and body are touched.
                // The payment panel and footer get PaymentPanelBack, the two input hosts get
                // white, and any other panel keeps its colour.
                if (child is Panel panel && child is not GroupBox
                    && panel != loadingOverlay
                    && panel != pnlBillingBody
                    && panel.BackColor != Color.Transparent)
                {
                    if (panel == pnlPayment || panel == pnlBillingFooter)
                    {
                        panel.BackColor = BillingScreenTheme.PaymentPanelBack;
                    }
                    else if (panel == pnlDiscHost || panel == pnlPaidHost)
                    {
                        panel.BackColor = Color.White;
                    }
                }

                // Runs after the type branches, so every label except the loading label ends up
                // dark here; later explicit assignments override this for specific labels.
                if (child is Label lbl && lbl != loadingLabel)
                {
                    lbl.ForeColor = textDark;
                }

                // Recursion is depth-first, so nested hosts and their inputs get the same rules as
                // direct children.
                StylePaymentChildren(child);
            }
        }

        try
        {
            BackColor = BillingScreenTheme.ContentBack;
            if (pnlPayment != null) pnlPayment.BackColor = BillingScreenTheme.PaymentPanelBack;
            if (tabsBilling != null) tabsBilling.BackColor = BillingScreenTheme.ContentBack;

            if (pnlRewardPoints != null)
            {
                pnlRewardPoints.BackColor = BillingScreenTheme.PanelCard;
            }

            if (lblRewardPointsHeader != null)
            {
                lblRewardPointsHeader.ForeColor = textDark;
            }

            // Looks only at panels placed directly on each tab page. Non-transparent panels docked
            // to the top become cards, and DataGridViews directly inside those panels get the grid
            // styling.
            foreach (object tabObj in tabsBilling.TabPages)
            {
                foreach (Control c in ((TabPage)tabObj).Controls)
                {
                    if (c is Panel tabPanel)
                    {
                        if (tabPanel.BackColor != Color.Transparent && tabPanel.Dock == DockStyle.Top)
                        {
                            tabPanel.BackColor = BillingScreenTheme.PanelCard;
                        }

                        foreach (Control child in tabPanel.Controls)
                        {
                            if (child is DataGridView dgv)
                            {
                                dgv.EnableHeadersVisualStyles = false;
                                dgv.BackgroundColor = Color.White;
                                dgv.GridColor = BillingScreenTheme.GridLine;
                                dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
                                dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                                dgv.ColumnHeadersDefaultCellStyle.BackColor = BillingScreenTheme.GridHeaderBack;
                                dgv.ColumnHeadersDefaultCellStyle.ForeColor = BillingScreenTheme.GridHeaderFore;
                                dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridHeaderBack;
                                dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = BillingScreenTheme.GridHeaderFore;
                                dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                                dgv.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
                                dgv.DefaultCellStyle.ForeColor = textDark;
                                dgv.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
                                dgv.DefaultCellStyle.SelectionForeColor = textDark;
                                dgv.AlternatingRowsDefaultCellStyle.BackColor = BillingScreenTheme.GridAltRow;
                            }
                        }
                    }
                }
            }

            // The footer is restyled after the walk because the walk gives it PaymentPanelBack
            // only when it appears as a child; the assignment below sets that colour directly either way.
            StylePaymentChildren(pnlPayment!);
            if (pnlBillingFooter != null)
            {
                StylePaymentChildren(pnlBillingFooter);
            }
            if (pnlBillingBody != null) pnlBillingBody.BackColor = BillingScreenTheme.ContentBack;
            if (pnlBillingFooter != null) pnlBillingFooter.BackColor = BillingScreenTheme.PaymentPanelBack;
            if (flpBillingToolbar != null) flpBillingToolbar.BackColor = Color.Transparent;

            // The generated icon is only used when no image is set yet, so an icon already loaded
            // from the Images folder is kept. The button is made square at ScaledToolbarPx of
            // BillingToolbarBtnHeight.
            if (btnAddProduct != null)
            {
                btnAddProduct.FlatStyle = FlatStyle.Flat;
                btnAddProduct.FlatAppearance.BorderSize = 1;
                btnAddProduct.FlatAppearance.BorderColor = borderBlue;
                btnAddProduct.BackColor = BillingScreenTheme.PrimaryBlueLight;
                btnAddProduct.ForeColor = BillingScreenTheme.PrimaryBlue;
                btnAddProduct.Text = "";
                if (btnAddProduct.Image == null)
                {
                    btnAddProduct.Image = CreateAddProductIconBitmap();
                }
                btnAddProduct.ImageAlign = ContentAlignment.MiddleCenter;
                btnAddProduct.Size = new Size(ScaledToolbarPx(BillingToolbarBtnHeight), ScaledToolbarPx(BillingToolbarBtnHeight));
                btnAddProduct.TabStop = true;
                tt.SetToolTip(btnAddProduct, "Add product");
            }

            if (pnlDiscHost != null)
            {
                pnlDiscHost.BackColor = Color.White;
                pnlDiscHost.BorderStyle = BorderStyle.None;
            }

            if (pnlPaidHost != null)
            {
                pnlPaidHost.BackColor = Color.White;
                pnlPaidHost.BorderStyle = BorderStyle.None;
            }

            if (cmbDiscountMode != null) cmbDiscountMode.FlatStyle = FlatStyle.Flat;
            if (cmbPaymentMode != null) cmbPaymentMode.FlatStyle = FlatStyle.Flat;
            if (pnlPayment != null)
            {
                pnlPayment.BorderStyle = BorderStyle.None;
                pnlPayment.ForeColor = textDark;
                // Removing the handler before adding it keeps a single subscription however many
                // times the theme is applied.
                pnlPayment.Paint -= PnlPayment_DrawBillingOuterBoxes;
                pnlPayment.Paint += PnlPayment_DrawBillingOuterBoxes;
                pnlPayment.Invalidate();
            }
            if (tabsBilling != null)
            {
                tabsBilling.ForeColor = textDark;
                tabsBilling.Padding = new Point(12, 8);
            }

            if (cmbCustomer != null)
            {
                cmbCustomer.FlatStyle = FlatStyle.Flat;
                cmbCustomer.BackColor = Color.White;
                cmbCustomer.ForeColor = textDark;
            }

            if (chkCredit != null)
            {
                chkCredit.FlatStyle = FlatStyle.Flat;
                chkCredit.FlatAppearance.BorderSize = 0;
                chkCredit.BackColor = Color.White;
                chkCredit.ForeColor = textDark;
                chkCredit.UseVisualStyleBackColor = false;
            }

            // These inputs are borderless because their frames come from the host panels or the
            // paint handler, and a control border would stack a second frame.
            if (numRedeemPoints != null)
            {
                numRedeemPoints.BorderStyle = BorderStyle.None;
                numRedeemPoints.BackColor = Color.White;
                numRedeemPoints.ForeColor = textDark;
            }

            if (numDiscountValue != null)
            {
                numDiscountValue.BorderStyle = BorderStyle.None;
                numDiscountValue.BackColor = Color.White;
                numDiscountValue.ForeColor = textDark;
            }

            if (numPaidValue != null)
            {
                numPaidValue.BorderStyle = BorderStyle.None;
                numPaidValue.BackColor = Color.White;
                numPaidValue.ForeColor = textDark;
            }

            // Set after the recursive walk, otherwise the walk's dark label colour would replace
            // these highlight colours.
            if (lblDiscount != null)
            {
                lblDiscount.ForeColor = BillingScreenTheme.DiscountFore;
            }

            if (lblFinalAmount != null)
            {
                lblFinalAmount.ForeColor = BillingScreenTheme.PrimaryBlue;
                lblFinalAmount.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            }

            if (lblBalance != null)
            {
                lblBalance.ForeColor = BillingScreenTheme.BalancePositiveFore;
            }

            NormalizeBillingActionStrip();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stores the tab index that was selected at the moment the mouse button went down.
    /// </summary>
    private void BillingTabCloseCapture_MouseDown(object? sender, MouseEventArgs e)
    {
        _billingTabCloseCaptureIndex = tabsBilling.SelectedIndex;
    }

    /// <summary>
    /// Paints on pnlPayment the frames around each listed control, using the padding given in each
    /// call. The reward panel gets 6 by 6, and every other control gets 6 by 5. The pen is disposed
    /// when painting ends, and every call shares one context passed by reference.
    /// </summary>
    private void PnlPayment_DrawBillingOuterBoxes(object? sender, PaintEventArgs e)
    {
        if (sender is not Panel panel)
        {
            return;
        }

        using Pen pen = new Pen(BillingScreenTheme.BorderSoft, 1.5F);
        // The two numbers passed here are the frame's horizontal and vertical padding.
        var b = new FramePaintContext { panel = panel, e = e, pen = pen };
        DrawFrameOnNestedPanel(pnlDiscHost, 6, 5, ref b);
        DrawFrameOnNestedPanel(pnlPaidHost, 6, 5, ref b);
        DrawFrameOnNestedPanel(numRedeemPoints, 6, 5, ref b);
        DrawFrameOnNestedPanel(chkCredit, 6, 5, ref b);
        DrawFrameOnNestedPanel(cmbPaymentMode, 6, 5, ref b);
        DrawFrameOnNestedPanel(cmbCustomer, 6, 5, ref b);
        DrawFrameOnNestedPanel(pnlRewardPoints, 6, 6, ref b);
    }

    /// <summary>
    /// Print and view buttons become image-only, while the share buttons get full text labels
    /// through ApplyTextOnlyToolbarChrome.
    /// </summary>
    private void ConfigureShareToolbarButtons()
    {
        if (btnPrintIcon != null)
        {
            btnPrintIcon.Text = "";
            btnPrintIcon.ImageAlign = ContentAlignment.MiddleCenter;
        }

        if (btnViewBillIcon != null)
        {
            btnViewBillIcon.Text = "";
            btnViewBillIcon.ImageAlign = ContentAlignment.MiddleCenter;
        }

        // Full text (like "Save & Print") so WhatsApp / SMS / Van are readable, not tiny letters.
        ApplyTextOnlyToolbarChrome(btnWhatsApp, "WhatsApp");
        ApplyTextOnlyToolbarChrome(btnSmsIcon, "SMS");
        ApplyTextOnlyToolbarChrome(btnDeliveryVanIcon, "Delivery");
    }

    /// <summary>
    /// Gives a toolbar button the primary-blue flat look. With imageOnly it clears the text and
    /// centres the image; otherwise it removes the image and centres the text. A null button is
    /// ignored.
    /// </summary>
    private void StyleShareToolbarButton(Button? b, bool imageOnly)
    {
        if (b == null)
        {
            return;
        }

        var blue = BillingScreenTheme.PrimaryBlue;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = blue;
        b.BackColor = BillingScreenTheme.PrimaryBlueLight;
        b.ForeColor = blue;
        if (imageOnly)
        {
            b.Text = "";
            b.ImageAlign = ContentAlignment.MiddleCenter;
        }
        else
        {
            b.Image = null;
            b.TextAlign = ContentAlignment.MiddleCenter;
        }
    }

    /// <summary>
    /// Icons are always read from the Images folder next to the executable:
    ///   printericon.png      → Print button
    ///   viewicon.png         → View Bill button
    ///   add_product_icon.png → Add product button
    /// </summary>
    private void ApplyCustomIconsFromFiles()
    {
        try
        {
            var imagesDir = Path.Combine(AppPaths.ExecutableDirectory, "Images");
            var printerIconFile = Path.Combine(imagesDir, "printericon.png");
            var viewIconFile    = Path.Combine(imagesDir, "viewicon.png");
            var addProductFile  = Path.Combine(imagesDir, "add_product_icon.png");

            // Each file's existence is checked here before calling ApplyButtonIconFromFile, which
            // checks the path again itself.
            if (File.Exists(printerIconFile)) ApplyButtonIconFromFile(btnPrintIcon, "printericon.png");
            if (File.Exists(viewIconFile))    ApplyButtonIconFromFile(btnViewBillIcon, "viewicon.png");
            if (File.Exists(addProductFile))  ApplyButtonIconFromFile(btnAddProduct, "add_product_icon.png");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads a PNG from the Images folder, redraws it into a 32 by 32 bitmap with high-quality
    /// smoothing, and sets a copy as the button image. A missing file or null button leaves the
    /// button unchanged.
    /// </summary>
    private void ApplyButtonIconFromFile(Button? button, string fileName)
    {
        try
        {
            var iconPath = Path.Combine(AppPaths.ExecutableDirectory, "Images", fileName);
            if (!File.Exists(iconPath) || button == null)
            {
                return;
            }

            // Image.FromFile keeps the file locked until the image is disposed, so the source is
            // disposed here once the copy is drawn.
            using var icon = Image.FromFile(iconPath);
            using var scaled = new Bitmap(32, 32);
            using (var gfx = Graphics.FromImage(scaled))
            {
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gfx.DrawImage(icon, new Rectangle(0, 0, 32, 32));
            }

            // The copy is needed because the scaled bitmap is disposed when this method returns,
            // and the button must own an image that stays alive.
            var clone = new Bitmap(scaled);
            button.Image = clone;
            button.ImageAlign = ContentAlignment.MiddleCenter;
        }
        catch (Exception ex)
        {
            // Any load or drawing failure is logged as a warning, and the button keeps its
            // previous image.
            Logger.Warning($"Could not load icon from Images/{fileName}. {ex.Message}");
        }
    }
}
