/*
 * Lists products from the stock availability search and reruns that search on Load, on Search and
 * whenever any filter changes. Each search sends the text, the expiry date only when its check box
 * is ticked, the low-stock flag and the quantity limit to the product repository. It then clears
 * the grid, refills it row by row and updates the count.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Stock and expiry check: products matching the text, optionally only those expiring on or before
/// a date, and optionally only those low in stock (at most the given quantity; unlimited stock is
/// never low).
/// </summary>
public class StockAvailabilityForm : Form
{
    private readonly DataGridView dgStock = new() { Name = "dgStock" };
    private readonly TextBox txtSearch = new() { Name = "txtSearch", Location = new Point(82, 20), Width = 220 };
    /// <summary>
    /// Unticked, the date is sent as null, so no expiry filter applies.
    /// </summary>
    private readonly DateTimePicker dtExpiry = new() { Name = "dtExpiry", Location = new Point(470, 20), Width = 140, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
    private readonly CheckBox chkLowStock = new() { Name = "chkLowStock", Text = "Low stock, qty up to", AutoSize = true, Location = new Point(626, 22) };
    /// <summary>
    /// Three decimals allow a fractional limit such as 2.5; the limit is sent even when the
    /// low-stock box is off.
    /// </summary>
    private readonly NumericUpDown numLowQty = new() { Name = "numLowQty", Location = new Point(790, 20), Width = 80, DecimalPlaces = 3, Maximum = 9999999, Value = 5 };
    private readonly Button btnSearch = new() { Name = "btnSearch", Text = "Search", Location = new Point(882, 16), Size = new Size(90, 30) };
    private readonly Label lblCount = new() { Name = "lblCount", AutoSize = true, Location = new Point(12, 52) };

    public StockAvailabilityForm()
    {
        Text = "Stock availability";
        ClientSize = new Size(1000, 520);
        StartPosition = FormStartPosition.CenterParent;
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 76 };
        pnlTop.Controls.Add(new Label { Text = "Search :", AutoSize = true, Location = new Point(12, 23) });
        pnlTop.Controls.Add(new Label { Text = "Expires on or before:", AutoSize = true, Location = new Point(318, 23) });
        pnlTop.Controls.AddRange(new Control[] { txtSearch, dtExpiry, chkLowStock, numLowQty, btnSearch, lblCount });

        dgStock.Dock = DockStyle.Fill;
        dgStock.AllowUserToAddRows = false;
        dgStock.ReadOnly = true;
        dgStock.RowHeadersVisible = false;
        dgStock.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgStock.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden ProductId column keeps each row's id with the row; Rows.Add in SearchAsync
        // fills cells by position, so its values must stay in this column order.
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", Visible = false });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product Name", FillWeight = 200 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", FillWeight = 100 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "Category", FillWeight = 90 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", FillWeight = 50 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "StockQty", HeaderText = "Stock", FillWeight = 60 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExpiryDate", HeaderText = "Expiry", FillWeight = 70 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", FillWeight = 60 });
        dgStock.Columns.Add(new DataGridViewTextBoxColumn { Name = "SellingPrice", HeaderText = "SP", FillWeight = 60 });
        Controls.Add(dgStock);
        // The panel is added after the grid so it is docked first and the grid fills what remains
        // below it.
        Controls.Add(pnlTop);

        UITheme.ApplyForm(this);
        UITheme.ApplyPrimaryButton(btnSearch);
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) => await SearchAsync();
        btnSearch.Click += async (_, _) => await SearchAsync();
        // Every keystroke starts a new search.
        txtSearch.TextChanged += async (_, _) => await SearchAsync();
        dtExpiry.ValueChanged += async (_, _) => await SearchAsync();
        chkLowStock.CheckedChanged += async (_, _) => await SearchAsync();
        numLowQty.ValueChanged += async (_, _) => await SearchAsync();
    }

    private async Task SearchAsync()
    {
        var list = await AppServices.ProductRepository.SearchStockAvailabilityAsync(
            txtSearch.Text, dtExpiry.Checked ? dtExpiry.Value.Date : null, chkLowStock.Checked, numLowQty.Value);
        // Rows are cleared and re-added rather than bound, so each search fully replaces what was
        // shown.
        dgStock.Rows.Clear();
        foreach (var p in list)
        {
            // Under the 0.### format stock 12.5 shows as "12.5" and 3 as "3". A missing expiry
            // shows blank, and prices use N2 in the current culture, so 1234.5 shows as "1,234.50"
            // where commas group digits.
            dgStock.Rows.Add(p.ProductId, p.ProductName, p.BarcodeId, p.CategoryName, p.Unit,
                // -1 (or below) is unlimited stock, as on the product screen.
                p.StockQuantity < 0 ? "∞" : p.StockQuantity.ToString("0.###"),
                p.ExpiryDate?.ToString("dd-MM-yyyy") ?? "", p.MRP.ToString("N2"), p.SellingPrice.ToString("N2"));
        }
        // The count is that of the returned list, which matches the rows just added.
        lblCount.Text = $"{list.Count} product(s)";
    }
}
