namespace BillingApp.Helpers;

/// <summary>
/// Drawing for billing's text boxes that take complex-script (Telugu) text: a borderless TextBox
/// sits in a padded host panel, and the host paints the border.
/// </summary>
public static class BillingTeluguFontHelper
{
    /// <summary>Paint handler for the host panel: a one-pixel border around its client area.</summary>
    public static void PaintComplexTextControlBorder(object? sender, PaintEventArgs e)
    {
        if (sender is not Control host) return;
        using var pen = new Pen(BillingScreenTheme.BorderBlue);
        e.Graphics.DrawRectangle(pen, 0, 0, host.ClientSize.Width - 1, host.ClientSize.Height - 1);
    }
}
