/*
 * Handles committed edits to a bill line's MRP, purchase price or quantity, adds a product from
 * the search box, and builds a share link for a finished bill. An edit first finds the tab whose
 * stored state owns the row's grid. Price changes are written back to the product record, and
 * quantities are capped by sellable stock. The tab total is then recalculated and focus returns to
 * the search box. The share link reads the custom tax invoice setting, resolves the customer name
 * and hands the bill payload to the share helper.
 */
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
        /// <summary>Applies a committed MRP, purchase price or quantity edit of one bill line.</summary>
        private async Task RefreshRowValuesAsync(DataGridViewRow row, string columnName)
        {
            var dg = row.DataGridView;
            var tab = tabsBilling.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Tag is BillingTabState ts && ts.Grid == dg);
            // Returns without any change when the row is no longer in a grid or no tab's state
            // owns that grid; the finally block is not reached here.
            if (dg == null || tab?.Tag is not BillingTabState state) return;
            try
            {
                if (columnName == "MRP" ||
                    columnName == "PurchasePrice")
                {
                    // Only rows with a product id above zero update the product record, but the
                    // tab total is recalculated for every MRP or price edit.
                    if (row.Cells["ProductId"].Value is int pid && pid > 0)
                    {
                        if (columnName == "MRP" && TryReadDecimalFromGridCell(dg, row.Cells["MRP"], out var newMrp))
                        {
                            // Sanitize display DataGridViewCell.Value with code value (e.g. "50.0%")
                            row.Cells["MRP"].Value = newMrp;
                            // A line whose selling price follows MRP keeps its rate in step, so
                            // changing MRP from 50 to 60 also sets SpRate to 60.
                            if (GetRowSpKey(row) == SpKeyMrp) row.Cells["SpRate"].Value = newMrp;
                            if (dg.Columns.Contains("Sp")) dg.InvalidateCell(row.Cells["Sp"]);
                            // The new MRP is saved on the product itself, not only on this bill
                            // line.
                            await AppServices.ProductRepository.UpdateMRPAsync(pid, newMrp);
                        }
                        else if (columnName == "PurchasePrice" && TryReadDecimalFromGridCell(dg, row.Cells["PurchasePrice"], out var newPP))
                        {
                            // Sanitize display DataGridViewCell.Value with code value
                            // Written only when it differs: under Mono an equal write raises the
                            // change event, which would run this refresh again without end.
                            if (!Equals(row.Cells["PurchasePrice"].Value, newPP))
                                row.Cells["PurchasePrice"].Value = newPP;
                            await AppServices.ProductRepository.UpdatePurchasePriceAsync(pid, newPP);
                        }
                    }
                    RecalcTabTotal(tab);
                }
                else if (columnName == "Qty")
                {
                    // Quantity edits on lines without a product are ignored and the total is not
                    // recalculated.
                    if (row.Cells["ProductId"].Value is not int pid || pid <= 0) return;

                    // Text that isn't a number, or a negative number, resets the quantity to 1.
                    // Zero is accepted.
                    if (!decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out decimal newQty) || newQty < 0)
                    {
                        row.Cells["Qty"].Value = 1m;
                        RecalcTabTotal(tab);
                        return;
                    }

                    var maxQ = await GetMaxSellableQtyForLineAsync(state, pid, row.Index, dg);
                    // A decimal.MaxValue result means no stock limit. With a limit of 5, a typed 8
                    // shows the warning and becomes 5.
                    if (maxQ < decimal.MaxValue && newQty > maxQ)
                    {
                        MessageBox.Show($"Maximum quantity for this line is {maxQ} (stock limit).", "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        row.Cells["Qty"].Value = maxQ;
                    }

                    RecalcTabTotal(tab);
                }
                else if (columnName != "Sp")
                {
                    // Edits to any other column except Sp only recalculate the total.
                    RecalcTabTotal(tab);
                }
            }
            finally
            {
                // Skipped while the Sp editor is open so it keeps focus. BeginInvoke runs the
                // focus change after the current grid event finishes.
                if (state.SpEditor?.Visible != true)
                    BeginInvoke(new Action(FocusSearchBox));
            }
        }

        // ==================== SUGGESTION & SEARCH ====================
        /// <summary>Adds what the search box holds: the picked suggestion, else the product the text finds.</summary>
        private async void CommitSearchEntry(TabPage tab, BillingTabState state)
        {
            var txtSearch = state.SearchTextBox!;
            var lstSuggestions = state.SuggestionList!;
            // A picked suggestion takes priority. When one is added, the scanner-detect reset
            // below is not run.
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

        private async Task<(bool, string, string)> TryBuildBillShareLinkAsync(string invoiceNumber, List<InvoiceItem> items, BillingTabState state, decimal actualPaid, Customer? committedCustomer)
        {
            // Only the stored value "1" turns the custom invoice on. A missing value or any other
            // value turns it off.
            var useCustom = await AppServices.AppSettingsRepository.GetValueAsync("UseCustomTaxInvoice");
            _useCustomTaxInvoice = useCustom == "1";
            // One timestamp feeds both the custom request and the payload so their dates agree.
            var invoiceDate = DateTime.Now;
            CustomTaxInvoiceRequest? customRequest = null;
            if (_useCustomTaxInvoice)
                customRequest = await BuildCustomTaxInvoiceRequestAsync(invoiceNumber, invoiceDate, items, state, actualPaid);

            // The committed customer comes first, then the tab's customer, then the combo box. The
            // name falls back to the combo text, trimmed, or empty.
            var customer = committedCustomer ?? state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
            var customerName = customer?.Name ?? (cmbCustomer.Text ?? "").Trim();
            var payload = BuildBillSharePayload(items, state, invoiceNumber, customerName, invoiceDate, actualPaid, customRequest);
            return await BillWhatsAppShareHelper.TryRegisterAndBuildLinkAsync(invoiceNumber, _shopName, payload);
        }
    }
}
