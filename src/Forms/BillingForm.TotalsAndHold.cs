/*
 * Keeps each billing tab's money figures and the payment controls in step, and lets a bill be held
 * and later recalled. RecalcTabTotal rebuilds each row's total and profit/loss text, stores the
 * tab total and then calls UpdatePaymentPanel, which clears the discount, paid and reward inputs;
 * any caller that must keep those values writes them back afterwards, as ApplyHoldBillAsync does.
 * All tabs share one set of payment controls, so a tab switch copies their values into the
 * outgoing tab's BillingTabState and refills them from the incoming one. Holding serialises the
 * tab into a JSON HoldBillSnapshot, and recalling rebuilds the rows from current product records
 * before reapplying the held prices and settings.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using ZXing;
using ZXing.QrCode;
using QRCoder;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.Linq;
using Microsoft.VisualBasic;
using System.Text.Json;
using static ZXing.RGBLuminanceSource;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Loads the active special price types on the first call and caches them in
    /// _specialPriceTypes; later calls return at once while the field is non-null, so an empty list
    /// also counts as loaded.
    /// </summary>
    private async Task EnsureSpecialPriceTypesAsync()
    {
        if (_specialPriceTypes != null) return;
        _specialPriceTypes = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
    }

    /// <summary>
    /// Builds one option per active special price type for the product and stores the list in
    /// _specialPriceCache under productId, replacing any earlier list. A type with no price row for
    /// this product gets price 0, and with no types an empty list is cached. For example, type 3
    /// becomes Key "t:3".
    /// </summary>
    private async Task PreloadProductSpecialPriceExtrasAsync(int productId)
    {
        await EnsureSpecialPriceTypesAsync();
        var options = new List<SpecialPriceOption>();
        var types = _specialPriceTypes;

        if (types != null && types.Count > 0)
        {
            // The product's prices are fetched once and matched to each type in memory; if several
            // rows share a type, the first one wins.
            var priceRows = await AppServices.ProductSpecialPriceRepository.GetByProductIdAsync(productId);
            foreach (var t in types)
            {
                var price = priceRows.FirstOrDefault(x => x.SpecialPriceTypeId == t.Id)?.Price ?? 0;
                options.Add(new SpecialPriceOption { TypeId = t.Id, Key = $"t:{t.Id}", Price = price, DisplayName = t.Name });
            }
        }
        _specialPriceCache[productId] = options;
    }

    /// <summary>
    /// Sums the line totals of every row except the new-row placeholder. Each line is the selling
    /// price times qty, and a qty that does not parse counts as 0. For example, price 50 and qty 2
    /// give 100, which stays 100 when GST is off. Then the Total, BaseProductName and ProductName
    /// cells are updated, the tab total is stored, and UpdatePaymentPanel runs, which also resets
    /// discount and paid inputs.
    /// </summary>
    private void RecalcTabTotal(TabPage? tab)
    {
        if (tab?.Tag is not BillingTabState state) return;
        var grid = state.Grid;
        if (grid == null) return;

        decimal total = 0;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;

            var sp = GetLineSellingPriceForTotals(row);
            if (!decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var qty))
                qty = 0;
            var lineNet = sp * qty;
            var cg = GetRowGstPercent(row, "GstCgstPct");
            var sg = GetRowGstPercent(row, "GstSgstPct");
            decimal lineTotal;
            // GST is applied only when it is enabled and at least one of CGST or SGST is above
            // zero; otherwise the net amount is the line total.
            if (!_gstIncludeInCalculations || (cg <= 0 && sg <= 0))
                lineTotal = lineNet;
            else
                GstCalculationHelper.ComputeLineGst(lineNet, cg, sg, out _, out _, out lineTotal);
            // Mono raises CellValueChanged even for an equal value, and that handler recalculates
            // again, so equal values are not written back.
            if (!Equals(row.Cells["Total"].Value, lineTotal))
                row.Cells["Total"].Value = lineTotal;

            // Maintain BaseProductName for display stability
            var baseName = row.Cells["BaseProductName"]?.Value?.ToString();
            // When BaseProductName is empty, it is taken from ProductName up to the first newline,
            // which drops the profit line added below. A newline at index 0, or no newline at all,
            // keeps the whole string.
            if (string.IsNullOrWhiteSpace(baseName))
            {
                var s = row.Cells["ProductName"]?.Value?.ToString() ?? "";
                var idx = s.IndexOf('\n');
                baseName = idx > 0 ? s.Substring(0, idx) : s;
                row.Cells["BaseProductName"].Value = baseName;
            }

            // Profit/Loss display (purchase vs selling price per line)
            var purchase = decimal.TryParse(row.Cells["PurchasePrice"]?.Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var pPurch) ? pPurch : 0;
            // Profit is per unit, selling price minus purchase price, and the percent is relative
            // to purchase. For example, 120 against 100 gives ₹20 and 20.00%. A purchase of 0
            // gives 0%, and a zero profit is labelled Profit.
            var profitRupees = sp - purchase;
            var profitPercent = purchase > 0 ? (profitRupees / purchase) * 100 : 0;
            var plType = profitRupees >= 0 ? "Profit" : "Loss";
            // ProductName holds the name and the profit line separated by a newline. That is why
            // the bare name is kept in BaseProductName, which PaintProductNameCell draws from. As
            // with Total, the value is only written when it differs.
            var nameWithProfit = $"{baseName}\n{plType}: {profitPercent:N2}% | ₹{profitRupees:N2}";
            if (!Equals(row.Cells["ProductName"].Value, nameWithProfit))
                row.Cells["ProductName"].Value = nameWithProfit;

            total += lineTotal;
        }

        ApplyInvalidPriceRowHighlight(grid);
        // The total is stored before UpdatePaymentPanel, which reads it into lblTotal and the
        // final-amount display.
        state.TotalAmount = total;
        UpdatePaymentPanel(state);
    }

    private void EnsureItemsQtyLabels()
    {
        // Creates the two Items/Qty labels only once, and only when pnlPayment exists. No bounds
        // are set here.
        if (_lblItemsQtyLabel != null || pnlPayment == null) return;
        _lblItemsQtyLabel = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.FromArgb(60, 60, 60),
            Text = "Items/Qty:",
            TextAlign = ContentAlignment.MiddleRight
        };
        _lblItemsQty = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
            Text = "0/0",
            TextAlign = ContentAlignment.MiddleLeft
        };
        pnlPayment.Controls.Add(_lblItemsQtyLabel);
        pnlPayment.Controls.Add(_lblItemsQty);
    }

    /// <summary>
    /// Shows "distinct products/total qty". For example, rows with product 5 qty 2, product 5 qty
    /// 1.5 and product 7 qty 1 give "2/4.5". Rows whose product id is missing or not positive add
    /// to the qty but not to the item count.
    /// </summary>
    private static void UpdateBillItemsQtySummary(BillingTabState? state, Label? valueLabel)
    {
        if (valueLabel == null) return;
        if (state?.Grid == null)
        {
            valueLabel.Text = "0/0";
            return;
        }

        var productIds = new HashSet<int>();
        decimal qtyTotal = 0;
        foreach (DataGridViewRow row in state.Grid.Rows)
        {
            if (row.IsNewRow) continue;
            if (int.TryParse(row.Cells["ProductId"].Value?.ToString(), out var pid) && pid > 0)
                productIds.Add(pid);
            if (decimal.TryParse(row.Cells["Qty"].Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var q))
                qtyTotal += q;
        }

        // Keep it simple: digits/less text
        var qtyPart = qtyTotal == Math.Truncate(qtyTotal)
            ? qtyTotal.ToString("0", CultureInfo.CurrentCulture)
            : qtyTotal.ToString("0.##", CultureInfo.CurrentCulture);
        valueLabel.Text = $"{productIds.Count}/{qtyPart}";
    }

    /// <summary>
    /// Handles only left clicks on data cells of the "Act" column. It first finds the tab whose
    /// state owns the clicked grid. The left half of the cell opens the product edit and the right
    /// half deletes the row, matching the halves PaintBillingActCell draws.
    /// </summary>
    private async void BillingGrid_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
        if (sender is not DataGridView dg) return;

        BillingTabState? state = null;
        TabPage? tab = null;
        foreach (TabPage tp in tabsBilling.TabPages)
        {
            if (tp.Tag is BillingTabState ts && ts.Grid == dg)
            {
                state = ts;
                tab = tp;
                break;
            }
        }
        if (state == null || tab == null) return;

        var hit = dg.HitTest(e.X, e.Y);
        if (hit.Type != DataGridViewHitTestType.Cell || hit.RowIndex < 0 || hit.ColumnIndex < 0) return;
        if (dg.Rows[hit.RowIndex].IsNewRow) return;
        var colName = dg.Columns[hit.ColumnIndex].Name;
        if (colName != "Act") return;

        // The 2 paint-drawn icons (Edit/Delete) are centered within this cell.
        // Use a stable half-half split based on the drawn icon block, not Cell.Value (which may be null for this column).
        var cellRect = dg.GetCellDisplayRectangle(hit.ColumnIndex, hit.RowIndex, cutOverflow: false);
        if (cellRect.Width <= 0) return;
        int xInCell = e.X - cellRect.X;
        if (xInCell < 0 || xInCell > cellRect.Width) xInCell = e.X;

        // With a cell 60 wide, the split is at 30: x 29 edits and x 30 deletes.
        if (xInCell < cellRect.Width / 2)
        {
            await OpenBillingLineProductEditAsync(state, tab, dg, hit.RowIndex);
        }
        else
        {
            // SpEditor is hidden before its row can disappear. The recalc that follows also resets
            // discount and paid inputs through UpdatePaymentPanel.
            if (state.SpEditor?.Visible == true) HideSpEditor(state, tab);
            dg.Rows.RemoveAt(hit.RowIndex);
            RecalcTabTotal(tab);
        }
    }

    /// <summary>
    /// Paints background and border, then the edit icon centred in the left half and the delete
    /// icon centred in the right half. Setting Handled stops the grid's default content painting.
    /// </summary>
    private static void PaintBillingActCell(DataGridViewCellPaintingEventArgs e)
    {
        // Background + borders
        e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);

        // Icons (no stretch), one per half of the cell
        var edit = GridIcons.GetBillingGridEditIcon();
        var del = GridIcons.GetBillingGridDeleteIcon();

        int slotW = e.CellBounds.Width / 2;
        // The vertical offset is based on the taller icon, and the delete icon gets half the
        // height difference extra. For example, icons 16 and 12 high in a 30-high cell are drawn
        // at y 7 and 9, both centred on 15.
        int yCenter = e.CellBounds.Top + (e.CellBounds.Height - Math.Max(edit.Height, del.Height)) / 2;

        // Left slot → Edit
        e.Graphics.DrawImage(edit, e.CellBounds.Left + (slotW - edit.Width) / 2, yCenter);
        // Right slot → Delete
        e.Graphics.DrawImage(del, e.CellBounds.Left + slotW + (slotW - del.Width) / 2, yCenter + (edit.Height - del.Height) / 2);

        e.Handled = true;
    }

    /// <summary>
    /// Edits the product behind a grid row. The row must hold a positive ProductId. After the
    /// dialog returns OK, only the name and barcode are copied from the product instance that was
    /// passed to the dialog, and the recalc rebuilds the ProductName display text from the new
    /// BaseProductName.
    /// </summary>
    private async Task OpenBillingLineProductEditAsync(BillingTabState state, TabPage tab, DataGridView dg, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= dg.Rows.Count) return;
        var row = dg.Rows[rowIndex];
        if (row.IsNewRow) return;
        if (!int.TryParse(row.Cells["ProductId"].Value?.ToString(), out var productId) || productId <= 0) return;

        if (state.SpEditor?.Visible == true) HideSpEditor(state, tab);

        var product = await AppServices.ProductRepository.GetByIdAsync(productId);
        if (product == null)
        {
            MessageBox.Show("Product not found.", "Edit product", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dlg = new BillingProductQuickEditForm(product);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        row.Cells["BaseProductName"].Value = product.ProductName;
        row.Cells["Barcode"].Value = product.BarcodeId;
        RecalcTabTotal(tab);
    }

    /// <summary>
    /// Draws the product name on the upper part of the cell, cut with an ellipsis, and the
    /// profit/loss line at the bottom in a smaller font. Profit is computed the same way as in
    /// RecalcTabTotal. Setting Handled stops the default text, which would show the raw combined
    /// string.
    /// </summary>
    private void PaintProductNameCell(DataGridView grid, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
        var row = grid.Rows[e.RowIndex];

        // Left: product name (single-line, ellipsis). Right: profit/loss (same cell width as Selling Price column).
        var nameText = row.Cells["BaseProductName"]?.Value?.ToString();
        if (string.IsNullOrWhiteSpace(nameText))
        {
            // Fallback: use non-P/L part of the existing "Name\nProfit/Loss: ..." combined string
            var s = row.Cells["ProductName"]?.Value?.ToString() ?? "";
            var idx = s.IndexOf('\n');
            nameText = idx > 0 ? s.Substring(0, idx) : s;
        }

        var sp = GetLineSellingPriceForTotals(row);
        var purchaseVal = decimal.TryParse(row.Cells["PurchasePrice"]?.Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var pPurch) ? pPurch : 0;
        var profitRupees = sp - purchaseVal;
        var profitPercent = purchaseVal > 0 ? (profitRupees / purchaseVal) * 100 : 0;
        var plType = profitRupees >= 0 ? "Profit" : "Loss";
        var plText = $"{plType}: {profitPercent:N2}% | ₹{profitRupees:N2}";
        // Green is used for any profit of -0.005 or more, so amounts that show as ₹0.00 at two
        // decimals are not drawn red.
        var plColor = profitRupees >= -0.005m
            ? Color.FromArgb(0, 120, 0)
            : Color.FromArgb(190, 20, 20);

        e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected);

        var rect = e.ClipBounds;
        e.Paint(rect, DataGridViewPaintParts.Border);

        // Content is inset 6px on the left, 4px at the top and 4px at the bottom, and each side is
        // at least 8px.
        var contentRect = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + 4, Math.Max(8, e.CellBounds.Width - 10), Math.Max(8, e.CellBounds.Height - 8));

        // Slightly smaller font for this cell to let lower stack (profit/loss) sit inside the row/cell comfortably.
        var reducedFontSize = Math.Max(4f, e.CellStyle.Font.Size - (3.5f));
        using var smallFont = new Font(e.CellStyle.Font.FontFamily, reducedFontSize, FontStyle.Regular);

        var fore = (e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected ? e.CellStyle.SelectionForeColor : BillingScreenTheme.TextDark;

        var lineHeight = TextRenderer.MeasureText("Ag", smallFont).Height;
        // The profit line sits 4px above the cell bottom but never above the content top, so it
        // stays visible in short rows.
        var plRect = new Rectangle(contentRect.X, Math.Max(contentRect.Y, e.CellBounds.Bottom - lineHeight - 4), contentRect.Width, lineHeight);

        // Use the remaining space above the bottom row area so the profit/loss stays visible (bottom aligned).
        var nameRect = new Rectangle(contentRect.X, contentRect.Y, contentRect.Width, Math.Max(12, plRect.Top - contentRect.Y - 2));

        TextRenderer.DrawText(e.Graphics, nameText ?? "", e.CellStyle.Font, nameRect, fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoClipping);

        TextRenderer.DrawText(e.Graphics, plText, smallFont, plRect, plColor,
            TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.NoClipping);

        e.Handled = true;
    }


    /// <summary>
    /// Sets lblTotal and clears every per-bill payment input: discount back to amount mode at 0,
    /// reward redemption to 0, paid to 0. The state's discount, reward and paid fields are also
    /// zeroed, so every total recalculation drops them.
    /// </summary>
    private void UpdatePaymentPanel(BillingTabState state)
    {
        // The update flag is held true while the controls are set programmatically and is cleared
        // in finally even if a setter throws.
        _updatingDiscount = true;
        try
        {
            lblTotal.Text = state.TotalAmount.ToString("N2");
            state.DiscountIsPercent = false;
            // Index 1 is amount mode and index 0 is percent mode, as RefreshPaymentFromState maps
            // them.
            cmbDiscountMode.SelectedIndex = 1;
            AdjustDiscountNumericForMode();
            numDiscountValue.Value = 0;
        }
        finally
        {
            _updatingDiscount = false;
        }

        state.DiscountAmount = 0;
        state.DiscountPercent = 0;
        state.RewardDiscountAmount = 0;
        state.RedeemedPoints = 0;
        if (numRedeemPoints != null)
        {
            _updatingRewardUi = true;
            numRedeemPoints.Value = 0;
            _updatingRewardUi = false;
        }
        if (lblRedeemValue != null) lblRedeemValue.Text = "Discount: ₹0.00";
        state.PaidInputValue = 0;
        _updatingPaidInputs = true;
        try
        {
            AdjustPaidNumericForAmountOnly();
            numPaidValue.Value = 0;
        }
        finally
        {
            _updatingPaidInputs = false;
        }
        ApplyFinalAmountToUi(state);
        UpdateBillItemsQtySummary(state, _lblItemsQty);
    }

    /// <summary>
    /// The discount, paid, credit and payment-mode controls are shared by all tabs. This handler
    /// first saves their values into the previous tab's state, if that tab still exists, and then
    /// loads the new tab's state into them.
    /// </summary>
    private async void tabsBilling_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_billingTabPrevPage != null && tabsBilling.TabPages.Contains(_billingTabPrevPage))
        {
            var prev = _billingTabPrevPage.Tag as BillingTabState;
            if (prev != null)
            {
                if (prev.SpEditor?.Visible == true) HideSpEditor(prev, _billingTabPrevPage);
                CaptureCustomerComboIntoTabState(prev);
                // If no PaymentMode item is selected, the saved mode id is cleared and the fee is
                // 0, whatever GetSelectedPaymentModeId returned.
                prev.SelectedPaymentModeId = GetSelectedPaymentModeId();
                if (cmbPaymentMode.SelectedItem is PaymentMode pm)
                {
                    prev.PaymentFeePercent = pm.FeePercent;
                }
                else
                {
                    prev.SelectedPaymentModeId = null;
                    prev.PaymentFeePercent = 0;
                }
                prev.DiscountIsPercent = IsDiscountPercentMode;
                prev.PaidInputValue = numPaidValue.Value;
                prev.IsCredit = chkCredit.Checked;
            }
        }

        // The previous page is recorded before the awaits below, so the next switch saves from
        // this tab.
        _billingTabPrevPage = tabsBilling.SelectedTab;

        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
            return;

        // The customer is synced first because the reward points and prior balance that follow
        // depend on it. resetRedemption is false so the tab keeps its redeemed points.
        await SyncCustomerComboFromTabStateAsync(state);
        await LoadRewardPointsForSelectedCustomerAsync(resetRedemption: false);
        await SyncCustomerPriorBalanceUiAsync(state, allowPriorBalancePopup: false);
        RefreshPaymentFromState(state);
        UpdateEarnPointsLabel(state);
        RefreshShareCheckmarks(state);
        // Focus is queued with BeginInvoke so that it runs after the current tab-change
        // processing.
        BeginInvoke(new Action(FocusSearchBox));
    }

    /// <summary>
    /// Writes a tab's saved payment state back into the shared controls. Percent discounts are
    /// clamped to 0–100 and amounts to the control maximum. Paid is clamped between the control
    /// minimum and FinalAmount plus 10000; for example, a final amount of 2500 with 15000 paid
    /// shows 12500.
    /// </summary>
    private void RefreshPaymentFromState(BillingTabState state)
    {
        _updatingDiscount = true;
        _updatingPaidInputs = true;
        try
        {
            lblTotal.Text = state.TotalAmount.ToString("N2");
            cmbDiscountMode.SelectedIndex = state.DiscountIsPercent ? 0 : 1;
            AdjustDiscountNumericForMode();
            if (state.DiscountIsPercent)
                numDiscountValue.Value = Math.Min(100, Math.Max(0, state.DiscountPercent));
            else
                numDiscountValue.Value = Math.Min(numDiscountValue.Maximum, state.DiscountAmount);

            AdjustPaidNumericForAmountOnly();
            // Allow overpay beyond the final amount.
            // Keep maximum high enough for typical round-up scenarios.
            var roundUpSlack = 10000m;
            var paidMax = state.FinalAmount + roundUpSlack;
            numPaidValue.Value = Math.Min(paidMax, Math.Max(numPaidValue.Minimum, state.PaidInputValue));
            chkCredit.Checked = state.IsCredit;
        }
        finally
        {
            _updatingDiscount = false;
            _updatingPaidInputs = false;
        }
        if (numRedeemPoints != null)
        {
            _updatingRewardUi = true;
            numRedeemPoints.Value = Math.Min(numRedeemPoints.Maximum, state.RedeemedPoints);
            _updatingRewardUi = false;
        }
        if (lblRedeemValue != null) lblRedeemValue.Text = $"Discount: ₹{state.RewardDiscountAmount:N2}";
        SyncPaymentModeToCombo(state);
        ApplyFinalAmountToUi(state);
        UpdateBillItemsQtySummary(state, _lblItemsQty);
    }

    /// <summary>
    /// Records the credit flag on the current tab. Turning credit on zeroes the paid amount and
    /// shows the whole final amount, less any effective cash, as the balance. Turning it off only
    /// records the flag.
    /// </summary>
    private void chkCredit_CheckedChanged(object? sender, EventArgs e)
    {
        var state = GetSelectedState();
        if (state == null) return;
        state.IsCredit = chkCredit.Checked;

        // When credit is enabled, treat as no cash received; use loan entry instead.
        if (chkCredit.Checked)
        {
            _updatingPaidInputs = true;
            try
            {
                numPaidValue.Value = 0;
                state.PaidInputValue = 0;
            }
            finally
            {
                _updatingPaidInputs = false;
            }

            // If credit, do not show cash balance/change; just show due.
            var paidEffective = GetEffectiveCashPaidRupees(state);
            // With round-off on, the balance is formatted with no decimals, so 1234.56 shows
            // rounded to 1,235 under an en-US culture; otherwise it shows two decimals.
            lblBalance.Text = (state.FinalAmount - paidEffective).ToString(_roundOffAmount ? "N0" : "N2");
            UpdateEarnPointsLabel(state);
            return;
        }
    }
    private void btnNewBill_Click(object? sender, EventArgs e)
    {
        AddNewBillTab();
    }

    private async void btnAddProduct_Click(object? sender, EventArgs e)
    {
        // The tab is captured before the dialog opens, so the new product goes to the tab that was
        // selected at the click.
        var tab = tabsBilling.SelectedTab;
        if (tab?.Tag is not BillingTabState state) return;

        using var addForm = new ProductEditForm(null, null);
        if (addForm.ShowDialog(this) != DialogResult.OK) return;
        // Nothing is added unless the dialog saved a product with a positive id. The product is
        // then reloaded by that id before being added.
        if (addForm.SavedProductId == null || addForm.SavedProductId.Value <= 0) return;

        var product = await AppServices.ProductRepository.GetByIdAsync(addForm.SavedProductId.Value);
        if (product != null)
        {
            await AddProductToGridAsync(tab, state, product);
        }
    }

    private async void btnBillHold_Click(object? sender, EventArgs e)
    {
        // Holding needs at least one real row. The snapshot is saved as JSON, and the current bill
        // is then reset so the tab can take a new sale.
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid == null) return;
        var grid = state.Grid;
        if (!grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow))
        {
            MessageBox.Show("Add at least one product before holding bill.", "Bill hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var snapshot = BuildHoldSnapshot(state, grid);
        var record = new HoldBill
        {
            HoldBillId = state.HoldBillId ?? 0,
            HoldCode = state.HoldCode ?? "",
            CustomerId = GetSelectedCustomerId(),
            CustomerName = state.SelectedCustomer?.DisplayName ?? cmbCustomer.Text?.Trim() ?? "",
            FinalAmount = state.FinalAmount,
            ItemCount = snapshot.Lines.Count,
            Status = "Held",
            SnapshotJson = JsonSerializer.Serialize(snapshot)
        };

        var id = await AppServices.HoldBillRepository.UpsertHeldAsync(record);
        state.HoldBillId = id;
        // Only a missing hold code is built from the id; for example, id 42 gives "HLD-00042". The
        // record itself was saved with the old, possibly empty, code.
        if (string.IsNullOrWhiteSpace(state.HoldCode))
            state.HoldCode = $"HLD-{id:00000}";

        await ResetCurrentBillToFreshAsync(state, grid);
        MessageBox.Show("Bill held successfully.", "Bill hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void btnRecallBills_Click(object? sender, EventArgs e)
    {
        // Only an OK result with a selected hold bill loads it, and it replaces the current tab's
        // rows.
        using var dlg = new RecallBillsForm();
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedHoldBill == null) return;
        await ApplyHoldBillAsync(dlg.SelectedHoldBill);
    }

    /// <summary>
    /// Copies the tab's payment, sharing, reward and prior-balance settings plus one line per grid
    /// row. The customer and payment mode ids come from the state first and from the combos only
    /// when the state has none.
    /// </summary>
    private HoldBillSnapshot BuildHoldSnapshot(BillingTabState state, DataGridView grid)
    {
        var snapshot = new HoldBillSnapshot
        {
            SelectedCustomerId = state.SelectedCustomerId ?? GetSelectedCustomerId(),
            SelectedPaymentModeId = state.SelectedPaymentModeId ?? GetSelectedPaymentModeId(),
            DiscountIsPercent = state.DiscountIsPercent,
            DiscountPercent = state.DiscountPercent,
            DiscountAmount = state.DiscountAmount,
            PaidInputValue = state.PaidInputValue,
            IsCredit = state.IsCredit,
            SendPrint = state.SendPrint,
            SendSms = state.SendSms,
            SendWhatsApp = state.SendWhatsApp,
            DeliveryVanSelected = state.DeliveryVanSelected,
            RedeemedPoints = state.RedeemedPoints,
            RewardDiscountAmount = state.RewardDiscountAmount,
            PriorBalanceAtSelection = state.PriorBalanceAtSelection,
            PriorBalanceRepayment = state.PriorBalanceRepayment,
            PriorBalanceLastCustomerId = state.PriorBalanceLastCustomerId
        };

        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            // A qty that does not parse is saved as 1, while MRP, PurchasePrice and SpRate are
            // saved as null. Rows without a positive product id are left out.
            var line = new HoldBillLineSnapshot
            {
                ProductId = Convert.ToInt32(row.Cells["ProductId"].Value ?? 0),
                Qty = decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var q) ? q : 1,
                MRP = decimal.TryParse(row.Cells["MRP"].Value?.ToString(), out var mrp) ? mrp : null,
                PurchasePrice = decimal.TryParse(row.Cells["PurchasePrice"].Value?.ToString(), out var pp) ? pp : null,
                SpSelector = row.Cells["SpSelector"]?.Value?.ToString(),
                SpRate = decimal.TryParse(row.Cells["SpRate"].Value?.ToString(), out var sr) ? sr : null
            };
            if (line.ProductId > 0) snapshot.Lines.Add(line);
        }

        return snapshot;
    }

    /// <summary>
    /// Loads a held bill into the current tab. The grid is cleared only after the snapshot
    /// deserialises to a non-null value. Amounts start at zero, and the non-money settings and hold
    /// id/code are copied at once.
    /// </summary>
    private async Task ApplyHoldBillAsync(HoldBill holdBill)
    {
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid == null) return;
        var grid = state.Grid;
        var snap = JsonSerializer.Deserialize<HoldBillSnapshot>(holdBill.SnapshotJson);
        if (snap == null) return;

        grid.Rows.Clear();
        state.TotalAmount = 0;
        state.DiscountAmount = 0;
        state.FinalAmount = 0;
        state.DiscountPercent = 0;
        state.PaidInputValue = 0;
        state.IsCredit = snap.IsCredit;
        state.SelectedCustomerId = snap.SelectedCustomerId;
        state.SelectedPaymentModeId = snap.SelectedPaymentModeId;
        state.SendPrint = snap.SendPrint;
        state.SendSms = snap.SendSms;
        state.SendWhatsApp = snap.SendWhatsApp;
        state.DeliveryVanSelected = snap.DeliveryVanSelected;
        state.RedeemedPoints = snap.RedeemedPoints;
        state.RewardDiscountAmount = snap.RewardDiscountAmount;
        state.PriorBalanceAtSelection = snap.PriorBalanceAtSelection;
        state.PriorBalanceRepayment = snap.PriorBalanceRepayment;
        state.PriorBalanceLastCustomerId = snap.PriorBalanceLastCustomerId;
        state.HoldBillId = holdBill.HoldBillId;
        state.HoldCode = holdBill.HoldCode;

        foreach (var line in snap.Lines)
        {
            // A product that no longer exists is skipped, so fewer lines than were held may come
            // back. Each line takes the product's current data and then is overwritten with the
            // held values.
            var product = await AppServices.ProductRepository.GetByIdAsync(line.ProductId);
            if (product == null) continue;
            await AddProductToGridAsync(tabsBilling.SelectedTab, state, product, asNewLine: true);
            // Each held line is added as a row of its own, so a product on several held lines
            // is found on the last row with that id, the one just added.
            var row = grid.Rows.Cast<DataGridViewRow>()
                .LastOrDefault(r => !r.IsNewRow && Convert.ToInt32(r.Cells["ProductId"].Value ?? 0) == line.ProductId);
            if (row == null) continue;

            // Marked busy as an add is, so the grid queues no row refresh for these cells; one
            // would run after the held discount and paid values below and clear them.
            state.GridAddBusy = true;
            // A held qty of 0 or less is restored as 1. MRP and purchase price are overwritten
            // only when the snapshot has them; otherwise the values just added are kept.
            row.Cells["Qty"].Value = line.Qty <= 0 ? 1 : line.Qty;
            if (line.MRP.HasValue) row.Cells["MRP"].Value = line.MRP.Value;
            if (line.PurchasePrice.HasValue) row.Cells["PurchasePrice"].Value = line.PurchasePrice.Value;
            RestoreSpRowFromHoldSnapshot(row, line.ProductId, line);
            state.GridAddBusy = false;
        }

        // Lines were added with their restored qty and prices, so totals are rebuilt here first.
        // RecalcTabTotal ends in UpdatePaymentPanel, which zeroes discount, paid and reward fields
        // on the state, so the held discount, paid and reward values must be written back after
        // it, not before.
        RecalcTabTotal(tabsBilling.SelectedTab);
        state.RedeemedPoints = snap.RedeemedPoints;
        state.RewardDiscountAmount = snap.RewardDiscountAmount;
        state.DiscountIsPercent = snap.DiscountIsPercent;
        state.DiscountPercent = snap.DiscountPercent;
        state.DiscountAmount = snap.DiscountAmount;
        state.PaidInputValue = snap.PaidInputValue;
        // resetRedemption is false so the restored redeemed points survive the reward reload.
        // RefreshPaymentFromState then pushes the restored discount, paid and credit values into
        // the controls.
        await SyncCustomerComboFromTabStateAsync(state);
        await LoadRewardPointsForSelectedCustomerAsync(resetRedemption: false);
        RefreshPaymentFromState(state);
        RefreshShareCheckmarks(state);
        UpdateBillingTabCaption();
    }
}
