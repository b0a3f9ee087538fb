/*
 * Manages product lines on a billing tab's grid and the selling-price choice on each line. Search
 * text resolves to a product, and AddProductToGridAsync then either adds a row or raises an
 * existing row's quantity within the sellable-stock limit. Each line keeps a price-type key in
 * SpSelector (the MRP key, the custom key, or "t:" followed by a special price type id) and a rate
 * in SpRate, and SpRate is the only price used for totals and invoice items. Rates come from the
 * MRP cell, BaseListPrice, or the shared _specialPriceCache, and the permission flags decide which
 * rates may be edited and written back to the product master. Before saving, the validators flag
 * lines with a missing key, an unreadable rate, or a non-positive MRP or SP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using QRCoder;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Reloads the product from the repository so the line gets current price, stock and GST
        /// values, and falls back to the passed product when the lookup returns null.
        /// </summary>
        private async Task AddProductToGridAsync(TabPage tab, BillingTabState state, Product product, bool asNewLine = false)
        {
            var freshProduct = await AppServices.ProductRepository.GetByIdAsync(product.ProductId) ?? product;
            // A tab without a grid gets no line and no stock warning.
            if (state.Grid == null) return;
            // A product already on the bill is matched by barcode, so scanning it again raises
            // that line's quantity instead of adding a second row; asNewLine always adds a row.
            var existingRow = asNewLine ? null : state.Grid.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => r.Cells["Barcode"]?.Value?.ToString() == freshProduct.BarcodeId);
            int? addedRowIndex = null;
            if (existingRow != null)
            {
                // A Qty cell that does not parse counts as 1, so the line becomes 2 after this
                // scan.
                decimal qty = decimal.TryParse(existingRow.Cells["Qty"].Value?.ToString(), out var q) ? q : 1;
                decimal targetQty = qty + 1;
                // Passing the existing row's index lets the limit be worked out for this line, and
                // a result of decimal.MaxValue is treated below as no limit.
                decimal maxSellable = await GetMaxSellableQtyForLineAsync(
                    state,
                    freshProduct.ProductId,
                    existingRow.Index,
                    state.Grid);
                // Worked case: a limit of 3 and a current quantity of 3 give a target of 4, so the
                // warning shows and the row is left unchanged. A limit of 0 or less shows the
                // out-of-stock text instead.
                if (maxSellable < decimal.MaxValue && targetQty > maxSellable)
                {
                    MessageBox.Show(maxSellable <= 0
                            ? $"{freshProduct.ProductName} is out of stock."
                            : $"Only {maxSellable} unit(s) available for {freshProduct.ProductName} (stock limit).",
                        "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The quantity rises by one per scan, and the descriptive cells are refreshed from
                // the reloaded product so the line shows current master data.
                existingRow.Cells["Qty"].Value = targetQty;
                existingRow.Cells["BaseProductName"].Value = freshProduct.ProductName;
                existingRow.Cells["Unit"].Value = freshProduct.Unit ?? "";
                existingRow.Cells["BaseListPrice"].Value = freshProduct.SellingPrice;
                if (existingRow.Cells["Stock"] != null)
                    existingRow.Cells["Stock"].Value = FormatProductStockDisplay(freshProduct);
                if (existingRow.Cells["GstCgstPct"] != null) existingRow.Cells["GstCgstPct"].Value = freshProduct.CgstPercent;
                if (existingRow.Cells["GstSgstPct"] != null) existingRow.Cells["GstSgstPct"].Value = freshProduct.SgstPercent;
                if (existingRow.Cells["HsnCode"] != null) existingRow.Cells["HsnCode"].Value = freshProduct.HsnCode ?? "";
                // Fire-and-forget: the price-type selector and rate fill in after the row update,
                // so totals recalculated below may still use the earlier rate. A line whose price
                // type is already chosen keeps it and its rate.
                if (GetRowSpKey(existingRow) == null)
                    _ = BindSpRowAsync(freshProduct.ProductId, existingRow);
            }
            else
            {
                // -1 is passed because the line is not in the grid yet.
                decimal maxSellable = await GetMaxSellableQtyForLineAsync(
                    state,
                    freshProduct.ProductId,
                    -1,
                    state.Grid);
                // A new line needs at least one unit, so any limit below 1, such as 0.5, blocks
                // the add.
                if (maxSellable < decimal.MaxValue && 1m > maxSellable)
                {
                    MessageBox.Show(maxSellable <= 0
                            ? $"{freshProduct.ProductName} is out of stock."
                            : $"Only {maxSellable} unit(s) available for {freshProduct.ProductName} (stock limit).",
                        "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The values are positional and must match the grid's column order exactly; a
                // column added or moved elsewhere shifts every value after it. While the add fills
                // the row, the grid's change handler leaves its cells alone.
                state.GridAddBusy = true;
                var newRowIndex = state.Grid.Rows.Add(
                    freshProduct.ProductId,
                    freshProduct.BarcodeId,
                    freshProduct.ProductName,
                    FormatProductStockDisplay(freshProduct),
                    freshProduct.ProductName,
                    freshProduct.Unit ?? "",
                    freshProduct.PurchasePrice,
                    freshProduct.MRP,
                    freshProduct.SellingPrice,
                    freshProduct.CgstPercent,
                    freshProduct.SgstPercent,
                    freshProduct.HsnCode ?? "",
                    null,
                    null,
                    null,
                    1,
                    0m,
                    (decimal?)null);
                var newRow = state.Grid.Rows[newRowIndex];
                // Also sets PurchasePrice by column name after the positional add.
                newRow.Cells["PurchasePrice"].Value = freshProduct.PurchasePrice;
                // The busy flag is cleared before the price type is bound, so the handler treats
                // the binding's cell changes as normal edits.
                state.GridAddBusy = false;
                _ = BindSpRowAsync(freshProduct.ProductId, newRow);
                addedRowIndex = newRowIndex;
            }
            // Totals are recalculated on both paths, but the grid only scrolls for a newly added
            // row and never for a row whose quantity was raised.
            RecalcTabTotal(tab);
            if (addedRowIndex.HasValue)
                ScrollGridToRevealAddedRow(state.Grid, addedRowIndex.Value);
        }

        /// <summary>
        /// Tries an exact barcode match first and then a text search. No match offers to create the
        /// product, one match is returned directly, and several matches open a picker. Blank input
        /// or any cancelled dialog gives null.
        /// </summary>
        private async Task<Product?> ResolveProductFromSearchAsync(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText)) return null;
            var q = searchText.Trim();
            var byBarcode = await AppServices.ProductRepository.GetByBarcodeAsync(q);
            if (byBarcode != null) return byBarcode;
            var products = await AppServices.ProductRepository.SearchAsync(q);
            if (products.Count == 0)
            {
                // Only OK plus the add-product choice opens the product editor, seeded with the
                // search text. The saved product is then reloaded by its id so the caller gets
                // stored values.
                using var notFound = new BarcodeNotFoundForm(q);
                if (notFound.ShowDialog(this) == DialogResult.OK && notFound.OpenAddProduct)
                {
                    using var addForm = new ProductEditForm(null, q);
                    if (addForm.ShowDialog(this) == DialogResult.OK && addForm.SavedProductId is > 0)
                        return await AppServices.ProductRepository.GetByIdAsync(addForm.SavedProductId.Value);
                }
                return null;
            }
            if (products.Count == 1) return products[0];
            using var pick = new ProductPickForm(products, $"\"{q}\"");
            // Returns null when the picker is cancelled.
            return pick.ShowDialog() == DialogResult.OK ? pick.SelectedProduct : null;
        }

        /// <summary>MRP, Custom, or t:{SpecialPriceTypeId}</summary>
        private string? GetRowSpKey(DataGridViewRow row)
        {
            // Returns null for a row that is detached from a grid or a grid without the SpSelector
            // column.
            if (row.DataGridView == null || !row.DataGridView.Columns.Contains("SpSelector")) return null;
            var raw = row.Cells["SpSelector"].Value?.ToString()?.Trim();
            if (string.IsNullOrEmpty(raw)) return null;
            // A value already in key form is returned as it is, and any "t:" prefix is accepted
            // without checking the id. Any other value is treated as a display label and
            // converted.
            if (raw == SpKeyMrp || raw == SpKeyCustom || raw.StartsWith("t:", StringComparison.Ordinal))
                return raw;
            return ResolveSpKeyFromDisplay(raw);
        }

        /// <summary>
        /// Lists the dropdown choices in a fixed order: cached special price options in cache
        /// order, then MRP, then custom. Each choice carries its current rate from GetSpRateForKey.
        /// A row without a positive int ProductId gets an empty list.
        /// </summary>
        private IReadOnlyList<Controls.SpComboItem> BuildSpItemsForRow(DataGridViewRow row)
        {
            var productId = row.Cells["ProductId"].Value is int pid && pid > 0
                ? pid
                : 0;
            if (productId <= 0) return Array.Empty<Controls.SpComboItem>();

            var items = new List<Controls.SpComboItem>();
            if (_specialPriceCache.TryGetValue(productId, out var cfg))
            {
                foreach (var o in cfg)
                {
                    items.Add(new Controls.SpComboItem
                    {
                        Key = o.Key,
                        DisplayName = o.DisplayName,
                        Price = GetSpRateForKey(row, productId, o.Key)
                    });
                }
            }

            // MRP is offered when it is either shown in the dropdown or editable.
            if (_showMrpInBillingSpDropdown || _allowMRPChange)
            {
                items.Add(new Controls.SpComboItem
                {
                    Key = SpKeyMrp,
                    DisplayName = SpSelectorMrp,
                    Price = GetSpRateForKey(row, productId, SpKeyMrp)
                });
            }

            if (_allowCustomSpecialPrice)
            {
                items.Add(new Controls.SpComboItem
                {
                    Key = SpKeyCustom,
                    DisplayName = SpSelectorCustom,
                    Price = GetSpRateForKey(row, productId, SpKeyCustom)
                });
            }

            return items;
        }

        /// <summary>
        /// Stores the chosen key and rate without changing totals here. A negative rate is clamped
        /// to 0.
        /// </summary>
        private void CommitSpValuesOnly(DataGridViewRow row, string key, decimal rate)
        {
            if (row.DataGridView == null) return;
            if (!row.DataGridView.Columns.Contains("SpSelector") || !row.DataGridView.Columns.Contains("SpRate")) return;

            if (rate < 0) rate = 0;
            row.Cells["SpSelector"].Value = key;
            row.Cells["SpRate"].Value = rate;
            if (row.Cells["ProductId"].Value is int pid && pid > 0)
            {
                // An MRP choice only changes the MRP cell when MRP change is allowed. Otherwise
                // the cache update runs, which does nothing for the MRP and custom keys, so only
                // "t:" rates reach the cache.
                if (key == SpKeyMrp && _allowMRPChange)
                    row.Cells["MRP"].Value = rate;
                else
                    UpdateSpCachePrice(pid, key, rate);
            }
            // The write to the product master is not awaited, and that method checks permissions
            // again before saving anything.
            _ = PersistProductMasterPricesFromGridRowAsync(row);
        }

        /// <summary>
        /// Strips everything from the last " - " onward, so "Retail - 120" is matched as "Retail".
        /// It then compares the name, ignoring case, with the MRP and custom labels and then with
        /// the special price type names. An unknown name gives null.
        /// </summary>
        private string? ResolveSpKeyFromDisplay(string display)
        {
            if (string.IsNullOrWhiteSpace(display)) return null;
            var name = display.Trim();
            var dash = name.LastIndexOf(" - ", StringComparison.Ordinal);
            // dash > 0 leaves a label that starts with " - " unstripped.
            if (dash > 0) name = name.Substring(0, dash).Trim();

            if (name.Equals(SpSelectorMrp, StringComparison.OrdinalIgnoreCase)) return SpKeyMrp;
            if (name.Equals(SpSelectorCustom, StringComparison.OrdinalIgnoreCase)) return SpKeyCustom;

            var st = _specialPriceTypes?.FirstOrDefault(t =>
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            return st != null ? $"t:{st.Id}" : null;
        }

        /// <summary>Parse saved label like "RBA -110" or "MRP -120".</summary>
        private static bool TryParseLegacySpLabel(string? label, out string namePart, out decimal rate)
        {
            // The outputs are reset first, so every failure returns "" and 0.
            namePart = "";
            rate = 0;
            if (string.IsNullOrWhiteSpace(label)) return false;
            var dash = label.LastIndexOf('-');
            // A missing dash, a dash at index 0, or an empty name part fails the parse.
            if (dash <= 0) return false;
            namePart = label.Substring(0, dash).Trim();
            if (string.IsNullOrEmpty(namePart)) return false;
            var numPart = label[(dash + 1)..].Trim();
            // Parses the number with the current culture first and tries the invariant culture
            // only when that fails.
            if (decimal.TryParse(numPart, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out rate))
                return true;
            return decimal.TryParse(numPart, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out rate);
        }

        /// <summary>
        /// Rate sources by key: MRP reads the MRP cell, custom reads BaseListPrice, and "t:{id}"
        /// reads the cached option whose TypeId matches. A blank or unparseable cell, an unknown
        /// id, or a product missing from the cache gives 0.
        /// </summary>
        private decimal GetSpRateForKey(DataGridViewRow row, int productId, string key)
        {
            if (key == SpKeyMrp)
                return row.Cells["MRP"].Value != null && decimal.TryParse(row.Cells["MRP"].Value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var m) ? m : 0m;
            if (key == SpKeyCustom)
                return row.Cells["BaseListPrice"].Value != null && decimal.TryParse(row.Cells["BaseListPrice"].Value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var c) ? c : 0m;
            if (key.StartsWith("t:", StringComparison.Ordinal) && int.TryParse(key.AsSpan(2), out var typeId)
                && _specialPriceCache.TryGetValue(productId, out var list))
            {
                var o = list.FirstOrDefault(x => x.TypeId == typeId);
                if (o != null) return o.Price;
            }
            return 0m;
        }

        /// <summary>Update cached price for t:{typeId} keys.</summary>
        private void UpdateSpCachePrice(int productId, string key, decimal rate)
        {
            // The MRP and custom keys have no cache entry, so only "t:" keys with a numeric id go
            // on.
            if (key == SpKeyMrp || key == SpKeyCustom) return;
            if (!key.StartsWith("t:", StringComparison.Ordinal)) return;
            if (!int.TryParse(key.AsSpan(2), out var typeId)) return;
            if (!_specialPriceCache.TryGetValue(productId, out var list)) return;
            var o = list.FirstOrDefault(x => x.TypeId == typeId);
            // Changes the cached option in place, so later dropdown builds and rate lookups for
            // this product show the new rate. If no option matches, nothing changes.
            if (o != null) o.Price = rate;
        }

        /// <summary>
        /// Edit rights depend on the current key. With no key, the rate can be edited if either
        /// selling-price change or MRP change is allowed.
        /// </summary>
        private bool CanEditSpRateForSelector(DataGridViewRow row)
        {
            var key = GetRowSpKey(row) ?? "";
            if (key == SpKeyMrp) return _allowMRPChange;
            if (key == SpKeyCustom) return _allowCustomSpecialPrice || _allowSellingPriceChange;
            if (key.StartsWith("t:", StringComparison.Ordinal)) return _allowSellingPriceChange;
            return _allowSellingPriceChange || _allowMRPChange;
        }

        private void ApplySpRateFromSelector(DataGridViewRow row, int productId)
        {
            var key = GetRowSpKey(row);
            // With no key, SpRate keeps its current value.
            if (key == null) return;
            row.Cells["SpRate"].Value = GetSpRateForKey(row, productId, key);
        }

        private async Task BindSpRowAsync(int productId, DataGridViewRow row)
        {
            // BaseListPrice must hold a number because the custom rate is read from it. When it
            // does not, it is filled from the stored selling price, or 0 if the product is gone.
            if (row.Cells["BaseListPrice"].Value == null || !decimal.TryParse(row.Cells["BaseListPrice"].Value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var _))
            {
                var p = await AppServices.ProductRepository.GetByIdAsync(productId);
                row.Cells["BaseListPrice"].Value = p?.SellingPrice ?? 0;
            }

            // Loads the product's special price options into _specialPriceCache before the default
            // key is chosen from them.
            await PreloadProductSpecialPriceExtrasAsync(productId);
            // Default choice: the first cached special price the product has a price for (types
            // without one are listed at 0), then custom if allowed, else MRP.
            var defaultKey = _specialPriceCache.TryGetValue(productId, out var cfg) && cfg.FirstOrDefault(o => o.Price > 0m) is { } priced
                ? priced.Key
                : (_allowCustomSpecialPrice ? SpKeyCustom : SpKeyMrp);
            row.Cells["SpSelector"].Value = defaultKey;
            // Fills SpRate from the chosen key, so a product with no priced option and MRP as the
            // default gets its MRP cell value.
            ApplySpRateFromSelector(row, productId);
        }

        /// <summary>
        /// Picks a key that matches a past selling price, in this order: MRP when the price equals
        /// MRP within 0.001 and MRP is offered; then a cached option with the same price; then
        /// custom if allowed; then the first cached option. The key can stay null. SpRate is always
        /// the historical price, so a line sold at 95 whose type now costs 100 keeps 95.
        /// </summary>
        private async Task SetSpRowFromHistoricalRateAsync(DataGridViewRow row, int productId,
            decimal sellingPrice, decimal mrp)
        {
            await PreloadProductSpecialPriceExtrasAsync(productId);
            string? key = null;
            if (Math.Abs(sellingPrice - mrp) < 0.001m && (_showMrpInBillingSpDropdown || _allowMRPChange))
                key = SpKeyMrp;
            else
            {
                if (_specialPriceCache.TryGetValue(productId, out var cfg))
                {
                    var o = cfg.FirstOrDefault(x => Math.Abs(x.Price - sellingPrice) < 0.001m);
                    if (o != null) key = o.Key;
                }
            }
            if (key == null && _allowCustomSpecialPrice) key = SpKeyCustom;
            if (key == null && _specialPriceCache.TryGetValue(productId, out var cfg2) && cfg2.Count > 0)
                key = cfg2[0].Key;
            row.Cells["SpSelector"].Value = key;
            row.Cells["SpRate"].Value = sellingPrice;
            // Key and rate live in other cells, so the visible Sp cell is repainted to show them.
            row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
        }

        /// <summary>Restore SP control after partial load (hold) or from old saved labels.</summary>
        private void RestoreSpRowFromHoldSnapshot(DataGridViewRow row, int productId, HoldBillLineSnapshot line)
        {
            // A snapshot that holds a selector keeps its key, or its raw text if the label cannot
            // be resolved. The rate comes from the snapshot, or from the key's current rate when
            // the snapshot has none.
            if (!string.IsNullOrWhiteSpace(line.SpSelector))
            {
                row.Cells["SpSelector"].Value =
                    ResolveSpKeyFromDisplay(line.SpSelector) ?? line.SpSelector;
                row.Cells["SpRate"].Value = line.SpRate ?? GetSpRateForKey(row, productId, GetRowSpKey(row) ?? "");
                row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
                return;
            }

            // Legacy labels are matched by name: equal to the MRP label, starting with the custom
            // label, or else a special price type name. An unresolved name leaves the key null
            // while the parsed rate is still stored.
            if (!string.IsNullOrWhiteSpace(line.SpecialPrice)
                && TryParseLegacySpLabel(line.SpecialPrice, out var name, out var rate))
            {
                string? key = name.Equals(SpSelectorMrp, StringComparison.OrdinalIgnoreCase)
                    ? SpKeyMrp
                    : name.StartsWith(SpSelectorCustom, StringComparison.OrdinalIgnoreCase)
                        ? SpKeyCustom
                        : ResolveSpKeyFromDisplay(name);
                row.Cells["SpSelector"].Value = key;
                row.Cells["SpRate"].Value = rate;
                row.DataGridView?.InvalidateCell(row.Cells["Sp"]);
                return;
            }

            // With neither form in the snapshot, the rate is recomputed from whatever key the row
            // already holds.
            ApplySpRateFromSelector(row, productId);
        }

        /// <summary>
        /// Returns 0 when the column is missing or the cell is empty or not a number.
        /// </summary>
        private static decimal GetRowGstPercent(DataGridViewRow row, string columnName)
        {
            var grid = row.DataGridView;
            if (grid == null || !grid.Columns.Contains(columnName)) return 0;
            if (row.Cells[columnName].Value == null) return 0;
            return decimal.TryParse(row.Cells[columnName].Value.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var val) ? val : 0;
        }

        /// <summary>
        /// While this cell is being edited, reads the editing TextBox so uncommitted typing counts.
        /// Otherwise it reads the cell value. Each text is tried in the current culture and then in
        /// the invariant culture.
        /// </summary>
        private static bool TryReadDecimalFromGridCell(DataGridView grid, DataGridViewCell cell, out decimal value)
        {
            value = 0;
            if (grid.IsCurrentCellInEditMode && ReferenceEquals(grid.CurrentCell, cell))
            {
                if (grid.EditingControl is TextBox tb)
                {
                    if (decimal.TryParse(tb.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value))
                        return true;
                    return decimal.TryParse(tb.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
                }
            }

            var str = cell.Value?.ToString();
            if (string.IsNullOrWhiteSpace(str)) return false;
            if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;
            return decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private InvoiceItem BuildInvoiceItemFromGridRow(DataGridViewRow row)
        {
            // Rules: ProductId must hold a boxed int, and MRP, PurchasePrice and Qty must parse in
            // the current culture. Blank cells default to 0, 0 and 1.
            int productId = (int)(row.Cells["ProductId"]!.Value ?? 0);
            decimal mrp = decimal.Parse(row.Cells["MRP"].Value?.ToString() ?? "0", System.Globalization.CultureInfo.CurrentCulture);
            // The line price is SpRate, not the SellingPrice column.
            var sellingPrice = GetLineSellingPriceForTotals(row);
            decimal purchasePrice = decimal.Parse(row.Cells["PurchasePrice"].Value?.ToString() ?? "0", System.Globalization.CultureInfo.CurrentCulture);
            decimal qty = decimal.Parse(row.Cells["Qty"].Value?.ToString() ?? "1", System.Globalization.CultureInfo.CurrentCulture);
            var cgstP = GetRowGstPercent(row, "GstCgstPct");
            var sgstP = GetRowGstPercent(row, "GstSgstPct");
            decimal lineGross = sellingPrice * qty;
            decimal cgstAmt;
            decimal sgstAmt;
            decimal lineTotal;
            // With GST off or both rates at 0 or below, no tax is added. For example, 2 units at
            // 50 give a total equal to the gross of 100.
            if (!_gstIncludeInCalculations || (cgstP <= 0 && sgstP <= 0))
            {
                cgstAmt = 0;
                sgstAmt = 0;
                lineTotal = lineGross;
            }
            else
            {
                GstCalculationHelper.ComputeLineGst(lineGross, cgstP, sgstP, out cgstAmt, out sgstAmt, out lineTotal);
            }

            // HsnCode is trimmed and defaults to "" when the cell is empty.
            string? hsn = "";
            if (row.Cells["HsnCode"] != null && row.Cells["HsnCode"].Value != null)
                hsn = row.Cells["HsnCode"].Value!.ToString()?.Trim() ?? "";
            // TaxableAmount is always the gross before GST. GST percentages and amounts are stored
            // as 0 when GST is left out of calculations, even if the row has rates.
            return new InvoiceItem
            {
                ProductId = productId,
                ProductName = row.Cells["BaseProductName"]?.Value?.ToString() ?? row.Cells["ProductName"]?.Value?.ToString(),
                BarcodeId = row.Cells["Barcode"].Value?.ToString(),
                MRP = mrp,
                SellingPrice = sellingPrice,
                Quantity = qty,
                ProductUnit = row.Cells["Unit"].Value?.ToString(),
                CgstPercent = _gstIncludeInCalculations ? cgstP : 0,
                SgstPercent = _gstIncludeInCalculations ? sgstP : 0,
                CgstAmount = _gstIncludeInCalculations ? cgstAmt : 0,
                SgstAmount = _gstIncludeInCalculations ? sgstAmt : 0,
                TotalAmount = lineTotal,
                TaxableAmount = lineGross,
                PurchasePrice = purchasePrice,
                HsnCode = hsn ?? ""
            };
        }

        /// <summary>
        /// A missing or unparseable SpRate gives 0, which causes the line to be flagged as invalid.
        /// </summary>
        private static decimal GetLineSellingPriceForTotals(DataGridViewRow row)
        {
            if (row.Cells["SpRate"]?.Value != null &&
                decimal.TryParse(row.Cells["SpRate"].Value!.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var r))
                return r;
            return 0;
        }

        private static bool TryGetRowMrp(DataGridViewRow row, out decimal mrp)
        {
            // Reads the MRP cell in the current culture and then in the invariant culture. A blank
            // cell returns false.
            mrp = 0;
            var mrpValue = row.Cells["MRP"]?.Value?.ToString();
            if (string.IsNullOrWhiteSpace(mrpValue)) return false;
            if (decimal.TryParse(mrpValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out mrp))
                return true;
            return decimal.TryParse(mrpValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out mrp);
        }

        private static readonly Color InvalidPriceRowBack = Color.FromArgb(255, 220, 220);

        /// <summary>Product lines where MRP cell or SP is missing, zero, or negative.</summary>
        private static bool IsProductLineWithInvalidMrpOrSp(DataGridViewRow row)
        {
            // The new-row placeholder and rows without a positive ProductId are never flagged.
            if (row.IsNewRow) return false;
            if ((int)(row.Cells["ProductId"].Value ?? 0) <= 0) return false;
            // A missing, unreadable, zero or negative MRP flags the line before SP is checked.
            if (!TryGetRowMrp(row, out var mrp) || mrp <= 0m) return true;
            return GetLineSellingPriceForTotals(row) <= 0m;
        }

        /// <summary>Highlights invalid rows (MRP / SP ≤ 0) by theme: light red vs normal zebra.</summary>
        private static void ApplyInvalidPriceRowHighlight(DataGridView grid)
        {
            for (var i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                if (row.IsNewRow) continue;
                var invalid = IsProductLineWithInvalidMrpOrSp(row);
                // Even-indexed rows use white and odd rows use the alternate colour. Every row is
                // restyled, so a corrected row goes back to the normal zebra pattern.
                var normalBack = i % 2 == 1 ? BillingScreenTheme.GridAltRow : Color.White;
                row.DefaultCellStyle.BackColor = invalid ? InvalidPriceRowBack : normalBack;
                row.DefaultCellStyle.SelectionBackColor = invalid
                    ? Color.FromArgb(255, 190, 190)
                    : BillingScreenTheme.GridSelectionBack;
            }
        }

        /// <summary>
        /// Collects every invalid line and reports the first one's index so the caller can move to
        /// it. Highlighting is reapplied even when nothing is invalid, which clears earlier red
        /// rows.
        /// </summary>
        private static bool HasLinesWithZeroOrNegativeMrpOrSp(DataGridView grid, out string message, out int problemRowIndex)
        {
            message = "";
            problemRowIndex = -1;
            var badNames = new List<string>();

            for (var i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                if (!IsProductLineWithInvalidMrpOrSp(row)) continue;
                if (problemRowIndex < 0) problemRowIndex = i;
                // The name comes from BaseProductName, then from the first line of ProductName,
                // then from "row n", where n counts from 1.
                var displayName = row.Cells["BaseProductName"]?.Value?.ToString();
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    var cell = row.Cells["ProductName"]?.Value?.ToString() ?? "";
                    var nl = cell.IndexOf('\n');
                    displayName = nl > 0 ? cell.Substring(0, nl) : cell;
                }
                if (string.IsNullOrWhiteSpace(displayName)) displayName = $"row {i + 1}";
                badNames.Add(displayName.Trim());
            }

            ApplyInvalidPriceRowHighlight(grid);
            if (badNames.Count == 0) return false;

            // More than five names are shortened: seven bad lines list the first five and add "and
            // 2 more".
            var listed = badNames.Count <= 5
                ? string.Join(", ", badNames)
                : string.Join(", ", badNames.Take(5)) + $" and {badNames.Count - 5} more";
            message = "One or more products have MRP or selling price (SP) as zero or less than zero.\n\n" +
                $"Update the MRP / SP for: {listed}\n\n" +
                "Then save the bill. Invalid rows are highlighted in light red.";
            return true;
        }

        /// <summary>
        /// Stops at the first product line that has no price type or an unreadable rate. Because
        /// the rate is read through TryReadDecimalFromGridCell, a value still being typed counts as
        /// entered.
        /// </summary>
        private static bool HasLineWithMissingRate(DataGridView grid, out string message, out int problemRowIndex)
        {
            message = "";
            problemRowIndex = -1;
            for (var i = 0; i < grid.Rows.Count; i++)
            {
                var row = grid.Rows[i];
                if (row.IsNewRow) continue;
                var productId = (int)(row.Cells["ProductId"].Value ?? 0);
                if (productId <= 0) continue;
                if (string.IsNullOrWhiteSpace(row.Cells["SpSelector"]?.Value?.ToString()))
                {
                    problemRowIndex = i;
                    message = $"Select a price type in the SP column for each product (see row {i + 1}).";
                    return true;
                }
                if (!TryReadDecimalFromGridCell(grid, row.Cells["SpRate"], out _))
                {
                    problemRowIndex = i;
                    message = $"Enter a valid rate in the SP column for each product (see row {i + 1}).";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes MRP / special-price rates from bill lines to product master so the next bill shows the same rates.
        /// Only when permissions allow — read-only MRP / SP on billing must not change product master.
        /// </summary>
        private async Task PersistProductMasterPricesFromGridAsync(DataGridView grid)
        {
            // Price types are loaded once before the rows are walked, and each row is then saved
            // in turn.
            await EnsureSpecialPriceTypesAsync();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                await PersistProductMasterPricesFromGridRowAsync(row);
            }
        }

        /// <summary>
        /// Writes one row's rate to the product master according to its key. An MRP key updates the
        /// MRP cell and master MRP if MRP change is allowed. A custom key updates the selling price
        /// if custom price or selling-price change is allowed. A "t:" key upserts that special
        /// price if selling-price change is allowed.
        /// </summary>
        private async Task PersistProductMasterPricesFromGridRowAsync(DataGridViewRow row)
        {
            if (row.IsNewRow) return;
            if (row.Cells["ProductId"].Value is not int productId || productId <= 0) return;

            await EnsureSpecialPriceTypesAsync();
            var grid = row.DataGridView;
            if (grid == null) return;

            var key = GetRowSpKey(row);
            if (key != null && TryReadDecimalFromGridCell(grid, row.Cells["SpRate"], out var rate))
            {
                if (key == SpKeyMrp)
                {
                    if (_allowMRPChange)
                    {
                        row.Cells["MRP"].Value = rate;
                        await AppServices.ProductRepository.UpdateMRPAsync(productId, rate);
                    }
                }
                else if (key == SpKeyCustom)
                {
                    if (_allowCustomSpecialPrice || _allowSellingPriceChange)
                        await AppServices.ProductRepository.UpdateSellingPriceAsync(productId, rate);
                }
                else if (_allowSellingPriceChange
                         && key.StartsWith("t:", StringComparison.Ordinal)
                         && int.TryParse(key.AsSpan(2), out var typeId))
                {
                    await AppServices.ProductSpecialPriceRepository.UpsertPriceAsync(productId, typeId, rate);
                }
                // Returns after the key branch even when permission blocks the write, so the MRP
                // fallback below runs only when there is no key or the rate cannot be read.
                return;
            }

            // Fallback that saves the MRP cell value as the master MRP when MRP change is allowed.
            if (_allowMRPChange && row.Cells["MRP"].Value != null
                && decimal.TryParse(row.Cells["MRP"].Value.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out var m))
                await AppServices.ProductRepository.UpdateMRPAsync(productId, m);
        }
    }
}
