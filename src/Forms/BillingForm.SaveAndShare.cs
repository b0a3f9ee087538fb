/*
 * Handles the bill tab's share toggles, preview, save, message sending and form start-up. Each
 * toggle button flips one flag on the selected tab's BillingTabState and redraws the checkmarks.
 * Save checks the grid lines, and the customer phone when messaging is chosen. It turns the grid
 * rows into InvoiceItems, stores them through BillingService, then prints and sends as the flags
 * say. Last, it resets the tab to an empty bill. Preview runs the same line checks and item
 * building but stores nothing. The payload builders turn a bill into dictionaries of
 * invariant-culture strings for a share link.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Empties the tab so the next save makes a new bill. With EditingInvoiceId null the save
        /// does not replace a saved invoice, and with HoldBillId null it does not mark a hold bill
        /// converted again. Every amount, customer, payment, reward and prior-balance field goes
        /// back to zero or null. The share flags are rebuilt from the _billShareMode default, so
        /// toggles changed on the previous bill do not carry over.
        /// </summary>
        private async Task ResetCurrentBillToFreshAsync(BillingTabState state, DataGridView grid)
        {
            grid.Rows.Clear();
            state.TotalAmount = 0;
            state.DiscountAmount = 0;
            state.FinalAmount = 0;
            state.DiscountPercent = 0;
            state.EditingInvoiceId = null;
            state.EditingParentBillNumber = null;
            state.EditingReleasedQtyByProductId = null;
            state.SelectedCustomerId = null;
            state.SelectedCustomer = null;
            state.SelectedPaymentModeId = null;
            state.PaymentFeePercent = 0;
            state.PaymentFeeAmount = 0;
            state.RedeemedPoints = 0;
            state.RewardDiscountAmount = 0;
            state.PaidInputValue = 0;
            state.IsCredit = false;
            state.HoldBillId = null;
            state.HoldCode = null;
            state.PriorBalanceAtSelection = 0;
            state.PriorBalanceRepayment = 0;
            state.PriorBalanceLastCustomerId = null;
            // Each flag is true only for the listed mode strings. For "Print_SMS", SendPrint and
            // SendSms are true and SendWhatsApp is false. A mode not listed here, or a null mode,
            // leaves all three false.
            state.SendPrint = _billShareMode == "Print" || _billShareMode == "Print_WhatsApp" || _billShareMode == "Print_SMS" || _billShareMode == "Print_SMS_WhatsApp";
            state.SendSms = _billShareMode == "SMS" || _billShareMode == "SMS_WhatsApp" || _billShareMode == "Print_SMS" || _billShareMode == "Print_SMS_WhatsApp";
            // WhatsApp also needs _showWhatsAppButton, so the "WhatsApp" mode with the button
            // hidden still gives false.
            state.SendWhatsApp = (_billShareMode == "WhatsApp" || _billShareMode == "SMS_WhatsApp" || _billShareMode == "Print_WhatsApp" || _billShareMode == "Print_SMS_WhatsApp") && _showWhatsAppButton;
            state.DeliveryVanSelected = false;
            state.SearchTextBox?.Clear();
            if (state.SuggestionList != null)
                state.SuggestionList.Visible = false;
            // The checkmarks and payment panel are drawn from the cleared state first. The
            // customer list and payment modes are then reloaded before SyncPaymentModeToCombo, so
            // the combo has items to match. Rewards and prior balance are loaded for the now-empty
            // customer before RefreshPaymentFromState recomputes the payment figures.
            RefreshShareCheckmarks(state);
            UpdatePaymentPanel(state);
            await RefreshCustomerComboAsync();
            await PopulatePaymentModesAsync();
            SyncPaymentModeToCombo(state);
            await LoadRewardPointsForSelectedCustomerAsync();
            await SyncCustomerPriorBalanceUiAsync(state, false);
            RefreshPaymentFromState(state);
            UpdateBillingTabCaption();
            FocusSearchBox();
        }

        /// <summary>
        /// Changes only the selected tab's flag, not _billShareMode, so the next reset restores the
        /// default.
        /// </summary>
        private void btnPrintIcon_Click(object? sender, EventArgs e)
        {
            var state = GetSelectedState();
            if (state == null) return;
            state.SendPrint = !state.SendPrint;
            RefreshShareCheckmarks(state);
        }

        /// <summary>
        /// Save (button, Ctrl+S): runs the preview's checks, stores the bill (a replacement when the
        /// tab edits a saved bill), then prints and sends it as the tab's share choices say and
        /// starts a fresh bill in the tab.
        /// </summary>
        private async void btnSavePrint_Click(object? sender, EventArgs e)
        {
            // Does nothing unless the selected tab carries a BillingTabState that has a grid.
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid is not { } grid) return;
            if (!LinesReadyForBill(grid, "Save", "Add at least one product to save the bill.")) return;
            // The customer and phone are required only when WhatsApp or SMS is on, so a print-only
            // save can go ahead with no customer.
            if ((state.SendWhatsApp || state.SendSms) && !TryValidateCustomerAndPhoneForMessaging(out var phoneMsg))
            {
                MessageBox.Show(phoneMsg, "Save", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string? editReason = null;
            // A tab editing a saved invoice needs a reason, which is passed to
            // SaveInvoiceEditedAsync.
            if (state.EditingInvoiceId != null)
            {
                // A blank reason, as Cancel gives, leaves the saved bill as it was.
                editReason = Microsoft.VisualBasic.Interaction.InputBox(
                    $"Reason for editing bill {state.EditingParentBillNumber}:", "Edit bill", "").Trim();
                if (editReason.Length == 0) return;
            }

            // Copies the combo's customer into the tab state before the invoice and message are
            // built, so state.SelectedCustomer matches what is on screen.
            CaptureCustomerComboIntoTabState(state);
            ShowLoading("Saving and printing, please wait...");
            try
            {
                // Prices edited in the grid are written back to the product master before the rows
                // are read into items.
                await PersistProductMasterPricesFromGridAsync(grid);
                var items = new List<InvoiceItem>();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Skips the grid's empty new-entry row so it never becomes an invoice line.
                    if (row.IsNewRow) continue;
                    items.Add(BuildInvoiceItemFromGridRow(row));
                }
                // The same paid figure goes into the invoice, the printed bill and the share link.
                var actualPaid = GetEffectiveCashPaidRupees(state);
                var customer = state.SelectedCustomer;
                // A new invoice number is fetched on every save, edits included, and CreatedDate
                // and LastUpdated are both set to the current local time. PaymentModeId falls back
                // to the combo's selection when the tab has none.
                var invoice = new Invoice
                {
                    InvoiceNumber = await AppServices.BillingService.GetNextInvoiceNumberAsync(),
                    TotalAmount = state.TotalAmount,
                    DiscountAmount = state.DiscountAmount,
                    FinalAmount = state.FinalAmount,
                    RoundOffAmount = state.RoundOffAmount,
                    ActualPaid = actualPaid,
                    IsCredit = state.IsCredit,
                    DeliveryVanSelected = state.DeliveryVanSelected,
                    CreatedDate = DateTime.Now,
                    LastUpdated = DateTime.Now,
                    PaymentModeId = state.SelectedPaymentModeId ?? GetSelectedPaymentModeId(),
                    PaymentFeePercent = state.PaymentFeePercent,
                    PaymentFeeAmount = state.PaymentFeeAmount,
                    PriorBalanceRepayment = state.PriorBalanceRepayment
                };
                // The editing path replaces the invoice with id editingId. editReason is non-null
                // here because an editing tab returned earlier when no reason was given. The
                // new-bill path passes the selected customer id instead.
                if (state.EditingInvoiceId is int editingId)
                    await AppServices.BillingService.SaveInvoiceEditedAsync(invoice, items, editingId, editReason!, state.RedeemedPoints);
                else
                    await AppServices.BillingService.SaveInvoiceAsync(invoice, items, GetSelectedCustomerId(), state.RedeemedPoints);
                // A bill resumed from hold is marked converted only after the invoice has been
                // stored.
                if (state.HoldBillId is int holdId)
                    await AppServices.HoldBillRepository.MarkConvertedAsync(holdId);

                if (state.SendPrint)
                {
                    // The printer name is read from settings on every save, so a change in
                    // settings takes effect without restarting.
                    var printerName = await AppServices.AppSettingsRepository.GetValueAsync("BillingPrinterName");
                    if (_useCustomTaxInvoice)
                        CustomTaxInvoicePrinter.Print(await BuildCustomTaxInvoiceRequestAsync(invoice.InvoiceNumber, invoice.CreatedDate, items, state, actualPaid), printerName);
                    else
                        ThermalPrinterHelper.Print(BuildThermalReceiptRequest(invoice.InvoiceNumber, invoice.CreatedDate, items, state, actualPaid, invoice.CustomerBalanceAfterBill), printerName, _printUnitOnBillPrint);
                }
                // When no phone is found, messaging is skipped without a prompt. The check above
                // normally stops the save before this point.
                if ((state.SendWhatsApp || state.SendSms) && GetSelectedCustomerPhone() is { } phone)
                {
                    // If the share link cannot be built, the short text is still sent without it.
                    var (linkOk, link, _) = await TryBuildBillShareLinkAsync(invoice.InvoiceNumber, items, state, actualPaid, customer);
                    var text = BuildShortSmsText(invoice, state) + (linkOk ? "\n" + link : "");
                    if (state.SendWhatsApp)
                        SendViaWhatsApp(phone, text);
                    if (state.SendSms)
                        SendViaSMS(phone, text);
                }
                // The reset runs only when every step above finished. An exception goes to the
                // catch block and leaves the grid's lines in the tab.
                await ResetCurrentBillToFreshAsync(state, grid);
            }
            catch (Exception ex)
            {
                Logger.Error("Saving the bill failed", ex);
                MessageBox.Show("The bill could not be saved: " + ex.Message, "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Hides the loading indicator on both the success and the error path.
                HideLoading();
            }
        }

        /// <summary>
        /// The checks a bill's lines pass before a preview or a save: at least one line, every
        /// rate set, no zero or negative MRP or price. A failure is shown under the caption and
        /// focus moves to the search box or the offending row's price cell.
        /// </summary>
        private bool LinesReadyForBill(DataGridView grid, string caption, string emptyText)
        {
            // The first failing check shows its message and stops, so an empty grid is reported
            // before any rate or price problem.
            if (grid.RowCount == 0)
            {
                MessageBox.Show(emptyText, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                FocusSearchBox();
                return false;
            }

            // Missing rates are checked before zero or negative MRP and price. Each failure moves
            // focus to the offending row's price cell so it can be corrected.
            if (HasLineWithMissingRate(grid, out var missingRateMsg, out var missingRateRowIdx))
            {
                MessageBox.Show(missingRateMsg, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                FocusGridSpecialPriceCell(grid, missingRateRowIdx);
                return false;
            }

            if (HasLinesWithZeroOrNegativeMrpOrSp(grid, out var invalidMrpSpMsg, out var invalidMrpSpRowIdx))
            {
                MessageBox.Show(invalidMrpSpMsg, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusGridSpecialPriceCell(grid, invalidMrpSpRowIdx);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the bill exactly as Save would, but with "(Preview)" as the invoice number and
        /// the current time as its date. Nothing is stored and the tab is not reset.
        /// </summary>
        private async void btnViewBillIcon_Click(object? sender, EventArgs e)
        {
            var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (state == null) return;
            var grid = state.Grid;

            if (grid == null || !LinesReadyForBill(grid, "Preview", "Add at least one product to preview the bill.")) return;

            var items = new List<InvoiceItem>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                items.Add(BuildInvoiceItemFromGridRow(row));
            }
            // Preview takes the paid figure from GetActualPaidRupees.
            var actualPaid = GetActualPaidRupees(state);
            // Shows the custom tax invoice preview or the thermal receipt preview, following the
            // same _useCustomTaxInvoice setting as printing.
            if (_useCustomTaxInvoice)
            {
                var customReq = await BuildCustomTaxInvoiceRequestAsync("(Preview)", DateTime.Now, items, state, actualPaid);
                CustomTaxInvoicePrinter.PrintPreview(customReq, this);
                return;
            }

            var req = BuildThermalReceiptRequest("(Preview)", DateTime.Now, items, state, actualPaid);
            ThermalPrinterHelper.ShowPreview(req, this, _printUnitOnReceiptPreview);
        }

        /// <summary>
        /// Ensures customer (if any) and a usable Phone or AlternateMobile are present
        /// before using WhatsApp/SMS.
        /// </summary>
        private bool TryValidateCustomerAndPhoneForMessaging(out string? errorMessage)
        {
            // errorMessage stays null when both checks pass.
            errorMessage = null;

            // A customer id must be selected even if a phone could be found some other way. Focus
            // goes back to the customer combo so the user can pick one.
            if (!GetSelectedCustomerId().HasValue)
            {
                errorMessage = "Select a customer from the list before sending the bill by WhatsApp or SMS.";
                FocusBillingControl(cmbCustomer, selectAll: true);
                return false;
            }

            // Uses the same lookup order as sending, so a customer that passes here also yields a
            // phone at send time.
            var phone = GetSelectedCustomerPhone();
            if (string.IsNullOrWhiteSpace(phone))
            {
                errorMessage = "The selected customer has no mobile number. Add or update the phone in Customers, then try again.";
                FocusBillingControl(cmbCustomer, selectAll: true);
                return false;
            }

            return true;
        }

        /// <summary>True when the save-bill share options will open WhatsApp or SMS (phone required).</summary>
        private static bool BillShareModeRequiresCustomerPhone(string? mode)
        {
            // True for every mode that names WhatsApp or SMS, and false for "Print" alone, null or
            // any other string. Unlike the reset, this ignores _showWhatsAppButton.
            return mode == "WhatsApp" || mode == "SMS"
                || mode == "Print_WhatsApp"
                || mode == "SMS_WhatsApp"
                || mode == "Print_SMS"
                || mode == "Print_SMS_WhatsApp";
        }

        /// <summary>
        /// Looks in this order: the tab customer's Phone, its AlternateMobile, then the combo
        /// item's Phone and AlternateMobile. For example, a tab customer with a blank Phone and a
        /// set AlternateMobile returns that AlternateMobile without looking at the combo. Blank or
        /// whitespace-only numbers are passed over, and null comes back when none of the four has a
        /// number.
        /// </summary>
        private string? GetSelectedCustomerPhone()
        {
            var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (state != null && state.SelectedCustomer != null)
            {
                var sc = state.SelectedCustomer;
                if (!string.IsNullOrWhiteSpace(sc.Phone))
                    return sc.Phone;
                if (!string.IsNullOrWhiteSpace(sc.AlternateMobile))
                    return sc.AlternateMobile;
            }

            var cust = cmbCustomer.SelectedItem as Customer;
            if (cust != null)
            {
                if (!string.IsNullOrWhiteSpace(cust.Phone))
                    return cust.Phone;
                if (!string.IsNullOrWhiteSpace(cust.AlternateMobile))
                    return cust.AlternateMobile;
            }

            return null;
        }

        private void SendViaWhatsApp(string phone, string billText)
        {
            // Hands the phone and text to WhatsAppWebSender, with this form as the owner window.
            WhatsAppWebSender.ShowWhatsAppWeb(this, phone, billText);
        }

        private static Dictionary<string, object?> BuildCustomTaxInvoiceShareDict(CustomTaxInvoiceRequest r)
        {
            // D gives grouped, two-decimal invariant text, so 1234.5 becomes "1,234.50". Dp drops
            // trailing zeros, so 2.50 becomes "2.5" and 3.00 becomes "3".
            var inv = CultureInfo.InvariantCulture;
            string D(decimal d) =>
                d.ToString("N2", inv);
            string Dp(decimal d) =>
                d.ToString("0.##", inv);

            var lines = new List<Dictionary<string, object>>();
            foreach (var ln in r.Lines)
            {
                // A line's tax is CGST plus SGST. With 6.00 of each at 9% each, tax_display is
                // "12.00 (18%)". A tax of 0.001 or less shows a dash instead.
                var tax = ln.CgstAmt + ln.SgstAmt;
                var pct = ln.CgstPct + ln.SgstPct;
                // Percentages are stored as double numbers, while amounts and quantities are
                // stored as formatted strings.
                lines.Add(new Dictionary<string, object>
                {
                    ["serial"] = ln.Serial,
                    ["item_name"] = ln.ItemName,
                    ["hsn"] = string.IsNullOrWhiteSpace(ln.Hsn) ? "" : ln.Hsn,
                    ["qty"] = Dp(ln.Qty),
                    ["rate"] = D(ln.Rate),
                    ["cgst_pct"] = (double)ln.CgstPct,
                    ["sgst_pct"] = (double)ln.SgstPct,
                    ["tax_amount"] = D(tax),
                    ["tax_pct_total"] = (double)(ln.CgstPct + ln.SgstPct),
                    ["tax_display"] = tax > 0.001m ? D(tax) + " (" + Dp(pct) + "%)" : "—",
                    ["line_total"] = D(ln.LineTotal)
                });
            }

            var gstRows = new List<Dictionary<string, object>>();
            foreach (var g in r.GstRows)
            {
                gstRows.Add(new Dictionary<string, object>
                {
                    ["hsn"] = g.Hsn,
                    ["taxable"] = D(g.Taxable),
                    ["cgst"] = D(g.CgstAmt),
                    ["sgst"] = D(g.SgstAmt),
                    ["total_tax"] = D(g.TotalTax)
                });
            }

            // The sum_ values are added up from the request's lines, not taken from its totals.
            // Dates are written day first with slashes.
            var root = new Dictionary<string, object?>
            {
                ["shop_name"] = r.ShopName,
                ["shop_address"] = r.ShopAddress ?? "",
                ["shop_mobile"] = r.ShopMobile ?? "",
                ["invoice_number"] = r.InvoiceNumber,
                ["bill_date"] = r.BillDate.ToString("dd/MM/yyyy", inv),
                ["due_date"] = r.DueDate.ToString("dd/MM/yyyy", inv),
                ["customer_name"] = r.CustomerName ?? "",
                ["customer_address"] = r.CustomerAddress ?? "",
                ["customer_mobile"] = r.CustomerMobile ?? "",
                ["lines"] = lines,
                ["sum_qty"] = Dp(r.Lines.Sum(x => x.Qty)),
                ["sum_tax"] = D(r.Lines.Sum(x => x.CgstAmt + x.SgstAmt)),
                ["sum_amount"] = D(r.Lines.Sum(x => x.LineTotal)),
                ["discount_amount"] = D(r.DiscountAmount),
                ["reward_discount_amount"] = D(r.RewardDiscountAmount),
                ["round_off"] = D(r.RoundOffAmount),
                ["final_amount"] = D(r.FinalAmount),
                ["amount_in_words"] = RupeesInWords.Format(r.FinalAmount),
                ["show_gst_tables"] = r.ShowGstTables,
                ["gst_rows"] = gstRows,
                ["bank_holder"] = r.BankHolderName ?? "",
                ["bank_name"] = r.BankName ?? "",
                ["bank_ifsc"] = r.BankIfsc ?? "",
                ["bank_account"] = r.BankAccount ?? ""
            };
            // Paid and balance each go under three key names with the same text. Balance is
            // FinalAmount minus the paid amount, so a final of 500 with 300 paid gives "₹ 200.00",
            // and overpayment gives a negative value.
            if (r.ShowPaidBalanceOnReceipt)
            {
                root["paid"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
                root["paid_display"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
                root["received_amount_display"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
                var dueCustom = r.FinalAmount - r.ActualPaidForReceipt;
                root["balance"] = "₹ " + dueCustom.ToString("N2", inv);
                root["balance_display"] = "₹ " + dueCustom.ToString("N2", inv);
                root["due_amount_display"] = "₹ " + dueCustom.ToString("N2", inv);
            }

            return root;
        }

        /// <summary>
        /// Builds the receipt-style share payload. Every money value is "₹ " plus N2 invariant
        /// text, and optional keys are added only when they have something to show. When
        /// customTaxInvoice is given, its fields are also nested under custom_tax_invoice.
        /// </summary>
        private Dictionary<string, object?> BuildBillSharePayload(
            List<InvoiceItem> items,
            BillingTabState state,
            string invoiceNumber,
            string customerDisplayName,
            DateTime billWhen,
            decimal actualPaid,
            CustomTaxInvoiceRequest? customTaxInvoice = null)
        {
            var (ptsEarned, ptsRedeemed) = GetReceiptRewardStrings(state, actualPaid);
            var roA = state.RoundOffAmount;
            // Non-negative round-off gets an explicit plus sign, and N2 already carries the minus.
            // So 0.40 gives "+0.40", -0.20 gives "-0.20" and zero gives "+0.00".
            var roundOffStr = (roA >= 0 ? "+" : "") + roA.ToString("N2", CultureInfo.InvariantCulture);
            var (feeLabel, feeAmtStr) = GetReceiptPaymentFeeStrings(state);

            var inv = CultureInfo.InvariantCulture;

            var lines = new List<object>();
            foreach (var it in items)
            {
                // Saving is MRP minus selling price, and it goes negative if the selling price is
                // above MRP. Quantity 2 at MRP 50 and price 45 gives sav_per_unit "₹ 5.00" and
                // sav_line "₹ 10.00". The unit is included only when _printUnitOnBillPrint is on
                // and the unit is not blank.
                var savingPerUnit = it.MRP - it.SellingPrice;
                var savingLine = it.Quantity * savingPerUnit;
                lines.Add(new Dictionary<string, object>
                {
                    ["name"] = it.ProductName ?? "",
                    ["unit"] = (_printUnitOnBillPrint && !string.IsNullOrWhiteSpace(it.ProductUnit))
                        ? it.ProductUnit.Trim()
                        : "",
                    ["qty"] = it.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                    ["mrp"] = "₹ " + it.MRP.ToString("N2", CultureInfo.InvariantCulture),
                    ["selling"] = "₹ " + it.SellingPrice.ToString("N2", CultureInfo.InvariantCulture),
                    ["sav_per_unit"] = "₹ " + savingPerUnit.ToString("N2", CultureInfo.InvariantCulture),
                    ["sav_line"] = "₹ " + savingLine.ToString("N2", CultureInfo.InvariantCulture),
                    ["total"] = "₹ " + it.TotalAmount.ToString("N2", CultureInfo.InvariantCulture)
                });
            }

            // These totals come from the items, while total_amount and final_amount come from the
            // tab state.
            var grossMrpTotal = items.Sum(it => it.Quantity * it.MRP);
            var totalSaving = items.Sum(it => it.Quantity * (it.MRP - it.SellingPrice));
            var netLinesTotal = items.Sum(it => it.TotalAmount);         // matches Total Amount on bill
            var totalQty = items.Sum(it => it.Quantity);

            // items_qty_summary is the line count, then the summed quantity. Three lines holding
            // 1, 2 and 1.5 give "3 / 4.5".
            var root = new Dictionary<string, object?>
            {
                ["shop_name"] = _shopName,
                ["bill_date"] = billWhen.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
                ["bill_date_only"] = billWhen.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                ["bill_time_only"] = billWhen.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                ["invoice_number"] = invoiceNumber,
                ["customer_name"] = customerDisplayName,
                ["lines"] = lines,
                ["total_amount"] = "₹ " + state.TotalAmount.ToString("N2", CultureInfo.InvariantCulture),
                ["discount_amount"] = "₹ " + state.DiscountAmount.ToString("N2", CultureInfo.InvariantCulture),
                ["reward_discount"] = "₹ " + state.RewardDiscountAmount.ToString("N2", CultureInfo.InvariantCulture),
                ["gross_mrp_total"] = "₹ " + grossMrpTotal.ToString("N2", CultureInfo.InvariantCulture),
                ["total_saving"] = "₹ " + totalSaving.ToString("N2", CultureInfo.InvariantCulture),
                ["net_line_total"] = "₹ " + netLinesTotal.ToString("N2", CultureInfo.InvariantCulture),
                ["items_qty_summary"] = $"{items.Count} / {totalQty.ToString("0.##", CultureInfo.InvariantCulture)}",
                ["final_amount"] = "₹ " + state.FinalAmount.ToString("N2", CultureInfo.InvariantCulture),
                ["round_off"] = roundOffStr
            };
            // Paid and balance go in only when the due-amount setting is on, matching the SMS
            // text.
            if (_printDueAmountInBill)
            {
                root["paid"] = "₹ " + actualPaid.ToString("N2", CultureInfo.InvariantCulture);
                root["balance"] = "₹ " + (state.FinalAmount - actualPaid).ToString("N2", CultureInfo.InvariantCulture);
            }

            // Reward entries are left out when their strings are null rather than being sent as
            // nulls.
            if (ptsEarned != null)
                root["reward_points_earned"] = ptsEarned;
            if (ptsRedeemed != null)
                root["reward_points_redeemed"] = ptsRedeemed;
            // The fee shows only when both a non-blank label and an amount are present.
            if (!string.IsNullOrWhiteSpace(feeLabel) && feeAmtStr != null)
            {
                root["payment_fee_label"] = feeLabel;
                root["payment_fee_amount"] = "₹ " + feeAmtStr;
            }

            // Shop address and phone are trimmed and left out when blank.
            if (!string.IsNullOrWhiteSpace(_shopAddress))
                root["shop_address"] = _shopAddress!.Trim();
            if (!string.IsNullOrWhiteSpace(_shopPhone))
                root["shop_phone"] = _shopPhone!.Trim();

            if (customTaxInvoice != null)
            {
                root["use_custom_tax_invoice"] = true;
                // The dictionary is serialized to JSON text and parsed back, so the nested value
                // is stored as a JsonNode tree.
                var json = System.Text.Json.JsonSerializer.Serialize(BuildCustomTaxInvoiceShareDict(customTaxInvoice));
                root["custom_tax_invoice"] = System.Text.Json.Nodes.JsonNode.Parse(json);
            }

            return root;
        }

        private void btnWhatsApp_Click(object? sender, EventArgs e)
        {
            // Flips WhatsApp for the selected tab only.
            var state = GetSelectedState();
            if (state == null) return;
            state.SendWhatsApp = !state.SendWhatsApp;
            RefreshShareCheckmarks(state);
        }

        private void btnSmsIcon_Click(object? sender, EventArgs e)
        {
            // Flips SMS for the selected tab only.
            var state = GetSelectedState();
            if (state == null) return;
            state.SendSms = !state.SendSms;
            RefreshShareCheckmarks(state);
        }

        private void btnDeliveryVanIcon_Click(object? sender, EventArgs e)
        {
            // The delivery van flag is saved on the invoice and goes back to false on each reset.
            var state = GetSelectedState();
            if (state == null) return;
            state.DeliveryVanSelected = !state.DeliveryVanSelected;
            RefreshShareCheckmarks(state);
        }

        /// <summary>Short plain-text bill summary for SMS.</summary>
        private string BuildShortSmsText(Invoice invoice, BillingTabState state)
        {
            // Amounts use N0 under the current culture, so a total of 1234.56 shows rounded to
            // whole rupees with that culture's grouping. Round-off keeps two decimals, and
            // discount, fee and round-off lines appear only when non-zero.
            var sb = new StringBuilder();

            sb.AppendLine($"Bill: {invoice.InvoiceNumber}");
            sb.AppendLine($"Total: ₹{state.TotalAmount:N0}");

            if (state.DiscountAmount > 0)
                sb.AppendLine($"Disc: ₹{state.DiscountAmount:N0}");

            if (state.PaymentFeeAmount > 0.001m)
                sb.AppendLine($"Pay fee: ₹{state.PaymentFeeAmount:N0}");

            if (state.RoundOffAmount != 0)
            {
                var sign = state.RoundOffAmount >= 0 ? "+" : "";
                sb.AppendLine($"RoundOff: {sign}{state.RoundOffAmount:N2}");
            }

            sb.AppendLine($"Final: ₹{state.FinalAmount:N0}");
            if (_printDueAmountInBill)
            {
                sb.AppendLine($"Paid: ₹{invoice.ActualPaid:N0}");
                // Balance is the tab's final amount minus the paid amount stored on the invoice.
                sb.AppendLine($"Balance: ₹{(state.FinalAmount - invoice.ActualPaid):N0}");
            }
            // The shop phone is added after the name only when it is not blank.
            sb.Append($"- {_shopName}");
            if (!string.IsNullOrWhiteSpace(_shopPhone))
                sb.Append($" · Ph: {_shopPhone!.Trim()}");

            return sb.ToString();
        }

        private static void SendViaSMS(string phone, string shortText)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                MessageBox.Show(
                    "No phone number found for the selected customer.\n\nPlease select a customer with a valid phone number to send via SMS.",
                    "SMS",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Keeps only the digits, and a 10-digit number gets the 91 prefix. So "98765 43210"
            // becomes "919876543210", while "+91 98765 43210" already has 12 digits and is left as
            // it is.
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
                digits = "91" + digits;

            // The message is percent-encoded so line breaks and the rupee sign survive inside the
            // URI.
            var escaped = Uri.EscapeDataString(shortText);

            // Tries the ms-chat URI first, with %2B as the encoded plus, then the sms URI. If
            // neither opens, a dialog lets the user copy the text.
            bool opened = TryOpenUri($"ms-chat:?PhoneNumber=%2B{digits}&MessageBody={escaped}");
            if (!opened)
                opened = TryOpenUri($"sms:+{digits}?body={escaped}");
            if (!opened)
                ShowSmsFallbackDialog(phone, shortText);
        }

        private static bool TryOpenUri(string uri)
        {
            try
            {
                // Success means only that the shell launch did not throw. Any exception counts as
                // failure, so the caller can move to the next URI.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        private static void ShowSmsFallbackDialog(string phone, string text)
        {
            // A modal dialog, disposed by the using declaration when ShowDialog returns.
            using var dlg = new Form
            {
                Text = "Send SMS",
                Size = new Size(480, 320),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var lbl = new Label
            {
                Text = $"SMS app could not be opened automatically.\nPhone: {phone}\n\nCopy the message below and send manually:",
                AutoSize = true,
                Location = new Point(12, 10),
                MaximumSize = new Size(440, 0),
                Font = new Font("Segoe UI", 9.5f)
            };

            var txt = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 80),
                Size = new Size(440, 140),
                Font = new Font("Consolas", 9.0f),
                Text = text
            };

            var btnCopy = new Button
            {
                Text = "Copy message",
                Location = new Point(12, 232),
                Size = new Size(130, 32),
                FlatStyle = FlatStyle.Flat
            };
            UITheme.ApplyPrimaryButton(btnCopy);
            // Copying puts the full message on the clipboard and relabels the button, so the user
            // sees that it worked.
            btnCopy.Click += (_, _) => { Clipboard.SetText(text); btnCopy.Text = "Copied!"; };

            // DialogResult.OK on this button closes the modal dialog without a click handler.
            var btnClose = new Button
            {
                Text = "Close",
                Location = new Point(360, 232),
                Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };

            dlg.Controls.Add(lbl);
            dlg.Controls.Add(txt);
            dlg.Controls.Add(btnCopy);
            dlg.Controls.Add(btnClose);
            dlg.ShowDialog();
        }

        private async void BillingForm_Load(object? sender, EventArgs e)
        {
            // Payment modes load first. Then either a pending invoice loads into the tab, or the
            // customer list refreshes.
            await PopulatePaymentModesAsync();
            if (_pendingInvoiceIdToLoad is int id)
            {
                await LoadInvoiceIntoCurrentTabAsync(id);
                // Clearing the pending id makes the invoice load only once.
                _pendingInvoiceIdToLoad = null;
            }
            else await RefreshCustomerComboAsync();

            // Focus is requested after the load finishes and again after 300 ms.
            BeginInvoke(new Action(FocusSearchBox));

            // The timer is one-shot, because its first tick stops and disposes it before focusing.
            var focusTimer = new System.Windows.Forms.Timer { Interval = 300 };
            focusTimer.Tick += (_, __) =>
            {
                focusTimer.Stop();
                focusTimer.Dispose();
                FocusSearchBox();
            };
            focusTimer.Start();
        }

        private void BillingForm_Activated(object? sender, EventArgs e)
        {
            // Runs on every activation, so settings changed in another window apply when the user
            // comes back.
            ReloadSettingsOnReturn();
            ScheduleBillingFooterLayoutSync();
        }

        /// <summary>Called when user returns to billing (e.g. from Company Settings). Reloads print profile and payment modes.</summary>
        private void ReloadSettingsOnReturn()
        {
            LoadSettings();
            // Payment modes reload without waiting, and any error from that task is not observed
            // here.
            _ = PopulatePaymentModesAsync();
            BeginInvoke(new Action(FocusSearchBox));
        }

        private void btnCloseBill_Click(object? sender, EventArgs e)
        {
            // Does nothing when no billing tab resolves. Otherwise the tab closes, asking first if
            // its bill is unsaved.
            var tab = ResolveBillingTabForClose();
            if (tab == null) return;

            CloseBillingTabPage(tab, confirmIfUnsaved: true);
        }
    }
}
