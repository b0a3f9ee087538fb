/*
 * Partial billing-form logic for grid column layout, reward points, payment totals and receipt
 * data. Column widths and the Stock column's visibility come from app settings and are applied to
 * every open tab's grid; width changes are saved after a short quiet period. Reward redemption,
 * payment fee and round-off feed into one final amount per tab state. That amount drives the paid
 * and balance inputs and the earn-points label. The same state is then turned into thermal receipt
 * and tax invoice requests.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using QRCoder;
using System.Data;
using System.Drawing.Drawing2D;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private async Task ReloadBillingColumnWidthsFromSettingsAsync()
        {
            // Any failure while reading settings or applying layout is only logged as a warning,
            // so grids processed before the failure keep the new layout and later ones keep the
            // old.
            try
            {
                // Only the exact stored value "1" shows the Stock column; a missing value or any
                // other text hides it.
                _showStockInBillingGrid =
                    (await AppServices.AppSettingsRepository.GetValueAsync("ShowStockInBillingGrid")) == "1";
                _billingColWidths = await BillingGridColumnSettings.LoadWidthsAsync();
                foreach (BillingTabState t in _tabStates)
                {
                    // Grids of closed tabs may already be disposed, so they are skipped rather
                    // than touched.
                    if (t.Grid is { IsDisposed: false } g)
                    {
                        if (g.Columns["Stock"] is { } sc)
                        {
                            sc.Visible = _showStockInBillingGrid;
                        }

                        ApplyBillingGridColumnLayout(g);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not apply billing grid column widths from settings. " + ex.Message);
            }
        }

        private void ScheduleBillingGridColumnWidthsSave()
        {
            // The timer is created once and reused. It works as a debounce: each call restarts a
            // 450 ms countdown, so a burst of column resizes leads to a single save after the user
            // stops.
            _billingColWidthSaveTimer ??= new System.Windows.Forms.Timer { Interval = 450 };
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this method runs.
            _billingColWidthSaveTimer.Tick -= BillingColWidthSaveTimer_Tick;
            _billingColWidthSaveTimer.Tick += BillingColWidthSaveTimer_Tick;
            // Stop then Start resets the countdown even when the timer is already running.
            _billingColWidthSaveTimer.Stop();
            _billingColWidthSaveTimer.Start();
        }

        private async void BillingColWidthSaveTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes each scheduled save fire once; the timer only runs again when
            // ScheduleBillingGridColumnWidthsSave is called.
            _billingColWidthSaveTimer?.Stop();
            // This is an async void event handler, so errors are caught and logged here and do not
            // escape the handler.
            try
            {
                await BillingGridColumnSettings.SaveWidthsAsync(_billingColWidths);
                // Runs only after the save has completed, so anything reacting to the notification
                // reads the widths just written.
                BillingGridColumnSettings.NotifyWidthsChangedFromBilling();
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not save billing grid column widths. " + ex.Message);
            }
        }

        private static void ApplyBillingGridDisplayOrder(DataGridView grid)
        {
            // The final order is built in three tiers: the fixed leading keys below, then the
            // columns listed in the settings, then any remaining grid columns in their collection
            // order. Each tier adds only columns the grid actually has.
            var order = new List<string>(grid.Columns.Count);
            foreach (string k in new[] { "ProductId", "Barcode", "BaseProductName", "BaseListPrice", "SpSelector", "SpRate" })
            {
                if (grid.Columns.Contains(k))
                {
                    order.Add(k);
                }
            }

            foreach (BillingGridColumnSettings.ColumnSpec c in BillingGridColumnSettings.Columns)
            {
                if (grid.Columns.Contains(c.Key))
                {
                    order.Add(c.Key);
                }
            }

            // The set starts with every name already placed, so the last tier adds only columns
            // not yet in the list.
            var seen = new HashSet<string>(order, StringComparer.Ordinal);
            foreach (DataGridViewColumn c in grid.Columns)
            {
                if (seen.Add(c.Name))
                {
                    order.Add(c.Name);
                }
            }

            // Each column's DisplayIndex is set to its position in the list, working from the last
            // position back to the first.
            for (var i = order.Count - 1; i >= 0; i--)
            {
                grid.Columns[order[i]].DisplayIndex = i;
            }
        }

        private void EnsureBillingGridStockColumn(DataGridView grid)
        {
            // Returning early keeps the call repeatable, so a grid never gets two Stock columns.
            if (grid.Columns.Contains("Stock"))
            {
                return;
            }

            // The column goes right after ProductName; without a ProductName column it is appended
            // at the end. For example, if ProductName sits at index 3, Stock is inserted at index
            // 4.
            var pn = grid.Columns["ProductName"] is { } p ? p.Index : -1;
            var insertAt = pn >= 0 ? pn + 1 : grid.Columns.Count;
            grid.Columns.Insert(insertAt, new DataGridViewTextBoxColumn
            {
                Name = "Stock",
                HeaderText = "Stock",
                ReadOnly = true,
                Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Stock"),
                Visible = _showStockInBillingGrid,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleRight,
                    WrapMode = DataGridViewTriState.True
                }
            });
        }

        /// <summary>
        /// Returns the infinity sign for a missing product or a negative quantity; otherwise
        /// returns the quantity with up to three decimals and no trailing zeros, in the current
        /// culture (12.500 gives "12.5", 3 gives "3").
        /// </summary>
        private static string FormatProductStockDisplay(Product? product)
        {
            if (product is null || product.StockQuantity < 0m)
            {
                return "∞";
            }

            return product.StockQuantity.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        }

        private BillingTabState? GetSelectedState()
        {
            // Returns null when no tab is selected or when the tab's Tag is not a BillingTabState;
            // every caller checks for null.
            return tabsBilling.SelectedTab?.Tag as BillingTabState;
        }

        private void SetupRewardPointsUi()
        {
            AlignPaymentPanelContent();
        }

        private async Task LoadRewardPointsForSelectedCustomerAsync(bool resetRedemption = true)
        {
            var state = GetSelectedState();
            if (state == null) return;

            // With no customer selected, redemption is cleared (when asked), the labels show zero,
            // and the redeem input's maximum drops to 0, so no points can be entered.
            var customer = cmbCustomer.SelectedItem as Customer;
            if (customer == null)
            {
                if (resetRedemption)
                {
                    state.RedeemedPoints = 0m;
                    state.RewardDiscountAmount = 0m;
                    if (numRedeemPoints != null)
                    {
                        numRedeemPoints.Value = 0m;
                    }
                }

                if (lblAvailableRewardPoints != null)
                {
                    lblAvailableRewardPoints.Text = "Available: 0 pts";
                }

                if (lblRedeemValue != null)
                {
                    lblRedeemValue.Text = "Discount: ₹0.00";
                }

                if (numRedeemPoints != null)
                {
                    numRedeemPoints.Maximum = 0m;
                }

                // Totals are recomputed even here, because clearing the reward discount changes
                // the final amount.
                ApplyFinalAmountToUi(state);
                UpdateEarnPointsLabel(state);
                return;
            }

            var account = await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customer.CustomerId);
            // A customer with no reward account is treated as having a zero balance.
            var available = account?.PointsBalance ?? 0m;
            // When resetRedemption is false, the points already redeemed on this tab are kept and
            // clamped to the new balance below.
            if (resetRedemption)
            {
                state.RedeemedPoints = 0m;
                state.RewardDiscountAmount = 0m;
            }

            // This flag makes numRedeemPoints_ValueChanged return at once, so changing Maximum and
            // Value here does not re-run the redemption math.
            _updatingRewardUi = true;
            try
            {
                if (numRedeemPoints != null)
                {
                    // Maximum is set before Value, and a negative balance gives a maximum of 0.
                    numRedeemPoints.Maximum = Math.Max(0m, available);
                    // For example, with 120 points available and 200 redeemed earlier on this tab,
                    // the input shows 120.
                    numRedeemPoints.Value = resetRedemption ? 0m : Math.Min(numRedeemPoints.Maximum, state.RedeemedPoints);
                }
            }
            finally
            {
                _updatingRewardUi = false;
            }

            if (lblAvailableRewardPoints != null)
            {
                lblAvailableRewardPoints.Text = $"Available: {available:N0} pts";
            }

            if (lblRedeemValue != null)
            {
                lblRedeemValue.Text = $"Discount: ₹{state.RewardDiscountAmount:N2}";
            }

            ApplyFinalAmountToUi(state);
            UpdateEarnPointsLabel(state);
        }

        private void ApplyFinalAmountToUi(BillingTabState state)
        {
            // The payment fee is charged on the amount left after the normal discount and the
            // reward discount, and this base never goes below zero.
            var baseAmount = state.TotalAmount - state.DiscountAmount - state.RewardDiscountAmount;
            if (baseAmount < 0m) baseAmount = 0m;

            var pfPct = state.PaymentFeePercent;
            if (pfPct < 0m) pfPct = 0m;
            // Worked example: total 1000, discount 50 and reward discount 20 give a base of 930; a
            // 2% fee is 18.60, so afterFee is 948.60. Negative fee percentages count as 0.
            state.PaymentFeeAmount = Math.Round(baseAmount * (pfPct / 100m), 2, MidpointRounding.AwayFromZero);
            var afterFee = baseAmount + state.PaymentFeeAmount;

            if (lblPaymentFee != null)
            {
                // A fee below a tenth of a paisa counts as no fee, and the fee label is hidden.
                if (state.PaymentFeeAmount > 0.001m)
                {
                    lblPaymentFee.Visible = true;
                    lblPaymentFee.Text = $"Fee ({pfPct:N2}%): ₹{state.PaymentFeeAmount:N2}";
                }
                else
                {
                    lblPaymentFee.Visible = false;
                    lblPaymentFee.Text = "";
                }
            }

            if (_roundOffAmount)
            {
                // Math.Round with no mode rounds halves to even, so 948.60 becomes 949 (round-off
                // +0.40), while 948.50 becomes 948.
                var rounded = Math.Round(afterFee, 0);
                state.RoundOffAmount = rounded - afterFee;
                state.FinalAmount = rounded;

                lblRoundOffLabel.Visible = true;
                lblRoundOffAmt.Visible = true;
                // Positive round-offs get an explicit plus sign; negative values already carry a
                // minus sign from formatting.
                var roSign = state.RoundOffAmount >= 0 ? "+" : "";
                lblRoundOffAmt.Text = $"{roSign}{state.RoundOffAmount:N2}";
            }
            else
            {
                state.FinalAmount = afterFee;
                state.RoundOffAmount = 0m;
                lblRoundOffLabel.Visible = false;
                lblRoundOffAmt.Visible = false;
            }

            lblFinalAmount.Text = state.FinalAmount.ToString(_roundOffAmount ? "N0" : "N2");

            // This flag guards the paid-amount inputs' own change handling while their value is
            // adjusted here.
            _updatingPaidInputs = true;
            try
            {
                // The paid input may go up to 10000 above the final amount, but the next check
                // pulls the value down to the final amount whenever it is higher, as long as the
                // final amount is not negative.
                numPaidValue.Maximum = state.FinalAmount + 10000;
                if (numPaidValue.Value > numPaidValue.Maximum)
                {
                    numPaidValue.Value = numPaidValue.Maximum;
                }

                if (numPaidValue.Value > state.FinalAmount && state.FinalAmount >= 0)
                {
                    numPaidValue.Value = state.FinalAmount;
                }
            }
            finally
            {
                _updatingPaidInputs = false;
            }

            var effectivePaid = GetEffectiveCashPaidRupees(state);
            // The balance uses the effective cash paid, not the raw input value, and is shown with
            // the same precision as the final amount.
            lblBalance.Text = (state.FinalAmount - effectivePaid).ToString(_roundOffAmount ? "N0" : "N2");

            UpdateEarnPointsLabel(state);
        }

        private void UpdateEarnPointsLabel(BillingTabState? state = null)
        {
            state ??= GetSelectedState();
            if (lblEarnThisBill == null || state == null)
            {
                return;
            }

            // Points are earned on the total less the normal discount only; the reward discount,
            // fee and round-off do not reduce the points earned.
            var rewardBase = state.TotalAmount - state.DiscountAmount;
            if (rewardBase < 0m)
            {
                rewardBase = 0m;
            }

            var effectivePaid = GetEffectiveCashPaidRupees(state);
            var isPaidInFull = state.FinalAmount <= 0m || effectivePaid >= state.FinalAmount;
            var amountPerPoint = GetAmountPerPoint();
            // Points are rounded down. With the default of 1500 per 100 points, the amount per
            // point is 15, so a base of 3010 earns floor(200.67) = 200 points.
            var earned = amountPerPoint <= 0m ? 0m : Math.Floor(rewardBase / amountPerPoint);

            // When points are only awarded on full payment and the bill is not yet fully paid, the
            // label shows 0 and, in brackets, what paying in full would earn.
            if (_rewardAwardOnPaidOnly && !isPaidInFull && rewardBase > 0m)
            {
                lblEarnThisBill.Text = $"This bill earns: 0 pts (pay in full → {earned:N0})";
            }
            else
            {
                lblEarnThisBill.Text = $"This bill earns: {earned:N0} pts";
            }
        }

        /// <summary>
        /// Returns null strings when no customer is selected or when a value is zero, so the
        /// receipt can leave those lines out.
        /// </summary>
        private (string? EarnedStr, string? RedeemedStr) GetReceiptRewardStrings(BillingTabState state, decimal actualPaid)
        {
            if (GetSelectedCustomerId() == null)
            {
                return (null, null);
            }

            var rewardBase = state.TotalAmount - state.DiscountAmount;
            if (rewardBase < 0m)
            {
                rewardBase = 0m;
            }

            // Uses the amount actually paid for this receipt instead of the on-screen paid input,
            // but otherwise follows the same rule as UpdateEarnPointsLabel.
            var isPaidInFull = state.FinalAmount <= 0m || actualPaid >= state.FinalAmount;
            var amountPerPoint = GetAmountPerPoint();
            var earned = (!_rewardAwardOnPaidOnly || isPaidInFull) && amountPerPoint > 0m
                ? Math.Floor(rewardBase / amountPerPoint)
                : 0m;

            // The invariant culture keeps the point counts' thousands separator the same whatever
            // the machine's regional settings are.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var earnedStr = earned > 0m ? earned.ToString("N0", inv) : null;
            var redeemedStr = state.RedeemedPoints > 0m ? state.RedeemedPoints.ToString("N0", inv) : null;
            return (earnedStr, redeemedStr);
        }

        private (string? FeeLabel, string? FeeAmt) GetReceiptPaymentFeeStrings(BillingTabState state)
        {
            // The same tenth-of-a-paisa threshold as the on-screen fee label, so the receipt shows
            // a fee line only when the screen showed one.
            if (state.PaymentFeeAmount <= 0.001m)
            {
                return (null, null);
            }

            string label;
            if (cmbPaymentMode.SelectedItem is PaymentMode pm)
            {
                label = pm.Name;
            }
            else
            {
                label = "Payment fee";
            }

            // The label becomes the payment mode name with the percentage, for example "Card
            // (2.00%)". The amount is formatted with the current culture.
            return ($"{label} ({state.PaymentFeePercent:N2}%)", state.PaymentFeeAmount.ToString("N2"));
        }

        private ThermalPrinterHelper.ThermalReceiptRequest BuildThermalReceiptRequest(
            string invoiceNumber,
            DateTime billWhen,
            IReadOnlyList<InvoiceItem> items,
            BillingTabState state,
            decimal actualPaid,
            decimal? customerBalanceAfterSnapshot = null)
        {
            var (feeLabel, _) = GetReceiptPaymentFeeStrings(state);
            var (earnedStr, redeemedStr) = GetReceiptRewardStrings(state, actualPaid);
            var customerPhone = GetSelectedCustomerPhone();
            // Blank units and HSN codes become null, and other values are trimmed, so the printer
            // can leave out empty fields.
            var lines = items.Select(i => new ThermalPrinterHelper.ThermalReceiptItemLine(
                i.ProductName ?? "",
                string.IsNullOrWhiteSpace(i.ProductUnit) ? null : i.ProductUnit.Trim(),
                i.Quantity,
                i.MRP,
                i.SellingPrice,
                i.TotalAmount,
                string.IsNullOrWhiteSpace(i.HsnCode) ? null : i.HsnCode.Trim())).ToList();
            var receiptTaxableSum = items.Sum(i => i.TaxableAmount);
            var receiptCgstSum = items.Sum(i => i.CgstAmount);
            var receiptSgstSum = items.Sum(i => i.SgstAmount);
            // The GST summary prints only when GST is included in the calculations, GST display is
            // turned on, and either total is above half a paisa.
            var showGstSummary = _gstIncludeInCalculations
                && _showGstOnInvoice
                && (receiptCgstSum > 0.005m || receiptSgstSum > 0.005m);
            // Only a selected customer with an id above zero counts as having a customer block.
            var hasCustomerDetailsBlock = GetSelectedCustomerId() is { } cidActive && cidActive > 0;
            var printCustomerDetailLines = _printCustomerDetailsOnBill && hasCustomerDetailsBlock;

            // What this bill leaves unpaid; this is negative when the customer paid more than the
            // final amount.
            var balThis = state.FinalAmount - actualPaid;
            decimal? customerBalanceAfter = null;
            // An outstanding balance is considered only when a real customer is selected and there
            // is a prior balance, a repayment of one, or a shortfall on this bill.
            if (hasCustomerDetailsBlock
                && (state.PriorBalanceRepayment > 0.005m || state.PriorBalanceAtSelection > 0.005m || balThis > 0.005m))
            {
                if (customerBalanceAfterSnapshot.HasValue)
                {
                    // A balance snapshot passed in by the caller takes priority over the value
                    // worked out below; a snapshot of zero or less prints no balance.
                    customerBalanceAfter = customerBalanceAfterSnapshot.Value > 0.005m ? customerBalanceAfterSnapshot : null;
                }
                else
                {
                    // Example: prior balance 500, repayment 200, final 1000 and paid 800 give 500
                    // - 200 + 200 = 500 still owed.
                    var derived = state.PriorBalanceAtSelection - state.PriorBalanceRepayment + balThis;
                    if (derived > 0.005m)
                    {
                        customerBalanceAfter = derived;
                    }
                }
            }

            return new ThermalPrinterHelper.ThermalReceiptRequest
            {
                ShopName = _shopName,
                ShopAddress = string.IsNullOrWhiteSpace(_shopAddress) ? null : _shopAddress.Trim(),
                ShopPhone = string.IsNullOrWhiteSpace(_shopPhone) ? null : _shopPhone.Trim(),
                CustomerMobile = string.IsNullOrWhiteSpace(customerPhone) ? null : customerPhone.Trim(),
                CustomerBlock = GetSelectedCustomerBlock(),
                PrintCustomerDetailLines = printCustomerDetailLines,
                PrintLogo = _printShopLogoOnBill && File.Exists(_shopLogoPath),
                PrintQrCode = _printShopQrOnBill && File.Exists(_shopQrCodePath),
                LogoImagePath = _shopLogoPath,
                QrImagePath = _shopQrCodePath,
                LogoScalePercent = _thermalLogoScalePercent,
                QrScalePercent = _thermalQrScalePercent,
                UpiPaymentUri = BuildUpiPaymentUriOrNull(state.FinalAmount),
                InvoiceNumber = invoiceNumber,
                BillDate = billWhen,
                Lines = lines,
                ShowHsnOnReceipt = _showHsnOnInvoice,
                DiscountAmount = state.DiscountAmount,
                RewardDiscountAmount = state.RewardDiscountAmount,
                FinalAmount = state.FinalAmount,
                ActualPaid = actualPaid,
                RoundOffAmount = state.RoundOffAmount,
                PaymentFeeLabel = feeLabel,
                PaymentFeeAmount = state.PaymentFeeAmount,
                ShowPaidBalanceOnReceipt = _printDueAmountInBill,
                RewardPointsEarnedDisplay = earnedStr,
                RewardPointsRedeemedDisplay = redeemedStr,
                ShowGstSummaryOnReceipt = showGstSummary,
                ReceiptTaxableSubtotal = receiptTaxableSum,
                ReceiptTotalCgst = receiptCgstSum,
                ReceiptTotalSgst = receiptSgstSum,
                PriorBalanceRepayment = state.PriorBalanceRepayment,
                CustomerOutstandingBalanceAfter = customerBalanceAfter,
                TotalPayableLabelFontPt = _thermalTotalPayableLabelFontPt,
                TotalPayableAmountFontPt = _thermalTotalPayableAmountFontPt
            };
        }

        private string? BuildUpiPaymentUriOrNull(decimal payableAmount = 0m)
        {
            // Returns null unless the generated UPI QR option is on and a UPI id is set.
            if (!_useGeneratedUpiQrOnBill || string.IsNullOrWhiteSpace(_upiId))
            {
                return null;
            }

            var pa = Uri.EscapeDataString(_upiId.Trim());
            // The payee name falls back to the shop name, and both values are URI-escaped.
            var pn = Uri.EscapeDataString(string.IsNullOrWhiteSpace(_upiPayeeName) ? _shopName : _upiPayeeName.Trim());
            var uri = $"upi://pay?pa={pa}&pn={pn}&cu=INR";
            // The amount is added only when that option is on and the amount is above half a
            // paisa; it uses two decimals with a dot separator, for example 949 becomes "949.00".
            // The default argument of 0 therefore gives a URI with no amount.
            if (_upiQrIncludePayableAmount && payableAmount > 0.005m)
            {
                uri += "&am=" + Uri.EscapeDataString(payableAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }

            return uri;
        }

        private async Task<CustomTaxInvoiceRequest> BuildCustomTaxInvoiceRequestAsync(
            string invoiceNumber,
            DateTime billWhen,
            IReadOnlyList<InvoiceItem> items,
            BillingTabState state,
            decimal actualPaidForReceipt)
        {
            // The due date counts from midnight on the bill date, so the bill's time of day is
            // dropped.
            var due = billWhen.Date.AddDays(_invoiceDueDays);
            Customer? customer = null;
            var cid = GetSelectedCustomerId();
            if (cid != null)
            {
                // The customer is reloaded from the repository so that name, block and alternate
                // mobile come from the stored record rather than the combo box item.
                customer = await AppServices.CustomerRepository.GetByIdAsync(cid.Value);
            }

            var addrParts = new List<string>();
            if (customer != null && !string.IsNullOrWhiteSpace(customer.BlockNumber))
            {
                addrParts.Add(customer.BlockNumber);
            }

            // Only the block number goes into the address; with no block number the address
            // becomes null below.
            var customerAddress = string.Join(", ", addrParts);
            var customerMobile = customer?.Phone;
            if (!string.IsNullOrWhiteSpace(customer?.AlternateMobile))
            {
                // Both numbers print as "primary / alternate"; if there is no primary number, the
                // alternate is used alone.
                customerMobile = string.IsNullOrWhiteSpace(customerMobile)
                    ? customer.AlternateMobile
                    : customerMobile + " / " + customer.AlternateMobile;
            }

            string? logoPath = null;
            if (!string.IsNullOrWhiteSpace(_shopLogoPath) && File.Exists(_shopLogoPath))
            {
                logoPath = _shopLogoPath;
            }

            string? signaturePath = null;
            // A configured signature image is used when its file exists; otherwise the signature
            // saved in local data is used when present, and with neither no signature is printed.
            if (!string.IsNullOrWhiteSpace(_signatureImagePath) && File.Exists(_signatureImagePath))
            {
                signaturePath = _signatureImagePath;
            }
            else if (File.Exists(Helpers.LocalDataPaths.SignaturePath))
            {
                signaturePath = Helpers.LocalDataPaths.SignaturePath;
            }

            var lines = new List<CustomTaxInvoiceLine>();
            // Serial numbers start at 1 and follow the order of the items.
            var sn = 1;
            foreach (var i in items)
            {
                var itemName = i.ProductName ?? "";
                // The unit goes in brackets after the name only when unit printing is on, for
                // example "Rice (kg)".
                if (_printUnitOnBillPrint && !string.IsNullOrWhiteSpace(i.ProductUnit))
                {
                    itemName += " (" + i.ProductUnit.Trim() + ")";
                }

                lines.Add(new CustomTaxInvoiceLine
                {
                    Serial = sn++,
                    ItemName = itemName,
                    Hsn = i.HsnCode ?? "",
                    Qty = i.Quantity,
                    Rate = i.SellingPrice,
                    CgstPct = i.CgstPercent,
                    SgstPct = i.SgstPercent,
                    CgstAmt = i.CgstAmount,
                    SgstAmt = i.SgstAmount,
                    LineTotal = i.TotalAmount,
                    TaxableAmount = i.TaxableAmount
                });
            }

            // The GST summary rows come from the line list built above, and the invoice's GST
            // tables appear only when at least one row comes back.
            var gstRows = CustomTaxInvoicePrinter.BuildGstSummaryRows(lines);

            return new CustomTaxInvoiceRequest
            {
                ShopName = _shopName,
                ShopAddress = string.IsNullOrWhiteSpace(_shopAddress) ? null : _shopAddress,
                ShopMobile = string.IsNullOrWhiteSpace(_shopPhone) ? null : _shopPhone,
                LogoPath = logoPath,
                InvoiceNumber = invoiceNumber,
                BillDate = billWhen,
                DueDate = due,
                CustomerName = customer?.Name,
                CustomerAddress = string.IsNullOrWhiteSpace(customerAddress) ? null : customerAddress,
                CustomerMobile = customerMobile,
                Lines = lines,
                DiscountAmount = state.DiscountAmount,
                RewardDiscountAmount = state.RewardDiscountAmount,
                FinalAmount = state.FinalAmount,
                ActualPaidForReceipt = actualPaidForReceipt,
                ShowPaidBalanceOnReceipt = _printDueAmountInBill,
                RoundOffAmount = state.RoundOffAmount,
                GstRows = gstRows,
                BankName = string.IsNullOrWhiteSpace(_profileBankName) ? null : _profileBankName,
                BankIfsc = string.IsNullOrWhiteSpace(_profileBankIfsc) ? null : _profileBankIfsc,
                BankAccount = string.IsNullOrWhiteSpace(_profileBankAccount) ? null : _profileBankAccount,
                BankHolderName = string.IsNullOrWhiteSpace(_profileBankHolder) ? null : _profileBankHolder,
                SignaturePath = signaturePath,
                ShowGstTables = gstRows.Count > 0
            };
        }

        private void numRedeemPoints_ValueChanged(object? sender, EventArgs e)
        {
            // Returns at once while other code is setting the value, which stops this handler from
            // re-entering itself.
            if (_updatingRewardUi)
            {
                return;
            }

            var state = GetSelectedState();
            if (state == null) return;
            if (numRedeemPoints == null) return;

            var capPoints = numRedeemPoints.Maximum;
            // A value above the maximum is reset to the maximum and the handler stops there; the
            // state is left unchanged on this pass.
            if (numRedeemPoints.Value > capPoints)
            {
                _updatingRewardUi = true;
                try
                {
                    numRedeemPoints.Value = capPoints;
                }
                finally
                {
                    _updatingRewardUi = false;
                }
                return;
            }

            var requestedPoints = numRedeemPoints.Value;
            if (requestedPoints < 0m) requestedPoints = 0m;
            if (requestedPoints > capPoints) requestedPoints = capPoints;

            // The redeemable amount is capped at a percentage of the total after the normal
            // discount, not after the fee.
            var baseAmount = state.TotalAmount - state.DiscountAmount;
            if (baseAmount < 0m) baseAmount = 0m;
            var pointsPerRupee = GetPointsPerRupee();
            var maxRewardDiscount = baseAmount * (_rewardMaxRedeemPercent / 100m);
            var maxRedeemableByAmount = maxRewardDiscount * pointsPerRupee;
            // Worked example: a base of 1000 with a 10% cap allows a discount of 100. With the
            // default settings the divisor is 15, so the cap is 1500 points. A request for 2000
            // becomes 1500 points, giving a discount of 1500 / 15 = 100. Fractional points are
            // rounded down.
            var effectivePoints = Math.Min(requestedPoints, maxRedeemableByAmount);
            if (effectivePoints < 0m) effectivePoints = 0m;
            effectivePoints = Math.Floor(effectivePoints);

            var discount = pointsPerRupee <= 0m ? 0m : effectivePoints / pointsPerRupee;

            _updatingRewardUi = true;
            try
            {
                // The input is lowered to the points actually usable, so the user sees the capped
                // figure. The guard flag keeps this change from re-running the handler.
                numRedeemPoints.Value = Math.Min(numRedeemPoints.Value, effectivePoints);
            }
            finally
            {
                _updatingRewardUi = false;
            }

            state.RewardDiscountAmount = discount;
            state.RedeemedPoints = effectivePoints;

            if (lblRedeemValue != null)
            {
                lblRedeemValue.Text = $"Discount: ₹{state.RewardDiscountAmount:N2}";
            }

            _updatingRewardUi = true;
            try
            {
                if (numRedeemPoints != null && numRedeemPoints.Value > numRedeemPoints.Maximum)
                {
                    numRedeemPoints.Value = numRedeemPoints.Maximum;
                }
            }
            finally
            {
                _updatingRewardUi = false;
            }

            // Recomputes fee, round-off, final amount, balance and the earn label from the new
            // reward discount.
            ApplyFinalAmountToUi(state);
        }

        private decimal GetAmountPerPoint()
        {
            // A configured amount of zero or less falls back to 1500 for 100 points, which is 15
            // per point.
            var configured = _rewardAmountFor100Points > 0m ? _rewardAmountFor100Points : 1500m;
            var perPoint = configured / 100m;
            return perPoint <= 0m ? 1m : perPoint;
        }

        /// <summary>
        /// Returns the same value as GetAmountPerPoint, with 1 used when that value is not
        /// positive. numRedeemPoints_ValueChanged multiplies by this value to get the points cap
        /// and divides by it to turn points into a discount.
        /// </summary>
        private decimal GetPointsPerRupee()
        {
            var amountPerPoint = GetAmountPerPoint();
            return amountPerPoint <= 0m ? 1m : amountPerPoint;
        }
    }
}
