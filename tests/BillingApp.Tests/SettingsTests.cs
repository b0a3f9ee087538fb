/*
 * Drives the settings, bill-number, profile, user-management and licence screens through their
 * named controls. Each test checks what a save leaves in the settings store, and how billing,
 * backup and the licence service then behave. This class's Open, used for forms with a Save
 * button, sets the WinForms context and then waits until Save is enabled. Save clears the status
 * label first, so its wait ends on the new message. The backup and licence tests start PortalStub
 * as the remote service.
 */
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The settings screens driven as a user would, on the test thread's message loop.</summary>
public class SettingsTests
{
    /// <summary>
    /// Reads the stored value through the repository on a pool thread and blocks for it.
    /// </summary>
    private static string Setting(string key) => Run(() => AppServices.AppSettingsRepository.GetValueAsync(key))!;

    /// <summary>Shows the form with a WinForms context (its async handlers resume on this thread) and waits for its stored values.</summary>
    private static T Open<T>(T form) where T : Form
    {
        // With this context installed, awaits in the form's load and click handlers post their
        // continuations back to this thread, where Until pumps them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        Until(() => Get<Button>(form, "btnSave").Enabled);
        return form;
    }

    private static void Save(Form form)
    {
        var status = Get<Label>(form, "lblStatus");
        // A form can still show a message from an earlier save; without clearing it, Until could
        // return at once.
        status.Text = "";
        Get<Button>(form, "btnSave").PerformClick();
        Until(() => status.Text != "");
    }

    [Fact]
    public void Settings_saved_are_what_billing_reads()
    {
        var milk = Run(CoreTests.SeedAsync).Milk;
        using var form = Open(new SettingsForm());
        // Starting values: round-off off and a Qty column 48 wide.
        Assert.False(Get<ToggleSwitch>(form, "RoundOffBillAmount").Checked);
        Assert.Equal(48, Get<NumericUpDown>(form, "BillingColWidth_Qty").Value);
        Get<ToggleSwitch>(form, "RoundOffBillAmount").Checked = true;
        Get<NumericUpDown>(form, "BillingColWidth_Qty").Value = 90;
        Save(form);
        Assert.Equal("Settings saved.", Get<Label>(form, "lblStatus").Text);

        // The billing grid's width loader must return the 90 just saved for Qty.
        Assert.Equal(90, Run(BillingGridColumnSettings.LoadWidthsAsync)["Qty"]);
        // Worked: with round-off on, a 60.40 bill paid with 60 is expected to be stored with a
        // final amount of 60 and status Paid.
        var id = Run(() => AppServices.BillingService.SaveInvoiceAsync(new Invoice
        {
            InvoiceNumber = "1", TotalAmount = 60.4m, FinalAmount = 60.4m, ActualPaid = 60, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now
        }, [CoreTests.Line(milk, 1)], null));
        var saved = Run(() => AppServices.InvoiceRepository.GetByIdAsync(id))!;
        Assert.Equal((60m, "Paid"), (saved.FinalAmount, saved.Status));
    }

    [Fact]
    public void Saving_settings_tells_the_main_window_about_navigation()
    {
        TestDb.Reset();
        using var form = Open(new SettingsForm());
        Assert.True(Get<ToggleSwitch>(form, "ShowDashboard").Checked);
        Get<ToggleSwitch>(form, "ShowDashboard").Checked = false;
        Get<ComboBox>(form, "HomeScreen").SelectedItem = "Billing";
        var raised = false;
        // The handler reads the stored value at the moment the event fires, so it proves the save
        // was written before the main window is told.
        EventHandler onSaved = (_, _) => raised = Setting("ShowDashboard") == "0";
        SettingsForm.NavigationSettingsSaved += onSaved;
        // The event is static, so the handler is removed in finally; it cannot then fire during
        // later tests, even if Save throws.
        try { Save(form); }
        finally { SettingsForm.NavigationSettingsSaved -= onSaved; }
        Assert.True(raised);
        Assert.Equal("Billing", Setting("HomeScreen"));
    }

    [Fact]
    public void Catalog_sync_without_the_online_licence_shows_the_services_answer()
    {
        TestDb.Reset();
        using var form = Open(new SettingsForm());
        var label = Get<Label>(form, "lblSync");
        Click(Field<Button>(form, "_btnSync"));
        // The first text starting with "Online" ends the wait. Pump then lets any queued progress
        // report land, so the assertion sees the final text.
        Until(() => label.Text.StartsWith("Online"));
        // The service's progress reports are posted; any still queued runs here.
        Pump(300);
        Assert.Equal("Online license settings are missing. Please set License Key and API Secret first.", label.Text);
    }

    [Fact]
    public void Next_bill_number_set_in_the_dialog_is_used_by_the_next_bill()
    {
        TestDb.Reset();
        using var form = Open(new BillNumberSettingsForm());
        var next = Get<NumericUpDown>(form, "numNext");
        // A fresh store holds no InvoiceNumberNext value, yet the dialog shows 1.
        Assert.Equal(1, next.Value);
        Assert.Equal("", Setting("InvoiceNumberNext"));
        next.Value = 500;
        Save(form);
        // Worked: setting the next number to 500 makes two consecutive requests return 500 and
        // then 501.
        Assert.Equal("500", Run(AppServices.BillingService.GetNextInvoiceNumberAsync));
        Assert.Equal("501", Run(AppServices.BillingService.GetNextInvoiceNumberAsync));
    }

