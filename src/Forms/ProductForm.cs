/*
 * Shows the product list in a paged grid whose first row is always an "[Add new]" row, and offers
 * editing, deleting and barcode sticker printing from it. On Load, three settings decide the
 * grid's optional columns, and then the grid is filled. SetupGridColumns and the two row builders
 * must agree on column order, because rows are added as plain value arrays. Search text reloads
 * `_list` from the repository, and BindCurrentPage slices the current page out of it using the
 * shared paging fields. Key timing in the search box marks a fast burst as scanner input, so a
 * following Enter selects the first match instead of opening the editor.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using static BillingApp.Services.AppServices;
using BillingApp.Reports;
using ZXing.Common;
using ZXing.Rendering;

namespace BillingApp.Forms;

public class ProductForm : Form
{
    /// <summary>
    /// Column names shared by SetupGridColumns, the row builders and dgProducts_CellClick, which
    /// decides what a click does by the clicked column's name.
    /// </summary>
    private const string ColEdit = "ColEdit";
    private const string ColDelete = "ColDelete";
    private const string ColBarcodePreview = "ColBarcodePreview";
    /// <summary>
    /// Whole result of the last search, not just the shown page; edit and preview look products up
    /// here by id.
    /// </summary>
    private List<Product> _list = new();
    /// <summary>
    /// Starts at 1000, which is one of the combo box items, so the combo opens with it selected.
    /// </summary>
    private int _pageSize = 1000;
    private int _pageIndex;
    /// <summary>
    /// Kept at 1 or more by BindCurrentPage, even for an empty list.
    /// </summary>
    private int _totalPages = 1;
    private Panel? _pnlPaging;
    private Label? _lblPerPage;
    private ComboBox? _cmbPageSize;
    private Label? _lblPageInfo;
    private Button? _btnPrevPage;
    private Button? _btnNextPage;
    /// <summary>
    /// These three are read from settings in ProductForm_Load before SetupGridColumns; the row
    /// builders read them again, so they must not change without rebuilding the columns.
    /// </summary>
    private bool _showGstOnProducts;
    private bool _showHsnOnProducts;
    private bool _showBarcodeAsNumber;
    /// <summary>
    /// One image, built once from a fixed code, is shared by every product row in image mode; it
    /// does not encode that row's barcode, which a click on the cell shows instead.
    /// </summary>
    private readonly Image _uniformBarcodePreviewImage = BuildBarcodePreviewImage("12345678");
    /// <summary>A clear 1 x 1 image for the add row's empty image cells.</summary>
    private static readonly Image BlankCellImage = new Bitmap(1, 1);
    /// <summary>
    /// Scanner detection state: time of the last counted key, the length of the current fast burst,
    /// and whether that burst reached three keys.
    /// </summary>
    private DateTime _searchLastKeyUtc = DateTime.MinValue;
    private int _searchRapidCharCount;
    /// <summary>
    /// Bumped by each ReloadProductsDisplayAsync; only the call holding the latest value may bind
    /// its results.
    /// </summary>
    private int _searchToken;
    private bool _searchLooksLikeScannerInput;

    private Panel pnlTop = null!;
    private FlowLayoutPanel flowShortcuts = null!;
    private DataGridView dgProducts = null!;
    private TextBox txtSearch = null!;
    private Label lblSearch = null!;
    private Button btnRefresh = null!;
    private Button btnGenerateBarcode = null!;

    public ProductForm()
    {
        InitializeComponent();
        UITheme.ApplyForm(this);
        Shown += (_, _) =>
        {
            if (flowShortcuts is not null)
                UITheme.PopulateListScreenShortcuts(flowShortcuts);
        };
        UITheme.ApplyStandardButton(btnRefresh);
        UITheme.ApplyStandardButton(btnGenerateBarcode);
        ManagementScreenTheme.Apply(this);
        // Must run before LayoutGridAndPaging can do anything, since that method returns early
        // while the paging panel is null.
        InitializePagingUi();
        Resize += (_, _) => LayoutGridAndPaging();
        txtSearch.KeyDown += TxtSearch_KeyDownForScannerDetect;
    }

    private void SetupGridColumns()
    {
        // Clearing first lets the method run again, but rows must then be rebuilt, since their
        // value arrays follow the new column set.
        dgProducts.Columns.Clear();
        dgProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", HeaderText = "Id", Visible = false });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product Name", ReadOnly = true, FillWeight = 220, MinimumWidth = 180 });
        // Both kinds of barcode column share one name, so the click handler works in either
        // display mode.
        if (_showBarcodeAsNumber)
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = ColBarcodePreview, HeaderText = "Barcode", ReadOnly = true, FillWeight = 90, MinimumWidth = 100 });
        else
            dgProducts.Columns.Add(new DataGridViewImageColumn { Name = ColBarcodePreview, HeaderText = "Barcode", ReadOnly = true, FillWeight = 50, MinimumWidth = 60, ImageLayout = DataGridViewImageCellLayout.Zoom });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", ReadOnly = true, FillWeight = 62, MinimumWidth = 58 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "PackedDate", HeaderText = "Packed", ReadOnly = true, FillWeight = 94, MinimumWidth = 84 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExpiryDate", HeaderText = "Expiry", ReadOnly = true, FillWeight = 94, MinimumWidth = 84 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", ReadOnly = true, FillWeight = 72, MinimumWidth = 66 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "SpecialPrice", HeaderText = "SP", ReadOnly = true, FillWeight = 72, MinimumWidth = 66 });
        if (_showHsnOnProducts)
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "HsnCode", HeaderText = "HSN", ReadOnly = true, FillWeight = 72, MinimumWidth = 64 });
        if (_showGstOnProducts)
        {
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "CgstPct", HeaderText = "CGST%", ReadOnly = true, FillWeight = 58, MinimumWidth = 52 });
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "SgstPct", HeaderText = "SGST%", ReadOnly = true, FillWeight = 58, MinimumWidth = 52 });
        }
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "PurchasePrice", HeaderText = "Purchase", ReadOnly = true, FillWeight = 76, MinimumWidth = 70 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "StockQty", HeaderText = "Stock", ReadOnly = true, FillWeight = 62, MinimumWidth = 58 });

        // Edit and Delete are always the last two columns; both row builders add their images last
        // to match.
        dgProducts.Columns.Add(new DataGridViewImageColumn
        {
            Name = ColEdit, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true,
            ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24
        });
        dgProducts.Columns.Add(new DataGridViewImageColumn
        {
            Name = ColDelete, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true,
            ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24
        });
        UITheme.ApplyDataGridViewBoldHeaders(dgProducts);
    }

    /// <summary>
    /// Settings are read before the columns are built, and rows are added only after, so the value
    /// arrays line up with the columns.
    /// </summary>
    private async void ProductForm_Load(object? sender, EventArgs e)
    {
        var showGst = await AppSettingsRepository.GetValueAsync("ShowGSTOnProductScreen");
        _showGstOnProducts = showGst == "1";
        var showHsn = await AppSettingsRepository.GetValueAsync("ShowHSNOnProductScreen");
        _showHsnOnProducts = showHsn == "1";
        var barcodeMode = await AppSettingsRepository.GetValueAsync("ProductListBarcodeDisplayMode");
        // Only "Number" (case and surrounding spaces ignored) gives the text column; a missing or
        // other value gives image mode.
        _showBarcodeAsNumber = string.Equals(barcodeMode?.Trim(), "Number", StringComparison.OrdinalIgnoreCase);
        SetupGridColumns();
        txtSearch.Focus();
        await LoadGrid();
        LayoutGridAndPaging();
    }

    private async Task LoadGrid()
    {
        // Reloads under the search box's text (blank gives every product), so the grid keeps
        // matching the filter it shows.
        _list = await ProductRepository.SearchAsync(txtSearch.Text);
        BindCurrentPage();
    }

    private async void dgProducts_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks arrive with row index -1.
        if (e.RowIndex < 0) return;
        var col = dgProducts.Columns[e.ColumnIndex].Name;
        if (col == ColEdit)
        {
            // Row 0 is the add row, so its Edit cell opens an empty editor.
            if (e.RowIndex == 0)
            {
                using var f = new ProductEditForm(null);
                if (f.ShowDialog() == DialogResult.OK)
                    await LoadGrid();
            }
            else
            {
                var id = GetIdFromRow(e.RowIndex);
                // 0 means the id cell held no int or long, as in the add row's DBNull.
                if (id == 0) return;
                var p = _list.FirstOrDefault(x => x.ProductId == id);
                if (p == null) return;
                using var f = new ProductEditForm(p);
                if (f.ShowDialog() == DialogResult.OK)
                    await LoadGrid();
            }
        }
        else if (col == ColDelete && e.RowIndex > 0)
        {
            var id = GetIdFromRow(e.RowIndex);
            if (id == 0) return;
            if (MessageBox.Show("Delete this product?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            await ProductRepository.DeleteAsync(id);
            await LoadGrid();
        }
        else if (col == ColBarcodePreview && e.RowIndex > 0)
        {
            var id = GetIdFromRow(e.RowIndex);
            if (id == 0) return;
            var p = _list.FirstOrDefault(x => x.ProductId == id);
            if (p == null) return;
            var code = GetBarcodeCodeForProduct(p);
            await ShowBarcodePreviewAndPrintAsync(p, code);
        }
    }

    /// <summary>
    /// Reads the hidden ProductId cell and accepts int or long (narrowed to int); any other value
    /// gives 0, which every caller treats as no product.
    /// </summary>
    private int GetIdFromRow(int rowIndex)
    {
        var v = dgProducts.Rows[rowIndex].Cells["ProductId"].Value;
        if (v is int i) return i;
        if (v is long l) return (int)l;
        return 0;
    }

    private async void txtSearch_TextChanged(object? sender, EventArgs e)
    {
        // Runs on every keystroke; the token in ReloadProductsDisplayAsync keeps only the newest
        // result.
        await ReloadProductsDisplayAsync();
    }

    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        await ReloadProductsDisplayAsync();
    }

    private async void btnGenerateBarcode_Click(object? sender, EventArgs e)
    {
        using var f = new BarcodeGeneratorForm();
        f.ShowDialog(this);
        // The grid is reloaded whatever the dialog returned.
        await LoadGrid();
    }

    /// <summary>Counts keys typed in a fast burst before Enter; such a burst is a barcode scan.</summary>
    private void TxtSearch_KeyDownForScannerDetect(object? sender, KeyEventArgs e)
    {
        // Modifier, editing and navigation keys leave the burst state untouched.
        if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.Tab or Keys.Enter
            or Keys.Back or Keys.Delete or Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End
            or Keys.Escape)
            return;

        var now = DateTime.UtcNow;
        // Example: keys at 0, 40 and 90 ms give counts 1, 2 and 3, so the flag is set; a gap over
        // 55 ms restarts the count at 1. The flag is recomputed on each key, so a slow key clears
        // it.
        if (_searchLastKeyUtc != DateTime.MinValue && (now - _searchLastKeyUtc).TotalMilliseconds <= 55)
            _searchRapidCharCount++;
        else
            _searchRapidCharCount = 1;
        _searchLastKeyUtc = now;
        _searchLooksLikeScannerInput = _searchRapidCharCount >= 3;
    }

    private bool IsLikelyBarcodeScannerEnter()
    {
        // Example: the burst's last key at 90 ms and Enter at 150 ms is 60 ms apart, so it counts
        // as a scan; Enter at 300 ms is too late and falls through to opening the editor.
        if (!_searchLooksLikeScannerInput && _searchRapidCharCount < 3) return false;
        if (string.IsNullOrWhiteSpace(txtSearch.Text)) return false;
        return (DateTime.UtcNow - _searchLastKeyUtc).TotalMilliseconds <= 120;
    }

    /// <summary>
    /// Called once a scan's Enter is handled, so a later Enter typed by hand is not taken for a
    /// scan.
    /// </summary>
    private void ResetScannerDetectState()
    {
        _searchLastKeyUtc = DateTime.MinValue;
        _searchRapidCharCount = 0;
        _searchLooksLikeScannerInput = false;
    }

    private void SelectFirstMatchingProductRow()
    {
        // Row 1 is the first product, because row 0 is the add row; a count of 1 or less means no
        // products are shown.
        if (dgProducts.Rows.Count <= 1) return;
        dgProducts.ClearSelection();
        dgProducts.Rows[1].Selected = true;
        // Moving the current cell makes CurrentRow row 1, so a following Enter or F2 edits that
        // product.
        dgProducts.CurrentCell = dgProducts.Rows[1].Cells["ProductName"];
    }

    private async Task ReloadProductsDisplayAsync()
    {
        // Trims the text and uses GetAllAsync for a blank search, where LoadGrid passes the raw
        // text to SearchAsync.
        var search = txtSearch.Text?.Trim() ?? "";
        // A new search always starts on the first page.
        _pageIndex = 0;

        // Each search takes a token; the results of one that a later keystroke overtook are
        // dropped, so an older search finishing last cannot replace newer results.
        var token = ++_searchToken;
        List<Product> found;
        if (string.IsNullOrEmpty(search))
            found = await ProductRepository.GetAllAsync();
        else
            found = await ProductRepository.SearchAsync(search);
        if (token != _searchToken) return;

        _list = found;
        BindCurrentPage();
    }
    private void BindCurrentPage()
    {
        dgProducts.Rows.Clear();
        var addIcon = GridIcons.GetAddIcon();
        var editIcon = GridIcons.GetEditIcon();
        var deleteIcon = GridIcons.GetDeleteIcon();

        // Example: 2345 products at 1000 per page gives ceil(2.345) = 3 pages; an empty list gives
        // 0, raised to 1. If the list shrinks to 900 while on index 2, the index is clamped to 0.
        _totalPages = Math.Max(1, (int)Math.Ceiling(_list.Count / (double)_pageSize));
        if (_pageIndex >= _totalPages) _pageIndex = _totalPages - 1;
        if (_pageIndex < 0) _pageIndex = 0;
        var pageRows = _list.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();

        // Adding the add row first, on every page, is what makes row 0 the add row everywhere in
        // this class.
        dgProducts.Rows.Add(BuildAddNewRowValues(addIcon));
        foreach (var p in pageRows)
            dgProducts.Rows.Add(BuildProductRowValues(p, editIcon, deleteIcon));

        // The paging controls exist by now, because the constructor calls InitializePagingUi
        // before any bind.
        _lblPageInfo!.Text = $"Page {_pageIndex + 1} / {_totalPages}";
        _btnPrevPage!.Enabled = _pageIndex > 0;
        _btnNextPage!.Enabled = _pageIndex < _totalPages - 1;
    }

    private void InitializePagingUi()
    {
        _pnlPaging = new Panel
        {
            Height = 46,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = BillingScreenTheme.PaymentPanelBack
        };
        _lblPerPage = new Label { Text = "Per page:", AutoSize = true, ForeColor = BillingScreenTheme.TextDark };
        _cmbPageSize = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Size = new Size(72, 28)
        };
        // The handler is attached after the initial selection, so selecting 1000 here does not
        // trigger a bind before the grid has columns.
        _cmbPageSize.Items.AddRange([10, 50, 100, 1000]);
        _cmbPageSize.SelectedItem = _pageSize;
        _cmbPageSize.SelectedIndexChanged += (_, _) =>
        {
            if (_cmbPageSize.SelectedItem is null) return;
            var size = Convert.ToInt32(_cmbPageSize.SelectedItem);
            // Choosing the size already in use keeps the current page.
            if (size == _pageSize) return;
            _pageSize = size;
            _pageIndex = 0;
            BindCurrentPage();
        };
        _lblPageInfo = new Label { Text = "Page 1 / 1", AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = BillingScreenTheme.TextDark };
        _btnPrevPage = new Button { Text = "< Prev" };
        _btnNextPage = new Button { Text = "Next >" };
        ManagementScreenTheme.StyleSecondaryButton(_btnPrevPage);
        ManagementScreenTheme.StyleSecondaryButton(_btnNextPage);
        _btnPrevPage.Click += (_, _) =>
        {
            if (_pageIndex <= 0) return;
            _pageIndex--;
            BindCurrentPage();
        };
        _btnNextPage.Click += (_, _) =>
        {
            if (_pageIndex >= _totalPages - 1) return;
            _pageIndex++;
            BindCurrentPage();
        };

        _pnlPaging.Controls.Add(_lblPerPage);
        _pnlPaging.Controls.Add(_cmbPageSize);
        _pnlPaging.Controls.Add(_lblPageInfo);
        _pnlPaging.Controls.Add(_btnPrevPage);
        _pnlPaging.Controls.Add(_btnNextPage);
        Controls.Add(_pnlPaging);
        // Brought to the front so it draws above the grid, whose bounds come close to it.
        _pnlPaging.BringToFront();
    }

    private void LayoutGridAndPaging()
    {
        if (_pnlPaging is null) return;
        // Example: client height 430 with pnlTop.Bottom 76 puts the panel top at 372 and the grid
        // at 86 with height 372 - 76 - 20 = 276; the height never drops below 140.
        _pnlPaging.SetBounds(12, ClientSize.Height - 58, ClientSize.Width - 24, 46);
        dgProducts.SetBounds(12, pnlTop.Bottom + 10, ClientSize.Width - 24, Math.Max(140, _pnlPaging.Top - pnlTop.Bottom - 20));

        _lblPerPage!.Location = new Point(18, 14);
        _cmbPageSize!.Location = new Point(118, 10);
        // Placed from the panel's right edge: Next at width - 98 and Prev at width - 196, each 88
        // wide with a 10 px gap, and the page label just left of Prev.
        _lblPageInfo!.SetBounds(_pnlPaging.Width - 338, 12, 130, 22);
        _btnPrevPage!.SetBounds(_pnlPaging.Width - 196, 6, 88, 34);
        _btnNextPage!.SetBounds(_pnlPaging.Width - 98, 6, 88, 34);
    }

    /// <summary>Ctrl+F search · Ctrl+N add product · Ctrl+E / F2 edit · Del delete (outside the search box) · Enter edit (or, after a barcode scan in the search box, select the first row)</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While a paging control has focus, keys skip the shortcuts and go to normal handling, so
        // Enter and arrows work on that control.
        if (_cmbPageSize?.ContainsFocus == true ||
            _btnPrevPage?.ContainsFocus == true ||
            _btnNextPage?.ContainsFocus == true)
            return base.ProcessCmdKey(ref msg, keyData);

        if (keyData == (Keys.Control | Keys.F))
        {
            txtSearch.Focus();
            txtSearch.SelectAll();
            return true;
        }
        if (keyData == (Keys.Control | Keys.N))
        {
            // The task is discarded, so the key press returns at once while the dialog runs.
            _ = OpenAddProductAsync();
            return true;
        }
        if (keyData == (Keys.Control | Keys.E) || keyData == Keys.F2)
        {
            _ = OpenEditSelectedAsync();
            return true;
        }
        if (keyData == Keys.Enter)
        {
            // The scanned text has already filtered the grid through TextChanged, so Enter only
            // selects the first match.
            if (txtSearch.Focused && IsLikelyBarcodeScannerEnter())
            {
                SelectFirstMatchingProductRow();
                ResetScannerDetectState();
                return true;
            }
            _ = OpenEditSelectedAsync();
            return true;
        }
        // In the search box Delete erases text, as in any text box.
        if (keyData == Keys.Delete && !txtSearch.Focused)
        {
            // Async void returns at its first await, so the key is reported handled at once.
            DeleteSelectedAsync();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task OpenAddProductAsync()
    {
        using var f = new ProductEditForm(null);
        if (f.ShowDialog() == DialogResult.OK)
            await LoadGrid();
    }

    private async Task OpenEditSelectedAsync()
    {
        if (dgProducts.CurrentRow is null) return;
        var rowIndex = dgProducts.CurrentRow.Index;
        // The add row selected with Enter or F2 opens the add dialog, as its Edit icon does.
        if (rowIndex == 0)
        {
            await OpenAddProductAsync();
            return;
        }

        var id = GetIdFromRow(rowIndex);
        if (id == 0) return;
        var p = _list.FirstOrDefault(x => x.ProductId == id);
        if (p == null) return;

        using var f = new ProductEditForm(p);
        if (f.ShowDialog() == DialogResult.OK)
            await LoadGrid();
    }

    /// <summary>Async void, as the grid's click handlers are, so a failed delete reaches the program's error box.</summary>
    private async void DeleteSelectedAsync()
    {
        if (dgProducts.CurrentRow is null) return;
        var rowIndex = dgProducts.CurrentRow.Index;
        // Index 0 is the add row, which cannot be deleted.
        if (rowIndex <= 0) return;

        var id = GetIdFromRow(rowIndex);
        if (id == 0) return;
        if (MessageBox.Show("Delete this product?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;

        await ProductRepository.DeleteAsync(id);
        await LoadGrid();
    }

    private object[] BuildAddNewRowValues(Image addIcon)
    {
        // The order must match the columns from SetupGridColumns. The barcode cell gets "" for a
        // text column and a clear image for an image column, which shows no image (null shows
        // the grid's missing-image icon, and Mono cannot paint a DBNull image cell). The last two
        // cells are the add icon in the Edit column and the clear image in the Delete column.
        var list = new List<object>
        {
            DBNull.Value, "[Add new]",
            _showBarcodeAsNumber ? "" : BlankCellImage,
            "", "", "", "", ""
        };
        // Same order as SetupGridColumns: HSN, then CGST and SGST, then blanks for Purchase and
        // Stock.
        if (_showHsnOnProducts) list.Add("");
        if (_showGstOnProducts) { list.Add(""); list.Add(""); }
        list.Add("");
        list.Add("");
        list.Add(addIcon);
        list.Add(BlankCellImage);
        return list.ToArray();
    }

    private object[] BuildProductRowValues(Product p, Image editIcon, Image deleteIcon)
    {
        // Values in column order; prices use N2 (two decimals, current culture), and missing dates
        // become blank.
        var values = new List<object>
        {
            p.ProductId,
            p.ProductName,
            _showBarcodeAsNumber ? GetBarcodeCodeForProduct(p) : _uniformBarcodePreviewImage,
            p.Unit ?? "",
            p.PackedDate?.ToString("dd-MM-yyyy") ?? "",
            p.ExpiryDate?.ToString("dd-MM-yyyy") ?? "",
            p.MRP.ToString("N2"),
            p.SellingPrice.ToString("N2")
        };
        if (_showHsnOnProducts) values.Add(p.HsnCode ?? "");
        if (_showGstOnProducts) { values.Add(p.CgstPercent.ToString("N2")); values.Add(p.SgstPercent.ToString("N2")); }
        values.Add(p.PurchasePrice.ToString("N2"));
        // Negative stock is shown as ∞; otherwise up to three decimals without trailing zeros, so
        // 2.50 shows as "2.5" and 3 as "3".
        values.Add(p.StockQuantity < 0 ? "∞" : p.StockQuantity.ToString("0.###"));
        values.Add(editIcon);
        values.Add(deleteIcon);
        return values.ToArray();
    }

    private static string GetBarcodeCodeForProduct(Product p)
    {
        // Example: a product with id 42 and a blank BarcodeId gets "42"; the same code is shown in
        // number mode and printed on stickers.
        if (!string.IsNullOrWhiteSpace(p.BarcodeId))
            return p.BarcodeId.Trim();
        return p.ProductId.ToString();
    }

    private static Image BuildBarcodePreviewImage(string code)
    {
        // PureBarcode leaves out the human-readable text under the bars, leaving only a 132 x 28
        // strip with a 4-pixel margin.
        var writer = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = 132,
                Height = 28,
                Margin = 4,
                PureBarcode = true,
            }
        };

        var pixelData = writer.Write(code);
        var bitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppRgb);
        var bitmapData = bitmap.LockBits(new Rectangle(0, 0, pixelData.Width, pixelData.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // The writer's raw 32-bit pixels go straight into the locked bitmap memory; the
            // finally block unlocks it even if the copy throws.
            Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
        return bitmap;
    }

    /// <summary>
    /// Splits at the last space: "500 g" gives ["500", "g"], "1 kg pack" gives ["1 kg", "pack"],
    /// "Box" gives ["Box", ""], and null or blank gives two empty strings.
    /// </summary>
    private static string[] SplitUnit(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
            return ["", ""];
        var trimmed = unit.Trim();
        var idx = trimmed.LastIndexOf(' ');
        if (idx <= 0 || idx >= trimmed.Length - 1)
            return [trimmed, ""];
        return [trimmed.Substring(0, idx).Trim(), trimmed.Substring(idx + 1).Trim()];
    }

    private async Task ShowBarcodePreviewAndPrintAsync(Product p, string barcodeId)
    {
        var shop = await ShopDetailRepository.GetOrCreateDefaultAsync();
        var parts = SplitUnit(p.Unit);

        // Only the value "1" shows the unit on the sticker.
        var showUnit = await AppSettingsRepository.GetValueAsync("ShowUnitInBarcodeSticker") == "1";
        var payload = new BarcodeStickerPayload
        {
            ShowUnitInBarcode = showUnit,
            ShopName = shop.ShopName,
            ProductName = p.ProductName,
            UnitValue = parts[0],
            MeasureUnitCode = parts[1],
            BarcodeId = barcodeId,
            MRP = p.MRP,
            SellingPrice = p.SellingPrice,
            PackedDate = p.PackedDate ?? DateTime.Today,
            ExpiryDate = p.ExpiryDate ?? DateTime.Today
        };

        using var dlg = new StickerPreviewForm(payload, true, "Count (x3 stickers)");
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var printerNamePref = await AppSettingsRepository.GetValueAsync("BarcodePrinterName");
        // Each count in the preview dialog means three stickers: 2 prints 6, and 0 or less still
        // prints 3.
        var copiesForThree = Math.Max(1, dlg.Copies) * 3;
        // A blank printer setting passes null.
        BarcodeStickerPrinter.Print(payload, copiesForThree, string.IsNullOrWhiteSpace(printerNamePref) ? null : printerNamePref);
    }

    /// <summary>
    /// Builds the top panel and grid and wires their events. AllowUserToAddRows is off because the
    /// form supplies its own add row. The final direct call to pnlTop_Resize positions the top
    /// controls before any resize happens.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTop = new Panel();
        flowShortcuts = new FlowLayoutPanel();
        dgProducts = new DataGridView();
        txtSearch = new TextBox();
        lblSearch = new Label();
        btnRefresh = new Button();
        btnGenerateBarcode = new Button();
        ((System.ComponentModel.ISupportInitialize)dgProducts).BeginInit();
        SuspendLayout();

        BackColor = UITheme.FormBackColor;

        pnlTop.Dock = DockStyle.Top;
        pnlTop.Height = 76;
        pnlTop.BackColor = UITheme.PanelBackColor;
        pnlTop.Padding = new Padding(12, 10, 12, 10);

        flowShortcuts.AutoSize = true;
        flowShortcuts.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowShortcuts.FlowDirection = FlowDirection.LeftToRight;
        flowShortcuts.Location = new Point(12, 6);
        flowShortcuts.WrapContents = false;
        flowShortcuts.BackColor = Color.Transparent;

        lblSearch.Text = "Search :";
        lblSearch.Location = new Point(12, 40);
        lblSearch.AutoSize = true;

        txtSearch.Location = new Point(82, 36);
        txtSearch.Size = new Size(360, 25);
        txtSearch.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        txtSearch.TextChanged += txtSearch_TextChanged;

        btnRefresh.Text = "Refresh";
        btnRefresh.Size = new Size(100, 28);
        btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnRefresh.UseVisualStyleBackColor = false;
        btnRefresh.TabIndex = 10;
        btnRefresh.Click += btnRefresh_Click;

        btnGenerateBarcode.Text = "Generate barcode";
        btnGenerateBarcode.Size = new Size(140, 28);
        btnGenerateBarcode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnGenerateBarcode.UseVisualStyleBackColor = false;
        btnGenerateBarcode.TabIndex = 11;
        btnGenerateBarcode.Click += btnGenerateBarcode_Click;

        pnlTop.Controls.Add(flowShortcuts);
        pnlTop.Controls.Add(lblSearch);
        pnlTop.Controls.Add(txtSearch);
        pnlTop.Controls.Add(btnGenerateBarcode);
        pnlTop.Controls.Add(btnRefresh);

        dgProducts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        dgProducts.Location = new Point(12, 88);
        dgProducts.Size = new Size(614, 330);
        dgProducts.AllowUserToAddRows = false;
        dgProducts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgProducts.MultiSelect = false;
        dgProducts.BackgroundColor = Color.White;
        dgProducts.RowHeadersVisible = false;
        dgProducts.CellClick += dgProducts_CellClick;

        AutoScaleDimensions = new SizeF(7F, 15F);
        ClientSize = new Size(638, 430);
        Controls.Add(pnlTop);
        Controls.Add(dgProducts);
        Text = "Products";
        StartPosition = FormStartPosition.CenterParent;
        Load += ProductForm_Load;

        ((System.ComponentModel.ISupportInitialize)dgProducts).EndInit();
        ResumeLayout(false);
        PerformLayout();

        pnlTop.Resize += pnlTop_Resize;
        pnlTop_Resize(null, EventArgs.Empty);
    }

    /// <summary>
    /// Right-aligns Refresh 12 px from the panel edge and puts Generate 8 px left of it. The search
    /// box then stretches to 8 px before Generate, but never narrower than 200.
    /// </summary>
    private void pnlTop_Resize(object? sender, EventArgs e)
    {
        if (btnRefresh is null || txtSearch is null) return;
        btnRefresh.Location = new Point(pnlTop.ClientSize.Width - btnRefresh.Width - 12, 34);
        btnGenerateBarcode.Location = new Point(btnRefresh.Left - btnGenerateBarcode.Width - 8, 34);
        var gap = 8;
        txtSearch.Width = Math.Max(200, btnGenerateBarcode.Left - gap - txtSearch.Left);
    }
}
