/*
 * Shows a modal dialog that collects a barcode, a name, a category and three prices. On save it
 * either inserts a new product or restores a soft-deleted product that has the same barcode.
 * Either way the saved product is exposed through CreatedProduct and the dialog closes with
 * DialogResult.OK. The constructor builds the controls, locks the barcode when one is passed in,
 * and starts an asynchronous load that fills the category combo box.
 */
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public class AddProductQuickForm : Form
{
    private Label lblBarcode = null!;
    private TextBox txtBarcode = null!;
    private Label lblProductName = null!;
    private TextBox txtProductName = null!;
    private Label lblCategory = null!;
    private ComboBox cmbCategory = null!;
    private Label lblMRP = null!;
    private NumericUpDown numMRP = null!;
    private Label lblSellingPrice = null!;
    private NumericUpDown numSellingPrice = null!;
    private Label lblPurchasePrice = null!;
    private NumericUpDown numPurchasePrice = null!;
    private Button btnSave = null!;
    private Button btnCancel = null!;

    /// <summary>
    /// Set only after a successful insert or restore, so it stays null when the dialog is
    /// cancelled.
    /// </summary>
    public Product? CreatedProduct { get; private set; }

    public AddProductQuickForm(string barcode)
    {
        InitializeComponent();
        // An empty or whitespace barcode leaves the box editable so the user can type one; a
        // supplied barcode is shown read-only.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            txtBarcode.ReadOnly = false;
        }
        else
        {
            txtBarcode.Text = barcode;
            txtBarcode.ReadOnly = true;
        }
        LoadCategories();
    }

    /// <summary>
    /// Runs as async void from the constructor, so the combo box may still be empty for a moment
    /// after the form opens.
    /// </summary>
    private async void LoadCategories()
    {
        var categories = await AppServices.CategoryRepository.GetAllAsync();
        cmbCategory.DataSource = categories;
        cmbCategory.DisplayMember = nameof(Category.CategoryName);
        cmbCategory.ValueMember = nameof(Category.CategoryId);
        // Selecting the first item gives SelectedValue a value; with no categories it stays null,
        // and saving then reports "Select a category."
        if (categories.Count > 0) cmbCategory.SelectedIndex = 0;
    }

    private async void btnSave_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtProductName.Text))
        {
            MessageBox.Show("Product name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Because ValueMember is CategoryId, SelectedValue holds the category id, and parsing its
        // string yields catId.
        if (cmbCategory.SelectedValue == null || !int.TryParse(cmbCategory.SelectedValue.ToString(), out int catId))
        {
            MessageBox.Show("Select a category.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var mrp = numMRP.Value;
        var selling = numSellingPrice.Value;
        var purchase = numPurchasePrice.Value;
        // The value is trimmed before both the empty check and the lookup, so " 123 " is searched
        // and stored as "123".
        var barcode = txtBarcode.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(barcode))
        {
            MessageBox.Show("Barcode is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A soft-deleted row with this barcode is revived rather than inserting a second product
        // with the same barcode.
        var deleted = await AppServices.ProductRepository.GetDeletedByBarcodeAsync(barcode);
        if (deleted != null)
        {
            if (MessageBox.Show(
                $"A deleted product with barcode '{barcode}' already exists (\"{deleted.ProductName}\").\n\n" +
                "Do you want to restore it and update it with the details you entered?",
                "Restore deleted product", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            deleted.ProductName = txtProductName.Text.Trim();
            deleted.CategoryId = catId;
            deleted.MRP = mrp;
            deleted.SellingPrice = selling;
            deleted.PurchasePrice = purchase;
            // Only LastUpdated is refreshed here; the restored product keeps its original
            // CreatedDate.
            deleted.LastUpdated = DateTime.Now;
            await AppServices.ProductRepository.ReviveAsync(deleted);
            CreatedProduct = deleted;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        var product = new Product
        {
            BarcodeId = barcode,
            ProductName = txtProductName.Text.Trim(),
            CategoryId = catId,
            MRP = mrp,
            SellingPrice = selling,
            PurchasePrice = purchase,
            CreatedDate = DateTime.Now,
            LastUpdated = DateTime.Now
        };
        var id = await AppServices.ProductRepository.InsertAsync(product);
        // The id returned by the insert is copied back so the caller receives the product with its
        // key.
        product.ProductId = id;
        CreatedProduct = product;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void InitializeComponent()
    {
        lblBarcode = new Label();
        txtBarcode = new TextBox();
        lblProductName = new Label();
        txtProductName = new TextBox();
        lblCategory = new Label();
        cmbCategory = new ComboBox();
        lblMRP = new Label();
        numMRP = new NumericUpDown();
        lblSellingPrice = new Label();
        numSellingPrice = new NumericUpDown();
        lblPurchasePrice = new Label();
        numPurchasePrice = new NumericUpDown();
        btnSave = new Button();
        btnCancel = new Button();
        ((System.ComponentModel.ISupportInitialize)numMRP).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numSellingPrice).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numPurchasePrice).BeginInit();
        SuspendLayout();

        lblBarcode.Text = "Barcode:";
        lblBarcode.Location = new System.Drawing.Point(20, 20);

        txtBarcode.Location = new System.Drawing.Point(120, 17);
        txtBarcode.Size = new System.Drawing.Size(220, 23);

        lblProductName.Text = "Product Name:";
        lblProductName.Location = new System.Drawing.Point(20, 55);

        txtProductName.Location = new System.Drawing.Point(120, 52);
        txtProductName.Size = new System.Drawing.Size(220, 23);

        lblCategory.Text = "Category:";
        lblCategory.Location = new System.Drawing.Point(20, 90);

        cmbCategory.Location = new System.Drawing.Point(120, 87);
        cmbCategory.Size = new System.Drawing.Size(220, 23);

        lblMRP.Text = "MRP:";
        lblMRP.Location = new System.Drawing.Point(20, 125);

        numMRP.Location = new System.Drawing.Point(120, 122);
        numMRP.Size = new System.Drawing.Size(100, 23);
        numMRP.DecimalPlaces = 2; numMRP.Minimum = 0; numMRP.Maximum = 999999;

        lblSellingPrice.Text = "Selling Price:";
        lblSellingPrice.Location = new System.Drawing.Point(20, 160);

        numSellingPrice.Location = new System.Drawing.Point(120, 157);
        numSellingPrice.Size = new System.Drawing.Size(100, 23);
        numSellingPrice.DecimalPlaces = 2; numSellingPrice.Minimum = 0; numSellingPrice.Maximum = 999999;

        lblPurchasePrice.Text = "Purchase Price:";
        lblPurchasePrice.Location = new System.Drawing.Point(20, 195);

        numPurchasePrice.Location = new System.Drawing.Point(120, 192);
        numPurchasePrice.Size = new System.Drawing.Size(100, 23);
        numPurchasePrice.DecimalPlaces = 2; numPurchasePrice.Minimum = 0; numPurchasePrice.Maximum = 999999;

        btnSave.Text = "Save";
        btnSave.Location = new System.Drawing.Point(120, 235);
        btnSave.Size = new System.Drawing.Size(80, 28);
        btnSave.Click += btnSave_Click;

        btnCancel.Text = "Cancel";
        btnCancel.Location = new System.Drawing.Point(210, 235);
        btnCancel.Size = new System.Drawing.Size(80, 28);
        btnCancel.DialogResult = DialogResult.Cancel;

        AcceptButton = btnSave;
        CancelButton = btnCancel;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(360, 280);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Controls.Add(lblBarcode);
        Controls.Add(txtBarcode);
        Controls.Add(lblProductName);
        Controls.Add(txtProductName);
        Controls.Add(lblCategory);
        Controls.Add(cmbCategory);
        Controls.Add(lblMRP);
        Controls.Add(numMRP);
        Controls.Add(lblSellingPrice);
        Controls.Add(numSellingPrice);
        Controls.Add(lblPurchasePrice);
        Controls.Add(numPurchasePrice);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);
        Text = "Add New Product";
        StartPosition = FormStartPosition.CenterParent;
        ((System.ComponentModel.ISupportInitialize)numMRP).EndInit();
        ((System.ComponentModel.ISupportInitialize)numSellingPrice).EndInit();
        ((System.ComponentModel.ISupportInitialize)numPurchasePrice).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
