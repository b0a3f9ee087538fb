using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Barcodes for loose (non-branded) products. Saving a new entry creates the product with a
/// generated "P" + number barcode and keeps its sticker details in BarcodeProducts; picking a row
/// edits it (the barcode too). Stickers are previewed and printed as on the product screen.
/// </summary>
public class BarcodeGeneratorForm : Form
{
    private readonly DataGridView dgProducts = new() { Name = "dgProducts" };
    private readonly TextBox txtName = new() { Name = "txtName", Width = 220 };
    private readonly ComboBox cmbCategory = new() { Name = "cmbCategory", Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox txtUnitValue = new() { Name = "txtUnitValue", Width = 220 };
    private readonly ComboBox cmbUnit = new() { Name = "cmbUnit", Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown numMRP = new() { Name = "numMRP", Width = 120, DecimalPlaces = 2, Maximum = 999999 };
    private readonly NumericUpDown numSelling = new() { Name = "numSelling", Width = 120, DecimalPlaces = 2, Maximum = 999999 };
    private readonly DateTimePicker dtPacked = new() { Name = "dtPacked", Width = 140, Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker dtExpiry = new() { Name = "dtExpiry", Width = 140, Format = DateTimePickerFormat.Short };
    private readonly TextBox txtBarcode = new() { Name = "txtBarcode", Width = 220, Enabled = false };
    private readonly Button btnNew = new() { Name = "btnNew", Text = "New", Size = new Size(80, 32) };
    private readonly Button btnSave = new() { Name = "btnSave", Text = "Save", Size = new Size(80, 32) };
    private readonly Button btnPrint = new() { Name = "btnPrint", Text = "Print sticker", Size = new Size(110, 32) };
    private List<Product> _list = new();
    /// <summary>The entry being edited; null while a new one is entered.</summary>
    private BarcodeProduct? _current;

    public BarcodeGeneratorForm()
    {
        Text = "Barcode generator — loose products";
        ClientSize = new Size(1000, 540);
        StartPosition = FormStartPosition.CenterParent;

        var editor = new TableLayoutPanel { Dock = DockStyle.Left, Width = 360, Padding = new Padding(12), ColumnCount = 2 };
        void AddRow(string label, Control input)
        {
            editor.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            editor.Controls.Add(input);
        }
        AddRow("Product name *", txtName);
        AddRow("Category *", cmbCategory);
        AddRow("Unit value", txtUnitValue);
        AddRow("Unit", cmbUnit);
        AddRow("MRP", numMRP);
        AddRow("Selling price", numSelling);
        AddRow("Packed date", dtPacked);
        AddRow("Expiry date", dtExpiry);
        AddRow("Barcode", txtBarcode);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { btnNew, btnSave, btnPrint });
        editor.Controls.Add(buttons);
        editor.SetColumnSpan(buttons, 2);

        dgProducts.Dock = DockStyle.Fill;
        dgProducts.AllowUserToAddRows = false;
        dgProducts.ReadOnly = true;
        dgProducts.RowHeadersVisible = false;
        dgProducts.MultiSelect = false;
        dgProducts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", Visible = false });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product Name", FillWeight = 180 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", FillWeight = 80 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", FillWeight = 70 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", FillWeight = 60 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "SellingPrice", HeaderText = "SP", FillWeight = 60 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExpiryDate", HeaderText = "Expiry", FillWeight = 70 });
        Controls.Add(dgProducts);
        Controls.Add(editor);

        UITheme.ApplyForm(this);
        UITheme.ApplyStandardButton(btnNew);
        UITheme.ApplySuccessButton(btnSave);
        UITheme.ApplyPrimaryButton(btnPrint);
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) => await LoadAsync();
        dgProducts.CellClick += async (_, e) => { if (e.RowIndex >= 0) await EditRowAsync(e.RowIndex); };
        btnNew.Click += (_, _) => ClearEditor();
        btnSave.Click += async (_, _) => await SaveAsync();
        btnPrint.Click += async (_, _) => await PrintStickerAsync();
    }

    private async Task LoadAsync()
    {
        var categories = await AppServices.CategoryRepository.GetAllAsync();
        cmbCategory.DataSource = categories;
        cmbCategory.DisplayMember = nameof(Category.CategoryName);
        cmbCategory.ValueMember = nameof(Category.CategoryId);
        // Loose goods belong in 'Non Branded' where the shop has it.
        var nonBranded = categories.FindIndex(c => c.CategoryName == "Non Branded");
        if (categories.Count > 0) cmbCategory.SelectedIndex = Math.Max(0, nonBranded);
        foreach (var u in await AppServices.MeasureUnitRepository.GetActiveOrderedAsync())
            cmbUnit.Items.Add(u.Code);
        ClearEditor();
        await LoadGridAsync(null);
    }

    private async Task LoadGridAsync(int? selectId)
    {
        _list = await AppServices.ProductRepository.GetNonBrandedOrderedAsync();
        dgProducts.Rows.Clear();
        foreach (var p in _list)
        {
            var i = dgProducts.Rows.Add(p.ProductId, p.ProductName, p.BarcodeId, p.Unit, p.MRP.ToString("N2"), p.SellingPrice.ToString("N2"),
                p.ExpiryDate?.ToString("dd-MM-yyyy") ?? "");
            if (p.ProductId == selectId)
                dgProducts.CurrentCell = dgProducts.Rows[i].Cells["ProductName"];
        }
    }

    private void ClearEditor()
    {
        _current = null;
        txtName.Clear();
        txtUnitValue.Clear();
        cmbUnit.SelectedIndex = cmbUnit.Items.Count > 0 ? 0 : -1;
        numMRP.Value = numSelling.Value = 0;
        dtPacked.Value = dtExpiry.Value = DateTime.Today;
        txtBarcode.Text = "(generated on save)";
        txtBarcode.Enabled = false;
        txtName.Focus();
    }

    private async Task EditRowAsync(int rowIndex)
    {
        if (dgProducts.Rows[rowIndex].Cells["ProductId"].Value is not int id) return;
        var p = _list.FirstOrDefault(x => x.ProductId == id);
        var bp = p == null ? null : await AppServices.BarcodeProductRepository.GetByBarcodeIdAsync(p.BarcodeId);
        if (p == null || bp == null) return;
        _current = bp;
        txtName.Text = bp.ProductName;
        cmbCategory.SelectedValue = p.CategoryId;
        txtUnitValue.Text = bp.UnitValue;
        if (!cmbUnit.Items.Contains(bp.MeasureUnitCode)) cmbUnit.Items.Add(bp.MeasureUnitCode);
        cmbUnit.SelectedItem = bp.MeasureUnitCode;
        numMRP.Value = Math.Min(Math.Max(bp.MRP, 0), numMRP.Maximum);
        numSelling.Value = Math.Min(Math.Max(bp.SellingPrice, 0), numSelling.Maximum);
        dtPacked.Value = bp.PackedDate;
        dtExpiry.Value = bp.ExpiryDate;
        txtBarcode.Text = bp.BarcodeId;
        txtBarcode.Enabled = true;
    }

    /// <summary>Next free "P" + number code, counting on from the generated products listed.</summary>
    private async Task<string> NextBarcodeAsync()
    {
        for (var n = _list.Count + 1; ; n++)
        {
            var code = "P" + n;
            if (await AppServices.BarcodeProductRepository.GetByBarcodeIdAsync(code) == null
                && await AppServices.ProductRepository.GetByBarcodeAsync(code) == null)
                return code;
        }
    }

    private async Task SaveAsync()
    {
        var name = txtName.Text.Trim();
        if (name.Length == 0 || cmbCategory.SelectedValue is not int categoryId)
        {
            MessageBox.Show(this, "Enter the product name and pick a category.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var unitValue = txtUnitValue.Text.Trim();
        var unitCode = cmbUnit.SelectedItem as string ?? "";
        var unit = (unitValue + " " + unitCode).Trim();
        var shop = await AppServices.ShopDetailRepository.GetOrCreateDefaultAsync();
        var now = DateTime.Now;
        int productId;
        if (_current?.ProductId is int existingId)
        {
            var barcode = txtBarcode.Text.Trim();
            if (barcode != _current.BarcodeId && !await AppServices.BarcodeProductRepository.UpdateBarcodeIdsAsync(existingId, barcode))
            {
                MessageBox.Show(this, $"Barcode \"{barcode}\" cannot be used: it is blank or another product has it.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var product = await AppServices.ProductRepository.GetByIdAsync(existingId);
            if (product == null) return;
            product.BarcodeId = barcode;
            product.ProductName = name;
            product.CategoryId = categoryId;
            product.Unit = unit;
            product.PackedDate = dtPacked.Value.Date;
            product.ExpiryDate = dtExpiry.Value.Date;
            product.MRP = numMRP.Value;
            product.SellingPrice = numSelling.Value;
            product.LastUpdated = now;
            await AppServices.ProductRepository.UpdateAsync(product);
            productId = existingId;
        }
        else
        {
            var barcode = await NextBarcodeAsync();
            productId = await AppServices.ProductRepository.InsertAsync(new Product
            {
                BarcodeId = barcode,
                ProductName = name,
                CategoryId = categoryId,
                IsBranded = false,
                IsBarcodeGenerated = true,
                Unit = unit,
                PackedDate = dtPacked.Value.Date,
                ExpiryDate = dtExpiry.Value.Date,
                MRP = numMRP.Value,
                SellingPrice = numSelling.Value,
                CreatedDate = now,
                LastUpdated = now
            });
            _current = new BarcodeProduct { BarcodeId = barcode, ProductId = productId };
        }

        _current.ShopName = shop.ShopName;
        _current.ShopAddress = shop.Address;
        _current.ProductName = name;
        _current.UnitValue = unitValue;
        _current.MeasureUnitCode = unitCode;
        _current.MRP = numMRP.Value;
        _current.SellingPrice = numSelling.Value;
        _current.PackedDate = dtPacked.Value.Date;
        _current.ExpiryDate = dtExpiry.Value.Date;
        _current.BarcodeId = txtBarcode.Enabled ? txtBarcode.Text.Trim() : _current.BarcodeId;
        if (_current.BarcodeProductId == 0)
            _current.BarcodeProductId = await AppServices.BarcodeProductRepository.InsertAsync(_current);
        else
            await AppServices.BarcodeProductRepository.UpdateByProductIdAsync(_current);

        await LoadGridAsync(productId);
        txtBarcode.Text = _current.BarcodeId;
        txtBarcode.Enabled = true;
    }

    /// <summary>Previews the saved entry's sticker and prints it, as the product screen does.</summary>
    private async Task PrintStickerAsync()
    {
        if (_current == null)
        {
            MessageBox.Show(this, "Save the product or pick one from the list first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var payload = new BarcodeStickerPayload
        {
            ShowUnitInBarcode = await AppServices.AppSettingsRepository.GetValueAsync("ShowUnitInBarcodeSticker") == "1",
            ShopName = _current.ShopName,
            ProductName = _current.ProductName,
            UnitValue = _current.UnitValue,
            MeasureUnitCode = _current.MeasureUnitCode,
            BarcodeId = _current.BarcodeId,
            MRP = _current.MRP,
            SellingPrice = _current.SellingPrice,
            PackedDate = _current.PackedDate,
            ExpiryDate = _current.ExpiryDate
        };
        using var dlg = new StickerPreviewForm(payload, true, "Count (x3 stickers)");
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        var printerNamePref = await AppServices.AppSettingsRepository.GetValueAsync("BarcodePrinterName");
        BarcodeStickerPrinter.Print(payload, Math.Max(1, dlg.Copies) * 3, string.IsNullOrWhiteSpace(printerNamePref) ? null : printerNamePref);
    }
}