    [Fact]
    public void Profile_bank_details_are_saved_for_the_tax_invoice()
    {
        TestDb.Reset();
        using var form = Open(new MyProfileForm());
        // A fresh database's default shop name; the backup test expects this same value back after
        // a restore.
        Assert.Equal("My Billing Store", Get<TextBox>(form, "ShopName").Text);
        (string Key, string Value)[] values =
        [
            ("ProfileBankName", "State Bank"), ("ProfileBankIfsc", "SBIN0001234"),
            ("ProfileBankAccount", "12345678901"), ("ProfileBankHolderName", "Ravi Stores")
        ];
        foreach (var (key, value) in values) Get<TextBox>(form, key).Text = value;
        Save(form);
        Assert.Equal("Profile saved.", Get<Label>(form, "lblStatus").Text);
        // Each field is stored under a settings key equal to its control's name.
        foreach (var (key, value) in values) Assert.Equal(value, Setting(key));

        // The billing screen puts them on the A4 tax invoice it builds.
        using var billing = TestUi.Open(new BillingForm(new User { UserId = 1, Username = "owner" }));
        // TestUi.Open is named explicitly, because this class's Open would wait for a btnSave. The
        // billing form is then awaited until its selected tab has a Tag and the customer list is
        // filled.
        var tabs = Get<TabControl>(billing, "tabsBilling");
        Until(() => tabs.SelectedTab?.Tag is not null && Get<ComboBox>(billing, "cmbCustomer").Items.Count > 0);
        // The private builder is invoked with invoice number 7, the current time, no items, the
        // selected tab's Tag and 0. Only the bank fields of its result are checked.
        var build = typeof(BillingForm).GetMethod("BuildCustomTaxInvoiceRequestAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var request = ((Task<BillingApp.Reports.CustomTaxInvoiceRequest>)build.Invoke(billing, ["7", DateTime.Now, new List<InvoiceItem>(), tabs.SelectedTab!.Tag, 0m])!);
        // Waiting with Until instead of reading Result keeps the message loop running. The
        // method's continuations are posted to this thread's WinForms context, so they need that
        // loop to finish.
        Until(() => request.IsCompleted);
        Assert.Equal("State Bank", request.Result.BankName);
        Assert.Equal("Ravi Stores", request.Result.BankHolderName);
        // The billing screen focuses its search box 300 ms after load; that runs while it is open,
        // not in a later test's message loop.
        Pump(400);
    }

    [Fact]
    public void Admin_is_approved_then_disabled()
    {
        TestDb.Reset();
        var id = Run(() => AppServices.UserRepository.InsertAsync(new User { Username = "clerk", PasswordHash = "x", CreatedDate = DateTime.Now }));
        // This form is shown directly rather than through Open, and its grid and buttons are found
        // by type and caption, not by name.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new UserManagementForm();
        form.Show();
        var grid = form.Controls.OfType<DataGridView>().Single();
        Button Button(string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);
        // Clerk re-reads the user on each call, so the waits below see what the grid's buttons
        // stored.
        User Clerk() => Run(() => AppServices.UserRepository.GetByIdAsync(id))!;

        Until(() => grid.Rows.Count == 1);
        Button("Approve").PerformClick();
        Until(() => Clerk().IsApproved);
        Until(() => (string)grid.Rows[0].Cells["Approved"].Value == "Yes");
        Button("Disable").PerformClick();
        Until(() => !Clerk().IsActive);
        // Disabling clears IsActive but must keep the approval.
        Assert.True(Clerk().IsApproved);
    }

    [Fact]
    public void Backup_is_uploaded_and_restores_the_database()
    {
        using var portal = PortalStub.Start();
        TestDb.Reset();
        // After sign-up, the uploaded copy is expected under the portal's backups folder for
        // PortalStub.License, with the local file's name.
        Run(async () => { await portal.SignUpAsync(); return 0; });
        var folder = Path.Combine(Path.GetTempPath(), "settings-backup-" + Guid.NewGuid().ToString("N"));
        var (ok, message, path) = Run(() => BackupService.BackupAsync(folder));
        Assert.True(ok, message);
        Assert.True(File.Exists(Path.Combine(portal.DataDir, "backups", PortalStub.License, Path.GetFileName(path))));

        Run(async () => { await AppServices.AppSettingsRepository.SetValueAsync("ShopName", "Changed later"); return 0; });
        // Restoring the file written before the change must bring back the default shop name.
        var (restored, restoreMessage) = BackupService.Restore(path!);
        Assert.True(restored, restoreMessage);
        Assert.Equal("My Billing Store", Setting("ShopName"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Licence_sync_is_refused_and_leaves_the_licence_as_it_was()
    {
        using var portal = PortalStub.Start();
        TestDb.Reset();
        AppLicense License() => Run(() => AppServices.LicenseService.GetCurrentLicenseAsync())!;
        Run(async () => { await AppServices.AppLicenseRepository.EnsureDefaultLicenseAsync(); return 0; });
        // The expiry date, trial flag and last-checked date are compared field by field after the
        // refused sync.
        var before = License();
        using var form = Open(new LicenseEditForm());
        Get<TextBox>(form, "LicenseServerBaseUrl").Text = portal.Url;
        Get<TextBox>(form, "LicenseSystemId").Text = "SYS-1";
        var status = Get<Label>(form, "lblStatus");
        Get<Button>(form, "btnSync").PerformClick();
        Until(() => status.Text.StartsWith("Not synced"));
        Assert.Equal("Not synced: License server returned an error.", status.Text);
        // The server URL typed in the form is saved even though the sync is refused.
        Assert.Equal(portal.Url, Setting("LicenseServerBaseUrl"));
        var after = License();
        Assert.Equal((before.ValidToDate, before.IsTrialExpired, before.LastCheckedDate), (after.ValidToDate, after.IsTrialExpired, after.LastCheckedDate));
    }
}
