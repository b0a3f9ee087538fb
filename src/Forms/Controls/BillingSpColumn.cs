using System.ComponentModel;
using System.Windows.Forms;

namespace BillingApp.Forms.Controls;

/// <summary>A read-only combo item: <see cref="DisplayName"/> plus its price in the shown list.</summary>
public sealed class SpComboItem
{
    /// <summary>Stable key: "mrp", "custom" or "t:{SpecialPriceTypeId}".</summary>
    public string Key { get; init; } = "";

    /// <summary>Plain name of the price option (MRP, Custom or the special price type's name).</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>This item's current price — always shown as <c>DisplayName - price</c>.</summary>
    public decimal Price { get; set; }

    /// <summary>What the dropdown list and read-only cell show: the name and its per-item price.</summary>
    public string Label => $"{DisplayName} - {Price:N2}";

    /// <summary>
    /// A list control with no display member shows ToString, so the dropdown shows the same
    /// name-and-price text as the cell.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// A read-only, dropdown-only column for the billing grid's selling price (SP).
/// The list source and current selection are supplied per-row.
/// </summary>
public sealed class BillingSpColumn : DataGridViewColumn
{
    // The delegates are configuration, not data to save — keep them out of the
    // WinForms designer's property grid.
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, IReadOnlyList<SpComboItem>>? GetItems { get; set; }

    /// <summary>
    /// The returned key is matched against SpComboItem.Key in the list from GetItems.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, string>? GetSelectedKey { get; set; }

    /// <summary>
    /// When set, the cell shows <c>DisplayName - this-much</c> directly (its own
    /// price) instead of looking the key up in <see cref="GetItems"/>.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, decimal>? GetSelectedRate { get; set; }

    /// <summary>
    /// The column is never sortable because each row carries its own item list and selection, and
    /// it is read-only so the price can only be picked from the dropdown.
    /// </summary>
    public BillingSpColumn() : base(new BillingSpCell())
    {
        SortMode = DataGridViewColumnSortMode.NotSortable;
        ReadOnly = true;
        DefaultCellStyle = new DataGridViewCellStyle
        {
            Padding = new Padding(3, 4, 3, 4),
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            BackColor = Color.White,
            SelectionBackColor = Color.FromArgb(230, 240, 255)
        };
    }

    public override DataGridViewCell CellTemplate
    {
        get => base.CellTemplate;
        // Any template that is not a BillingSpCell is swapped for a new BillingSpCell, so every
        // cell in this column is always of that type.
        set => base.CellTemplate = value is BillingSpCell ? value : new BillingSpCell();
    }
}
