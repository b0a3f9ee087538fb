/*
 * Shows the given products in a read-only grid, each row tagged with its Product, and lets the
 * user pick one by double-click, Enter or the Add to bill button. ConfirmSelection reads the tag
 * into SelectedProduct and closes with OK, while Cancel clears it.
 */
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms;

public class ProductPickForm : Form
{
    private DataGridView dgProducts = null!;
    private Button btnOK = null!;
    private Button btnCancel = null!;

    public Product? SelectedProduct { get; private set; }

    public ProductPickForm(List<Product> products, string searchHint = "")
    {
        InitializeComponent(products, searchHint);
    }

    private void InitializeComponent(List<Product> products, string searchHint)
    {
        dgProducts = new DataGridView();
        btnOK = new Button();
        btnCancel = new Button();

        ((System.ComponentModel.ISupportInitialize)dgProducts).BeginInit();
        SuspendLayout();

        const int formWidth = 820;
        const int gridWidth = formWidth - 32;

        dgProducts.AllowUserToAddRows = false;
        dgProducts.AllowUserToDeleteRows = false;
        dgProducts.AllowUserToResizeRows = false;
        dgProducts.ReadOnly = true;
        dgProducts.MultiSelect = false;
        dgProducts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgProducts.RowHeadersVisible = false;
        dgProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        dgProducts.ScrollBars = ScrollBars.Vertical;
        dgProducts.BorderStyle = BorderStyle.FixedSingle;
        dgProducts.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dgProducts.BackgroundColor = Color.White;
        dgProducts.GridColor = BillingScreenTheme.GridLine;
        dgProducts.EnableHeadersVisualStyles = false;
        dgProducts.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgProducts.ColumnHeadersHeight = 36;
        dgProducts.RowTemplate.Height = 34;
        dgProducts.Font = new Font("Segoe UI", 9.5f);
        dgProducts.Location = new Point(16, 16);
        dgProducts.Size = new Size(gridWidth, 320);
        dgProducts.TabIndex = 0;

        dgProducts.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = BillingScreenTheme.GridHeaderBack,
            ForeColor = BillingScreenTheme.GridHeaderFore,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            SelectionBackColor = BillingScreenTheme.GridHeaderBack,
            SelectionForeColor = BillingScreenTheme.GridHeaderFore,
            Padding = new Padding(6, 0, 6, 0)
        };
        dgProducts.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark,
            SelectionBackColor = BillingScreenTheme.GridSelectionBack,
            SelectionForeColor = BillingScreenTheme.TextDark,
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 6, 0)
        };
        dgProducts.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = BillingScreenTheme.GridAltRow,
            ForeColor = BillingScreenTheme.TextDark,
            SelectionBackColor = BillingScreenTheme.GridSelectionBack,
            SelectionForeColor = BillingScreenTheme.TextDark
        };

        dgProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "ProductId",
            HeaderText = "ID",
            Width = 64,
            MinimumWidth = 50
        });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Barcode",
            HeaderText = "Barcode",
            Width = 130,
            MinimumWidth = 90
        });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "ProductName",
            HeaderText = "Product Name",
            Width = 320,
            MinimumWidth = 160
        });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "MRP",
            HeaderText = "MRP",
            Width = 110,
            MinimumWidth = 80,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "N2",
                Padding = new Padding(6, 0, 10, 0)
            }
        });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "SP",
            HeaderText = "SP",
            Width = 110,
            MinimumWidth = 80,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "N2",
                Padding = new Padding(6, 0, 10, 0)
            }
        });

        foreach (var p in products)
        {
            var idx = dgProducts.Rows.Add(p.ProductId, p.BarcodeId ?? "", p.ProductName, p.MRP, p.SellingPrice);
            dgProducts.Rows[idx].Tag = p;
        }

        // Stretch product name column to fill remaining width while keeping other columns fixed
        var fixedWidth = dgProducts.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Name != "ProductName")
            .Sum(c => c.Width);
        var nameCol = dgProducts.Columns["ProductName"];
        if (nameCol is not null)
        {
            var clientWidth = gridWidth - SystemInformation.VerticalScrollBarWidth - 4;
            nameCol.Width = Math.Max(nameCol.MinimumWidth, clientWidth - fixedWidth);
        }

        if (dgProducts.Rows.Count > 0)
            dgProducts.Rows[0].Selected = true;

        dgProducts.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ConfirmSelection(); };

        dgProducts.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ConfirmSelection();
            }
        };

        Text = string.IsNullOrEmpty(searchHint) ? "Select product" : $"Select product ({searchHint})";

        btnOK.Text = "Add to bill";
        btnOK.Size = new Size(120, 38);
        btnOK.Location = new Point(562, 354);
        btnOK.Click += (_, _) => ConfirmSelection();
        ManagementScreenTheme.StylePrimaryButton(btnOK);

        btnCancel.Text = "Cancel";
        btnCancel.Size = new Size(110, 38);
        btnCancel.Location = new Point(694, 354);
        btnCancel.Click += (_, _) =>
        {
            SelectedProduct = null;
            DialogResult = DialogResult.Cancel;
            Close();
        };
        ManagementScreenTheme.StyleSecondaryButton(btnCancel);

        AcceptButton = btnOK;
        CancelButton = btnCancel;

        BackColor = BillingScreenTheme.ContentBack;
        ClientSize = new Size(formWidth, 420);
        Controls.Add(dgProducts);
        Controls.Add(btnOK);
        Controls.Add(btnCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9.5f);

        ((System.ComponentModel.ISupportInitialize)dgProducts).EndInit();
        ResumeLayout(false);
    }

    private void ConfirmSelection()
    {
        if (dgProducts.CurrentRow == null || dgProducts.CurrentRow.IsNewRow)
        {
            MessageBox.Show("Select a product.", "Select", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SelectedProduct = dgProducts.CurrentRow.Tag as Product;
        // Falls back to the first selected row when the current row carries no Product tag.
        if (SelectedProduct == null && dgProducts.SelectedRows.Count > 0)
            SelectedProduct = dgProducts.SelectedRows[0].Tag as Product;
        if (SelectedProduct == null)
        {
            MessageBox.Show("Select a product.", "Select", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
