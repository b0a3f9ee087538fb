/*
 * Builds one billing tab at a time: a product search bar above an editable line grid, with a
 * suggestion list that floats over the grid, all tied to a shared BillingTabState that is kept in
 * _tabStates and in the TabPage's Tag. Typed text refreshes suggestions through the product
 * repository. Enter, a click or a fast scanner burst adds a product to the grid. Edits to Qty or
 * PP refresh the row and then the tab total. Scanner detection uses three form fields that
 * TextChanged updates and Enter reads, and the Qty arrow keys clamp against stock counted across
 * every row of the same product.
 */
using BillingApp.Forms.Controls;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Creates the tab's state before its controls so that every handler below can capture the same
    /// state, tab and grid instances. It finishes by adding the tab, selecting it and focusing its
    /// search box.
    /// </summary>
    private void AddNewBillTab()
    {
        // The share flags come from matching _billShareMode against the combined mode names. For
        // example, "Print_SMS" sets SendPrint and SendSms. The && binds after the whole pattern,
        // so WhatsApp is set only when the mode includes it and _showWhatsAppButton is also true.
        var state = new BillingTabState
        {
            SelectedCustomerId = null,
            TabRandomLabel = GenerateRandomTabName(),
            SendPrint = _billShareMode is "Print" or "Print_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp",
            SendWhatsApp = _billShareMode is "WhatsApp" or "SMS_WhatsApp" or "Print_WhatsApp" or "Print_SMS_WhatsApp" && _showWhatsAppButton,
            SendSms = _billShareMode is "SMS" or "SMS_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp",
            DeliveryVanSelected = false,
            IsCredit = false
        };
        var tab = new TabPage(state.TabRandomLabel);
        _tabStates.Add(state);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BillingScreenTheme.ContentBack,
            Padding = new Padding(10, 10, 10, 20)
        };
        // Column Name strings are the keys that every handler in this file uses with Cells["..."],
        // so renaming a column means updating those lookups too.
        var dg = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ShowCellToolTips = true,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            RowHeadersVisible = false,
            ColumnHeadersHeight = 40,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
            RowTemplate = { Height = 44 }
        };
        dg.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        // Scrollbars whenever content exceeds the viewport (both axes), not only at full width.
        dg.ScrollBars = ScrollBars.Both;
        UITheme.ApplyDataGridViewBoldHeaders(dg);
        dg.EnableHeadersVisualStyles = false;
        dg.ColumnHeadersDefaultCellStyle.BackColor = BillingScreenTheme.GridHeaderBack;
        dg.ColumnHeadersDefaultCellStyle.ForeColor = BillingScreenTheme.GridHeaderFore;
        dg.ColumnHeadersDefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridHeaderBack;
        dg.ColumnHeadersDefaultCellStyle.SelectionForeColor = BillingScreenTheme.GridHeaderFore;
        dg.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold);
        dg.DefaultCellStyle.Font = new System.Drawing.Font("Segoe UI Semibold", 10, FontStyle.Bold);
        dg.DefaultCellStyle.ForeColor = BillingScreenTheme.TextDark;
        dg.DefaultCellStyle.BackColor = Color.White;
        dg.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.TextDark;
        dg.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
        dg.AlternatingRowsDefaultCellStyle.BackColor = BillingScreenTheme.GridAltRow;
        dg.AlternatingRowsDefaultCellStyle.ForeColor = BillingScreenTheme.TextDark;
        dg.GridColor = BillingScreenTheme.GridLine;
        dg.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        // This runs after the RowTemplate initializer in the object above, so new rows start at 36
        // rather than 44, and AllCells auto-sizing can still grow them to fit wrapped names.
        dg.RowTemplate.Height = 36;
        // Hidden ProductId column only; logic still uses ProductId for repository lookups.
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", HeaderText = "ProductId", Visible = false });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", ReadOnly = true, Width = 100, Visible = false });
        // Widths come from the saved per-column settings in _billingColWidths. Wrapping lets long
        // product names grow the row height under AllCells sizing.
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product Name", ReadOnly = true, Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "ProductName"), DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True } });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stock", HeaderText = "Stock", ReadOnly = true, Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Stock"), Visible = _showStockInBillingGrid, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, WrapMode = DataGridViewTriState.True } });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "BaseProductName", HeaderText = "BaseProductName", Visible = false });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", ReadOnly = true, Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Unit"), Visible = _printUnitOnBillingGrid });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "PurchasePrice", HeaderText = "PP", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "PurchasePrice"), ReadOnly = false, Visible = _showPurchasePriceInBilling });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "MRP"), ReadOnly = !_allowMRPChange });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "BaseListPrice", HeaderText = "BaseList", Visible = false });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "GstCgstPct", HeaderText = "CGST%", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "GstCgstPct"), ReadOnly = true, Visible = _showGstOnBilling });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "GstSgstPct", HeaderText = "SGST%", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "GstSgstPct"), ReadOnly = true, Visible = _showGstOnBilling });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "HsnCode", HeaderText = "HSN", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "HsnCode"), ReadOnly = true, Visible = _showHsnOnBilling });
        // Relation column: store selected key/rate for each sale row.
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "SpSelector", HeaderText = "SpSelector", Visible = false });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "SpRate", HeaderText = "SpRate", Visible = false });
        // The SP column only reads the row: the callbacks give it the price choices, the chosen
        // key and the rate. The rate is parsed from the hidden SpRate cell with the current
        // culture, and 0 is used when that cell is empty or unparseable.
        var spColumn = new BillingSpColumn
        {
            Name = "Sp",
            HeaderText = "SP",
            Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Sp"),
            MinimumWidth = 100,
            GetItems = BuildSpItemsForRow,
            GetSelectedKey = GetRowSpKey,
            GetSelectedRate = row =>
                decimal.TryParse(row.Cells["SpRate"].Value?.ToString(), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out var r) ? r : 0m
        };
        dg.Columns.Add(spColumn);
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "Qty", Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Qty") });
        dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", ReadOnly = true, Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Total") });
        var actCol = new DataGridViewTextBoxColumn
        {
            Name = "Act",
            HeaderText = "",
            ToolTipText = "Edit / Remove line",
            Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Act"),
            MinimumWidth = 60,
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Resizable = DataGridViewTriState.False
        };
        dg.Columns.Add(actCol);
        ApplyBillingGridColumnLayout(dg);
        // Owner-draws a single centred X in each Act cell and sets Handled, so the cell's text is
        // never painted. For example, a 60×36 cell at the origin puts the 14-pixel X from (23,11)
        // to (37,25).
        dg.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= dg.Columns.Count || dg.Columns[e.ColumnIndex].Name != "Act")
                return;
            e.PaintBackground(e.ClipBounds, true);
            Rectangle bounds = e.CellBounds;
            const int size = 14;
            int left = bounds.Left + (bounds.Width - size) / 2;
            int top = bounds.Top + (bounds.Height - size) / 2;
            using var pen = new Pen(Color.DimGray, 1.5f);
            e.Graphics.DrawLine(pen, left, top, left + size, top + size);
            e.Graphics.DrawLine(pen, left + size, top, left, top + size);
            e.Handled = true;
        };
        state.Grid = dg;
        // The SP editor is a child of the grid, so it lives in grid coordinates. This is why
        // scrolling, resizing and column width changes below have to hide or reposition it.
        var spEditor = new BillingSpEditorOverlay();
        // After a price is picked, the editor asks for focus on that row's Qty cell, which opens
        // the edit with its text selected so the next keystrokes replace it. An index that is out
        // of range, for example after a row was removed, is ignored.
        spEditor.RequestQtyFocus += rowIndex =>
        {
            if (rowIndex < 0 || rowIndex >= dg.Rows.Count)
                return;
            try
            {
                dg.CurrentCell = dg.Rows[rowIndex].Cells["Qty"];
                dg.BeginEdit(true);
                if (dg.EditingControl is TextBox qtyTb)
                {
                    qtyTb.Focus();
                    qtyTb.SelectAll();
                }
            }
            catch { /* ignore */ }
        };
        dg.Controls.Add(spEditor);
        state.SpEditor = spEditor;
        dg.CellClick += (_, e) =>
        {
            // The SP cell only paints the line's price choice; a click opens the shared editor on it.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && e.ColumnIndex < dg.Columns.Count && dg.Columns[e.ColumnIndex].Name == "Sp")
            {
                ShowSpEditor(state, tab, dg, e.RowIndex);
                return;
            }
            // Apart from SP, only clicks on a real Act cell go on to the row menu. The menu is
            // placed under the cell's on-screen rectangle.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= dg.Columns.Count || dg.Columns[e.ColumnIndex].Name != "Act")
                return;
            var row = dg.Rows[e.RowIndex];
            if (row.IsNewRow)
                return;
            ShowRowActionMenu(dg.RectangleToScreen(dg.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false)), dg, row);
        };
        // Scrolling moves rows under the floating suggestion list and SP editor, so both are
        // hidden instead of left pointing at the wrong line.
        dg.Scroll += (_, _) =>
        {
            HideSuggestions(tab);
            state.SpEditor?.HideEditor();
        };
        dg.SizeChanged += (_, _) => PositionSpEditor(state);
        dg.ColumnWidthChanged += (_, e) =>
        {
            if (e.Column != null)
                PositionSpEditor(state);
        };
        // BillingGrid_MouseDown (edit or delete by half of the two-icon Act cell) is not wired: this
        // cell draws one X whose click opens the row menu, and both would act on one click.
        EventHandler? qtyEditHook = null;
        KeyEventHandler? qtyEditKeyDown = null;
        // The grid reuses one TextBox editing control across edits. Each handler is therefore
        // detached before a fresh one is attached, which keeps one Qty KeyDown and one TextChanged
        // hook at a time instead of stacking a new pair on every edit.
        dg.EditingControlShowing += (s, e) =>
        {
            if (dg.CurrentCell == null)
                return;
            if (dg.CurrentCell.ColumnIndex != dg.Columns["Qty"]!.Index) return;
            if (e.Control is TextBox tb)
            {
                if (qtyEditKeyDown != null)
                    tb.KeyDown -= qtyEditKeyDown;
                qtyEditKeyDown = (_, ke) =>
                {
                    // Keep Enter / Up / Down / Escape in the Qty editor so they do not bubble to the grid.
                    if (ke.KeyCode == Keys.Enter || ke.KeyCode == Keys.Up || ke.KeyCode == Keys.Down || ke.KeyCode == Keys.Escape)
                    {
                        ke.SuppressKeyPress = true;
                        return;
                    }

                    // Tab / Shift+Tab: route to the host form.
                    if (ke.KeyCode == Keys.Tab)
                    {
                        // SelectNextControl runs forward or backward over tab stops only, without
                        // nested controls and without wrapping, so focus leaves the grid for the
                        // next form control.
                        ke.SuppressKeyPress = true;
                        if (ke.Shift)
                            SelectNextControl(this, false, true, false, false);
                        else
                            SelectNextControl(this, true, true, false, false);
                    }
                };
                tb.KeyDown += qtyEditKeyDown;
                // And TextChanged: recalc total + refresh grid (no navigation keys here)
                if (qtyEditHook != null) tb.TextChanged -= qtyEditHook;
                // While the Qty cell is being typed into, every text change recalculates the tab
                // total and repaints the cell, so the total follows the keystrokes before the edit
                // is committed.
                qtyEditHook = (_, ke) =>
                {
                    if (dg.IsCurrentCellInEditMode)
                    {
                        RecalcTabTotal(tab);
                        dg.InvalidateCell(dg.CurrentCell!);
                    }
                };
                tb.TextChanged += qtyEditHook;
            }
        };
        // Arrow keys and Enter on the current cell only.
        dg.KeyDown += async (_, e) =>
        {
            var cell = dg.CurrentCell;
            if (cell?.OwningColumn == null) return;
            var cName = cell.OwningColumn.Name;
            // Hidden key columns and the Total and Act cells take no Enter or arrow handling.
            if (cName == "ProductId" || cName == "Id" || cName == "Total" || cName == "Act") return;
            if (e.KeyCode == Keys.Enter)
            {
                // Enter on a Qty cell ends that line's entry: it commits the search entry for the
                // tab and sends focus back to the search box, ready for the next product.
                if (cName == "Qty" && dg.CurrentRow != null)
                {
                    e.SuppressKeyPress = true;
                    CommitSearchEntry(tab, state);
                    state.SearchTextBox!.Focus();
                }
                return;
            }
            if (e.KeyCode is not (Keys.Up or Keys.Down)) return;
            int rowIdx = cell.RowIndex;
            if (cName == "Qty")
            {
                // In Qty, Up adds 1 and Down subtracts 1. EndEdit first commits any typed value,
                // so the adjustment starts from what the user sees; the Total cell and the tab
                // total are then refreshed.
                e.SuppressKeyPress = true;
                var delta = e.KeyCode == Keys.Up ? 1m : -1m;
                dg.EndEdit();
                await AdjustQtyByArrowKeyAsync(state, dg, tab, delta);
                dg.InvalidateCell(dg.Rows[rowIdx].Cells["Total"]!);
                RecalcTabTotal(tab);
            }
        };
        // Bad cell values are swallowed here instead of raising the grid's default error dialog.
        dg.DataError += (_, e) => { e.ThrowException = false; };
        // Clicking empty space below or beside the rows clears the row selection.
        dg.MouseDown += (s, e) => { if (dg.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None) dg.ClearSelection(); };
        dg.MouseWheel += (_, _) => HideSuggestions(tab);
        dg.CellValueChanged += async (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            var columnName = dg.Columns[e.ColumnIndex].Name;

            // Run on the UI queue so cells are filled first; no-op while an add is still in flight for this tab.
            if (columnName is "PurchasePrice" or "Qty")
            {
                // An add still in progress for this tab (GridAddBusy) fills cells itself, so these
                // changes are skipped. BeginInvoke needs a window handle, so it is also skipped
                // before the handle exists.
                if (state.GridAddBusy || !IsHandleCreated)
                    return;
                var rowSnap = e.RowIndex;
                var colSnap = columnName;
                // The refresh is queued so that the other cells of the row are set first. The row
                // index is captured and checked again when the queued work runs, because rows can
                // be removed in between. Failures are logged and the total is still recalculated.
                BeginInvoke(new Func<Task>(async () =>
                {
                    if (state.GridAddBusy || rowSnap >= dg.Rows.Count)
                        return;
                    try { await RefreshRowValuesAsync(dg.Rows[rowSnap], colSnap); } catch (Exception ex) { LogError(ex); }
                    RecalcTabTotal(tab);
                    dg.InvalidateRow(rowSnap);
                }));
            }
            else
            {
                RecalcTabTotal(tab);
            }
        };
        // Committing a Qty or PP edit also refreshes the row from the repository. The total and
        // repaint are queued so they run after the grid finishes the end-edit. This path and the
        // CellValueChanged path can both run for one edit.
        dg.CellEndEdit += async (_, e) =>
        {
            var col = dg.Columns[e.ColumnIndex].Name;
            if (col != "Qty" && col != "PurchasePrice")
                return;
            if (state.GridAddBusy)
                return;
            try { await RefreshRowValuesAsync(dg.Rows[e.RowIndex], col);
                BeginInvoke(() =>
                {
                    RecalcTabTotal(tab);
                    try { dg.InvalidateRow(e.RowIndex); } catch (Exception ex) { LogError(ex); }
                });
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        };

        var searchPnl = new Panel
        {
            Dock = DockStyle.Top,
            Height = 104,
            BackColor = BillingScreenTheme.PanelCard,
            Padding = new Padding(12, 10, 12, 10)
        };
        var lblSearch = new Label
        {
            Text = "Search:",
            AutoSize = true,
            Location = new System.Drawing.Point(12, 16),
            Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        };
        // The search box has no border of its own. The host panel below draws the border and pads
        // it to a 44-pixel height that matches the Add button.
        var txtSearch = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font("Segoe UI", 10.25f),
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark
        };
        var txtSearchHost = new Panel
        {
            Location = new System.Drawing.Point(96, 10),
            Size = new System.Drawing.Size(500, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.White,
            Padding = new Padding(2, 4, 2, 4)
        };
        txtSearchHost.Paint += BillingTeluguFontHelper.PaintComplexTextControlBorder;
        txtSearchHost.Controls.Add(txtSearch);
        txtSearchHost.Cursor = Cursors.IBeam;
        // A click on the host panel's padding still puts the caret in the search box.
        txtSearchHost.Click += (s, e) => txtSearch.Focus();
        var btnAddSearch = new Button
        {
            Text = "Add to bill",
            Location = new System.Drawing.Point(614, 10),
            Size = new System.Drawing.Size(140, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        btnAddSearch.FlatStyle = FlatStyle.Flat;
        btnAddSearch.FlatAppearance.BorderSize = 2;
        btnAddSearch.FlatAppearance.BorderColor = BillingScreenTheme.BorderBlue;
        btnAddSearch.BackColor = BillingScreenTheme.PrimaryBlue;
        btnAddSearch.ForeColor = Color.White;
        btnAddSearch.Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold);
        btnAddSearch.Padding = new Padding(4, 2, 4, 4);
        var hint = new Label
        {
            Text = "Tip: barcode, name, or ID — Enter to add, ↓ to pick from list.",
            Location = new System.Drawing.Point(96, 60),
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 8.75f),
            ForeColor = System.Drawing.Color.FromArgb(70, 95, 130),
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        var suggestionListFont = new System.Drawing.Font("Segoe UI", 9.25f, FontStyle.Bold);
        // The list is sized to the configured number of rows: 4 pixels of border plus one
        // fixed-height row per product. PositionSuggestionList later resets its width and height
        // to the search host and to the items found.
        var lstSuggestions = new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            Height = 4 + _billingSearchSuggestionVisibleRows * ProductSearchSuggestionRowHeight,
            Width = txtSearch.Width,
            Location = new System.Drawing.Point(0, 0),
            Font = suggestionListFont,
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = ProductSearchSuggestionRowHeight
        };
        // Each row gets a selected or plain background and a thin bottom separator line. Items
        // that are not products get only the background.
        lstSuggestions.DrawItem += (s, e) =>
        {
            if (e.Index < 0 || e.Index >= lstSuggestions.Items.Count) return;
            var isSelected = (e.State & DrawItemState.Selected) != 0;
            Color back = isSelected ? Color.FromArgb(200, 220, 245) : Color.White;
            using (var backBrush = new SolidBrush(back))
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            using (var linePen = new Pen(Color.FromArgb(224, 239, 251)))
                e.Graphics.DrawRectangle(linePen, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Width, 1);
            if (lstSuggestions.Items[e.Index] is not BillingApp.Models.Product product)
                return;
            var textBounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 4, e.Bounds.Width - 16, e.Bounds.Height - 8);
            DrawSuggestionText(
                e.Graphics,
                textBounds,
                BuildProductSuggestionDisplayText(product),
                UITheme.ProductName,
                TextFormatFlags.VerticalCenter);
        };

        state.SearchTextBox = txtSearch;
        state.SuggestionList = lstSuggestions;

        btnAddSearch.Click += async (_, _) => CommitSearchEntry(tab, state);
        // Keys are checked in order. Enter with suggestions open either resolves a scanned code
        // directly or takes the highlighted suggestion. Up and Down move through the open list.
        // Down with no list moves into the grid. Enter with no list either commits a scanned entry
        // or tries an exact barcode match.
        txtSearch.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && lstSuggestions.Visible && lstSuggestions.Items.Count > 0)
            {
                // A scanner burst that ends in Enter is resolved from the full typed text, not
                // from whichever suggestion happens to be highlighted. Detection is reset so the
                // next entry starts counting again.
                if (IsLikelyBillingBarcodeScannerEnter())
                {
                    e.SuppressKeyPress = true;
                    ResetBillingSearchScannerDetect();
                    var resolved = await ResolveProductFromSearchAsync(txtSearch.Text);
                    if (resolved != null)
                    {
                        lstSuggestions.Visible = false;
                        txtSearch.Clear();
                        await AddProductToGridAsync(tab, state, resolved);
                    }
                    txtSearch.Focus();
                    return;
                }
                if (TryAddSelectedSuggestion(tab, state, lstSuggestions, txtSearch))
                {
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            if (e.KeyCode == Keys.Down && lstSuggestions.Visible && lstSuggestions.Items.Count > 0)
            {
                SelectSuggestionByDelta(lstSuggestions, 1);
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Up && lstSuggestions.Visible && lstSuggestions.Items.Count > 0)
            {
                SelectSuggestionByDelta(lstSuggestions, -1);
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Down)
            {
                var grid = state.Grid!;
                if (grid.Rows.Count > 0)
                {
                    // Down moves focus into the grid. If no real row is current, the first real
                    // row's first cell becomes current so arrow keys have a starting point. An
                    // empty grid leaves the key to the text box.
                    if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow)
                    {
                        var firstReal = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.IsNewRow);
                        if (firstReal != null)
                            grid.CurrentCell = firstReal.Cells[0];
                    }
                    grid.Focus();
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            if (e.KeyCode == Keys.Enter && !lstSuggestions.Visible)
            {
                if (IsLikelyBillingBarcodeScannerEnter())
                {
                    e.SuppressKeyPress = true;
                    ResetBillingSearchScannerDetect();
                    if (!string.IsNullOrEmpty(txtSearch.Text?.Trim()))
                        CommitSearchEntry(tab, state);
                    txtSearch.Focus();
                    return;
                }
                if (!string.IsNullOrEmpty(txtSearch.Text?.Trim()))
                    await TryAddExactBarcodeMatchAsync(tab, state, lstSuggestions, txtSearch);
            }
        };
        // Every text change is timed for scanner detection before suggestions are refreshed,
        // because the Enter handler reads the timing state that this call leaves behind.
        txtSearch.TextChanged += (_, _) =>
        {
            TrackBillingSearchScannerKey();
            UpdateSuggestions(tab, state);
        };
        lstSuggestions.MouseClick += (_, _) =>
        {
            var listBox = state.SuggestionList!;
            var product = listBox.SelectedItem as BillingApp.Models.Product;
            if (product == null)
                return;
            listBox.Visible = false;
            txtSearch.Clear();
            // The add is started without waiting for it, so the search box is cleared and
            // refocused at once.
            _ = AddProductToGridAsync(tab, state, product);
            txtSearch.Focus();
        };
        lstSuggestions.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && lstSuggestions.Visible)
            {
                if (TryAddSelectedSuggestion(tab, state, lstSuggestions, txtSearch))
                {
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            // Up on the first item, or with nothing selected, closes the list and returns to the
            // search box. Down on the last item closes it and moves into the grid at its first
            // real row.
            if (e.KeyCode == Keys.Up && lstSuggestions.SelectedIndex <= 0)
            {
                lstSuggestions.Visible = false;
                state.SearchTextBox!.Focus();
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Down && lstSuggestions.SelectedIndex >= lstSuggestions.Items.Count - 1)
            {
                lstSuggestions.Visible = false;
                dg.Focus();
                if (dg.Rows.Count > 0)
                {
                    var firstReal = dg.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => !r.IsNewRow);
                    if (firstReal != null)
                        dg.CurrentCell = firstReal.Cells[0];
                }
                e.SuppressKeyPress = true;
                return;
            }
        };
        // The floating list is not docked, so every resize or layout of the bar or content area
        // moves it back under the search box.
        searchPnl.Resize += (_, _) => PositionSuggestionList(tab, state);
        searchPnl.Layout += (_, _) => PositionSuggestionList(tab, state);
        content.Resize += (_, _) => PositionSuggestionList(tab, state);

        searchPnl.Controls.Add(lblSearch);
        searchPnl.Controls.Add(txtSearchHost);
        searchPnl.Controls.Add(btnAddSearch);
        searchPnl.Controls.Add(hint);
        // Docking is applied in reverse order of addition, so the top-docked search bar is laid
        // out before the grid fills the remaining space. The undocked suggestion list is added
        // last and brought to the front when it is shown.
        content.Controls.Add(dg);
        content.Controls.Add(searchPnl);
        content.Controls.Add(lstSuggestions);
        tab.Controls.Add(content);
        // The Tag is how the static helpers and ShowRowActionMenu find this tab's state from a
        // TabPage.
        tab.Tag = state;
        tab.BackColor = BillingScreenTheme.ContentBack;
        tabsBilling.TabPages.Add(tab);
        tabsBilling.SelectedTab = tab;
        FinalizeBillingGridColumnMode(dg);
        // Tab order runs search box, then Add button, then grid, before the form-wide tab order is
        // configured and focus goes to the search box.
        txtSearch.TabIndex = 0;
        btnAddSearch.TabIndex = 1;
        dg.TabIndex = 2;
        dg.TabStop = true;
        ConfigureBillingTabOrder();
        FocusSearchBox();
    }

    /// <summary>
    /// Does nothing when the tab's Tag is not a state or the state has no suggestion list.
    /// </summary>
    private static void HideSuggestions(TabPage tab)
    {
        if (tab.Tag is BillingTabState { SuggestionList: { } list })
            list.Visible = false;
    }

    /// <summary>
    /// Lists the products whose name or barcode contains the typed text. A search finishing after
    /// the text has changed again is dropped; the later keystroke runs its own.
    /// </summary>
    private async void UpdateSuggestions(TabPage tab, BillingTabState state)
    {
        // A blank or whitespace-only term hides the list without querying. After the await, a
        // disposed box or changed text means the results are dropped. For example, a search for
        // "ri" that returns after the user has typed "ric" is thrown away.
        if (state.SearchTextBox is not { } txt || state.SuggestionList is not { } list) return;
        var term = txt.Text.Trim();
        if (term.Length == 0)
        {
            list.Visible = false;
            return;
        }
        var products = await AppServices.ProductRepository.SearchAsync(term);
        if (txt.IsDisposed || txt.Text.Trim() != term) return;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var p in products)
            list.Items.Add(p);
        list.EndUpdate();
        // No matches hides the list. Otherwise it is resized and raised above the grid, which
        // shares its parent.
        list.Visible = products.Count > 0;
        if (!list.Visible) return;
        PositionSuggestionList(tab, state);
        list.BringToFront();
    }

    /// <summary>Places the list under the search box, as wide as it, one row per product up to the
    /// configured rows and within the tab's height.</summary>
    private void PositionSuggestionList(TabPage tab, BillingTabState state)
    {
        // The list's parent is the content panel, while the search box sits inside its host inside
        // the search bar. The bar's offset is therefore added to the host's position to turn it
        // into content coordinates.
        var list = state.SuggestionList;
        var host = state.SearchTextBox?.Parent;
        var bar = host?.Parent;
        if (list?.Parent == null || host == null || bar == null) return;
        var top = bar.Top + host.Bottom;
        // Height is 4 plus one row per item, counting at least 1 item and at most the configured
        // rows, and never more than the space left below the box. That space is kept to at least
        // one row. For example, with 12 items, 8 configured rows and 30-pixel rows, the height is
        // 244 unless less room remains.
        var room = Math.Max(ProductSearchSuggestionRowHeight + 4, list.Parent.ClientSize.Height - top - 4);
        list.SetBounds(bar.Left + host.Left, top, host.Width,
            Math.Min(4 + Math.Min(Math.Max(1, list.Items.Count), _billingSearchSuggestionVisibleRows) * ProductSearchSuggestionRowHeight, room));
    }

    /// <summary>
    /// With nothing selected, Down picks the first item and Up the last. Otherwise the index moves
    /// by delta and is clamped: with 5 items, Down at index 4 stays at 4.
    /// </summary>
    private static void SelectSuggestionByDelta(ListBox list, int delta)
    {
        if (list.Items.Count == 0) return;
        var i = list.SelectedIndex < 0 ? (delta > 0 ? 0 : list.Items.Count - 1) : list.SelectedIndex + delta;
        list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, i));
    }

    /// <summary>
    /// Text is always drawn on one line, ending with an ellipsis when it is too wide for the row.
    /// </summary>
    private static void DrawSuggestionText(Graphics g, Rectangle bounds, string text, Font font, TextFormatFlags flags) =>
        TextRenderer.DrawText(g, text, font, bounds, BillingScreenTheme.TextDark, flags | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

    /// <summary>
    /// Shows name, unit, barcode, MRP, SP and stock separated by bars. A unit of "kg " becomes "
    /// (kg)", and a blank unit adds nothing. Prices use N2, two decimals in the current culture's
    /// format.
    /// </summary>
    private string BuildProductSuggestionDisplayText(BillingApp.Models.Product p)
    {
        var unit = string.IsNullOrWhiteSpace(p.Unit) ? "" : $" ({p.Unit.Trim()})";
        return $"{p.ProductName}{unit}   |   {p.BarcodeId}   |   MRP ₹{p.MRP:N2}   |   SP ₹{p.SellingPrice:N2}   |   Stock {FormatProductStockDisplay(p)}";
    }

    /// <summary>
    /// Repositions the editor only while it is showing, so layout changes do not bring up a hidden
    /// editor.
    /// </summary>
    private static void PositionSpEditor(BillingTabState state)
    {
        if (state.SpEditor?.Visible == true)
            state.SpEditor.Reposition();
    }

    /// <summary>The Act cell's menu: edit the line's product or remove the line.</summary>
    private void ShowRowActionMenu(Rectangle cellOnScreen, DataGridView dg, DataGridViewRow row)
    {
        // The grid is matched back to its tab through the state stored in Tag. The row must still
        // belong to this grid, since it may have been removed between the click and this call.
        var tab = tabsBilling.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Tag is BillingTabState ts && ts.Grid == dg);
        if (tab?.Tag is not BillingTabState state || row.DataGridView != dg) return;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Edit product", null, async (_, _) => await OpenBillingLineProductEditAsync(state, tab, dg, row.Index));
        menu.Items.Add("Remove line", null, (_, _) =>
        {
            // This is checked again when the item is clicked, because the row could be removed
            // while the menu is open. An open SP editor is hidden first so it does not stay over a
            // removed line.
            if (row.DataGridView != dg) return;
            if (state.SpEditor?.Visible == true) HideSpEditor(state, tab);
            dg.Rows.Remove(row);
            RecalcTabTotal(tab);
        });
        // Disposal is queued so it runs after the menu's own close and click handling have
        // finished with it.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(cellOnScreen.Left, cellOnScreen.Bottom);
    }

    private static void LogError(Exception ex) => Logger.Error("Billing grid", ex);

    /// <returns>true if product was added and search reset.</returns>
    private async Task<bool> TryAddExactBarcodeMatchAsync(TabPage tab, BillingTabState state, ListBox lstSuggestions, TextBox txtSearch)
    {
        // Applies only when the direct exact-barcode add setting is on. It needs a non-blank term
        // and an exact barcode hit, and returns false otherwise with the search text left in
        // place.
        if (!_addExactBarcodeMatchDirect)
            return false;
        var term = txtSearch.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(term))
            return false;
        var product = await AppServices.ProductRepository.GetByBarcodeAsync(term);
        if (product == null)
            return false;
        lstSuggestions.Visible = false;
        txtSearch.Clear();
        await AddProductToGridAsync(tab, state, product);
        txtSearch.Focus();
        return true;
    }

    /// <summary>
    /// Counts characters that arrive within 55 ms of the previous one. Three in a row marks the
    /// input as scanner-like. For example, characters at 0, 20 and 40 ms give counts 1, 2 and 3,
    /// while a gap longer than 55 ms starts the count again at 1.
    /// </summary>
    private void TrackBillingSearchScannerKey()
    {
        var now = DateTime.UtcNow;
        if (_billingSearchLastKeyUtc != DateTime.MinValue &&
            (now - _billingSearchLastKeyUtc).TotalMilliseconds <= 55)
            _billingSearchRapidCharCount++;
        else
            _billingSearchRapidCharCount = 1;
        _billingSearchLastKeyUtc = now;
        _billingSearchLooksLikeScanner = _billingSearchRapidCharCount >= 3;
    }

    /// <summary>
    /// Enter counts as the end of a scan only after a scanner-like burst and only within 120 ms of
    /// its last character. Continuing the example above, Enter at 100 ms is 60 ms after the last
    /// character and qualifies, while Enter at 200 ms does not.
    /// </summary>
    private bool IsLikelyBillingBarcodeScannerEnter()
    {
        if (!_billingSearchLooksLikeScanner && _billingSearchRapidCharCount < 3)
            return false;
        if (_billingSearchLastKeyUtc == DateTime.MinValue)
            return false;
        return (DateTime.UtcNow - _billingSearchLastKeyUtc).TotalMilliseconds <= 120;
    }

    /// <summary>
    /// Clears all three timing fields so that typing which follows a scan is judged on its own.
    /// </summary>
    private void ResetBillingSearchScannerDetect()
    {
        _billingSearchLastKeyUtc = DateTime.MinValue;
        _billingSearchRapidCharCount = 0;
        _billingSearchLooksLikeScanner = false;
    }

    /// <returns>true if a suggestion was taken, the search box cleared, and the grid updated.</returns>
    private bool TryAddSelectedSuggestion(TabPage tab, BillingTabState state, ListBox lstSuggestions, TextBox txtSearch)
    {
        // Takes the highlighted product, or the first one when nothing is highlighted. The add is
        // started without being awaited, so true means the add began, not that the grid row is
        // already filled.
        if (!lstSuggestions.Visible || lstSuggestions.Items.Count == 0)
            return false;
        BillingApp.Models.Product? product = null;
        if (lstSuggestions.SelectedItem is BillingApp.Models.Product selected)
            product = selected;
        else if (lstSuggestions.Items[0] is BillingApp.Models.Product first)
            product = first;
        if (product == null)
            return false;
        lstSuggestions.Visible = false;
        txtSearch.Clear();
        _ = AddProductToGridAsync(tab, state, product);
        txtSearch.Focus();
        return true;
    }

    /// <summary>
    /// Nothing is added when the text resolves to no product.
    /// </summary>
    private async void AddProductBySearch(TabPage tab, string searchText, BillingTabState state)
    {
        var product = await ResolveProductFromSearchAsync(searchText);
        if (product == null) return;
        await AddProductToGridAsync(tab, state, product);
    }

    /// <summary>Adjust Qty by +/- and clamp to available sellable stock.</summary>
    private async Task AdjustQtyByArrowKeyAsync(BillingTabState state, DataGridView dg, TabPage tab, decimal delta)
    {
        // Only real rows with a positive integer ProductId are adjusted. An unparseable Qty counts
        // as 1, and the proposed value is kept at 1 or more before the stock cap is applied.
        var row = dg.CurrentRow;
        if (row == null || row.IsNewRow) return;
        if (row.Cells["ProductId"].Value is not int productId || productId <= 0) return;
        var currentQty = decimal.TryParse(row.Cells["Qty"].Value?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var q) ? q : 1m;
        var proposed = Math.Max(1m, currentQty + delta);

        var maxQty = await GetMaxSellableQtyForLineAsync(state, productId, row.Index, dg);
        // decimal.MaxValue means there is no limit. Otherwise the cap can take the value below 1:
        // when no stock remains for this line the limit is 0, and Qty is set to 0 after the
        // warning.
        if (maxQty < decimal.MaxValue && proposed > maxQty)
        {
            MessageBox.Show($"Maximum quantity for this line is {maxQty} (stock limit).", "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            proposed = maxQty;
        }

        row.Cells["Qty"].Value = proposed;
        RecalcTabTotal(tab);
    }

    /// <summary>Max total qty for a product across rows, capped by DB stock (handles multiple line rows for same product).</summary>
    private async Task<decimal> GetMaxSellableQtyForLineAsync(BillingTabState state, int productId, int rowIndex, DataGridView grid)
    {
        // A missing product or negative stock is treated as unlimited. Quantity already held by
        // the bill being edited (EditingReleasedQtyByProductId) is added back to stock. Quantity
        // on the product's other rows is then subtracted, with a floor of 0. For example, stock
        // 10, released 2 and 5 on other rows gives 7.
        var product = await AppServices.ProductRepository.GetByIdAsync(productId);
        if (product == null || product.StockQuantity < 0m)
            return decimal.MaxValue; // unlimited / unknown

        var released = state.EditingReleasedQtyByProductId;
        var releasedForSelf = released?.GetValueOrDefault(productId, 0m) ?? 0m;
        var dbStockPlusEditingQty = product.StockQuantity + releasedForSelf;

        var currentQtyInOtherRows = 0m;
        foreach (DataGridViewRow r in grid.Rows)
        {
            if (r.IsNewRow || r.Index == rowIndex) continue;
            if (r.Cells["ProductId"].Value is int pid && pid == productId)
                currentQtyInOtherRows += decimal.TryParse(r.Cells["Qty"].Value?.ToString(), out var q) ? q : 0m;
        }

        return Math.Max(0m, dbStockPlusEditingQty - currentQtyInOtherRows);
    }
}
