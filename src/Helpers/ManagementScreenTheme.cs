namespace BillingApp.Helpers;

/// <summary>
/// Management screens (units, products, users, database): themed grids and header panels, with
/// buttons by role.
/// </summary>
public static class ManagementScreenTheme
{
    /// <summary>Themes every grid on the form, and panels docked at the top, throughout its controls.</summary>
    public static void Apply(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is DataGridView grid)
            {
                UITheme.ApplyDataGridViewBoldHeaders(grid);
                grid.BackgroundColor = BillingScreenTheme.ContentBack;
                grid.BorderStyle = BorderStyle.None;
            }
            else if (c is Panel { Dock: DockStyle.Top } panel)
            {
                panel.BackColor = UITheme.PanelBackColor;
            }
            Apply(c);
        }
    }

    public static void StylePrimaryButton(Button button) => UITheme.ApplyPrimaryButton(button);

    public static void StyleSecondaryButton(Button button) => UITheme.ApplyStandardButton(button);

    public static void StyleDangerButton(Button button) => UITheme.StyleButton(button, BillingScreenTheme.DiscountFore, Color.White);
}
