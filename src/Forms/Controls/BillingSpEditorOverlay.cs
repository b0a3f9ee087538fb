/*
 * Floating panel holding a drop-down list and a rate text box, placed over a row's "Sp" cell to
 * edit it. Open stores the grid, the row and five caller-supplied delegates (items, current key,
 * current rate, whether the rate is editable, commit), and every later call works from that state.
 * Picking an item prefills its price and moves focus to the rate box. Tab or Enter commits through
 * the delegate, hides the panel and raises RequestQtyFocus with the row index. Escape in the rate
 * box hides without committing. The static helpers let the cell paint the same box while the panel
 * is hidden.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Forms.Controls;

public sealed class BillingSpEditorOverlay : Panel
{
    private static readonly Color BorderColor = Color.FromArgb(198, 203, 212);

    private readonly ComboBox _combo;
    private readonly TextBox _rate;
    private DataGridView? _grid;
    private DataGridViewRow? _row;
    /// <summary>
    /// True while the code itself fills the controls, so SelectedIndexChanged and DropDownClosed
    /// ignore those programmatic changes.
    /// </summary>
    private bool _loading;
    private Func<DataGridViewRow, IReadOnlyList<SpComboItem>>? _getItems;
    private Func<DataGridViewRow, string>? _getKey;
    private Func<DataGridViewRow, decimal>? _getRate;
    private Action<DataGridViewRow, string, decimal>? _commit;
    private Func<DataGridViewRow, bool>? _canEditRate;

    /// <summary>
    /// Raised with the edited row's index after a Tab/Enter commit, but not after CommitAndHide.
    /// </summary>
    public event Action<int>? RequestQtyFocus;

    public BillingSpEditorOverlay()
    {
        Visible = false;
        BackColor = Color.White;
        TabStop = true;

        _combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f),
            IntegralHeight = true,
            MaxDropDownItems = 14,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 44, 52),
        };

        _rate = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 10f),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 44, 52),
            TextAlign = HorizontalAlignment.Right,
        };

        Controls.Add(_rate);
        Controls.Add(_combo);

        // Marks Tab and Enter as input keys so they reach KeyDown instead of being consumed as
        // focus navigation. On the combo only while its list is open, for the list to take them;
        // with the list closed they reach ProcessDialogKey below, which commits.
        _rate.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
                e.IsInputKey = true;
        };

        _combo.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter && _combo.DroppedDown)
                e.IsInputKey = true;
        };

        // Choosing an item overwrites the rate text with that item's price. This happens even when
        // the rate box is read-only, so any rate typed earlier is replaced.
        _combo.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _row == null)
                return;
            if (_combo.SelectedItem is SpComboItem item)
            {
                _loading = true;
                try
                {
                    _rate.Text = item.Price.ToString("N2", CultureInfo.CurrentCulture);
                }
                finally
                {
                    _loading = false;
                }
            }
        };

        // Once the list closes, focus goes to the rate box with its text selected. FocusRateBox
        // does nothing when the rate is read-only.
        _combo.DropDownClosed += (_, _) =>
        {
            if (_loading || _row == null)
                return;
            FocusRateBox(selectAll: true);
        };

        _rate.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                CommitAndMoveToQty();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                HideEditor();
            }
        };

        Resize += (_, _) => LayoutChildren();
    }

    /// <summary>
    /// Handles Tab or Enter that reach the panel itself, such as from the combo with its list
    /// closed. These commit the same way the rate box's KeyDown does.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (!Visible)
            return base.ProcessDialogKey(keyData);

        if (keyData is Keys.Tab or Keys.Enter)
        {
            CommitAndMoveToQty();
            return true;
        }

        return base.ProcessDialogKey(keyData);
    }

    public bool IsEditingRow(int rowIndex) => Visible && _row?.Index == rowIndex;

    public void Open(
        DataGridView grid,
        int rowIndex,
        Func<DataGridViewRow, IReadOnlyList<SpComboItem>> getItems,
        Func<DataGridViewRow, string> getKey,
        Func<DataGridViewRow, decimal> getRate,
        Action<DataGridViewRow, string, decimal> commit,
        Func<DataGridViewRow, bool> canEditRate,
        bool focusRate = false)
    {
        // Out-of-range rows, the grid's new-row placeholder and grids without an "Sp" column are
        // ignored, and any previous editor state is kept.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            return;
        var row = grid.Rows[rowIndex];
        if (row.IsNewRow || !grid.Columns.Contains("Sp"))
            return;

        _grid = grid;
        _row = row;
        _getItems = getItems;
        _getKey = getKey;
        _getRate = getRate;
        _commit = commit;
        _canEditRate = canEditRate;

        // _loading keeps the item refill and selection from triggering the price prefill.
        // BeginUpdate stops the combo redrawing for each added item.
        _loading = true;
        try
        {
            _combo.BeginUpdate();
            _combo.Items.Clear();
            foreach (var item in getItems(row))
                _combo.Items.Add(item);
            // Selection order is the item matching the stored key (null is treated as empty), then
            // the first item, then index 0 if the list has items.
            string key = getKey(row) ?? "";
            var selected = getItems(row).FirstOrDefault(i => i.Key == key)
                           ?? getItems(row).FirstOrDefault();
            if (selected != null)
                _combo.SelectedItem = selected;
            else if (_combo.Items.Count > 0)
                _combo.SelectedIndex = 0;

            decimal rate = getRate(row);
            _rate.Text = rate.ToString("N2", CultureInfo.CurrentCulture);
            // ReadOnly and TabStop change together, so a locked rate box is also skipped by Tab.
            bool canEdit = canEditRate(row);
            _rate.ReadOnly = !canEdit;
            _rate.TabStop = canEdit;
        }
        finally
        {
            _combo.EndUpdate();
            _loading = false;
        }

        PositionOverCell(grid, rowIndex);
        Visible = true;
        BringToFront();
        LayoutChildren();

        // The rate box gets focus only when asked and editable; otherwise the combo does.
        if (focusRate && !_rate.ReadOnly)
            _rate.Focus();
        else
            _combo.Focus();
    }

    public void Reposition()
    {
        if (!Visible || _grid == null || _row == null)
            return;
        PositionOverCell(_grid, _row.Index);
    }

    public void CommitAndHide()
    {
        CommitInternal(moveToQty: false);
    }

    private void CommitAndMoveToQty()
    {
        CommitInternal(moveToQty: true);
    }

    private void CommitInternal(bool moveToQty)
    {
        // Row index and grid are captured first because HideEditor in the finally clears _row and
        // _grid before the focus request below.
        int focusRow = _row?.Index ?? -1;
        var gridRef = _grid;
        try
        {
            // Commits only while the panel is shown, the row still belongs to a grid and a commit
            // delegate is set. The key comes from the selected item, then the getKey delegate,
            // then empty.
            if (Visible && _row?.DataGridView != null && _commit != null)
            {
                string key = (_combo.SelectedItem as SpComboItem)?.Key
                             ?? _getKey?.Invoke(_row) ?? "";
                decimal rate = ParseRate(_rate.Text);
                _commit(_row, key, rate);
                // Repaints the cell so the painted view shows the committed values.
                if (gridRef != null && focusRow >= 0 && focusRow < gridRef.Rows.Count)
                    gridRef.InvalidateCell(gridRef.Rows[focusRow].Cells["Sp"]);
            }
        }
        finally
        {
            // The editor hides even if the commit delegate throws; the exception still propagates
            // and skips the focus request.
            HideEditor();
        }

        if (moveToQty && focusRow >= 0 && gridRef != null)
        {
            void FocusQty() => RequestQtyFocus?.Invoke(focusRow);
            // BeginInvoke defers the focus request until the current key handling has finished.
            gridRef.BeginInvoke(FocusQty);
        }
    }

    private void FocusRateBox(bool selectAll)
    {
        if (_rate.ReadOnly)
            return;
        _rate.Focus();
        if (selectAll)
            _rate.SelectAll();
    }

    public void HideEditor()
    {
        Visible = false;
        _row = null;
        _grid = null;
    }

    internal static Rectangle GetHostRect(Rectangle cellBounds)
    {
        // A 100x30 cell gives a host box at (4, 5), 92x20.
        return Rectangle.Inflate(cellBounds, -4, -5);
    }

    internal static void DrawHostChrome(Graphics g, Rectangle hostRect)
    {
        using var bg = new SolidBrush(Color.White);
        g.FillRectangle(bg, hostRect);
        using var pen = new Pen(BorderColor);
        // Width - 1 and Height - 1 keep the right and bottom border lines inside the box.
        g.DrawRectangle(pen, hostRect.X, hostRect.Y, hostRect.Width - 1, hostRect.Height - 1);
    }

    private void PositionOverCell(DataGridView grid, int rowIndex)
    {
        int col = grid.Columns["Sp"]!.Index;
        var bounds = grid.GetCellDisplayRectangle(col, rowIndex, cutOverflow: false);
        // Minimum 120x30 px keeps the editor usable over narrow or short cells, and it may overlap
        // neighbouring cells.
        SetBounds(bounds.X, bounds.Y, Math.Max(bounds.Width, 120), Math.Max(bounds.Height, 30));
    }

    private void LayoutChildren()
    {
        if (Width <= 0 || Height <= 0)
            return;
        // For a 200 px wide panel, comboW is 116 (floor 72). The combo sits at x 2, and the
        // borderless rate box sits at x 117, 80 wide and 2 px lower than the combo.
        int comboW = Math.Max(72, (int)(Width * 0.58));
        _combo.SetBounds(2, 3, comboW, Math.Max(22, Height - 6));
        _rate.SetBounds(comboW + 1, 5, Math.Max(36, Width - comboW - 4), Math.Max(18, Height - 10));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.FillRectangle(Brushes.White, ClientRectangle);
        using var pen = new Pen(BorderColor);
        var rect = ClientRectangle;
        e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, and returns 0 if both fail.
    /// NumberStyles.Any accepts group separators and currency symbols, so "1,234.50" parses to
    /// 1234.50 under a culture using those separators.
    /// </summary>
    private static decimal ParseRate(string? text)
    {
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var v))
            return v;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
            return v;
        return 0;
    }
}
