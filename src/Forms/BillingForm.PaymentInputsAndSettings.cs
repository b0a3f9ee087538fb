/*
 * Keeps the selected billing tab's discount, paid amount, payment mode and customer in step with
 * the form's controls, loads shop and billing settings into fields, and lays out the billing grid
 * columns. Control events write into the tab's BillingTabState and then refresh totals through
 * ApplyFinalAmountToUi. The flags _updatingDiscount, _updatingPaidInputs and
 * _updatingPaymentModeCombo are set around programmatic changes so the matching handlers return
 * early instead of feeding back. LoadSettings reads each setting with its default and then
 * reapplies column visibility and layout to every open tab. Column widths live in
 * _billingColWidths: layout reads them, and user resizes write them back.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Adds the three value handlers with +=, so this is meant to run once; a second call would
    /// make every change run each handler twice. The two Adjust calls come after wiring and set
    /// their guard flags, so clamping during setup does not reach the handlers.
    /// </summary>
    private void ConfigureDiscountPaidCombos()
    {
        if (pnlDiscHost != null)
        {
            pnlDiscHost.BorderStyle = BorderStyle.None;
            pnlDiscHost.BackColor = Color.White;
        }
        if (pnlPaidHost != null)
        {
            pnlPaidHost.BorderStyle = BorderStyle.None;
            pnlPaidHost.BackColor = Color.White;
        }
        if (cmbDiscountMode != null)
            cmbDiscountMode.FlatStyle = FlatStyle.Flat;

        cmbDiscountMode.SelectedIndexChanged += (_, _) => OnDiscountModeChanged();
        numDiscountValue.ValueChanged += (_, _) => OnDiscountValueChanged();
        numPaidValue.ValueChanged += (_, _) => OnPaidValueChanged();
        AdjustDiscountNumericForMode();
        AdjustPaidNumericForAmountOnly();
    }

    /// <summary>
    /// Index 0 is percent. Any other index, including -1 when nothing is selected, counts as amount
    /// mode.
    /// </summary>
    private bool IsDiscountPercentMode => cmbDiscountMode.SelectedIndex == 0;

    /// <summary>
    /// Changing Minimum or Maximum on a NumericUpDown can clamp Value and raise ValueChanged. For
    /// example, switching to percent with 250 entered clamps it to 100. The flag makes
    /// OnDiscountValueChanged ignore that event. Percent mode allows 0–100 in steps of 0.25, and
    /// amount mode allows 0–999999 in steps of 1 with separators.
    /// </summary>
    private void AdjustDiscountNumericForMode()
    {
        _updatingDiscount = true;
        try
        {
            if (IsDiscountPercentMode)
            {
                numDiscountValue.DecimalPlaces = 2;
                numDiscountValue.Minimum = 0;
                numDiscountValue.Maximum = 100;
                numDiscountValue.Increment = 0.25M;
                numDiscountValue.ThousandsSeparator = false;
            }
            else
            {
                numDiscountValue.DecimalPlaces = 2;
                numDiscountValue.Minimum = 0;
                numDiscountValue.Maximum = 999999;
                numDiscountValue.Increment = 1;
                numDiscountValue.ThousandsSeparator = true;
            }
        }
        finally
        {
            _updatingDiscount = false;
        }
    }

    /// <summary>
    /// Same guarded range setup as the discount box, for the paid amount only, so clamping here
    /// does not trigger OnPaidValueChanged.
    /// </summary>
    private void AdjustPaidNumericForAmountOnly()
    {
        _updatingPaidInputs = true;
        try
        {
            numPaidValue.DecimalPlaces = 2;
            numPaidValue.Minimum = 0;
            numPaidValue.Maximum = 999999;
            numPaidValue.Increment = 1;
            numPaidValue.ThousandsSeparator = true;
        }
        finally
        {
            _updatingPaidInputs = false;
        }
    }

    /// <summary>
    /// When the mode really flips, the box is reloaded from the state field for the new mode: the
    /// percent is clamped to 0–100, and the amount is capped at the box Maximum. The counterpart
    /// value is then recomputed.
    /// </summary>
    private void OnDiscountModeChanged()
    {
        // Skips events raised while the discount box is being reconfigured or written to by code.
        if (_updatingDiscount) return;
        var state = GetSelectedState();
        if (state == null) return;

        _updatingDiscount = true;
        try
        {
            var wasPercent = state.DiscountIsPercent;
            state.DiscountIsPercent = IsDiscountPercentMode;
            AdjustDiscountNumericForMode();
            // Choosing the mode that was already active leaves the box value untouched.
            if (wasPercent != state.DiscountIsPercent)
            {
                if (state.DiscountIsPercent)
                    numDiscountValue.Value = Math.Min(100, Math.Max(0, state.DiscountPercent));
                else
                    numDiscountValue.Value = Math.Min(numDiscountValue.Maximum, state.DiscountAmount);
            }
        }
        finally
        {
            _updatingDiscount = false;
        }

        // Runs after the finally has cleared _updatingDiscount; if it were called inside the try
        // it would return at once and the counterpart value would not be recomputed.
        OnDiscountValueChanged();
    }

    /// <summary>
    /// Derives the other discount field from the box. In percent mode, a total of 1,250 at 10%
    /// gives an amount of 125.00; a total of 333.33 at 7.5% gives 24.99975, which rounds to 25.00.
    /// In amount mode, 100 off 1,250 gives 8.0000%, kept to four places. With a total of 0 the
    /// percent is set to 0, which avoids dividing by zero.
    /// </summary>
    private void OnDiscountValueChanged()
    {
        if (_updatingDiscount) return;
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) return;

        _updatingDiscount = true;
        try
        {
            if (IsDiscountPercentMode)
            {
                var pct = numDiscountValue.Value;
                state.DiscountPercent = pct;
                state.DiscountAmount = Math.Round(state.TotalAmount * (pct / 100M), 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                state.DiscountAmount = numDiscountValue.Value;
                state.DiscountPercent = state.TotalAmount > 0
                    ? Math.Round(state.DiscountAmount / state.TotalAmount * 100M, 4, MidpointRounding.AwayFromZero)
                    : 0M;
            }
        }
        finally
        {
            _updatingDiscount = false;
        }

        // Totals are refreshed outside the guarded block, so any handlers that follow are not
        // suppressed.
        ApplyFinalAmountToUi(state);
    }

    /// <summary>
    /// Stores the raw input, then shows the balance as final amount minus effective paid. For
    /// example, a final amount of 500 with 200 paid shows "300.00", or "300" when round-off is on.
    /// Unlike the discount path, this handler sets no guard of its own.
    /// </summary>
    private void OnPaidValueChanged()
    {
        if (_updatingPaidInputs) return;
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) return;

        state.PaidInputValue = numPaidValue.Value;
        var effectivePaid = GetEffectiveCashPaidRupees(state);
        lblBalance.Text = (state.FinalAmount - effectivePaid).ToString(_roundOffAmount ? "N0" : "N2");
        UpdateEarnPointsLabel(state);
    }

    /// <summary>
    /// Reads the control only; the state argument is not used.
    /// </summary>
    private decimal GetActualPaidRupees(BillingTabState state) => numPaidValue.Value;

    /// <summary>
    /// Worked case: a non-credit bill with a final amount of 480 and 0 entered counts 480 as paid,
    /// so the balance shows 0. A credit bill with the same input counts 0 paid, so the balance
    /// stays 480.
    /// </summary>
    private decimal GetEffectiveCashPaidRupees(BillingTabState state)
    {
        var actualPaid = GetActualPaidRupees(state);
        // UI shows 0.00 while actual paid is tiny (rounding/paise residue).
        // For non-credit bills with non-tiny balance, treat this as fully cash-paid.
        if (!state.IsCredit && actualPaid < 0.005m && state.FinalAmount > 0.005m)
            return state.FinalAmount;

        return actualPaid;
    }

    /// <summary>
    /// The tab's customer takes priority over the combo. A block that is blank or only spaces
    /// becomes null in both paths.
    /// </summary>
    private string? GetSelectedCustomerBlock()
    {
        if (tabsBilling.SelectedTab?.Tag is BillingTabState state && state.SelectedCustomer != null)
        {
            var block = state.SelectedCustomer.BlockNumber?.Trim();
            return string.IsNullOrWhiteSpace(block) ? null : block;
        }

        if (cmbCustomer.SelectedItem is Customer cust)
        {
            var block = cust.BlockNumber?.Trim();
            return string.IsNullOrWhiteSpace(block) ? null : block;
        }

        return null;
    }

    /// <summary>
    /// The repository is awaited before the combo is touched. The combo is then rebuilt with the
    /// no-mode placeholder at index 0, followed by the modes ordered by SortOrder and then Name.
    /// The tab's previous mode is selected again if it is still active, and its fee percent is
    /// refreshed from the current record.
    /// </summary>
    private async Task PopulatePaymentModesAsync()
    {
        var list = await AppServices.PaymentModeRepository.GetActiveOrderedAsync();
        var state = GetSelectedState();
        var keepId = state?.SelectedPaymentModeId;
        _updatingPaymentModeCombo = true;
        try
        {
            cmbPaymentMode.Items.Clear();
            cmbPaymentMode.Items.Add(NoPaymentModeItem.Instance);
            foreach (var m in list.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                cmbPaymentMode.Items.Add(m);

            if (keepId is { } kid)
            {
                // The match comes from the same list whose instances were just added to Items, so
                // assigning SelectedItem finds it.
                var match = list.FirstOrDefault(x => x.PaymentModeId == kid);
                if (match != null)
                {
                    cmbPaymentMode.SelectedItem = match;
                    if (state != null)
                    {
                        state.SelectedPaymentModeId = match.PaymentModeId;
                        state.PaymentFeePercent = match.FeePercent;
                    }
                }
                else
                {
                    // A mode no longer active leaves the tab with no mode and a zero fee, as
                    // SyncPaymentModeToCombo does.
                    cmbPaymentMode.SelectedIndex = 0;
                    if (state != null)
                    {
                        state.SelectedPaymentModeId = null;
                        state.PaymentFeePercent = 0m;
                    }
                }
            }
            else
                cmbPaymentMode.SelectedIndex = 0;
        }
        finally
        {
            _updatingPaymentModeCombo = false;
        }

        // The fee percent may have changed, so payable totals are recomputed after the combo guard
        // is cleared.
        if (state != null)
            ApplyFinalAmountToUi(state);
    }

    /// <summary>
    /// Matches against the items already in the combo, not the repository. The return inside the
    /// loop still runs the finally, so the guard flag is cleared. If there is no id, or no item
    /// matches, the tab is reset to no mode with a zero fee.
    /// </summary>
    private void SyncPaymentModeToCombo(BillingTabState state)
    {
        _updatingPaymentModeCombo = true;
        try
        {
            if (state.SelectedPaymentModeId is { } mid)
            {
                foreach (var o in cmbPaymentMode.Items)
                {
                    if (o is PaymentMode m && m.PaymentModeId == mid)
                    {
                        cmbPaymentMode.SelectedItem = o;
                        state.PaymentFeePercent = m.FeePercent;
                        return;
                    }
                }
            }

            cmbPaymentMode.SelectedIndex = 0;
            state.SelectedPaymentModeId = null;
            state.PaymentFeePercent = 0M;
        }
        finally
        {
            _updatingPaymentModeCombo = false;
        }
    }

    /// <summary>
    /// The placeholder, or no selection at all, yields null.
    /// </summary>
    private int? GetSelectedPaymentModeId() =>
        cmbPaymentMode.SelectedItem is PaymentMode m ? m.PaymentModeId : null;

    /// <summary>
    /// Random.Shared.Next has an exclusive upper bound, so names run from Bill-100000 to
    /// Bill-999998. Two tabs can receive the same name.
    /// </summary>
    public static string GenerateRandomTabName() => "Bill-" + Random.Shared.Next(100000, 999999);

    /// <summary>
    /// A customer label longer than 24 characters keeps its first 24 and gets "…" appended; a
    /// 30-character name shows 24 characters plus the ellipsis. Tabs without a customer show their
    /// random label. Invalidate forces the tab headers to repaint.
    /// </summary>
    private void UpdateBillingTabCaption()
    {
        var page = tabsBilling.SelectedTab;
        if (page?.Tag is not BillingTabState st) return;

        if (st.SelectedCustomer != null)
        {
            var label = GetBillingCustomerDisplayText(st.SelectedCustomer);
            page.Text = label.Length > 24 ? label[..24] + "…" : label;
        }
        else
            page.Text = st.TabRandomLabel;

        tabsBilling.Invalidate();
    }

    /// <summary>
    /// Order of preference: the tab's customer object, then the tab's stored id when it is above
    /// zero, then the combo's selected Customer. An id of 0 or less is treated as no customer.
    /// </summary>
    private int? GetSelectedCustomerId()
    {
        var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
        if (state is not null)
        {
            if (state.SelectedCustomer != null)
                return state.SelectedCustomer.CustomerId;
            if (state.SelectedCustomerId is > 0)
                return state.SelectedCustomerId;
        }

        if (cmbCustomer.SelectedItem is Customer c)
            return c.CustomerId;
        return null;
    }

    /// <summary>Persists the combo selection into tab state before adding lines (async table refresh can otherwise lag behind).</summary>
    private void CaptureCustomerComboIntoTabState(BillingTabState tabState)
    {
        if (cmbCustomer.SelectedItem is Customer c)
        {
            tabState.SelectedCustomerId = c.CustomerId;
            tabState.SelectedCustomer = c;
            return;
        }

        // If the text is something else that matches no Customer item, the tab state is left as it
        // was.
        var text = cmbCustomer.Text?.Trim() ?? "";
        if (cmbCustomer.SelectedItem is NoCustomerItem || text.Length == 0 ||
            string.Equals(text, "Select", StringComparison.OrdinalIgnoreCase))
        {
            tabState.SelectedCustomerId = null;
            tabState.SelectedCustomer = null;
        }
    }

    /// <summary>
    /// Uses the customer object's id first, then a positive stored id, and otherwise refreshes the
    /// combo with nothing selected.
    /// </summary>
    private async Task SyncCustomerComboFromTabStateAsync(BillingTabState state)
    {
        if (state.SelectedCustomer != null)
        {
            await RefreshCustomerComboAsync(selectCustomerId: state.SelectedCustomer.CustomerId);
            return;
        }

        if (state.SelectedCustomerId is > 0)
            await RefreshCustomerComboAsync(selectCustomerId: state.SelectedCustomerId);
        else
            await RefreshCustomerComboAsync();
    }
    /// <summary>
    /// Because this is async void, callers cannot await it, and the fields keep their previous
    /// values until each await completes. The migration is awaited before any key is read. Flags
    /// compared with "1" are off when the key is missing; flags compared with != "0" are on when
    /// the key is missing.
    /// </summary>
    private async void LoadSettings()
    {
        await LegacyPrintUnitMigration.TryMigrateFromSingleFlagAsync();

        var allowMrp = await AppServices.AppSettingsRepository.GetValueAsync("AllowMRPChangeInBilling");
        _allowMRPChange = allowMrp == "1";

        var allowSp = await AppServices.AppSettingsRepository.GetValueAsync("AllowSellingPriceChangeInBilling");
        _allowSellingPriceChange = allowSp == "1";

        var showPp = await AppServices.AppSettingsRepository.GetValueAsync("ShowPurchasePriceInBilling");
        _showPurchasePriceInBilling = showPp == "1";

        _printDueAmountInBill = await BillPrintSettingsHelper.GetPrintPaidBalanceOnBillAsync(AppServices.AppSettingsRepository);

        var round = await AppServices.AppSettingsRepository.GetValueAsync("RoundOffBillAmount");
        _roundOffAmount = round == "1";

        _shopName = await AppServices.AppSettingsRepository.GetValueAsync("ShopName");
        if (string.IsNullOrWhiteSpace(_shopName))
            _shopName = "My Billing Store";

        _shopAddress = (await AppServices.AppSettingsRepository.GetValueAsync("ShopAddress"))?.Trim() ?? "";
        _shopPhone = (await AppServices.AppSettingsRepository.GetValueAsync("ShopPhone"))?.Trim() ?? "";

        var redeemPerRupeeValue = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsRedeemPerRupee");
        // An unparsable value falls back to 100, and so does zero or a negative value. The parse
        // uses the current culture, unlike the font sizes further down.
        _rewardPointsRedeemPerRupee = decimal.TryParse(redeemPerRupeeValue, out var redeem) ? redeem <= 0 ? 100M : redeem : 100M;

        var maxRedeemPercentValue = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsMaxRedeemPercent");
        _rewardMaxRedeemPercent = decimal.TryParse(maxRedeemPercentValue, out var maxPct) ? maxPct <= 0 ? 100M : maxPct : 100M;

        var perHundredValue = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsPerHundred");
        // A negative value becomes 0, zero is kept, and an unparsable value gives 1.
        _rewardPointsPerHundred = decimal.TryParse(perHundredValue, out var earnPerHundred)
            ? earnPerHundred < 0 ? 0M : earnPerHundred
            : 1M;

        var amountFor100PointsValue = await AppServices.AppSettingsRepository.GetValueAsync("RewardAmountFor100Points");
        // A parsed positive value is used as it is. Otherwise the value is redeem-per-rupee × 100,
        // so a redeem setting of 100 gives 10,000.
        _rewardAmountFor100Points = decimal.TryParse(amountFor100PointsValue, out var amountFor100) && amountFor100 > 0
            ? amountFor100
            : _rewardPointsRedeemPerRupee > 0
                ? _rewardPointsRedeemPerRupee * 100M
                : 1500M;

        var awardOnPaidOnlyValue = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsAwardOnPaidOnly");
        _rewardAwardOnPaidOnly = awardOnPaidOnlyValue == "1";
        var gstIncludeCalc = await AppServices.AppSettingsRepository.GetValueAsync("GSTIncludeInCalculations");
        _gstIncludeInCalculations = gstIncludeCalc == "1";
        var showGstBill = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnBilling");
        _showGstOnBilling = showGstBill == "1";
        var showGstInvoice = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnInvoice");
        _showGstOnInvoice = showGstInvoice == "1";
        var showHsnBill = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnBilling");
        _showHsnOnBilling = showHsnBill == "1";
        var showHsnInvoice = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnInvoice");
        _showHsnOnInvoice = showHsnInvoice == "1";
        var allowCustomSp = await AppServices.AppSettingsRepository.GetValueAsync("AllowCustomSpecialPriceInBilling");
        _allowCustomSpecialPrice = allowCustomSp != "0";
        var showMrpSp = await AppServices.AppSettingsRepository.GetValueAsync("ShowMRPInBillingSpDropdown");
        _showMrpInBillingSpDropdown = showMrpSp != "0";
        var billingSuggestRows = await AppServices.AppSettingsRepository.GetValueAsync("BillingSearchSuggestionVisibleRows");
        // The value is clamped to 5–50 after parsing: "80" gives 50, "2" gives 5, and unparsable
        // text uses the default, which is also clamped.
        _billingSearchSuggestionVisibleRows = Math.Clamp(
            int.TryParse(billingSuggestRows, out var suggestRows) ? suggestRows : DefaultBillingSearchSuggestionVisibleRows,
            5,
            50);
        var billShareModeRaw = await AppServices.AppSettingsRepository.GetValueAsync("BillShareMode");
        // A missing or empty value means "Print"; any other string is kept verbatim, including
        // whitespace.
        _billShareMode = string.IsNullOrEmpty(billShareModeRaw) ? "Print" : billShareModeRaw!;
        var showWhatsAppBill = await AppServices.AppSettingsRepository.GetValueAsync("ShowWhatsAppInBilling");
        _showWhatsAppButton = showWhatsAppBill != "0";
        var customInv = await AppServices.AppSettingsRepository.GetValueAsync("UseCustomTaxInvoice");
        _useCustomTaxInvoice = customInv == "1";
        var dueDaysStr = await AppServices.AppSettingsRepository.GetValueAsync("InvoiceDueDays");
        // Days are clamped to 1–365, so "0" gives 1. A missing or unparsable value gives 30.
        _invoiceDueDays = int.TryParse(dueDaysStr, out var dd) ? Math.Clamp(dd, 1, 365) : 30;
        var logoP = await AppServices.AppSettingsRepository.GetValueAsync("ShopLogoPath");
        _shopLogoPath = logoP?.Trim() ?? "";
        // If no path is stored but the local logo file exists, that file is used. The QR code and
        // signature follow the same rule.
        if (string.IsNullOrWhiteSpace(_shopLogoPath) && File.Exists(LocalDataPaths.ShopLogoPath))
            _shopLogoPath = LocalDataPaths.ShopLogoPath;
        var qrP = await AppServices.AppSettingsRepository.GetValueAsync("ShopQrCodePath");
        _shopQrCodePath = qrP?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(_shopQrCodePath) && File.Exists(LocalDataPaths.ShopQrCodePath))
            _shopQrCodePath = LocalDataPaths.ShopQrCodePath;
        var pl = await AppServices.AppSettingsRepository.GetValueAsync("PrintShopLogoOnBill");
        _printShopLogoOnBill = pl == "1";
        var pq = await AppServices.AppSettingsRepository.GetValueAsync("PrintShopQrOnBill");
        _printShopQrOnBill = pq == "1";
        var tls = await AppServices.AppSettingsRepository.GetValueAsync("ThermalLogoScalePercent");
        // Scale percentages are clamped to 10–300 and default to 100.
        _thermalLogoScalePercent = int.TryParse(tls, out var tlsV) ? Math.Clamp(tlsV, 10, 300) : 100;
        var tqs = await AppServices.AppSettingsRepository.GetValueAsync("ThermalQrScalePercent");
        _thermalQrScalePercent = int.TryParse(tqs, out var tqsV) ? Math.Clamp(tqsV, 10, 300) : 100;
        var tapl = await AppServices.AppSettingsRepository.GetValueAsync("ThermalTotalPayableLabelFontPt");
        // Parsed with the invariant culture, so "10.5" reads the same on every system locale.
        // Values are clamped to 6–24 pt and default to 9 pt.
        _thermalTotalPayableLabelFontPt = float.TryParse(
            tapl,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var taplV)
            ? Math.Clamp(taplV, 6f, 24f)
            : 9f;
        var tapa = await AppServices.AppSettingsRepository.GetValueAsync("ThermalTotalPayableAmountFontPt");
        _thermalTotalPayableAmountFontPt = float.TryParse(
            tapa,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var tapaV)
            ? Math.Clamp(tapaV, 6f, 24f)
            : 9f;
        var gen = await AppServices.AppSettingsRepository.GetValueAsync("UseGeneratedUpiQrOnBill");
        _useGeneratedUpiQrOnBill = gen == "1";
        var upiAmt = await AppServices.AppSettingsRepository.GetValueAsync("UpiQrIncludePayableAmount");
        _upiQrIncludePayableAmount = upiAmt == "1";
        _upiId = (await AppServices.AppSettingsRepository.GetValueAsync("UpiId"))?.Trim() ?? "";
        _upiPayeeName = (await AppServices.AppSettingsRepository.GetValueAsync("UpiPayeeName"))?.Trim() ?? "";
        var pU = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnBillingGrid");
        _printUnitOnBillingGrid = pU == "1";
        var showStockGrid = await AppServices.AppSettingsRepository.GetValueAsync("ShowStockInBillingGrid");
        _showStockInBillingGrid = showStockGrid == "1";
        var barcodeDirect = await AppServices.AppSettingsRepository.GetValueAsync("BillingAddExactBarcodeMatchDirect");
        _addExactBarcodeMatchDirect = barcodeDirect != "0";
        _billingColWidths = await BillingGridColumnSettings.LoadWidthsAsync();
        var rcp = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnReceiptPreview");
        _printUnitOnReceiptPreview = rcp == "1";
        var prB = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnBillPrint");
        _printUnitOnBillPrint = prB == "1";
        var showName = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowName");
        _billingCustomerShowName = showName != "0";
        var showBlock = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowBlock");
        _billingCustomerShowBlock = showBlock != "0";
        var showMobile = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowMobile");
        _billingCustomerShowMobile = showMobile != "0";
        // Never leave billing with every billing-list summary segment hidden.
        if (!_billingCustomerShowName && !_billingCustomerShowBlock && !_billingCustomerShowMobile)
        {
            _billingCustomerShowName = _billingCustomerShowBlock = _billingCustomerShowMobile = true;
        }

        var printCust = await AppServices.AppSettingsRepository.GetValueAsync("PrintCustomerDetailsOnBill");
        // When this key is blank, it follows the stored BillingCustomerShowName value, which is
        // read again here. That means it takes the stored value, not the forced-on value set just
        // above.
        _printCustomerDetailsOnBill = string.IsNullOrWhiteSpace(printCust)
            ? (await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowName")) != "0"
            : printCust != "0";
        var prior = await AppServices.AppSettingsRepository.GetValueAsync("ShowCustomerPriorBalancePopup");
        _showCustomerPriorBalancePopup = prior != "0";
        var sig = await AppServices.AppSettingsRepository.GetValueAsync("SignatureImagePath");
        _signatureImagePath = sig?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(_signatureImagePath) && File.Exists(LocalDataPaths.SignaturePath))
            _signatureImagePath = LocalDataPaths.SignaturePath;
        _profileBankName = (await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankName"))?.Trim() ?? "";
        _profileBankIfsc = (await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankIfsc"))?.Trim() ?? "";
        _profileBankAccount = (await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankAccount"))?.Trim() ?? "";
        _profileBankHolder = (await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankHolderName"))?.Trim() ?? "";

        // The button may be null, so visibility is only set when it exists.
        if (btnWhatsApp != null)
        {
            btnWhatsApp.Visible = _showWhatsAppButton;
        }

        // Keep each billing tab collection aligned with settings immediately.
        foreach (var bts in _tabStates)
        {
            var grid = bts.Grid;
            if (grid == null) continue;
            ApplyBillingGridColumnModeFromSettings(grid);
            // Column visibility is applied immediately, while the width and order layout is queued
            // through RunOnUiWhenReady.
            RunOnUiWhenReady(() => ApplyBillingGridColumnLayout(grid));
        }

        // Runs after the show-name, show-block and show-mobile flags are final.
        ApplyCustomerComboPresentationAfterSettingsLoaded();
    }

    /// <summary>Which columns show and which price cells are editable, as the settings say.</summary>
    private void ApplyBillingGridColumnModeFromSettings(DataGridView grid)
    {
        // Only a text-box MRP column has its read-only state tied to the setting. The purchase
        // price column, when present, is made editable no matter what the settings say.
        if (grid.Columns["MRP"] is DataGridViewTextBoxColumn mrpCol)
            mrpCol.ReadOnly = !_allowMRPChange;
        if (grid.Columns["PurchasePrice"] != null)
        {
            grid.Columns["PurchasePrice"].Visible = _showPurchasePriceInBilling;
            grid.Columns["PurchasePrice"].ReadOnly = false;
        }

        if (grid.Columns["GstCgstPct"] != null)
            grid.Columns["GstCgstPct"].Visible = _showGstOnBilling;
        if (grid.Columns["GstSgstPct"] != null)
            grid.Columns["GstSgstPct"].Visible = _showGstOnBilling;
        if (grid.Columns["HsnCode"] != null)
            grid.Columns["HsnCode"].Visible = _showHsnOnBilling;
        if (grid.Columns["Unit"] != null)
            grid.Columns["Unit"].Visible = _printUnitOnBillingGrid;
        if (grid.Columns["Stock"] != null)
            grid.Columns["Stock"].Visible = _showStockInBillingGrid;
    }

    /// <summary>
    /// The flag stops re-entry, and it also tells OnBillingGridColumnResizedByUser to ignore the
    /// width changes made here. The finally resumes layout and clears the flag even if a step
    /// throws. An empty or disposed grid is skipped.
    /// </summary>
    private void ApplyBillingGridColumnLayout(DataGridView grid)
    {
        if (grid.Columns.Count == 0 || _applyingBillingGridColumnLayout || grid.IsDisposed) return;
        _applyingBillingGridColumnLayout = true;
        grid.SuspendLayout();

        try
        {
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // The stock column is ensured and the display order applied before widths, so the loop
            // below can size a column that was only just added.
            EnsureBillingGridStockColumn(grid);
            ApplyBillingGridDisplayOrder(grid);

            foreach (var def in BillingGridColumnSettings.Columns)
            {
                if (!grid.Columns.Contains(def.Key)) continue;
                var column = grid.Columns[def.Key];

                var w = BillingGridColumnSettings.GetWidth(_billingColWidths, def.Key);
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // Lowering MinimumWidth to the stored width lets a narrower stored width be
                // applied. For example, a default minimum of 80 with a stored 60 gives a minimum
                // and width of 60.
                column.MinimumWidth = Math.Min(def.DefaultMinWidth, w);
                column.Width = w;
                // FillWeight mirrors the width so the proportions still hold if fill sizing is
                // used.
                column.FillWeight = w;

                if (column is DataGridViewTextBoxColumn tbox && def.Key == "ProductName")
                    tbox.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            }

            // Barcode stays in the grid but is squeezed to 2 px, so it is present yet effectively
            // hidden.
            if (grid.Columns["Barcode"] is { } barcodeHidden)
            {
                barcodeHidden.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                barcodeHidden.MinimumWidth = 2;
                barcodeHidden.Width = 2;
                barcodeHidden.FillWeight = 1f;
            }

            if (grid.Columns["Act"] is { } actCol)
            {
                actCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                actCol.Resizable = DataGridViewTriState.False;
            }

            // Visibility is reapplied here because the stock column may have been created by
            // EnsureBillingGridStockColumn after the mode step ran.
            if (grid.Columns["Stock"] is { } stockDataCol)
            {
                stockDataCol.Visible = _showStockInBillingGrid;
            }
        }
        finally
        {
            grid.ResumeLayout(performLayout: true);
            _applyingBillingGridColumnLayout = false;
        }
    }

    /// <summary>
    /// Only visible columns are captured, each clamped to 30–500 px, so a 700 px column is stored
    /// as 500. Hidden columns keep whatever width was stored before.
    /// </summary>
    private void CaptureBillingGridColumnWidthsFromGrid(DataGridView grid)
    {
        foreach (var def in BillingGridColumnSettings.Columns)
        {
            if (!grid.Columns.Contains(def.Key)) continue;
            var column = grid.Columns[def.Key];
            if (!column.Visible) continue;
            _billingColWidths[def.Key] = Math.Clamp(column.Width, 30, 500);
        }
    }

    /// <summary>
    /// Width changes made by layout, on disposed grids, or before the handle exists are ignored.
    /// Off the UI thread the capture is marshalled with BeginInvoke; otherwise it goes through
    /// RunOnUiWhenReady.
    /// </summary>
    private void OnBillingGridColumnResizedByUser(DataGridView grid)
    {
        if (_applyingBillingGridColumnLayout || grid.IsDisposed)
            return;
        if (!grid.IsHandleCreated)
            return;
        if (grid.InvokeRequired)
        {
            grid.BeginInvoke(() => CaptureBillingGridColumnWidthsFromGrid(grid));
            return;
        }

        RunOnUiWhenReady(() => CaptureBillingGridColumnWidthsFromGrid(grid));
    }

    /// <summary>
    /// The reload task is started and discarded, so any failure inside it is not observed here.
    /// </summary>
    private void BillingGridColumnSettings_WidthsChangedFromSettings(object? sender, EventArgs e)
    {
        if (IsDisposed)
            return;

        RunOnUiWhenReady(() => _ = ReloadBillingColumnWidthsFromSettingsAsync());
    }
}
