/*
 * Edits the shop's stored settings as a tabbed form. Every plain setting is registered once
 * through AddToggle, AddText, AddNumber or AddChoice, each adding a labelled control and a (key,
 * load, save) entry to _fields. LoadSettingsAsync reads every key through those load delegates,
 * corrects a few values that depend on other keys, fills the column widths and sync direction, and
 * only then enables Save. SaveAsync writes every field back as text, then the widths and
 * direction, and raises NavigationSettingsSaved. The catalog sync tab runs an on-demand or forced
 * sync with its progress shown in place.
 */
using System.Drawing.Printing;
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// The shop's settings: billing, GST/HSN, printing, UPI, reward points, products, navigation,
/// billing column widths and catalog sync. Each input is named after its AppSettings key.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>Raised after every save, so the main window re-reads ShowDashboard.</summary>
    public static event EventHandler? NavigationSettingsSaved;

    /// <summary>
    /// Entries are loaded and saved in the order the constructor registered them; each Load
    /// delegate receives the stored value trimmed, or "" when the key has none.
    /// </summary>
    private readonly List<(string Key, Action<string> Load, Func<string> Save)> _fields = new();
    /// <summary>
    /// Keyed by each column's Key, while each box is named with that column's SettingKey.
    /// </summary>
    private readonly Dictionary<string, NumericUpDown> _widths = new();
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Save starts disabled and is enabled only at the end of LoadSettingsAsync, so it cannot write
    /// the controls' initial values over stored settings before they have loaded.
    /// </summary>
    private readonly Button _btnSave = new() { Name = "btnSave", Text = "Save", Width = 110, Height = 32, Enabled = false };
    private readonly Label _lblStatus = new() { Name = "lblStatus", AutoSize = true, Padding = new Padding(8, 8, 0, 0) };
    private readonly ComboBox _cmbDirection = new() { Name = "CatalogSyncDirection", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly Label _lblSummary = new() { AutoSize = true };
    private readonly ProgressBar _syncBar = new() { Width = 300, Height = 20 };
    private readonly Label _lblSync = new() { Name = "lblSync", AutoSize = true, MaximumSize = new Size(420, 0) };
    private readonly Button _btnSync = new() { Text = "Sync now", Width = 130, Height = 30 };
    private readonly Button _btnForce = new() { Text = "Force replicate to server", Width = 200, Height = 30 };
    /// <summary>
    /// Kept so LoadSettingsAsync can overwrite what the generic load gave them with values that
    /// fall back on other keys.
    /// </summary>
    private ToggleSwitch _printPaidBalance = null!, _printCustomer = null!;

    public SettingsForm()
    {
        Text = "Settings";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 600);
        UITheme.ApplyForm(this);

        var p = Page("Billing");
        AddToggle(p, "AllowMRPChangeInBilling", "Allow MRP change in billing");
        AddToggle(p, "AllowSellingPriceChangeInBilling", "Allow selling price change in billing");
        AddToggle(p, "ShowPurchasePriceInBilling", "Show purchase price in billing");
        AddToggle(p, "RoundOffBillAmount", "Round off bill amount");
        AddToggle(p, "AllowCustomSpecialPriceInBilling", "Allow custom special price", onUnlessZero: true);
        AddToggle(p, "ShowMRPInBillingSpDropdown", "Show MRP in special price list", onUnlessZero: true);
        AddNumber(p, "BillingSearchSuggestionVisibleRows", "Search suggestion rows", 5, 50, 20);
        AddChoice(p, "BillShareMode", "Bill share mode", "Print",
            "Print", "WhatsApp", "SMS", "SMS_WhatsApp", "Print_WhatsApp", "Print_SMS", "Print_SMS_WhatsApp");
        AddToggle(p, "ShowWhatsAppInBilling", "Show WhatsApp button", onUnlessZero: true);
        AddToggle(p, "UseCustomTaxInvoice", "Print A4 tax invoice instead of receipt");
        AddNumber(p, "InvoiceDueDays", "Invoice due days", 1, 365, 30);
        AddToggle(p, "ShowStockInBillingGrid", "Show stock in billing grid");
        AddToggle(p, "PrintUnitOnBillingGrid", "Show unit in billing grid");
        AddToggle(p, "BillingAddExactBarcodeMatchDirect", "Add exact barcode match directly", onUnlessZero: true);
        AddToggle(p, "BillingCustomerShowName", "Customer list: show name", onUnlessZero: true);
        AddToggle(p, "BillingCustomerShowBlock", "Customer list: show block", onUnlessZero: true);
        AddToggle(p, "BillingCustomerShowMobile", "Customer list: show mobile", onUnlessZero: true);
        AddToggle(p, "ShowCustomerPriorBalancePopup", "Show customer prior balance popup", onUnlessZero: true);
        AddToggle(p, "DefaultSaveAndPrint", "Save and print by default");
        AddToggle(p, "SendBillWhatsApp", "Send bill on WhatsApp");
        AddToggle(p, "EnableMilkCoupons", "Enable milk coupons");

        p = Page("GST / HSN");
        AddToggle(p, "GSTIncludeInCalculations", "Include GST in calculations");
        AddToggle(p, "ShowGSTOnBilling", "Show GST on billing");
        AddToggle(p, "ShowGSTOnInvoice", "Show GST on invoice");
        AddToggle(p, "ShowHSNOnBilling", "Show HSN on billing");
        AddToggle(p, "ShowHSNOnInvoice", "Show HSN on invoice");
        AddToggle(p, "ShowGSTOnProductScreen", "Show GST on product screen");
        AddToggle(p, "ShowHSNOnProductScreen", "Show HSN on product screen");

        p = Page("Printing");
        // A blank first entry lets a printer choice mean the default printer; a stored printer
        // name that is not installed loads as that blank.
        var printers = new[] { "" }.Concat(PrinterSettings.InstalledPrinters.Cast<string>()).ToArray();
        AddChoice(p, "BillingPrinterName", "Bill printer (blank: default)", "", printers);
        AddChoice(p, "BarcodePrinterName", "Barcode printer (blank: default)", "", printers);
        _printPaidBalance = AddToggle(p, BillPrintSettingsHelper.PrintPaidBalanceOnBillKey, "Print paid and balance on bill");
        _printCustomer = AddToggle(p, "PrintCustomerDetailsOnBill", "Print customer details on bill");
        AddToggle(p, "PrintUnitOnReceiptPreview", "Print unit on receipt preview");
        AddToggle(p, "PrintUnitOnBillPrint", "Print unit on bill");
        AddToggle(p, "PrintShopLogoOnBill", "Print shop logo on bill");
        AddToggle(p, "PrintShopQrOnBill", "Print shop QR code on bill");
        AddNumber(p, "ThermalLogoScalePercent", "Receipt logo size %", 10, 300, 100);
        AddNumber(p, "ThermalQrScalePercent", "Receipt QR size %", 10, 300, 100);
        AddNumber(p, "ThermalTotalPayableLabelFontPt", "Total payable label font (pt)", 6, 24, 9, 1);
        AddNumber(p, "ThermalTotalPayableAmountFontPt", "Total payable amount font (pt)", 6, 24, 9, 1);

        p = Page("UPI");
        AddToggle(p, "UseGeneratedUpiQrOnBill", "Print generated UPI QR on bill");
        AddToggle(p, "UpiQrIncludePayableAmount", "Include payable amount in UPI QR");
        AddText(p, "UpiId", "UPI ID");
        AddText(p, "UpiPayeeName", "UPI payee name");

        p = Page("Reward points");
        AddNumber(p, "RewardPointsPerHundred", "Points earned per ₹100", 0, 100000, 1, 2);
        AddNumber(p, "RewardAmountFor100Points", "Bill amount for 100 points", 1, 10000000, 1500, 2);
        AddNumber(p, "RewardPointsRedeemPerRupee", "Points redeemed per ₹1", 1, 100000, 100, 2);
        AddNumber(p, "RewardPointsMaxRedeemPercent", "Max redeem % of bill", 1, 100, 100, 2);
        AddToggle(p, "RewardPointsAwardOnPaidOnly", "Award points on paid bills only");

        p = Page("Products");
        AddChoice(p, "ProductListBarcodeDisplayMode", "Barcode display in product list", "Image", "Image", "Number");
        AddToggle(p, "ShowUnitInBarcodeSticker", "Show unit on barcode sticker");

        p = Page("Navigation");
        AddToggle(p, "ShowDashboard", "Show Dashboard in the menu", onUnlessZero: true);
        AddChoice(p, "HomeScreen", "Home screen", "Dashboard", "Dashboard", "Billing", "Customers", "Products", "BillReports");

        p = Page("Billing columns");
        foreach (var c in BillingGridColumnSettings.Columns)
            AddRow(p, c.DisplayName + " width", _widths[c.Key] = new NumericUpDown { Name = c.SettingKey, Minimum = 30, Maximum = 500, Width = 90 });

        p = Page("Catalog sync");
        _cmbDirection.Items.AddRange(new object[] { "Both ways", "This POS to server", "Server to this POS" });
        // The direction is read and written through the catalog sync service, not through _fields,
        // and only changes when Save is pressed.
        AddRow(p, "Direction (used after Save)", _cmbDirection);
        AddToggle(p, "CatalogSyncImmediate", "Upload catalog edits as they happen");
        AddRow(p, "This POS", _lblSummary);
        var syncButtons = new FlowLayoutPanel { AutoSize = true };
        syncButtons.Controls.AddRange(new Control[] { _btnSync, _btnForce });
        AddRow(p, "", syncButtons);
        AddRow(p, "", _syncBar);
        AddRow(p, "", _lblSync);
        UITheme.ApplyPrimaryButton(_btnSync);
        ManagementScreenTheme.StyleDangerButton(_btnForce);
        _btnSync.Click += async (_, _) => await RunSyncAsync(force: false);
        _btnForce.Click += async (_, _) => await RunSyncAsync(force: true);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8, 6, 8, 6) };
        bottom.Controls.Add(_btnSave);
        bottom.Controls.Add(_lblStatus);
        UITheme.ApplySuccessButton(_btnSave);
        _btnSave.Click += async (_, _) => await SaveAsync();
        Controls.Add(_tabs);
        Controls.Add(bottom);
        ManagementScreenTheme.Apply(this);
        Load += async (_, _) => await LoadSettingsAsync();
    }

    private TableLayoutPanel Page(string title)
    {
        // The page scrolls while the table, docked to the top and auto-sized, grows with each row
        // added.
        var page = new TabPage(title) { BackColor = UITheme.PanelBackColor, AutoScroll = true };
        // With two columns, each AddRow call fills one row, label left and input right; an empty
        // label places a control under the inputs.
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        page.Controls.Add(table);
        _tabs.TabPages.Add(page);
        return table;
    }

    private static void AddRow(TableLayoutPanel table, string label, Control input)
    {
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        table.Controls.Add(input);
    }

    /// <summary>"==1" keys are on only for "1"; "!=0" keys (onUnlessZero) are on unless "0". Saved as "1"/"0".</summary>
    private ToggleSwitch AddToggle(TableLayoutPanel table, string key, string label, bool onUnlessZero = false)
    {
        var toggle = new ToggleSwitch { Name = key, Width = 60, Height = 28 };
        AddRow(table, label, toggle);
        // Save always writes "1" or "0". For example a stored "" loads as on for an onUnlessZero
        // key but off for the others, and "true" loads as off unless onUnlessZero is set.
        _fields.Add((key, raw => toggle.Checked = onUnlessZero ? raw != "0" : raw == "1", () => toggle.Checked ? "1" : "0"));
        return toggle;
    }

    /// <summary>
    /// The saved text is trimmed, so surrounding spaces are not stored.
    /// </summary>
    private void AddText(TableLayoutPanel table, string key, string label)
    {
        var box = new TextBox { Name = key, Width = 300 };
        AddRow(table, label, box);
        // A missing key reads as "0", which shows as blank.
        _fields.Add((key, raw => box.Text = raw == "0" ? "" : raw, () => box.Text.Trim()));
    }

    private void AddNumber(TableLayoutPanel table, string key, string label, decimal min, decimal max, decimal def, int decimals = 0)
    {
        var num = new NumericUpDown { Name = key, Minimum = min, Maximum = max, DecimalPlaces = decimals, Width = 120 };
        AddRow(table, label, num);
        // Stored text is parsed with the invariant culture and clamped into range; text that does
        // not parse, including "" for a missing key, loads the default. For example a max redeem
        // percent of "150" loads as 100, and "2,000" for the 100-point bill amount fails to parse,
        // since Float allows no group separators, and loads as 1500. Saving writes a '.' decimal
        // point whatever the machine's culture.
        _fields.Add((key,
            raw => num.Value = decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Math.Clamp(v, min, max) : def,
            () => num.Value.ToString(CultureInfo.InvariantCulture)));
    }

    private void AddChoice(TableLayoutPanel table, string key, string label, string def, params string[] options)
    {
        var combo = new ComboBox { Name = key, DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        combo.Items.AddRange(options);
        AddRow(table, label, combo);
        // A stored value that is not among the options, such as an uninstalled printer or an
        // unknown home screen, shows the default; with nothing selected the default is saved.
        _fields.Add((key, raw => combo.SelectedItem = options.Contains(raw) ? raw : def, () => combo.SelectedItem as string ?? def));
    }

    private async Task LoadSettingsAsync()
    {
        var repo = AppServices.AppSettingsRepository;
        foreach (var (key, load, _) in _fields)
            load((await repo.GetValueAsync(key))?.Trim() ?? "");
        // These two follow other keys when blank, as the billing screen reads them.
        _printPaidBalance.Checked = await BillPrintSettingsHelper.GetPrintPaidBalanceOnBillAsync(repo);
        // A blank or missing value follows the customer-name toggle; otherwise any value but "0"
        // is on, unlike the "==1" load this toggle got first.
        var printCustomer = await repo.GetValueAsync("PrintCustomerDetailsOnBill");
        _printCustomer.Checked = string.IsNullOrWhiteSpace(printCustomer)
            ? await repo.GetValueAsync("BillingCustomerShowName") != "0"
            : printCustomer != "0";
        // The billing screen shows all three customer parts when all are off.
        var customerParts = new[] { "BillingCustomerShowName", "BillingCustomerShowBlock", "BillingCustomerShowMobile" }
            .Select(k => (ToggleSwitch)Controls.Find(k, true)[0]).ToList();
        // Controls.Find searches nested controls by Name, which AddToggle sets to the key. Turning
        // all three on here means a later Save stores "1" for each.
        if (customerParts.All(t => !t.Checked)) customerParts.ForEach(t => t.Checked = true);
        // Width entries come keyed the same way as _widths.
        foreach (var (key, width) in await BillingGridColumnSettings.LoadWidthsAsync())
            _widths[key].Value = width;
        // Index order matches the items added in the constructor and the reverse mapping in
        // SaveAsync; any other direction shows as Both ways.
        _cmbDirection.SelectedIndex = await AppServices.CatalogSyncService.GetDirectionAsync() switch
        {
            CatalogSyncDirection.LocalToServer => 1,
            CatalogSyncDirection.ServerToLocal => 2,
            _ => 0
        };
        await ShowSummaryAsync();
        _btnSave.Enabled = true;
    }

    private async Task ShowSummaryAsync()
    {
        var s = await AppServices.CatalogSyncService.GetLocalCatalogSummaryAsync();
        _lblSummary.Text = $"{s.Categories} categories, {s.Products} products, {s.SpecialPriceTypes} special price types, {s.ProductSpecialPrices} special prices";
    }

    private async Task SaveAsync()
    {
        // Disabled during the save so a second click cannot start overlapping writes; finally
        // re-enables it whether or not the save succeeded.
        _btnSave.Enabled = false;
        try
        {
            // Keys are written one at a time, so if one write throws, keys written before it stay
            // saved and the widths, direction and event are skipped.
            foreach (var (key, _, save) in _fields)
                await AppServices.AppSettingsRepository.SetValueAsync(key, save());
            await BillingGridColumnSettings.SaveWidthsAsync(_widths.ToDictionary(w => w.Key, w => (int)w.Value.Value));
            BillingGridColumnSettings.NotifyWidthsChangedFromSettings();
            await AppServices.CatalogSyncService.SetDirectionAsync(_cmbDirection.SelectedIndex switch
            {
                1 => CatalogSyncDirection.LocalToServer,
                2 => CatalogSyncDirection.ServerToLocal,
                _ => CatalogSyncDirection.BiDirectional
            });
            _lblStatus.Text = "Settings saved.";
            // Reached only when every write above has completed without throwing.
            NavigationSettingsSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Error("Settings save failed", ex);
            _lblStatus.Text = "Save failed: " + ex.Message;
        }
        finally { _btnSave.Enabled = true; }
    }

    private async Task RunSyncAsync(bool force)
    {
        // A forced replicate first asks the service whether this installation may replace the
        // server catalog, and stops with its error text, or a fixed message, if not.
        if (force)
        {
            var options = await AppServices.CatalogSyncService.GetInstallationSyncOptionsAsync();
            if (!options.AllowReplaceServerCatalog)
            {
                _lblSync.Text = options.Error ?? "The server does not allow replacing its catalog from this POS.";
                return;
            }
            // No is the default button, so pressing Enter does not confirm; any warning from the
            // service is added below the question.
            if (MessageBox.Show(this, "Replace the server catalog with this POS's catalog?" + (options.Warning is { } w ? "\n\n" + w : ""),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }

        // Both buttons stay off for the run so the two sync kinds cannot overlap; the early
        // returns above come before this, so they need no re-enable.
        _btnSync.Enabled = _btnForce.Enabled = false;
        // Reports are posted, so one can arrive after the result; those are dropped.
        var done = false;
        // Created on the UI thread, Progress posts each report back to it, where the percent is
        // clamped to the bar's 0 to 100 range, so 120 shows as 100.
        var progress = new Progress<CatalogSyncProgress>(p =>
        {
            if (done) return;
            _syncBar.Value = Math.Clamp(p.Percent, 0, 100);
            _lblSync.Text = p.Message;
        });
        try
        {
            var result = force
                ? await AppServices.CatalogSyncService.RunForceReplicateToServerAsync(progress)
                : await AppServices.CatalogSyncService.RunOnDemandSyncAsync(progress);
            done = true;
            // The report path line is added only when the result carries a report with a saved
            // local path; the summary is then reread to show the counts after the sync.
            _lblSync.Text = result.Message + (result.Report?.SavedLocalPath is { } path ? "\nReport: " + path : "");
            await ShowSummaryAsync();
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog sync failed", ex);
            _lblSync.Text = "Sync failed: " + ex.Message;
        }
        finally { _btnSync.Enabled = _btnForce.Enabled = true; }
    }
}
