/*
 * Holds shared theme values and helpers for WinForms screens. Colours read through to
 * BillingScreenTheme, and fonts are created once. The methods set a form's, button's or grid's
 * look in place; they only assign properties, so calling one again gives the same result. Every
 * button style goes through StyleButton, which fixes the flat style, border and hand cursor and
 * varies only the back and fore colours.
 */
namespace BillingApp.Helpers;

/// <summary>
/// Look shared by the list and dialog screens, on the palette of <see cref="BillingScreenTheme"/>.
/// </summary>
public static class UITheme
{
    public static Color FormBackColor => BillingScreenTheme.ContentBack;
    public static Color PanelBackColor => BillingScreenTheme.PanelCard;

    /// <summary>
    /// These Font objects are shared by every control they are given to, so disposing one would
    /// affect all of them.
    /// </summary>
    public static Font BaseFont { get; } = new("Segoe UI", 9.75f);
    public static Font HeaderFont { get; } = new("Segoe UI", 9.75f, FontStyle.Bold);
    /// <summary>Product names in suggestion lists.</summary>
    public static Font ProductName { get; } = new("Segoe UI", 11f, FontStyle.Bold);

    public static void ApplyForm(Form form)
    {
        form.BackColor = FormBackColor;
        form.ForeColor = BillingScreenTheme.TextDark;
        form.Font = BaseFont;
    }

    public static void ApplyPrimaryButton(Button button) => StyleButton(button, BillingScreenTheme.PrimaryBlue, Color.White);

    public static void ApplySuccessButton(Button button) => StyleButton(button, BillingScreenTheme.AccentGreen, Color.White);

    public static void ApplyStandardButton(Button button) => StyleButton(button, BillingScreenTheme.PrimaryBlueLight, BillingScreenTheme.TextDark);

    /// <summary>
    /// Internal so other helpers, such as the management screens' danger button, can pass their own
    /// colours.
    /// </summary>
    internal static void StyleButton(Button button, Color back, Color fore)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = BillingScreenTheme.BorderBlue;
        button.BackColor = back;
        button.ForeColor = fore;
        button.Cursor = Cursors.Hand;
    }

    public static void ApplyDataGridViewBoldHeaders(DataGridView grid)
    {
        // Visual styles must be turned off, or WinForms ignores the header colours and font set
        // below.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = BillingScreenTheme.GridHeaderBack;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = BillingScreenTheme.GridHeaderFore;
        grid.ColumnHeadersDefaultCellStyle.Font = HeaderFont;
        grid.GridColor = BillingScreenTheme.GridLine;
        grid.AlternatingRowsDefaultCellStyle.BackColor = BillingScreenTheme.GridAltRow;
        grid.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
        grid.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.TextDark;
    }

    /// <summary>The keyboard shortcuts of a list screen, as small labels.</summary>
    public static void PopulateListScreenShortcuts(FlowLayoutPanel panel)
    {
        // Clearing first lets the panel be filled again without duplicate labels.
        panel.Controls.Clear();
        foreach (var text in new[] { "Ctrl+F Search", "Ctrl+N Add", "Enter / F2 Edit", "Del Delete" })
        {
            // Each label gets its own 8.25-point font in the base family, and the right margin of
            // 12 keeps the labels apart.
            panel.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 0, 12, 0),
                ForeColor = BillingScreenTheme.TextDark,
                Font = new Font(BaseFont.FontFamily, 8.25f)
            });
        }
    }
}
