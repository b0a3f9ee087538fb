using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using BillingApp.Helpers;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Services;
using BillingApp.Models;
using BillingApp.Reports;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private async void dg_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Detach the quantity editor's KeyDown handler once a value is committed, so the
            // handler is never left attached to an editing control the grid may reuse for another
            // cell.
            if (qtyEditHook != null && qtyEditKeyDown != null)
            {
                qtyEditHook.KeyDown -= qtyEditKeyDown;
                qtyEditHook = null;
                qtyEditKeyDown = null;
            }

            try
            {
                // A negative row index means a header cell, which has no bill line.
                if (e.RowIndex < 0) return;
                var columnName = dg.Columns[e.ColumnIndex].Name;
                var row = dg.Rows[e.RowIndex];

                if (columnName == SpSelectorMrp ||
                    columnName == "PurchasePrice")
                {
                    if (row.Cells["ProductId"].Value is int pid && pid > 0)
                    {
                        // Write the parsed number back so the cell holds a decimal, not the typed
                        // text, before it is saved to the product.
                        if (columnName == SpSelectorMrp && TryReadDecimalFromGridCell(dg, row.Cells[SpSelectorMrp], out var newMrp))
                        {
                            // Sanitize display DataGridViewCell.Value with code value (e.g. "50.0%")
                            row.Cells[SpSelectorMrp].Value = newMrp;
                            // When this row's selling price is keyed to MRP, the applied rate
                            // follows the new MRP so the line total stays consistent.
                            if (GetRowSpKey(row) == SpKeyMrp) row.Cells["SpRate"].Value = newMrp;
                            // Sp is shown from other cells, so it is repainted instead of written.
                            if (dg.Columns.Contains("Sp")) dg.InvalidateCell(row.Cells["Sp"]);
                            await AppServices.ProductRepository.UpdateMRPAsync(pid, newMrp);
                        }
                        else if (columnName == "PurchasePrice" && TryReadDecimalFromGridCell(dg, row.Cells["PurchasePrice"], out var newPP))
                        {
                            // Sanitize display DataGridViewCell.Value with code value
                            row.Cells["PurchasePrice"].Value = newPP;
                            await AppServices.ProductRepository.UpdatePurchasePriceAsync(pid, newPP);
                        }
                    }
                    RecalcTabTotal(tab);
                }
                else if (columnName == "Qty")
                {
                    // Only rows bound to a saved product can be checked against stock.
                    if (row.Cells["ProductId"].Value is not int pid || pid <= 0) return;

                    // A non-numeric, empty or negative quantity resets to 1 rather than keeping a
                    // bad value. Zero is still accepted.
                    if (!decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out decimal newQty) || newQty < 0)
                    {
                        row.Cells["Qty"].Value = 1m;
                        RecalcTabTotal(tab);
                        return;
                    }

                    var maxQ = await GetMaxSellableQtyForLineAsync(state, pid, e.RowIndex, dg);
                    // decimal.MaxValue means the line has no stock limit, so only a real limit can
                    // clamp the quantity.
                    if (maxQ < decimal.MaxValue && newQty > maxQ)
                    {
                        MessageBox.Show($"Maximum quantity for this line is {maxQ} (stock limit).", "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Clamp to the stock limit rather than reject the edit. For example,
                        // typing 12 with 8 available leaves 8 in the cell.
                        row.Cells["Qty"].Value = maxQ;
                    }

                    RecalcTabTotal(tab);
                }
                else if (columnName != "Sp")
                {
                    RecalcTabTotal(tab);
                }
            }
            finally
            {
                // Focus goes back to the search box after every edit, except while the
                // selling-price editor is open, so focus is not pulled away from it.
                if (state.SpEditor?.Visible != true)
                    BeginInvoke(new Action(FocusSearchBox));
            }
        }

        // ==================== SUGGESTION & SEARCH ====================
        private async void CommitSearchEntry()
        {
            if (TryAddSelectedSuggestion(tab, state, lstSuggestions, txtSearch)) return;
            if (!string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                AddProductBySearch(tab, txtSearch.Text.Trim(), state);
                txtSearch.Clear();
                txtSearch.Focus();
                lstSuggestions.Visible = false;
            }
            ResetBillingSearchScannerDetect();
        }

        private async void txtSearch_KeyDown(object? sender, KeyEventArgs ev)
        {
            // Only character keys count toward scanner timing. Navigation and modifier keys would
            // distort the typing-speed check.
            if (ev.KeyCode is not (Keys.Back or Keys.Tab or Keys.Enter or Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.Escape
                or Keys.End or Keys.Home or Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Delete))
                TrackBillingSearchScannerKey();
            if (ev.KeyCode == Keys.Enter && !string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                ev.SuppressKeyPress = true;
                // A fast, scanner-like entry first tries an exact barcode match. If that fails, it
                // searches by the raw code and ignores the suggestion list.
                var entryLooksLikeBarcodeScan = IsLikelyBillingBarcodeScannerEnter();
                bool barcodeHandled = entryLooksLikeBarcodeScan && await TryAddExactBarcodeMatchAsync(tab, state, lstSuggestions, txtSearch);
                if (barcodeHandled)
                {
                    ResetBillingSearchScannerDetect();
                    return;
                }
                // Any Enter scan must NOT use suggestion list → otherwise wrong product (e.g. total bill row) gets the scanned code.
                if (entryLooksLikeBarcodeScan)
                {
                    lstSuggestions.Visible = false;
                    var code = txtSearch.Text.Trim();
                    txtSearch.Clear();
                    AddProductBySearch(tab, code, state);
                    ResetBillingSearchScannerDetect();
                    return;
                }
                if (TryAddSelectedSuggestion(tab, state, lstSuggestions, txtSearch))
                {
                    ResetBillingSearchScannerDetect();
                    return;
                }
                // Manual Enter with no selected suggestion falls back to a free-text search.
                AddProductBySearch(tab, txtSearch.Text.Trim(), state);
                txtSearch.Clear();
                lstSuggestions.Visible = false;
                ResetBillingSearchScannerDetect();
            }
            else if (ev.KeyCode == Keys.Down || ev.KeyCode == (Keys)ProductSearchSuggestionRowHeight)
            {
                if (lstSuggestions.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    lstSuggestions.Focus();
                    // Down with nothing selected starts at the first item. The other key starts at
                    // the last.
                    if (lstSuggestions.SelectedIndex < 0) lstSuggestions.SelectedIndex = ev.KeyCode == Keys.Down ? 0 : lstSuggestions.Items.Count - 1;
                }
            }
        }

        private async void lstSuggestions_DoubleClick(object? sender, MouseEventArgs e)
        {
            int idx = lstSuggestions.IndexFromPoint(e.Location);
            // IndexFromPoint returns -1 when the click lands below the last item.
            if (idx >= 0 && idx < lstSuggestions.Items.Count && lstSuggestions.Items[idx] is Product prod)
            {
                await AddProductToGridAsync(tab, state, prod);
                lstSuggestions.Visible = false;
                txtSearch.Clear();
                txtSearch.Focus();
            }
        }

        private async void lstSuggestions_KeyDown(object? sender, KeyEventArgs ev)
        {
            if (ev.KeyCode == Keys.Enter && lstSuggestions.SelectedItem is Product prod)
            {
                ev.SuppressKeyPress = true;
                await AddProductToGridAsync(tab, state, prod);
                lstSuggestions.Visible = false;
                txtSearch.Clear();
                txtSearch.Focus();
            }
            else if (ev.KeyCode == Keys.Escape)
            {
                ev.SuppressKeyPress = true;
                lstSuggestions.Visible = false;
                txtSearch.Focus();
            }
        }

        private async Task<(bool, string, string)> TryBuildBillShareLinkAsync(string invoiceNumber, List<InvoiceItem> items, BillingTabState state, decimal actualPaid, Customer? committedCustomer)
        {
            var useCustom = await AppServices.AppSettingsRepository.GetValueAsync("UseCustomTaxInvoice");
            // The setting is re-read on every share, so a change takes effect without a restart.
            // Only "1" enables the custom invoice.
            _useCustomTaxInvoice = useCustom == "1";
            // One timestamp is shared by the custom invoice and the share payload, so both show
            // the same date.
            var invoiceDate = DateTime.Now;
            CustomTaxInvoiceRequest? customRequest = null;
            if (_useCustomTaxInvoice)
                customRequest = await BuildCustomTaxInvoiceRequestAsync(invoiceNumber, invoiceDate, items, state, actualPaid);

            // The customer committed with the bill takes priority, then the tab's selection, then
            // the combo box. Typed combo text is used as the name when no Customer object exists.
            var customer = committedCustomer ?? state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
            var customerName = customer?.Name ?? (cmbCustomer.Text ?? "").Trim();
            var payload = BuildBillSharePayload(items, state, invoiceNumber, customerName, invoiceDate, actualPaid, customRequest);
            return await BillWhatsAppShareHelper.TryRegisterAndBuildLinkAsync(invoiceNumber, _shopName, payload);
        }
    }
}
