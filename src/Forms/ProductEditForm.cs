/*
 * Dialog that adds a new product, edits an existing one, or restores a deleted product that has
 * the same barcode. The constructor fills the controls straight away from the product it is given,
 * clamping values to each control's range. The Load handler then loads the category, unit and
 * special-price lists asynchronously, reselects the product's stored values, and shows or hides
 * the GST and HSN fields according to app settings. Save validates the input and takes one of
 * three paths: update, revive or insert. Each path then writes the special prices and sets
 * SavedProductId before the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BillingApp.Services;
using BillingApp.Models;
using BillingApp.Helpers;
using System.Threading.Tasks;

namespace BillingApp.Forms;

public class ProductEditForm : Form
{
    /// <summary>
    /// Null means add mode; otherwise Save writes the control values back into this same instance
    /// and passes it to UpdateAsync.
    /// </summary>
    private readonly Models.Product? _existing;
    private Label lblBarcode = null!;
    private TextBox txtBarcode = null!;
    private Label lblProductName = null!;
    private TextBox txtProductName = null!;
    private Label lblCategory = null!;
    private ComboBox cmbCategory = null!;
    private Label lblUnit = null!;
    private ComboBox cmbUnit = null!;
    private Label lblPacked = null!;
    private DateTimePicker dtPacked = null!;
    private Label lblExpiry = null!;
    private DateTimePicker dtExpiry = null!;
    private Label lblMRP = null!;
    private NumericUpDown numMRP = null!;
    private Label lblSelling = null!;
    private NumericUpDown numSelling = null!;
    private Label lblPurchase = null!;
    private NumericUpDown numPurchase = null!;
    private Label lblCgst = null!;
    private NumericUpDown numCgst = null!;
    private Label lblSgst = null!;
    private NumericUpDown numSgst = null!;
    private Label lblHsn = null!;
    private TextBox txtHsn = null!;
    private Label lblStock = null!;
    private NumericUpDown numStock = null!;
    private Panel pnlSpecialPrices = null!;
    private Button btnSave = null!;
    private Button btnCancel = null!;
    /// <summary>
    /// Stays null unless Save completes, so callers should read it only after a DialogResult of OK.
    /// </summary>
    public int? SavedProductId { get; private set; }
    /// <summary>
    /// Maps each special price type id to its input box; LoadSpecialPricesAsync fills it and
    /// SaveSpecialPricesAsync reads it.
    /// </summary>
    private readonly Dictionary<int, NumericUpDown> _specialPriceControls = new();

    public ProductEditForm(Models.Product? existing, string? initialBarcodeForNew = null)
    {
        _existing = existing;
        InitializeComponent();
        Load += ProductEditForm_Load;
        Shown += (_, _) =>
        {
            // BeginInvoke posts the focus call to the message queue, so it runs after the Shown
            // event has been processed.
            BeginInvoke(new Action(() =>
            {
                if (txtBarcode.CanFocus)
                    txtBarcode.Focus();
            }));
        };

        // In edit mode the barcode is read-only, and the update path never assigns BarcodeId.
        if (_existing != null)
        {
            Text = "Edit Product";
            txtBarcode.ReadOnly = true;
            txtBarcode.Text = _existing.BarcodeId;
            txtProductName.Text = _existing.ProductName;
            decimal stockVal = _existing.StockQuantity;
            // Assigning a NumericUpDown value outside Minimum..Maximum throws, so the stock is
            // clamped first. For example, a stock of 12,000,000 shows as 9,999,999, and saving
            // writes that clamped value back.
            if (stockVal < numStock.Minimum) stockVal = numStock.Minimum;
            if (stockVal > numStock.Maximum) stockVal = numStock.Maximum;
            numStock.Value = stockVal;
            // An unchecked date box means the date is not set; Save turns an unchecked box into
            // null.
            if (_existing.PackedDate.HasValue) { dtPacked.Value = _existing.PackedDate.Value; dtPacked.Checked = true; } else dtPacked.Checked = false;
            if (_existing.ExpiryDate.HasValue) { dtExpiry.Value = _existing.ExpiryDate.Value; dtExpiry.Checked = true; } else dtExpiry.Checked = false;
            // Prices are capped at 999999, the Maximum of these three controls.
            numMRP.Value = Math.Min(_existing.MRP, 999999);
            numSelling.Value = Math.Min(_existing.SellingPrice, 999999);
            numPurchase.Value = Math.Min(_existing.PurchasePrice, 999999);
            // Tax percents are clamped to 0..Maximum, which is 0..100.
            numCgst.Value = Math.Min(Math.Max(_existing.CgstPercent, 0), numCgst.Maximum);
            numSgst.Value = Math.Min(Math.Max(_existing.SgstPercent, 0), numSgst.Maximum);
            txtHsn.Text = _existing.HsnCode ?? "";
        }
        else
        {
            Text = "Add Product";
            // -1 is the unlimited-stock marker explained by the grey hint label next to the field.
            numStock.Value = -1;
            if (!string.IsNullOrWhiteSpace(initialBarcodeForNew))
            {
                // A barcode passed in is trimmed and locked, so the new product is saved under
                // exactly that barcode.
                txtBarcode.Text = initialBarcodeForNew.Trim();
                txtBarcode.ReadOnly = true;
            }
        }
    }

    private async void ProductEditForm_Load(object? sender, EventArgs e)
    {
        // Unsubscribing makes the async loading run only once, even if Load fires again.
        Load -= ProductEditForm_Load;
        // Both lists must be populated before the existing category and unit can be selected in
        // them.
        await LoadCategories();
        await LoadMeasureUnitsAsync();
        if (_existing != null)
        {
            // The category is reapplied after binding; any exception is swallowed and the current
            // selection is kept.
            try { cmbCategory.SelectedValue = _existing.CategoryId; } catch { }
            SelectUnitCombo(_existing.Unit);
        }
        await LoadSpecialPricesAsync();
        // Only the exact value "1" shows the fields; any other value hides them. Hidden tax fields
        // still keep their values and are saved.
        var showGst = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnProductScreen");
        var visible = showGst == "1";
        lblCgst.Visible = numCgst.Visible = lblSgst.Visible = numSgst.Visible = visible;
        var showHsn = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnProductScreen");
        var hsnVisible = showHsn == "1";
        lblHsn.Visible = txtHsn.Visible = hsnVisible;
    }

    private async Task LoadCategories()
    {
        var list = await AppServices.CategoryRepository.GetAllAsync();
        cmbCategory.DataSource = list;
        cmbCategory.DisplayMember = nameof(Category.CategoryName);
        cmbCategory.ValueMember = nameof(Category.CategoryId);
        // DataSource, DisplayMember and ValueMember are set first, so SelectedValue can match on
        // CategoryId.
        if (_existing != null && list.Count > 0)
            cmbCategory.SelectedValue = _existing.CategoryId;
        else if (list.Count > 0)
            cmbCategory.SelectedIndex = 0;
    }

    private async Task LoadMeasureUnitsAsync()
    {
        var units = await AppServices.MeasureUnitRepository.GetActiveOrderedAsync();
        // Units are added as items rather than bound, so SelectUnitCombo can append an extra entry
        // later.
        cmbUnit.Items.Clear();
        cmbUnit.DisplayMember = nameof(MeasureUnit.DisplayLabel);
        foreach (var u in units)
            cmbUnit.Items.Add(u);
        if (cmbUnit.Items.Count > 0 && cmbUnit.SelectedIndex < 0)
            cmbUnit.SelectedIndex = 0;
    }

    private void SelectUnitCombo(string? unitCode)
    {
        // A blank stored unit falls back to the first unit in the list.
        if (string.IsNullOrWhiteSpace(unitCode))
        {
            if (cmbUnit.Items.Count > 0) cmbUnit.SelectedIndex = 0;
            return;
        }

        // Items are matched on Code with a case-insensitive comparison, so "kg" selects a unit
        // whose code is "KG".
        var code = unitCode.Trim().ToUpperInvariant();
        for (var i = 0; i < cmbUnit.Items.Count; i++)
        {
            if (cmbUnit.Items[i] is MeasureUnit mu && string.Equals(mu.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                cmbUnit.SelectedIndex = i;
                return;
            }
        }

        // A stored code that is not among the active units gets a placeholder entry, so saving
        // keeps it unchanged. For example, a stored "box" adds and selects an entry whose Code is
        // "box".
        var legacy = new MeasureUnit { Code = unitCode.Trim(), Name = "(legacy)", SortOrder = 999, IsActive = true };
        cmbUnit.Items.Add(legacy);
        cmbUnit.SelectedItem = legacy;
    }

    private string? GetSelectedUnitCode()
    {
        // Returns null when nothing is selected or the code is blank, and the product's Unit is
        // then saved as null.
        if (cmbUnit.SelectedItem is MeasureUnit mu && !string.IsNullOrWhiteSpace(mu.Code))
            return mu.Code.Trim();
        return null;
    }

    private async Task LoadSpecialPricesAsync()
    {
        var types = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
        pnlSpecialPrices.Controls.Clear();
        _specialPriceControls.Clear();
        // With no active types the dictionary stays empty, and SaveSpecialPricesAsync then skips
        // writing.
        if (types.Count == 0) return;

        // A new product has no stored prices, so every box starts at 0.
        var existingPrices = _existing != null
            ? await AppServices.ProductSpecialPriceRepository.GetByProductIdAsync(_existing.ProductId)
            : new List<ProductSpecialPrice>();
        // Each row sits 30 px below the previous one. The panel is 120 px tall and scrolls, so a
        // fifth row at y=120 needs the scrollbar.
        int y = 0;
        foreach (var t in types)
        {
            var lbl = new Label { Text = t.Name + ":", AutoSize = true, Location = new Point(0, y + 4) };
            var num = new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = 0,
                Maximum = 999999,
                Size = new Size(120, 23),
                Location = new Point(140, y)
            };
            // A type with no stored price stays at 0, which Save treats as having no entry.
            var existing = existingPrices.FirstOrDefault(p => p.SpecialPriceTypeId == t.Id);
            if (existing != null)
                num.Value = existing.Price;
            pnlSpecialPrices.Controls.Add(lbl);
            pnlSpecialPrices.Controls.Add(num);
            _specialPriceControls[t.Id] = num;
            y += 30;
        }
    }

    private async void btnSave_Click(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtBarcode.Text) || string.IsNullOrWhiteSpace(txtProductName.Text))
        {
            MessageBox.Show("Barcode and Product name are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The category id is read through SelectedValue.ToString(), so an unselected combo or a
        // non-numeric value is rejected.
        if (cmbCategory.SelectedValue == null || !int.TryParse(cmbCategory.SelectedValue.ToString(), out int catId))
        {
            MessageBox.Show("Select a category.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // One timestamp is used for both CreatedDate and LastUpdated, so a new product gets
        // identical values.
        var now = DateTime.Now;
        if (_existing != null)
        {
            _existing.ProductName = txtProductName.Text.Trim();
            _existing.CategoryId = catId;
            _existing.Unit = GetSelectedUnitCode();
            _existing.PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null;
            _existing.ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null;
            _existing.MRP = numMRP.Value;
            _existing.SellingPrice = numSelling.Value;
            _existing.PurchasePrice = numPurchase.Value;
            _existing.CgstPercent = numCgst.Value;
            _existing.SgstPercent = numSgst.Value;
            _existing.HsnCode = txtHsn.Text?.Trim() ?? "";
            _existing.StockQuantity = numStock.Value;
            _existing.LastUpdated = now;
            await AppServices.ProductRepository.UpdateAsync(_existing);
            await SaveSpecialPricesAsync(_existing.ProductId);
            SavedProductId = _existing.ProductId;
        }
        else
        {
            string barcode = txtBarcode.Text.Trim();
            // Before inserting, the code looks for a deleted product with this barcode. Answering
            // No returns with the form still open and nothing saved.
            var deleted = await AppServices.ProductRepository.GetDeletedByBarcodeAsync(barcode);
            if (deleted != null)
            {
                var moveToActive = MessageBox.Show(
                    $"A deleted product with barcode '{barcode}' already exists (\"{deleted.ProductName}\").\n\n" +
                    "Do you want to restore it and update it with the details you entered?",
                    "Restore deleted product",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (moveToActive != DialogResult.Yes)
                    return;
                deleted.ProductName = txtProductName.Text.Trim();
                deleted.CategoryId = catId;
                // The barcode was typed in or passed in rather than generated, so the flag is
                // cleared on restore too.
                deleted.IsBarcodeGenerated = false;
                deleted.Unit = GetSelectedUnitCode();
                deleted.PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null;
                deleted.ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null;
                deleted.MRP = numMRP.Value;
                deleted.SellingPrice = numSelling.Value;
                deleted.PurchasePrice = numPurchase.Value;
                deleted.CgstPercent = numCgst.Value;
                deleted.SgstPercent = numSgst.Value;
                deleted.HsnCode = txtHsn.Text?.Trim() ?? "";
                deleted.StockQuantity = numStock.Value;
                deleted.LastUpdated = now;
                // The product is written first, and then its special prices are written under the
                // same ProductId.
                await AppServices.ProductRepository.ReviveAsync(deleted);
                await SaveSpecialPricesAsync(deleted.ProductId);
                SavedProductId = deleted.ProductId;
            }
            else
            {
                var p = new Models.Product
                {
                    BarcodeId = barcode,
                    ProductName = txtProductName.Text.Trim(),
                    CategoryId = catId,
                    IsBarcodeGenerated = false,
                    Unit = GetSelectedUnitCode(),
                    PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null,
                    ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null,
                    MRP = numMRP.Value,
                    SellingPrice = numSelling.Value,
                    PurchasePrice = numPurchase.Value,
                    CgstPercent = numCgst.Value,
                    SgstPercent = numSgst.Value,
                    HsnCode = txtHsn.Text?.Trim() ?? "",
                    StockQuantity = numStock.Value,
                    CreatedDate = now,
                    LastUpdated = now
                };
                // InsertAsync returns the new id, which keys the special prices and
                // SavedProductId.
                int newId = await AppServices.ProductRepository.InsertAsync(p);
                await SaveSpecialPricesAsync(newId);
                SavedProductId = newId;
            }
        }
        // OK is set only after every write has been awaited, so the dialog does not return success
        // early.
        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task SaveSpecialPricesAsync(int productId)
    {
        // When no special price types were loaded, ReplacePricesAsync is not called at all.
        if (_specialPriceControls.Count == 0) return;
        var prices = new List<ProductSpecialPrice>();
        foreach (var kv in _specialPriceControls)
        {
            decimal price = kv.Value.Value;
            // Only prices above zero are sent. A type left at 0 appears in the list without an
            // entry, so ReplacePricesAsync receives no row for it.
            if (price > 0)
                prices.Add(new ProductSpecialPrice { ProductId = productId, SpecialPriceTypeId = kv.Key, Price = price });
        }
        await AppServices.ProductSpecialPriceRepository.ReplacePricesAsync(productId, prices);
    }

    /// <summary>
    /// Lays out fixed label and input rows 35 px apart. The stock row starts at -1, and the
    /// special-price panel sits between the stock row and the Save and Cancel buttons.
    /// </summary>
    private void InitializeComponent()
    {
        lblBarcode = new Label();
        txtBarcode = new TextBox();
        lblProductName = new Label();
        txtProductName = new TextBox();
        lblCategory = new Label();
        cmbCategory = new ComboBox();
        lblUnit = new Label();
        cmbUnit = new ComboBox();
        lblPacked = new Label();
        dtPacked = new DateTimePicker();
        lblExpiry = new Label();
        dtExpiry = new DateTimePicker();
        lblMRP = new Label();
        numMRP = new NumericUpDown();
        lblSelling = new Label();
        numSelling = new NumericUpDown();
        lblPurchase = new Label();
        numPurchase = new NumericUpDown();
        lblCgst = new Label();
        numCgst = new NumericUpDown();
        lblSgst = new Label();
        numSgst = new NumericUpDown();
        lblHsn = new Label();
        txtHsn = new TextBox();
        lblStock = new Label();
        numStock = new NumericUpDown();
        btnSave = new Button();
        btnCancel = new Button();
        pnlSpecialPrices = new Panel();
        ((System.ComponentModel.ISupportInitialize)numMRP).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numSelling).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numPurchase).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numCgst).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numSgst).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numStock).BeginInit();
        SuspendLayout();
        // lblBarcode
        lblBarcode.Text = "Barcode:";
        lblBarcode.Location = new Point(20, 20);
        txtBarcode.Location = new Point(120, 17);
        txtBarcode.Size = new Size(220, 23);
        // lblProductName
        lblProductName.Text = "Product Name:";
        lblProductName.Location = new Point(20, 55);
        txtProductName.Location = new Point(120, 52);
        txtProductName.Size = new Size(220, 23);
        // lblCategory
        lblCategory.Text = "Category:";
        lblCategory.Location = new Point(20, 90);
        cmbCategory.Location = new Point(120, 87);
        cmbCategory.Size = new Size(220, 23);
        // lblUnit
        lblUnit.Text = "Unit:";
        lblUnit.Location = new Point(20, 125);
        cmbUnit.Location = new Point(120, 122);
        cmbUnit.Size = new Size(220, 24);
        cmbUnit.DropDownStyle = ComboBoxStyle.DropDownList;
        // lblPacked
        lblPacked.Text = "Packed Date:";
        lblPacked.Location = new Point(20, 160);
        dtPacked.Location = new Point(120, 157);
        dtPacked.Size = new Size(220, 23);
        dtPacked.Format = DateTimePickerFormat.Short;
        dtPacked.ShowCheckBox = true;
        // lblExpiry
        lblExpiry.Text = "Expiry Date:";
        lblExpiry.Location = new Point(20, 195);
        dtExpiry.Location = new Point(120, 192);
        dtExpiry.Size = new Size(220, 23);
        dtExpiry.Format = DateTimePickerFormat.Short;
        dtExpiry.ShowCheckBox = true;
        // lblMRP
        lblMRP.Text = "MRP:";
        lblMRP.Location = new Point(20, 230);
        numMRP.Location = new Point(120, 227);
        numMRP.DecimalPlaces = 2;
        numMRP.Minimum = 0;
        numMRP.Maximum = 999999;
        // lblSelling
        lblSelling.Text = "Selling price (optional):";
        lblSelling.Location = new Point(20, 265);
        numSelling.Location = new Point(120, 262);
        numSelling.DecimalPlaces = 2;
        numSelling.Minimum = 0;
        numSelling.Maximum = 999999;
        // lblPurchase
        lblPurchase.Text = "Purchase Price:";
        lblPurchase.Location = new Point(20, 300);
        numPurchase.Location = new Point(120, 297);
        numPurchase.DecimalPlaces = 2;
        numPurchase.Minimum = 0;
        numPurchase.Maximum = 999999;
        // lblCgst
        lblCgst.Text = "CGST %:";
        lblCgst.Location = new Point(20, 335);
        numCgst.Location = new Point(120, 332);
        numCgst.DecimalPlaces = 2;
        numCgst.Minimum = 0;
        numCgst.Maximum = 100;
        numCgst.Size = new Size(120, 23);
        // lblSgst
        lblSgst.Text = "SGST %:";
        lblSgst.Location = new Point(20, 370);
        numSgst.Location = new Point(120, 367);
        numSgst.DecimalPlaces = 2;
        numSgst.Minimum = 0;
        numSgst.Maximum = 100;
        numSgst.Size = new Size(120, 23);
        // lblHsn
        lblHsn.Text = "HSN:";
        lblHsn.Location = new Point(20, 405);
        lblHsn.AutoSize = true;
        txtHsn.Location = new Point(120, 402);
        txtHsn.Size = new Size(220, 23);
        txtHsn.MaxLength = 16;
        // lblStock
        lblStock.Text = "Stock qty:";
        lblStock.Location = new Point(20, 440);
        lblStock.AutoSize = true;
        numStock.Location = new Point(120, 437);
        numStock.Size = new Size(120, 23);
        numStock.DecimalPlaces = 3;
        numStock.Minimum = -1;
        numStock.Maximum = 9999999;
        numStock.Value = -1;
        var lblStockHint = new Label { Text = "(-1 = unlimited)", Location = new Point(248, 440), AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8F) };
        // pnlSpecialPrices - below stock
        pnlSpecialPrices.Location = new Point(20, 475);
        pnlSpecialPrices.Size = new Size(340, 120);
        pnlSpecialPrices.AutoScroll = true;
        pnlSpecialPrices.BorderStyle = BorderStyle.None;
        // Form
        BackColor = UITheme.FormBackColor;
        btnSave.Text = "Save";
        btnSave.Location = new Point(95, 610);
        btnSave.Size = new Size(100, 36);
        btnSave.Click += btnSave_Click;
        UITheme.ApplyPrimaryButton(btnSave);
        btnCancel.Text = "Cancel";
        btnCancel.Location = new Point(205, 610);
        btnCancel.Size = new Size(100, 36);
        btnCancel.DialogResult = DialogResult.Cancel;
        UITheme.ApplyStandardButton(btnCancel);
        AcceptButton = btnSave;
        CancelButton = btnCancel;
        AutoScaleDimensions = new SizeF(7F, 15F);
        ClientSize = new Size(400, 668);
        Controls.AddRange(new Control[] { lblBarcode, txtBarcode, lblProductName, txtProductName, lblCategory, cmbCategory, lblUnit, cmbUnit, lblPacked, dtPacked, lblExpiry, dtExpiry, lblMRP, numMRP, lblSelling, numSelling, lblPurchase, numPurchase, lblCgst, numCgst, lblSgst, numSgst, lblHsn, txtHsn, lblStock, numStock, lblStockHint, pnlSpecialPrices, btnSave, btnCancel });
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Text = "Product";
        ((System.ComponentModel.ISupportInitialize)numMRP).EndInit();
        ((System.ComponentModel.ISupportInitialize)numSelling).EndInit();
        ((System.ComponentModel.ISupportInitialize)numPurchase).EndInit();
        ((System.ComponentModel.ISupportInitialize)numCgst).EndInit();
        ((System.ComponentModel.ISupportInitialize)numSgst).EndInit();
        ((System.ComponentModel.ISupportInitialize)numStock).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
