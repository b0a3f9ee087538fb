/*
 * Drives the master screens the way a user would: it sets control values and clicks buttons, polls
 * with Until until the grid shows the change, then reads the repositories through AppServices to
 * check what was stored. A dialog that a click opens is answered by a WhenShown handler, and that
 * handler is always registered before the click that opens it. Each test starts from a reset or
 * seeded database and closes its form at the end. Controls are found by name where the form names
 * them, otherwise by type and position.
 */
using System.Reflection;
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.TestUi;

namespace BillingApp.Tests;

/// <summary>The master screens driven as a user would, on the test thread's message loop.</summary>
public class MastersTests
{
    /// <summary>A mouse click on a grid cell, as the grid raises it.</summary>
    private static void ClickCell(DataGridView grid, string column, int row) =>
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, [new DataGridViewCellEventArgs(grid.Columns[column].Index, row)]);

    /// <summary>
    /// Reads one column's values in row order as strings, with null cells turned into "", so a test
    /// can compare the shown names or find a row's index by name.
    /// </summary>
    private static List<string> Column(DataGridView grid, string column) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value?.ToString() ?? "").ToList();

    [Fact]
    public void Customer_added_found_due_set_and_history_shown()
    {
        Run(CoreTests.SeedAsync);
        var form = Open(new CustomerForm());
        var grid = Get<DataGridView>(form, "dgCustomers");
        // The seeded database holds one customer, so one row means the load has finished and a
        // second row can only be the added customer.
        Until(() => grid.Rows.Count == 1);
        // The edit dialog is filled by position: the first text box on its first container takes
        // the name and the second takes the phone number, and its accept button then saves.
        WhenShown<CustomerEditForm>(_ => true, d =>
        {
            var boxes = d.Controls[0].Controls.OfType<TextBox>().ToList();
            boxes[0].Text = "Asha";
            boxes[1].Text = "9000000001";
            d.AcceptButton.PerformClick();
        });
        Get<Button>(form, "btnAdd").PerformClick();
        Until(() => grid.Rows.Count == 2);

        // Typing the phone number filters the grid and fills the history label, so the wait covers
        // both before the due is set for the selected customer.
        Get<TextBox>(form, "txtSearch").Text = "9000000001";
        Until(() => Column(grid, "CustName").SequenceEqual(["Asha"]) && Get<Label>(form, "lblHistory").Text.Contains("Asha"));
        // Asha starts with nothing due, so setting 250 logs one history row whose change is 250
        // (250 minus 0) and whose balance afterwards is also 250, as the repository check below
        // confirms.
        Get<NumericUpDown>(form, "numDue").Value = 250;
        Get<Button>(form, "btnSetDue").PerformClick();
        var history = Get<DataGridView>(form, "dgHistory");
        Until(() => history.Rows.Count == 1);

        // The history grid holds the balance as text with two decimals, so it is compared with the
        // string "250.00" and not with a decimal.
        Assert.Equal("250.00", history.Rows[0].Cells["BalanceAfter"].Value);
        var asha = Run(() => AppServices.CustomerRepository.SearchAsync("Asha")).Single();
        Assert.Equal(250m, asha.AmountDue);
        var logged = Run(() => AppServices.CustomerAmountDueHistoryRepository.GetByCustomerIdAsync(asha.CustomerId)).Single();
        Assert.Equal((250m, 250m), (logged.ChangeAmount, logged.BalanceAfter));
        form.Close();
    }

    [Fact]
    public void Category_added_and_renamed()
    {
        Run(CoreTests.SeedAsync);
        var form = Open(new CategoryForm());
        var grid = Get<DataGridView>(form, "dgCategories");
        // One seeded category (Grocery) is shown, and a second row means Snacks was added.
        Until(() => grid.Rows.Count == 1);
        var name = Get<TextBox>(form, "txtName");
        name.Text = "Snacks";
        Get<Button>(form, "btnAdd").PerformClick();
        Until(() => grid.Rows.Count == 2);
        // The rename applies to the row that is current in the grid; the final names show that
        // this was the new Snacks row and that Grocery was left alone.
        name.Text = "Namkeen";
        Get<Button>(form, "btnRename").PerformClick();
        Until(() => Column(grid, "CategoryName").Contains("Namkeen"));

        var names = Run(() => AppServices.CategoryRepository.GetAllAsync()).Select(c => c.CategoryName);
        Assert.Equal(["Grocery", "Namkeen"], names);
        form.Close();
    }

    [Fact]
    public void Payment_mode_added_and_deactivated_is_no_longer_offered()
    {
        TestDb.Reset();
        var form = Open(new PaymentModeForm());
        var grid = Get<DataGridView>(form, "dgModes");
        // A reset database already holds some payment modes, so their count is taken first instead
        // of being assumed.
        Until(() => grid.Rows.Count > 0);
        var seeded = grid.Rows.Count;
        Get<TextBox>(form, "txtName").Text = "UPI";
        Get<NumericUpDown>(form, "numFee").Value = 1.5m;
        Get<Button>(form, "btnAdd").PerformClick();
        Until(() => grid.Rows.Count == seeded + 1);
        Assert.Contains("UPI", Run(() => AppServices.PaymentModeRepository.GetActiveOrderedAsync()).Select(m => m.Name));

        // The active button acts on the current row, which the wait below expects to be UPI, now
        // shown with the text "No".
        Get<Button>(form, "btnActive").PerformClick();
        Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells["ModeName"].Value == "UPI" && (string)r.Cells["IsActive"].Value == "No"));

        Assert.DoesNotContain("UPI", Run(() => AppServices.PaymentModeRepository.GetActiveOrderedAsync()).Select(m => m.Name));
        // Deactivating only hides the mode from the active list: it is still found among all modes
        // with its 1.5 fee.
        var upi = Run(() => AppServices.PaymentModeRepository.GetAllOrderedAsync()).Single(m => m.Name == "UPI");
        Assert.Equal(1.5m, upi.FeePercent);
        form.Close();
    }

    [Fact]
    public void Unit_added_and_a_duplicate_code_refused()
    {
        TestDb.Reset();
        var form = Open(new UnitsForm());
        var grid = form.Controls.OfType<DataGridView>().Single();
        // More than one row means the units from the reset database have loaded.
        Until(() => grid.Rows.Count > 1);
        // Registers the dialog handler and then clicks the edit cell of row 0, which opens an
        // AddMeasureUnitForm here. The handler has to come first so that it runs when the modal
        // dialog is shown.
        void AddUnit(Action<AddMeasureUnitForm> fill)
        {
            WhenShown(_ => true, fill);
            ClickCell(grid, "ColEdit", 0);
        }

        AddUnit(d =>
        {
            Get<TextBox>(d, "txtCode").Text = "doz";
            Get<TextBox>(d, "txtName").Text = "Dozen";
            Get<Button>(d, "btnOk").PerformClick();
        });
        // The code was typed as "doz" and is shown as "DOZ", so the second attempt below, typed as
        // "DOZ", is refused as the same code.
        Until(() => Column(grid, "Code").Contains("DOZ"));

        // The refusal text is captured inside the handler because the dialog is cancelled and
        // closed before the assertion runs.
        var refusal = "";
        AddUnit(d =>
        {
            Get<TextBox>(d, "txtCode").Text = "DOZ";
            Get<Button>(d, "btnOk").PerformClick();
            var error = Get<Label>(d, "lblError");
            // The error label fills only after OK is handled, so the handler waits for text before
            // it reads the label and cancels.
            Until(() => error.Text != "");
            refusal = error.Text;
            Get<Button>(d, "btnCancel").PerformClick();
        });

        Assert.Contains("already exists", refusal);
        // Only one DOZ unit is stored, so the refused attempt wrote nothing.
        Assert.Single(Run(() => AppServices.MeasureUnitRepository.GetAllOrderedAsync()), u => u.Code == "DOZ");
        form.Close();
    }

    [Fact]
    public void Product_added_and_its_sticker_printed_to_the_pdf_printer()
    {
        Run(CoreTests.SeedAsync);
        var form = Open(new ProductForm());
        var grid = form.Controls.OfType<DataGridView>().Single();
        // There are three grid rows for the two seeded products; clicking the edit cell of row 0
        // below opens a new-product dialog.
        Until(() => grid.Rows.Count == 3);
        WhenShown<ProductEditForm>(_ => true, d =>
        {
            var category = d.Controls.OfType<ComboBox>().First();
            // The category combo is filled after the dialog opens, so the dialog is not saved
            // until a category is selected.
            Until(() => category.SelectedValue != null);
            var boxes = d.Controls.OfType<TextBox>().ToList();
            // The text boxes are filled by position: barcode first, then name. The first numeric
            // box is the MRP, which the check on MRP = 45 confirms.
            boxes[0].Text = "8901000000035";
            boxes[1].Text = "Sticker Soap";
            d.Controls.OfType<NumericUpDown>().First().Value = 45;
            d.AcceptButton.PerformClick();
        });
        ClickCell(grid, "ColEdit", 0);
        Until(() => Column(grid, "ProductName").Contains("Sticker Soap"));
        Assert.Equal(45m, Run(() => AppServices.ProductRepository.GetByBarcodeAsync("8901000000035"))!.MRP);

        // The CUPS printer PDF (the default) writes each job to ~/PDF; a sticker row page is 102 x 25 mm.
        var pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // The start time is taken one second early so that a PDF stamped within the current second
        // still counts as new.
        var start = DateTime.Now.AddSeconds(-1);
        // 102 mm × 72 / 25.4 ≈ 289 pt and 25 mm ≈ 70.9 pt, which appears as 70 in the page box, so
        // this MediaBox marks a sticker page.
        bool StickerPdfAppeared() => Directory.Exists(pdfDir) && new DirectoryInfo(pdfDir).GetFiles("*.pdf")
            .Any(f => f.LastWriteTime >= start && File.ReadAllText(f.FullName).Contains("/MediaBox [0 0 289 70]"));
        WhenShown<StickerPreviewForm>(_ => true, d => d.AcceptButton.PerformClick());
        // The new product's row is found by its name, because its position among the rows is not
        // fixed.
        ClickCell(grid, "ColBarcodePreview", Column(grid, "ProductName").IndexOf("Sticker Soap"));
        // The PDF is written by the print system outside the process, so the wait allows up to 60
        // seconds.
        Until(StickerPdfAppeared, seconds: 60);
        form.Close();
    }

    [Fact]
    public void Delete_in_the_product_search_box_is_left_to_the_box()
    {
        Run(CoreTests.SeedAsync);
        var form = Open(new ProductForm());
        var grid = form.Controls.OfType<DataGridView>().Single();
        Until(() => grid.Rows.Count == 3);
        var search = Field<TextBox>(form, "txtSearch");
        search.Text = "Milk";
        // "Milk" leaves two rows; a product row is then made current so that a Delete reaching the
        // grid would have a product to act on.
        Until(() => grid.Rows.Count == 2);
        grid.CurrentCell = grid.Rows[1].Cells["ProductName"];
        search.Focus();
        Until(() => search.Focused);
        search.Select(0, 0);
        var seen = new List<string>();
        using var boxes = AnswerMessageBoxes(seen);

        // 0x100 is WM_KEYDOWN. A false result from PreProcessMessage means the form did not take
        // Delete as a shortcut, so the key goes to the text box.
        var key = Message.Create(search.Handle, 0x100, (IntPtr)Keys.Delete, IntPtr.Zero);
        Assert.False(search.PreProcessMessage(ref key));
        // Messages are pumped briefly so that any prompt or deletion the key could cause would
        // happen before the checks.
        Pump(200);

        Assert.Empty(seen);
        // No message box appeared and both seeded products remain.
        Assert.Equal(2, Run(() => AppServices.ProductRepository.GetAllAsync()).Count);
        form.Close();
    }

    [Fact]
    public void Barcode_generated_for_a_loose_product()
    {
        TestDb.Reset();
        // A "Non Branded" category is created because the saved product is read back through
        // GetNonBrandedOrderedAsync.
        Run(() => AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Non Branded", CreatedDate = DateTime.Now }));
        var form = Open(new BarcodeGeneratorForm());
        var units = Get<ComboBox>(form, "cmbUnit");
        Until(() => units.Items.Count > 0);
        Get<TextBox>(form, "txtName").Text = "Loose Sugar";
        Get<TextBox>(form, "txtUnitValue").Text = "500";
        units.SelectedItem = "GMS";
        Get<NumericUpDown>(form, "numMRP").Value = 30;
        Get<Button>(form, "btnSave").PerformClick();
        var grid = Get<DataGridView>(form, "dgProducts");
        Until(() => grid.Rows.Count == 1);

        // The first generated barcode is P1. The product's unit joins the value and the code
        // ("500" + "GMS" gives "500 GMS"), while the sticker row keeps the two parts apart.
        Assert.Equal("P1", Get<TextBox>(form, "txtBarcode").Text);
        var product = Run(() => AppServices.ProductRepository.GetNonBrandedOrderedAsync()).Single();
        Assert.Equal(("P1", "Loose Sugar", "500 GMS", 30m), (product.BarcodeId, product.ProductName, product.Unit, product.MRP));
        var sticker = Run(() => AppServices.BarcodeProductRepository.GetByBarcodeIdAsync("P1"))!;
        Assert.Equal((product.ProductId, "500", "GMS"), (sticker.ProductId, sticker.UnitValue, sticker.MeasureUnitCode));
        form.Close();
    }

    [Fact]
    public void Stock_check_low_stock_filter()
    {
        var (_, milk, _) = Run(CoreTests.SeedAsync);
        Run(() => AppServices.ProductRepository.InsertAsync(new Product { BarcodeId = "LOW1", ProductName = "Salt 1kg", CategoryId = milk.CategoryId, StockQuantity = 3 }));
        Run(() => AppServices.ProductRepository.InsertAsync(new Product { BarcodeId = "ANY1", ProductName = "Loose Tea", CategoryId = milk.CategoryId }));
        var form = Open(new StockAvailabilityForm());
        var grid = Get<DataGridView>(form, "dgStock");
        // Four rows: the two seeded products plus Salt (stock 3) and Loose Tea (default stock).
        Until(() => grid.Rows.Count == 4);
        Get<CheckBox>(form, "chkLowStock").Checked = true;
        // Stock 3 is at most 5; 50 is not, and unlimited stock (-1) never counts as low.
        Until(() => grid.Rows.Count == 1);
        Assert.Equal("Salt 1kg", grid.Rows[0].Cells["ProductName"].Value);
        form.Close();
    }
}
