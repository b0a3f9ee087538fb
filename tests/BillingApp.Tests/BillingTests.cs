/*
 * Drives the billing screen and the bill report through their real controls and events in UI
 * tests. Every test first seeds data with CoreTests.SeedAsync, then opens the form under a
 * WinForms synchronization context. It sets control values, calls the controls' protected event
 * methods by reflection, and waits on UI state with TestUi's Until and Pump. Results are checked
 * through the repositories and services in AppServices, or through the labels and grids the
 * cashier sees. Shared helpers add a milk line at 60 and a rice line at 400, hold and reset a
 * bill, and recall a held bill.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The billing screen and the bill report driven as a cashier would, on the test thread's message loop.</summary>
public class BillingTests
{
    /// <summary>
    /// Only UserId and Username are set; the forms receive this user as the logged-in cashier.
    /// </summary>
    private static readonly User Cashier = new() { UserId = 1, Username = "cashier" };

    /// <summary>Creates and shows the form with a WinForms context, so its async work resumes on this thread.</summary>
    private static T Open<T>(Func<T> create) where T : Form
    {
        // Set before the form is created, so awaits in the form's load and handlers resume on this
        // thread and Pump can run them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = create();
        form.Show();
        return form;
    }

    /// <summary>
    /// Depth-first, with each parent listed before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Searches all descendants by Name; First throws if none match.
    /// </summary>
    private static T Get<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).First();

    /// <summary>
    /// Matches on visible text and takes the first match in tree order.
    /// </summary>
    private static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    /// <summary>Raises a key press or a combo pick on a control, as the keyboard or mouse does.</summary>
    private static void Raise(Control c, string method, EventArgs e) =>
        c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(c, [e]);

    /// <summary>
    /// Customers filled in the combo mark the end of the form's async load.
    /// </summary>
    private static BillingForm OpenBilling()
    {
        var form = Open(() => new BillingForm(Cashier));
        Until(() => Get<ComboBox>(form, "cmbCustomer").Items.Count > 0);
        // Lets the screen's 300 ms focus timer run while it is open.
        Pump(400);
        return form;
    }

    /// <summary>
    /// The open bill lives on the selected tab, whose Tag carries that bill's state.
    /// </summary>
    private static TabPage Tab(BillingForm form) => Get<TabControl>(form, "tabsBilling").SelectedTab!;

    /// <summary>
    /// The first grid on the tab is the bill's line grid.
    /// </summary>
    private static DataGridView Grid(BillingForm form) => All(Tab(form)).OfType<DataGridView>().First();

    private static string Total(BillingForm form) => Get<Label>(form, "lblTotal").Text;

    /// <summary>Milk by its barcode and Enter, rice by name from the list and "Add to bill".</summary>
    private static void AddMilkAndRice(BillingForm form)
    {
        // The grid holds the price editor's box; the search box is the other one.
        var search = All(Tab(form)).OfType<TextBox>().Except(All(Grid(form))).Single();
        // Milk's barcode plus Enter adds it at 60.00.
        search.Text = "8901000000011";
        Raise(search, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Until(() => Grid(form).Rows.Count == 1 && Total(form) == "60.00");
        // Typing a name opens the suggestion list, which must hold only the rice entry before it
        // is added.
        search.Text = "Rice";
        var list = All(Tab(form)).OfType<ListBox>().First();
        Until(() => list.Visible && list.Items.Count == 1);
        Button(Tab(form), "Add to bill").PerformClick();
        // 60 + 400 = 460.00.
        Until(() => Grid(form).Rows.Count == 2 && Total(form) == "460.00");
    }

    /// <summary>
    /// Single throws if the tab ever has more than one text box outside the grid.
    /// </summary>
    private static TextBox Search(BillingForm form) => All(Tab(form)).OfType<TextBox>().Except(All(Grid(form)).OfType<TextBox>()).Single();

    private static void Scan(BillingForm form, string barcode)
    {
        Search(form).Text = barcode;
        Raise(Search(form), "OnKeyDown", new KeyEventArgs(Keys.Enter));
    }

    /// <summary>Oil (MRP 150, sold at 140) scanned onto a bill whose price list offers MRP and a custom rate.</summary>
    private static BillingForm OpenBillingWithOil()
    {
        // Seeds first, so the oil product is added on top of the standard data.
        Run(CoreTests.SeedAsync);
        Run(async () =>
        {
            // These settings put MRP and a custom rate into the line's price list, which the
            // price-editor tests rely on.
            await AppServices.AppSettingsRepository.SetValueAsync("AllowCustomSpecialPriceInBilling", "1");
            await AppServices.AppSettingsRepository.SetValueAsync("ShowMRPInBillingSpDropdown", "1");
            var catId = (await AppServices.CategoryRepository.GetAllAsync()).First().CategoryId;
            // The returned product id is not used; the product is found by its barcode.
            return await AppServices.ProductRepository.InsertAsync(new Product { BarcodeId = "8901000000035", ProductName = "Oil 1L", CategoryId = catId, MRP = 150, SellingPrice = 140, PurchasePrice = 120, StockQuantity = 50 });
        });
        var form = OpenBilling();
        Scan(form, "8901000000035");
        Until(() => Grid(form).Rows.Count == 1 && Total(form) == "140.00");
        return form;
    }

    /// <summary>Clicks the line's price cell and picks the MRP entry in the price editor's list.</summary>
    private static Forms.Controls.BillingSpEditorOverlay PickMrpPrice(BillingForm form)
    {
        var grid = Grid(form);
        // A click on the Sp cell of row 0 is what opens the price editor over the grid.
        Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(grid.Columns["Sp"]!.Index, 0));
        var editor = All(grid).OfType<Forms.Controls.BillingSpEditorOverlay>().Single();
        Until(() => editor.Visible);
        var list = editor.Controls.OfType<ComboBox>().Single();
        // Selects the entry keyed "mrp"; committing it is left to the caller.
        list.SelectedItem = list.Items.OfType<Forms.Controls.SpComboItem>().Single(i => i.Key == "mrp");
        return editor;
    }

    /// <summary>The Hold button's steps short of its "held" message box.</summary>
    private static void HoldAndReset(BillingForm form)
    {
        // The tab's Tag is the bill state object that BillingForm's private hold methods take.
        var state = Tab(form).Tag!;
        var grid = Grid(form);
        object Call(string name, params object[] args) =>
            typeof(BillingForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args)!;
        // Builds the snapshot the way the Hold button does, then stores it as held bill "HLD-1".
        var snapshot = JsonSerializer.Serialize(Call("BuildHoldSnapshot", state, grid));
        Run(() => AppServices.HoldBillRepository.UpsertHeldAsync(new HoldBill { HoldCode = "HLD-1", ItemCount = grid.Rows.Count, SnapshotJson = snapshot }));
        // The reset is async, so the helper waits both for the Task and for the grid to empty.
        var reset = (Task)Call("ResetCurrentBillToFreshAsync", state, grid);
        Until(() => reset.IsCompleted && grid.Rows.Count == 0);
    }

    /// <summary>Opens Recall and recalls the only held bill into the current tab.</summary>
    private static void RecallOnlyHeldBill(BillingForm form)
    {
        // Registered before the click, so the handler is in place when the Recall dialog appears,
        // and it waits until its grid shows the one held bill.
        WhenShown<RecallBillsForm>(d => All(d).OfType<DataGridView>().First().Rows.Count == 1, d =>
        {
            var held = All(d).OfType<DataGridView>().First();
            held.CurrentCell = held.Rows[0].Cells["HoldCode"];
            Button(d, "Recall").PerformClick();
        });
        Button(form, "Recall").PerformClick();
    }

    [Fact]
    public void Bill_found_by_barcode_and_name_with_customer_discount_and_part_payment_is_saved()
    {
        var (customerId, _, _) = Run(CoreTests.SeedAsync);
        using var form = OpenBilling();
        AddMilkAndRice(form);
        Get<Button>(form, "btnPrintIcon").PerformClick();

        // Ravi owes 100: the prior-balance dialog takes 50 of it with this bill.
        var answered = false;
        // Registered before the customer is picked, because that pick brings up the prior-balance
        // dialog.
        WhenShown<CustomerPriorBalanceForm>(_ => true, d =>
        {
            // Takes 50 of the customer's 100 owed with this bill.
            All(d).OfType<NumericUpDown>().First().Value = 50;
            d.AcceptButton.PerformClick();
            answered = true;
        });
        var customers = Get<ComboBox>(form, "cmbCustomer");
        customers.SelectedItem = customers.Items.OfType<Customer>().Single(c => c.CustomerId == customerId);
        Raise(customers, "OnSelectionChangeCommitted", EventArgs.Empty);
        // The tab being renamed after the customer shows the selection was applied.
        Until(() => answered && Tab(form).Text.StartsWith("Ravi"));
        Get<NumericUpDown>(form, "numDiscountValue").Value = 60;
        Get<NumericUpDown>(form, "numPaidValue").Value = 300;
        // 460 − 60 discount = 400.00.
        Assert.Equal("400.00", Get<Label>(form, "lblFinalAmount").Text);

        Get<Button>(form, "btnSavePrint").PerformClick();
        // A finished save clears the grid and re-enables the save button.
        Until(() => Grid(form).Rows.Count == 0 && Get<Button>(form, "btnSavePrint").Enabled);

        var invoice = Run(() => AppServices.InvoiceRepository.GetByInvoiceNumberAsync("1"))!;
        // The balance is 400 − 300 paid = 100, so the bill is on credit.
        Assert.Equal((customerId, 460m, 60m, 400m, 300m, 100m, true), (invoice.CustomerId!.Value, invoice.TotalAmount,
            invoice.DiscountAmount, invoice.FinalAmount, invoice.ActualPaid, invoice.BalanceAmount, invoice.IsCredit));
        // 100 owed − 50 repaid + 100 new balance = 150.
        Assert.Equal((50m, 150m), (invoice.PriorBalanceRepayment, invoice.CustomerBalanceAfterBill!.Value));
        var items = Run(() => AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(invoice.InvoiceId));
        Assert.Equal(["Milk 1L", "Rice 5kg"], items.Select(i => i.ProductName).OrderBy(n => n));
        Assert.Equal(150m, Run(() => AppServices.CustomerRepository.GetByIdAsync(customerId))!.AmountDue);
        // 460 - 60 at 15 rupees a point.
        Assert.Equal(26m, Run(() => AppServices.RewardPointsRepository.GetByCustomerIdAsync(customerId))!.PointsBalance);
        // The saved bill took number 1, so the next one is 2.
        Assert.Equal("2", Run(AppServices.BillingService.GetNextInvoiceNumberAsync));
    }

    [Fact]
    public void Saving_with_print_on_leaves_the_receipt_pdf()
    {
        Run(CoreTests.SeedAsync);
        var pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // PDFs already in the folder are left out, so only the receipt from this save is read.
        var before = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf").ToList() : [];
        using var form = OpenBilling();
        AddMilkAndRice(form);

        Get<Button>(form, "btnSavePrint").PerformClick();
        Until(() => Grid(form).Rows.Count == 0 && Get<Button>(form, "btnSavePrint").Enabled);

        string[] NewPdfs() => Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf").Except(before).ToArray() : [];
        // Waits, with 30 passed to Until, for a new non-empty PDF.
        Until(() => NewPdfs().Any(f => new FileInfo(f).Length > 0), 30);
        // pdftotext writes the PDF's text to standard output when given "-" as the output.
        var text = Process.Start(new ProcessStartInfo("pdftotext", $"\"{NewPdfs().Single()}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!
            .StandardOutput.ReadToEnd();
        Assert.Contains("Bill No: 1", text);
        Assert.Contains("460.00", text);
    }

    [Fact]
    public void Held_bill_recalled_into_the_tab_restores_its_lines()
    {
        var (_, milk, _) = Run(CoreTests.SeedAsync);
        using var form = OpenBilling();
        AddMilkAndRice(form);
        var grid = Grid(form);
        // Editing the Qty cell directly: 3 × 60 + 400 = 580.
        grid.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["ProductId"].Value == milk.ProductId).Cells["Qty"].Value = 3m;
        Until(() => Total(form) == "580.00");
        Get<NumericUpDown>(form, "numDiscountValue").Value = 30;
        Get<NumericUpDown>(form, "numPaidValue").Value = 500;

        HoldAndReset(form);

        RecallOnlyHeldBill(form);
        // The line total returning first does not mean the amounts below it have been refreshed
        // yet.
        Until(() => grid.Rows.Count == 2 && Total(form) == "580.00");
        // Work the recall queued (row refreshes) runs before the amounts are read.
        Pump(500);
        // Both the quantities and the line order come back as they were held.
        Assert.Equal(["3", "1"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Qty"].Value.ToString()));
        // 580 − 30 = 550.00, with paid 500 restored as well.
        Assert.Equal((30m, 500m, "550.00"), (Get<NumericUpDown>(form, "numDiscountValue").Value,
            Get<NumericUpDown>(form, "numPaidValue").Value, Get<Label>(form, "lblFinalAmount").Text));
    }

    [Fact]
    public void Bill_edited_from_the_report_is_saved_as_a_replacement_and_marks_the_original()
    {
        var (_, milk, rice) = Run(CoreTests.SeedAsync);
        // Bill 1 is saved straight through the service, with no customer.
        Run(() => AppServices.BillingService.SaveInvoiceAsync(
            new Invoice { InvoiceNumber = "1", TotalAmount = 460, FinalAmount = 460, ActualPaid = 460 },
            [CoreTests.Line(milk, 1), CoreTests.Line(rice, 1)], null));
        // An MDI shell is needed because Edit opens the billing screen as an MDI child, which the
        // test then finds among MdiChildren.
        using var shell = Open(() => new Form { IsMdiContainer = true });
        var report = new BillReportForm(Cashier) { MdiParent = shell };
        report.Show();
        var bills = Get<DataGridView>(report, "dgBills");
        Until(() => bills.Rows.Count == 1);

        // Edit on the only bill loads its two lines into a billing form.
        Get<Button>(report, "btnEdit").PerformClick();
        var billing = shell.MdiChildren.OfType<BillingForm>().Single();
        Until(() => Grid(billing).Rows.Count == 2 && Total(billing) == "460.00");
        // Rice at qty 2 gives 60 + 2 × 400 = 860.
        Grid(billing).Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["ProductId"].Value == rice.ProductId).Cells["Qty"].Value = 2m;
        Until(() => Total(billing) == "860.00");
        Get<Button>(billing, "btnPrintIcon").PerformClick();
        // Saving an edited bill asks for remarks in the "Edit bill" dialog, which this answer
        // fills in.
        WhenShown<Form>(f => f.Text == "Edit bill", d =>
        {
            All(d).OfType<TextBox>().First().Text = "Second rice bag";
            d.AcceptButton.PerformClick();
        });
        Get<Button>(billing, "btnSavePrint").PerformClick();
        Until(() => Grid(billing).Rows.Count == 0 && Get<Button>(billing, "btnSavePrint").Enabled);

        var original = Run(() => AppServices.InvoiceRepository.GetByInvoiceNumberAsync("1"))!;
        var replacement = Run(() => AppServices.InvoiceRepository.GetByInvoiceNumberAsync("2"))!;
        // The original keeps its number and points to its replacement, number 2.
        Assert.Equal(("Edited", "2"), (original.Status, original.SupersededByInvoiceNumber));
        Assert.Equal(("1", "Second rice bag", 860m), (replacement.ParentBillNumber, replacement.EditRemarks, replacement.FinalAmount));
    }

    [Fact]
    public void Bill_report_filters_by_credit_and_bill_number_with_count_and_sum()
    {
        var (customerId, milk, rice) = Run(CoreTests.SeedAsync);
        // Each bill takes the service's next number, so the three bills are 1, 2 and 3.
        async Task<int> SaveAsync(decimal paid, int? customer, params InvoiceItem[] items) =>
            await AppServices.BillingService.SaveInvoiceAsync(new Invoice
            {
                InvoiceNumber = await AppServices.BillingService.GetNextInvoiceNumberAsync(),
                TotalAmount = items.Sum(i => i.TotalAmount), FinalAmount = items.Sum(i => i.TotalAmount), ActualPaid = paid
            }, [.. items], customer);
        // Bills total 60, 400 and 120 = 580, and only bill 2 (400, paid 100) is part-paid.
        Run(() => SaveAsync(60, null, CoreTests.Line(milk, 1)));
        Run(() => SaveAsync(100, customerId, CoreTests.Line(rice, 1)));
        Run(() => SaveAsync(120, null, CoreTests.Line(milk, 2)));
        using var report = Open(() => new BillReportForm(Cashier));
        var summary = Get<Label>(report, "lblSummary");
        Until(() => summary.Text.StartsWith("Bills: 3 "));
        Assert.Contains("Total: ₹580.00", summary.Text);

        // Credit filter index 1 leaves only the part-paid bill 2.
        Get<ComboBox>(report, "cmbCredit").SelectedIndex = 1;
        Get<Button>(report, "btnSearch").PerformClick();
        Until(() => summary.Text.StartsWith("Bills: 1 "));
        Assert.Contains("Total: ₹400.00", summary.Text);
        Assert.Equal("Ravi", Get<DataGridView>(report, "dgBills").Rows[0].Cells["Customer"].Value);

        // Index 0 clears the credit filter, so only the bill number filters the next search.
        Get<ComboBox>(report, "cmbCredit").SelectedIndex = 0;
        Get<TextBox>(report, "txtBillNo").Text = "3";
        Get<Button>(report, "btnSearch").PerformClick();
        Until(() => summary.Text.StartsWith("Bills: 1 ") && summary.Text.Contains("₹120.00"));
    }

    [Fact]
    public void Held_bill_with_one_product_on_two_lines_is_recalled_as_two_lines()
    {
        var (_, milk, _) = Run(CoreTests.SeedAsync);
        // The same product appears twice, at a custom 55 and at MRP 60.
        var snapshot = $$"""{"Lines":[{"ProductId":{{milk.ProductId}},"Qty":2,"SpSelector":"custom","SpRate":55},{"ProductId":{{milk.ProductId}},"Qty":1,"SpSelector":"mrp","SpRate":60}]}""";
        Run(() => AppServices.HoldBillRepository.UpsertHeldAsync(new HoldBill { HoldCode = "HLD-1", ItemCount = 2, SnapshotJson = snapshot }));
        using var form = OpenBilling();

        RecallOnlyHeldBill(form);
        // 2 × 55 + 1 × 60 = 170.
        Until(() => Total(form) == "170.00");
        Pump(300);
        // The lines stay separate rather than merging into one qty-3 line.
        Assert.Equal(["2", "1"], Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Qty"].Value.ToString()));
        Assert.Equal("170.00", Total(form));
    }

    [Fact]
    public void Held_bill_recalled_keeps_its_redeemed_reward_points()
    {
        var (_, _, rice) = Run(CoreTests.SeedAsync);
        var meena = Run(async () =>
        {
            // A fresh customer, so earlier points do not affect the expected total of 40.
            var id = await AppServices.CustomerRepository.InsertAsync(new Customer { Name = "Meena", Phone = "9876500000", CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now });
            // 600 paid earns 40 points.
            await AppServices.BillingService.SaveInvoiceAsync(new Invoice { InvoiceNumber = "1", TotalAmount = 600, FinalAmount = 600, ActualPaid = 600 },
                [CoreTests.Line(rice, 1.5m)], id);
            return id;
        });
        using var form = OpenBilling();
        AddMilkAndRice(form);
        var customers = Get<ComboBox>(form, "cmbCustomer");
        customers.SelectedItem = customers.Items.OfType<Customer>().Single(c => c.CustomerId == meena);
        Raise(customers, "OnSelectionChangeCommitted", EventArgs.Empty);
        var points = Get<NumericUpDown>(form, "numRedeemPoints");
        // Maximum 40 shows the earned points have loaded for Meena.
        Until(() => Tab(form).Text.StartsWith("Meena") && points.Maximum == 40);
        points.Value = 10;
        var final = Get<Label>(form, "lblFinalAmount").Text;
        // Redeeming 10 points must move the final amount away from 460.00 for the recall check to
        // mean anything.
        Assert.NotEqual("460.00", final);
        HoldAndReset(form);

        RecallOnlyHeldBill(form);
        Until(() => Grid(form).Rows.Count == 2 && Total(form) == "460.00");
        Pump(300);
        // Both the redeemed points and the final amount come back on recall.
        Assert.Equal((10m, final), (points.Value, Get<Label>(form, "lblFinalAmount").Text));
    }

    [Fact]
    public void Rescanning_a_line_keeps_the_price_the_cashier_picked()
    {
        using var form = OpenBillingWithOil();
        var editor = PickMrpPrice(form);
        // Enter in the editor's text box commits the MRP pick, raising the line from 140 to 150.
        Raise(editor.Controls.OfType<TextBox>().Single(), "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Until(() => Total(form) == "150.00");

        Scan(form, "8901000000035");
        // Rescanning the same barcode raises the existing line's qty rather than adding a line.
        Until(() => Grid(form).Rows[0].Cells["Qty"].Value.ToString() == "2");
        Pump(300);
        // 2 × 150 = 300.00: the line kept MRP and did not fall back to 140.
        Assert.Equal("300.00", Total(form));
    }

    [Fact]
    public void Tab_on_the_price_list_commits_the_picked_price()
    {
        using var form = OpenBillingWithOil();
        var editor = PickMrpPrice(form);
        var list = editor.Controls.OfType<ComboBox>().Single();
        // 0x100 is the Win32 WM_KEYDOWN message, here carrying Tab, passed through the combo's key
        // preprocessing as the message loop would.
        var tab = Message.Create(list.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
        list.PreProcessControlMessage(ref tab);
        // The editor closes and the total shows MRP 150.
        Until(() => !editor.Visible && Total(form) == "150.00");
    }

    [Fact]
    public void Bill_with_a_flat_discount_reopens_in_amount_mode()
    {
        var (_, milk, rice) = Run(CoreTests.SeedAsync);
        // A flat 60 taken off 460 gives 400.
        Run(() => AppServices.BillingService.SaveInvoiceAsync(
            new Invoice { InvoiceNumber = "1", TotalAmount = 460, DiscountAmount = 60, FinalAmount = 400, ActualPaid = 400 },
            [CoreTests.Line(milk, 1), CoreTests.Line(rice, 1)], null));
        using var shell = Open(() => new Form { IsMdiContainer = true });
        var report = new BillReportForm(Cashier) { MdiParent = shell };
        report.Show();
        Until(() => Get<DataGridView>(report, "dgBills").Rows.Count == 1);

        Get<Button>(report, "btnEdit").PerformClick();
        var billing = shell.MdiChildren.OfType<BillingForm>().Single();
        Until(() => Grid(billing).Rows.Count == 2 && Get<Label>(billing, "lblFinalAmount").Text == "400.00");
        Pump(400);
        // Index 1 is the mode the test expects for a flat amount, with the amount 60 restored.
        Assert.Equal((1, 60m), (Get<ComboBox>(billing, "cmbDiscountMode").SelectedIndex, Get<NumericUpDown>(billing, "numDiscountValue").Value));
    }

    [Fact]
    public void Payment_mode_switched_off_elsewhere_drops_its_fee_from_the_open_bill()
    {
        Run(CoreTests.SeedAsync);
        using var form = OpenBilling();
        AddMilkAndRice(form);
        var modes = Get<ComboBox>(form, "cmbPaymentMode");
        var card = modes.Items.OfType<PaymentMode>().Single(m => m.Name == "Credit Card");
        modes.SelectedItem = card;
        Raise(modes, "OnSelectionChangeCommitted", EventArgs.Empty);
        // 460 plus a 9.20 card fee = 469.20.
        Until(() => Get<Label>(form, "lblFinalAmount").Text == "469.20");

        // The mode is switched off in the database, outside the open form.
        Run(async () => { await AppServices.PaymentModeRepository.SetActiveAsync(card.PaymentModeId, false); return 0; });
        // Activation is where the form re-reads payment modes, which drops the card fee.
        Raise(form, "OnActivated", EventArgs.Empty);
        Until(() => Get<Label>(form, "lblFinalAmount").Text == "460.00");
    }

    [Fact]
    public void Opening_the_customer_list_on_the_placeholder_lists_every_customer()
    {
        Run(CoreTests.SeedAsync);
        using var form = OpenBilling();
        var customers = Get<ComboBox>(form, "cmbCustomer");
        // Index 0 is the "Select" placeholder entry.
        customers.SelectedIndex = 0;
        Assert.Equal("Select", customers.Text);

        // Opening the drop-down on the placeholder must load the full customer list.
        Raise(customers, "OnDropDown", EventArgs.Empty);
        Pump(300);
        Assert.Contains("Ravi", customers.Items.OfType<Customer>().Select(c => c.Name));
    }

    [Fact]
    public void Holding_ctrl_down_is_not_a_double_tap()
    {
        Run(CoreTests.SeedAsync);
        using var form = OpenBilling();
        KeyEventArgs Press(string method)
        {
            // ControlKey with the Control modifier, as a real Ctrl press arrives.
            var e = new KeyEventArgs(Keys.ControlKey | Keys.Control);
            Raise(form, method, e);
            return e;
        }

        Press("OnKeyDown");
        // A second KeyDown with no KeyUp in between is auto-repeat, so it must not count as a
        // double tap.
        Assert.False(Press("OnKeyDown").Handled, "an auto-repeated Ctrl counted as a second tap");
        Press("OnKeyUp");
        // After KeyUp, the next KeyDown is a real second tap and is handled.
        Assert.True(Press("OnKeyDown").Handled, "a second quick tap no longer moves to the search box");
    }
}
