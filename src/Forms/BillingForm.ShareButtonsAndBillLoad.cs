/*
 * Builds the billing screen's share and hold buttons, draws their small icons in code, and loads a
 * saved invoice into the current billing tab for editing. The SMS and delivery-van buttons each
 * get a hidden green checkbox pinned to their bottom-right corner, and RefreshShareCheckmarks
 * shows or hides these from the tab's send and delivery flags. Loading a bill fills the tab's
 * BillingTabState and grid first, then recalculates totals, then writes back the bill's discount,
 * customer, payment and paid values, so each step overwrites what the one before reset. Customer
 * search filters the combo as the user types, and a counter drops results from searches that a
 * newer keystroke has replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        // ────── SMS & DELIVERY VAN BUTTONS ──────
        private void CreateSmsAndDeliveryIconButtons()
        {
            // SMS Button - Message Bubble Icon
            if (btnSmsIcon == null)
            {
                // Created only once: the null check makes repeat calls leave the existing button
                // and its handlers as they are. The image is drawn in code, and the text is empty,
                // so only the icon shows.
                btnSmsIcon = new Button
                {
                    BackColor = Color.FromArgb(250, 251, 252),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 },
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(41, 41),
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                    Text = "",
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = BillingScreenTheme.PrimaryBlue,
                    Image = CreateSmsIconBitmap(),
                    ImageAlign = ContentAlignment.MiddleCenter
                };
                // The tooltip provider tt must already exist before this method runs.
                tt.SetToolTip(btnSmsIcon, "Select to send bill via SMS");
                btnSmsIcon.Click += btnSmsIcon_Click;
                Controls.Add(btnSmsIcon);
            }

            // Delivery Van Button - Delivery Van Icon
            if (btnDeliveryVanIcon == null)
            {
                // Built with the same style as the SMS button so the two 41×41 icons match; it is
                // also created only if the field is still null.
                btnDeliveryVanIcon = new Button
                {
                    BackColor = Color.FromArgb(250, 251, 252),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 },
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(41, 41),
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                    Text = "",
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = BillingScreenTheme.PrimaryBlue,
                    Image = CreateDeliveryVanIconBitmap(),
                    ImageAlign = ContentAlignment.MiddleCenter
                };
                tt.SetToolTip(btnDeliveryVanIcon, "Select to mark bill as delivery van");
                btnDeliveryVanIcon.Click += btnDeliveryVanIcon_Click;
                Controls.Add(btnDeliveryVanIcon);
            }

            // Runs after both buttons may have been created, so each can get its checkmark;
            // buttons that are still null are skipped.
            AttachShareCheckmarks();
        }

        // ────── HOLD/RECALL BUTTONS ──────
        private void CreateHoldRecallButtons()
        {
            // Guarded on btnBillHold alone, so once it exists neither button is built again.
            // Unlike the share buttons, these are not added to Controls here.
            if (btnBillHold != null)
            {
                return;
            }
            btnBillHold = new Button
            {
                Text = "Hold",
                Visible = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BillingScreenTheme.PrimaryBlue
            };
            btnRecallBills = new Button
            {
                Text = "Recall",
                Visible = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BillingScreenTheme.PrimaryBlue
            };
            btnBillHold.Click += btnBillHold_Click;
            btnRecallBills.Click += btnRecallBills_Click;
        }

        // ────── ICON DRAWING METHODS ──────
        private static Bitmap CreateSmsIconBitmap()
        {
            // 32-bit ARGB, so the transparent clear leaves the icon background see-through on the
            // button.
            Bitmap bmp = new(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            Color iconColor = BillingScreenTheme.PrimaryBlue;

            using Pen pen = new(iconColor, 2.2f);
            using System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(new RectangleF(6, 8, 20, 16), 6);
            g.DrawPath(pen, path);
            g.DrawLine(pen, 12, 22, 9, 26);
            g.DrawLine(pen, 9, 26, 6, 22);
            using Pen textPen = new(iconColor, 2.1f);
            // Two short lines inside the bubble, the second 2px shorter, read as text.
            g.DrawLine(textPen, 11, 14, 19, 14);
            g.DrawLine(textPen, 11, 18, 17, 18);
            return bmp;
        }

        private static Bitmap CreateDeliveryVanIconBitmap()
        {
            Bitmap bmp = new(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            Color iconColor = BillingScreenTheme.PrimaryBlue;

            using Pen pen = new(iconColor, 2.2f);
            using SolidBrush box = new(Color.FromArgb(235, 245, 255));
            using System.Drawing.Drawing2D.GraphicsPath body = RoundedRect(new RectangleF(6, 10, 20, 12), 4);
            g.FillPath(box, body);
            g.DrawPath(pen, body);
            g.DrawLine(pen, 11, 12.5f, 18, 12.5f);
            g.DrawLine(pen, 11, 15.5f, 18, 15.5f);
            // The two horizontal lines and this vertical one form a window frame in the body.
            g.DrawLine(pen, 14.2f, 12.5f, 14.2f, 15.5f);
            using Pen wheelPen = new(iconColor, 2.1f);
            // Wheels are 4×4 circles at y 22, sitting on the bottom edge of the body (10 + 12).
            g.DrawEllipse(wheelPen, 10, 22, 4, 4);
            g.DrawEllipse(wheelPen, 18, 22, 4, 4);
            g.DrawLine(pen, 23, 14, 25, 14);
            return bmp;
        }

        private static Bitmap CreateAddProductIconBitmap()
        {
            // Uses the default pixel format and 30×30 size, unlike the 32×32 ARGB icons.
            Bitmap bmp = new(30, 30);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            using Pen pen = new(Color.FromArgb(0, 110, 195), 3)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            // A plus sign centred at (15,15), with arms from 6 to 24 and round caps.
            g.DrawLine(pen, 15, 6, 15, 24);
            g.DrawLine(pen, 6, 15, 24, 15);
            return bmp;
        }

        private static Bitmap CreateSaveIconBitmap()
        {
            Bitmap bmp = new(30, 30);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            using SolidBrush fill = new(Color.White);
            using Pen outline = new(Color.White, 1.8f);
            using SolidBrush accent = new(Color.FromArgb(0, 145, 95));
            // Wide body; square-ish corners (drawn with rectangles only)
            g.FillRectangle(fill, 5, 4, 20, 22);
            g.DrawRectangle(outline, 5, 4, 20, 22);
            g.FillRectangle(accent, 9, 7, 12, 6);
            g.FillRectangle(accent, 10, 17, 10, 6);
            return bmp;
        }

        // The print and preview icons stand in for the Designer's images, drawn like those above.
        private static Bitmap CreatePrintIconBitmap()
        {
            Bitmap bmp = new(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using Pen pen = new(BillingScreenTheme.PrimaryBlue, 2.2f);
            // The paper tray at the top, then the rounded printer body, then the output sheet at
            // the bottom.
            g.DrawRectangle(pen, 10, 4, 12, 8);
            using System.Drawing.Drawing2D.GraphicsPath body = RoundedRect(new RectangleF(4, 12, 24, 11), 4);
            g.DrawPath(pen, body);
            g.DrawRectangle(pen, 10, 19, 12, 9);
            return bmp;
        }

        private static Bitmap CreateViewBillIconBitmap()
        {
            Bitmap bmp = new(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using Pen pen = new(BillingScreenTheme.PrimaryBlue, 2.2f);
            // A page outline with two text lines, then a circle and a handle that form a magnifier
            // over its lower-right corner.
            g.DrawRectangle(pen, 6, 3, 16, 22);
            g.DrawLine(pen, 10, 9, 18, 9);
            g.DrawLine(pen, 10, 14, 16, 14);
            g.DrawEllipse(pen, 16, 17, 8, 8);
            g.DrawLine(pen, 23, 24, 28, 29);
            return bmp;
        }

        /// <summary>
        /// The radius is passed as each arc's width and height, so it is the diameter of the corner
        /// ellipse. A value of 6 gives corners with a 3px radius. Arcs run clockwise from top-left
        /// (starting at 180°), and CloseFigure joins the last arc back to the first.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new();
            path.AddArc(r.Left, r.Top, radius, radius, 180, 90);
            path.AddArc(r.Right - radius, r.Top, radius, radius, 270, 90);
            path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(r.Left, r.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Send mode uses a green checkmark when active.
        /// </summary>
        private void AttachShareCheckmarks()
        {
            // Each call adds a checkmark only when the button exists and its field is still null,
            // so calling this again adds none twice.
            AttachSelectionCheckmark(btnPrintIcon, ref _chkPrint);
            AttachSelectionCheckmark(btnWhatsApp, ref _chkWhatsApp);
            AttachSelectionCheckmark(btnSmsIcon, ref _chkSms);
            AttachSelectionCheckmark(btnDeliveryVanIcon, ref _chkDeliveryVan);
        }

        /// <summary>
        /// The field is passed by ref so that the form's checkbox field is set here once the
        /// checkbox is made. If the button is null or a checkbox is already stored, nothing
        /// changes.
        /// </summary>
        private static void AttachSelectionCheckmark(Button? button, ref CheckBox? checkField)
        {
            if (button == null || checkField != null)
            {
                return;
            }

            Color checkBg = Color.FromArgb(190, 240, 200);
            Color borderGreen = Color.FromArgb(120, 200, 140);
            // It starts hidden and disabled and only marks selection; SetShareCheckmark later
            // shows or hides it.
            CheckBox chk = new()
            {
                AutoSize = false,
                Size = new Size(16, 16),
                Checked = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = checkBg,
                ForeColor = Color.FromArgb(40, 120, 60),
                Visible = false,
                Enabled = false,
                TabStop = false
            };
            chk.FlatAppearance.CheckedBackColor = checkBg;
            chk.FlatAppearance.BorderColor = borderGreen;
            chk.FlatAppearance.BorderSize = 1;
            // Added as a child of the button, so it moves with the button and is drawn over the
            // button's image after BringToFront.
            button.Controls.Add(chk);
            chk.BringToFront();
            // Keeps a 2px inset from the bottom-right corner. For a 41×41 client area and a 16×16
            // box, the location is (23,23).
            void Position()
            {
                chk.Location = new Point(
                    button.ClientSize.Width - chk.Width - 2,
                    button.ClientSize.Height - chk.Height - 2);
            }

            // Both size events re-run the placement, so the checkmark follows any resize of the
            // button.
            button.ClientSizeChanged += (_, _) => Position();
            button.SizeChanged += (_, _) => Position();
            Position();
            // Stored only after the checkbox is fully set up and placed.
            checkField = chk;
        }

        private void RefreshShareCheckmarks(BillingTabState state)
        {
            // Each checkbox mirrors one flag of the given tab's state. A checkbox that was never
            // created is skipped.
            SetShareCheckmark(_chkPrint, state.SendPrint);
            SetShareCheckmark(_chkWhatsApp, state.SendWhatsApp);
            SetShareCheckmark(_chkSms, state.SendSms);
            SetShareCheckmark(_chkDeliveryVan, state.DeliveryVanSelected);
        }

        private static void SetShareCheckmark(CheckBox? chk, bool selected)
        {
            if (chk == null)
            {
                return;
            }

            // Visible and Checked move together, so a shown checkmark is always ticked.
            chk.Visible = selected;
            chk.Checked = selected;
        }

        // Helper property to get current tab state
        private BillingTabState? CurrentTabState => tabsBilling.SelectedTab?.Tag as BillingTabState;

        /// <summary>
        /// Runs the single-argument constructor first, then stores the invoice id; no loading
        /// happens in the constructor itself.
        /// </summary>
        public BillingForm(User currentUser, int invoiceIdToEdit) : this(currentUser)
        {
            _pendingInvoiceIdToLoad = invoiceIdToEdit;
        }

        private async Task LoadInvoiceIntoCurrentTabAsync(int invoiceIdToEdit)
        {
            // Returns silently if no tab is selected or its Tag holds no state.
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
            {
                return;
            }

            var oldInvoice = await AppServices.InvoiceRepository.GetByIdAsync(invoiceIdToEdit);
            // An unknown id also leaves the tab untouched.
            if (oldInvoice == null)
            {
                return;
            }

            // The share flags come from the form-wide _billShareMode, not from the saved bill. For
            // example, "Print_SMS" turns on print and SMS. WhatsApp also needs
            // _showWhatsAppButton, because the && applies to the whole is pattern.
            state.EditingInvoiceId = invoiceIdToEdit;
            state.EditingParentBillNumber = oldInvoice.InvoiceNumber;
            state.SelectedCustomerId = oldInvoice.CustomerId;
            state.SendPrint = _billShareMode is "Print" or "Print_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
            state.SendSms = _billShareMode is "SMS" or "SMS_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
            state.SendWhatsApp = _billShareMode is "WhatsApp" or "SMS_WhatsApp" or "Print_WhatsApp" or "Print_SMS_WhatsApp" && _showWhatsAppButton;
            // Unlike the share flags, delivery van comes from the saved invoice.
            state.DeliveryVanSelected = oldInvoice.DeliveryVanSelected;

            var grid = state.Grid;
            // With no grid, the state fields above stay set but no lines or totals are loaded.
            if (grid == null)
            {
                return;
            }

            grid.Rows.Clear();
            var oldItems = await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(oldInvoice.InvoiceId);
            // Adds up the old bill's quantity per product. Two lines of product 7 with quantities
            // 2 and 3 give 7 → 5. The map is kept on the state as quantity the edit releases.
            var releasedByProduct = new Dictionary<int, decimal>();
            foreach (var m in oldItems)
            {
                releasedByProduct[m.ProductId] = releasedByProduct.GetValueOrDefault(m.ProductId, 0m) + m.Quantity;
            }

            state.EditingReleasedQtyByProductId = releasedByProduct;
            // Raised for the whole row-adding loop and cleared after it.
            state.GridAddBusy = true;
            foreach (InvoiceItem item in oldItems)
            {
                var prod = await AppServices.ProductRepository.GetByIdAsync(item.ProductId);
                // Base price is the product's current selling price, falling back to the billed
                // price when the product no longer exists. Unit likewise prefers the saved line's
                // unit and falls back to the product's.
                decimal baseSp = prod?.SellingPrice ?? item.SellingPrice;
                var disp = string.IsNullOrWhiteSpace(item.ProductUnit)
                    ? (prod?.Unit ?? "")
                    : item.ProductUnit;
                var cg = item.CgstPercent;
                var sg = item.SgstPercent;
                // Saved tax rates are replaced only when both are zero, the product exists and GST
                // is included in calculations. A line saved with 9% and 0% keeps those rates.
                if (cg == 0m && sg == 0m && prod != null && _gstIncludeInCalculations)
                {
                    cg = prod.CgstPercent;
                    sg = prod.SgstPercent;
                }

                var hsn = item.HsnCode ?? "";
                if (string.IsNullOrWhiteSpace(hsn) && prod != null)
                {
                    hsn = prod.HsnCode ?? "";
                }
                // Values are positional and must match the grid's column order. Null entries are
                // columns left for later steps to fill.
                var r = grid.Rows.Add(new object?[]
                {
                    item.ProductId,
                    item.BarcodeId ?? "",
                    item.ProductName ?? "",
                    FormatProductStockDisplay(prod),
                    item.ProductName ?? "",
                    disp,
                    item.PurchasePrice,
                    item.MRP,
                    baseSp,
                    cg,
                    sg,
                    hsn,
                    null,
                    null,
                    null,
                    item.Quantity, item.TotalAmount,
                    null
                });
                var row = grid.Rows[r];
                row.Cells["BaseListPrice"].Value = baseSp;
                // Runs once per line after the row exists, with the line's billed selling price
                // and MRP.
                await SetSpRowFromHistoricalRateAsync(row, item.ProductId, item.SellingPrice, item.MRP);
            }
            state.GridAddBusy = false;
            // Recalculating the lines clears the discount and paid inputs, so it runs before the
            // bill's own values are put back below.
            if (tabsBilling.SelectedTab != null)
            {
                RecalcTabTotal(tabsBilling.SelectedTab);
            }

            // Total and discount are taken from the saved bill, not from the recalculated lines.
            // Discount percent is derived from them: total 500 with discount 50 gives 10%. A zero
            // total gives 0% and avoids dividing by zero.
            state.TotalAmount = oldInvoice.TotalAmount;
            state.DiscountAmount = oldInvoice.DiscountAmount;
            state.DiscountPercent = oldInvoice.TotalAmount > 0m
                ? (oldInvoice.DiscountAmount / oldInvoice.TotalAmount) * 100m
                : 0m;
            state.SelectedPaymentModeId = oldInvoice.PaymentModeId;
            state.PaymentFeePercent = oldInvoice.PaymentFeePercent;
            lblTotal.Text = state.TotalAmount.ToString("N2");
            // Held true while the discount controls change, and reset in finally even if setting a
            // value throws.
            _updatingDiscount = true;
            try
            {
                if (oldInvoice.TotalAmount > 0.001m && oldInvoice.DiscountAmount > 0.001m)
                {
                    // Guesses whether the discount was entered as a percent. The derived percent
                    // is rounded to 2 places and applied back to the total. Total 1000 with
                    // discount 100 gives 10% → 100, which matches, so percent mode is used.
                    // Discount 33.33 gives 3.33% → 33.30, which misses by 0.03, so amount mode is
                    // used.
                    var probePct = Math.Round(state.DiscountPercent, 2, MidpointRounding.AwayFromZero);
                    var probeAmt = Math.Round(
                        oldInvoice.TotalAmount * (probePct / 100m),
                        2,
                        MidpointRounding.AwayFromZero);
                    state.DiscountIsPercent = Math.Abs(probeAmt - oldInvoice.DiscountAmount) < 0.02m;
                }
                else
                {
                    state.DiscountIsPercent = false;
                }

                // Index 0 is percent mode and 1 is amount mode. The numeric range is adjusted for
                // the mode before the value is set.
                cmbDiscountMode.SelectedIndex = state.DiscountIsPercent ? 0 : 1;
                AdjustDiscountNumericForMode();
                if (state.DiscountIsPercent)
                {
                    // Clamped to 0–100 so the control accepts the value.
                    numDiscountValue.Value = Math.Min(100m, Math.Max(0m, state.DiscountPercent));
                }
                else
                {
                    // Capped at the control's maximum, so a larger saved discount shows the
                    // maximum.
                    numDiscountValue.Value = Math.Min(numDiscountValue.Maximum, state.DiscountAmount);
                }
            }
            finally
            {
                _updatingDiscount = false;
            }

            // Selects the saved customer in the combo, or clears it for a bill with no customer.
            if (oldInvoice.CustomerId != null)
            {
                await RefreshCustomerComboAsync(null, null, oldInvoice.CustomerId.Value);
            }
            else
            {
                await RefreshCustomerComboAsync(null, null, null);
            }

            // Payment modes and reward points are loaded after the customer is set.
            await PopulatePaymentModesAsync();
            await LoadRewardPointsForSelectedCustomerAsync();

            ApplyFinalAmountToUi(state);
            // Ticking credit clears the paid input, so it is set before the paid amount.
            state.IsCredit = oldInvoice.IsCredit;
            // Sets the checkbox to the saved credit flag.
            chkCredit.Checked = oldInvoice.IsCredit;
            state.PaidInputValue = oldInvoice.ActualPaid;
            // Held true while the paid input changes, and reset in finally.
            _updatingPaidInputs = true;
            try
            {
                AdjustPaidNumericForAmountOnly();
                numPaidValue.Value = Math.Min(numPaidValue.Maximum, oldInvoice.ActualPaid);
                // Read back from the control, so the state keeps the capped value rather than a
                // saved amount above Maximum.
                state.PaidInputValue = numPaidValue.Value;
            }
            finally
            {
                _updatingPaidInputs = false;
            }

            // Balance is the final amount minus the effective cash paid from the state.
            lblBalance.Text = (state.FinalAmount - GetEffectiveCashPaidRupees(state)).ToString("N2");
            // Prior-balance fields are reset before the sync, and the sync runs with its popup
            // turned off.
            state.PriorBalanceRepayment = 0m;
            state.PriorBalanceAtSelection = 0m;
            state.PriorBalanceLastCustomerId = null;
            await SyncCustomerPriorBalanceUiAsync(state, allowPriorBalancePopup: false);
            UpdateBillingTabCaption();
            // Runs last so the checkmarks match the share flags set at the start of the load.
            RefreshShareCheckmarks(state);
        }

        // Show loading overlay with message
        private void ShowLoading(string message)
        {
            // Centres the label in the client area. A client 800 wide with a 200-wide label gives
            // Left 300.
            loadingLabel.Text = message;
            loadingLabel.Left = (ClientSize.Width - loadingLabel.Width) / 2;
            loadingLabel.Top = (ClientSize.Height - loadingLabel.Height) / 2;
            // The overlay is brought in front of the other controls, and save, new-bill and
            // add-product are disabled until HideLoading turns them back on.
            loadingOverlay.BringToFront();
            loadingOverlay.Visible = true;
            loadingOverlay.Cursor = Cursors.WaitCursor;
            UseWaitCursor = true;
            btnSavePrint.Enabled = false;
            btnNewBill.Enabled = false;
            btnAddProduct.Enabled = false;
        }

        // Hide loading overlay
        private void HideLoading()
        {
            // Turns those three buttons back on whatever state they had before ShowLoading.
            loadingOverlay.Visible = false;
            loadingOverlay.Cursor = Cursors.Default;
            UseWaitCursor = false;
            btnSavePrint.Enabled = true;
            btnNewBill.Enabled = true;
            btnAddProduct.Enabled = true;
        }

        /// <summary>
        /// Joins the enabled, non-blank fields with " · ", each trimmed, for example "Name · Block
        /// · phone". When nothing is enabled or every field is blank, c.DisplayName is returned
        /// instead.
        /// </summary>
        private string GetBillingCustomerDisplayText(Customer c)
        {
            List<string> parts = new();
            if (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name))
            {
                parts.Add(c.Name.Trim());
            }

            if (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber))
            {
                parts.Add(c.BlockNumber.Trim());
            }

            if (_billingCustomerShowMobile)
            {
                var p1 = c.Phone?.Trim();
                var p2 = c.AlternateMobile?.Trim();
                // Two different phones are shown as "p1 / p2". Phones that are identical (ordinal
                // compare) are shown once, and a lone phone is shown alone.
                if (!string.IsNullOrWhiteSpace(p1) && !string.IsNullOrWhiteSpace(p2)
                    && !string.Equals(p1, p2, StringComparison.Ordinal))
                {
                    parts.Add(p1 + " / " + p2);
                }
                else if (!string.IsNullOrWhiteSpace(p1))
                {
                    parts.Add(p1);
                }
                else if (!string.IsNullOrWhiteSpace(p2))
                {
                    parts.Add(p2);
                }
            }

            if (parts.Count == 0)
            {
                return c.DisplayName;
            }

            return string.Join(" · ", parts);
        }

        private void ApplyCustomerComboPresentationAfterSettingsLoaded()
        {
            // The suppress flag makes FilterCustomerComboByTypedTextAsync ignore the text change
            // made here. It is reset in finally.
            _customerComboSuppressTextUpdate = true;
            try
            {
                if (cmbCustomer.SelectedItem is Customer c)
                {
                    // Display text is rebuilt with the current show-name, block and mobile
                    // settings, and kept as the remembered editor text.
                    _customerComboEditorText = GetBillingCustomerDisplayText(c);
                    cmbCustomer.Text = _customerComboEditorText;
                }
            }
            finally
            {
                _customerComboSuppressTextUpdate = false;
            }

            cmbCustomer.AccessibleDescription =
                "Type to search customers. Fields used for search and display are set in Settings → Billing → Customer on billing screen.";
            UpdateBillingTabCaption();
        }

        /// <summary>
        /// Puts the remembered typed text back in the combo and moves the caret to its end, with no
        /// selection, so typing continues where it left off.
        /// </summary>
        private void PreserveCustomerComboEditorText()
        {
            if (cmbCustomer == null)
            {
                return;
            }

            _customerComboSuppressTextUpdate = true;
            try
            {
                var desired = _customerComboEditorText;
                // Text is written only when it differs, which avoids a needless text-change event.
                if (!string.Equals(cmbCustomer.Text, desired, StringComparison.Ordinal))
                {
                    cmbCustomer.Text = desired;
                }

                cmbCustomer.SelectionStart = desired.Length;
                cmbCustomer.SelectionLength = 0;
            }
            finally
            {
                _customerComboSuppressTextUpdate = false;
            }
        }

        private async Task FilterCustomerComboByTypedTextAsync(string raw)
        {
            // Skips changes made by the code itself: while the list is being rebuilt, while text
            // is being restored, or while a selection is being committed.
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection)
            {
                return;
            }

            _customerComboEditorText = raw;

            var term = raw.Trim();
            // The word "Select", in any case, counts as an empty search.
            if (string.Equals(term, "Select", StringComparison.OrdinalIgnoreCase))
            {
                term = "";
            }

            var st = GetSelectedState();
            // If the text still equals the selected customer's display text, or their trimmed name
            // when names are shown, the selection is kept and no search runs. Any other text
            // deselects the customer first.
            if (st?.SelectedCustomer != null)
            {
                var cur = st.SelectedCustomer;
                var curDisplay = GetBillingCustomerDisplayText(cur);
                if (string.Equals(term, curDisplay, StringComparison.Ordinal) ||
                    (_billingCustomerShowName && !string.IsNullOrWhiteSpace(cur.Name) &&
                     string.Equals(term, cur.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                st.SelectedCustomerId = null;
                st.SelectedCustomer = null;
            }

            // Empty text clears the list, closes the drop-down, and refreshes reward points with
            // no customer selected.
            if (term.Length < 1)
            {
                try
                {
                    _customerComboUpdating = true;
                    cmbCustomer.BeginUpdate();
                    cmbCustomer.DataSource = null;
                    cmbCustomer.Items.Clear();
                    cmbCustomer.SelectedIndex = -1;
                    cmbCustomer.EndUpdate();
                    cmbCustomer.DroppedDown = false;
                    PreserveCustomerComboEditorText();
                    await LoadRewardPointsForSelectedCustomerAsync();
                    var clearState = GetSelectedState();
                    if (clearState != null)
                    {
                        clearState.SelectedCustomerId = null;
                        clearState.SelectedCustomer = null;
                    }

                    UpdateBillingTabCaption();
                }
                finally
                {
                    _customerComboUpdating = false;
                }

                return;
            }

            // Each call takes a new token. If a newer keystroke has started another search by the
            // time results arrive, these results are discarded. For example, tokens 4 and 5 in
            // flight mean that only 5 fills the list.
            var searchToken = ++_customerSearchToken;
            try
            {
                List<Customer> customers = await AppServices.CustomerRepository.SearchForBillingAsync(
                    term,
                    _billingCustomerShowName,
                    _billingCustomerShowBlock,
                    _billingCustomerShowMobile);
                // The list is changed only when no newer search has started since this one.
                if (searchToken != _customerSearchToken)
                {
                    return;
                }

                // Raised only once the results are in, so keystrokes typed during the search
                // still start searches of their own.
                _customerComboUpdating = true;

                cmbCustomer.BeginUpdate();
                cmbCustomer.DataSource = null;
                cmbCustomer.Items.Clear();
                // Items are added directly after the DataSource is cleared. SelectedIndex -1 keeps
                // the typed text from being replaced by the first match.
                foreach (Customer c in customers)
                {
                    cmbCustomer.Items.Add(c);
                }

                cmbCustomer.SelectedIndex = -1;
                cmbCustomer.EndUpdate();
                PreserveCustomerComboEditorText();

                if (customers.Count > 0)
                {
                    cmbCustomer.DroppedDown = true;
                    // Queued with BeginInvoke so the typed text and caret are put back once
                    // pending messages are handled, after the drop-down has opened.
                    BeginInvoke(new Action(PreserveCustomerComboEditorText));
                }
                else
                {
                    cmbCustomer.DroppedDown = false;
                }
            }
            catch
            {
                cmbCustomer.DroppedDown = false;
            }
            finally
            {
                _customerComboUpdating = false;
            }
        }
    }
}
