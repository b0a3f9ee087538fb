/*
 * Paints a static image of a two-part editor inside a grid cell: a label with a small drop-down
 * arrow on the left and a right-aligned rate, inside the same white bordered box that
 * BillingSpEditorOverlay draws. The text is not stored in the cell. It is read at paint time
 * through the owning BillingSpColumn's GetItems, GetSelectedKey and GetSelectedRate delegates for
 * that row. Host box size and drawing come from the overlay's static helpers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Forms.Controls;

public sealed class BillingSpCell : DataGridViewCell
{
    /// <summary>
    /// Percent of the host box width given to the label part. It lines up with the 0.58 factor in
    /// the overlay's LayoutChildren, so the painted cell and the live editor split at about the
    /// same place.
    /// </summary>
    private const int ComboWidthRatio = 58;

    public BillingSpCell()
    {
        Style.Padding = new Padding(3, 4, 3, 4);
    }

    // Mono formats each cell's value before painting it and fails when no formatted type is given.
    public override Type FormattedValueType => typeof(string);

    protected override void Paint(
        Graphics graphics,
        Rectangle clipBounds,
        Rectangle cellBounds,
        int rowIndex,
        DataGridViewElementStates cellState,
        object? value,
        object? formattedValue,
        string? errorText,
        DataGridViewCellStyle cellStyle,
        DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        // Painting needs the grid for its rows, font and alternating colour, so a detached cell
        // draws nothing.
        if (DataGridView == null)
            return;

        // Selection colour wins first. Odd rows then take the grid's alternating colour, but only
        // if one was set, because Color.Empty means unset. Otherwise the cell style colour is
        // used.
        using (var bg = new SolidBrush(
            cellState.HasFlag(DataGridViewElementStates.Selected)
                ? cellStyle.SelectionBackColor
                : rowIndex % 2 == 1 && DataGridView.AlternatingRowsDefaultCellStyle.BackColor != Color.Empty
                    ? DataGridView.AlternatingRowsDefaultCellStyle.BackColor
                    : cellStyle.BackColor))
        {
            graphics.FillRectangle(bg, cellBounds);
        }

        if ((paintParts & DataGridViewPaintParts.Border) != 0)
        {
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
        }

        var col = OwningColumn as BillingSpColumn;
        var row = DataGridView.Rows[rowIndex];
        // Below 48x16 px only the background and border are drawn, because the label and rate
        // would not fit.
        var hostRect = BillingSpEditorOverlay.GetHostRect(cellBounds);
        if (hostRect.Width < 48 || hostRect.Height < 16)
            return;

        BillingSpEditorOverlay.DrawHostChrome(graphics, hostRect);

        // For a 200 px host, comboW is 116. The label box starts 4 px in and is 112 wide, and the
        // rate box starts at 116 and is 200 - 116 - 4 = 80 wide.
        int comboW = Math.Max(48, hostRect.Width * ComboWidthRatio / 100);
        var comboRect = new Rectangle(hostRect.X + 4, hostRect.Y, comboW - 4, hostRect.Height);
        var rateRect = new Rectangle(hostRect.X + comboW, hostRect.Y, hostRect.Right - hostRect.X - comboW - 4, hostRect.Height);

        Color fore = cellStyle.ForeColor;
        Font font = cellStyle.Font ?? DataGridView.Font;

        string labelText = ResolveComboText(col, row);
        string rateText = ResolveRateText(col, row);

        TextRenderer.DrawText(graphics, labelText, font, comboRect, fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(graphics, rateText, font, rateRect, fore,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        using var arrow = new SolidBrush(Color.FromArgb(90, 95, 105));
        // The arrow sits 14 px left of the split and is centred vertically: a downward triangle 7
        // px wide and 4 px tall.
        int ax = hostRect.X + comboW - 14;
        int ay = hostRect.Y + hostRect.Height / 2;
        graphics.FillPolygon(arrow, new[]
        {
            new Point(ax, ay - 2),
            new Point(ax + 7, ay - 2),
            new Point(ax + 3, ay + 2),
        });
    }

    /// <summary>
    /// Returns empty when either delegate is missing or no key is selected. Otherwise it returns
    /// the matching item's label, or the raw key when no item matches.
    /// </summary>
    private static string ResolveComboText(BillingSpColumn? col, DataGridViewRow row)
    {
        if (col?.GetItems == null || col.GetSelectedKey == null)
            return "";

        string key = col.GetSelectedKey(row);
        if (string.IsNullOrEmpty(key))
            return "";

        var item = col.GetItems(row).FirstOrDefault(i => i.Key == key);
        return item?.Label ?? key;
    }

    private static string ResolveRateText(BillingSpColumn? col, DataGridViewRow row)
    {
        if (col?.GetSelectedRate == null)
            return "";

        // Uses the same N2 current-culture format the overlay writes into its rate box.
        decimal rate = col.GetSelectedRate(row);
        return rate.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }
}
