/*
 * Builds small action-column glyphs on first request and keeps each in a static field, so every
 * later call returns the same Image object. Draw makes a square bitmap of the given size, turns on
 * anti-aliasing and hands a 2.5-wide pen with round caps to a glyph routine that works in that
 * size's coordinates. The billing grid variants reuse the pencil and cross at 18 pixels instead of
 * 20.
 */
using System.Drawing.Drawing2D;

namespace BillingApp.Helpers;

/// <summary>
/// Add, edit and delete images for grid action columns, drawn once; no art ships with the
/// program, so these are plain glyphs.
/// </summary>
public static class GridIcons
{
    private static Image? _add, _edit, _delete, _billingEdit, _billingDelete;

    public static Image GetAddIcon() => _add ??= Draw(20, BillingScreenTheme.AccentGreen, (g, pen, s) =>
    {
        g.DrawLine(pen, s / 2f, 4, s / 2f, s - 4);
        g.DrawLine(pen, 4, s / 2f, s - 4, s / 2f);
    });

    public static Image GetEditIcon() => _edit ??= Draw(20, BillingScreenTheme.PrimaryBlue, DrawPencil);

    public static Image GetDeleteIcon() => _delete ??= Draw(20, BillingScreenTheme.DiscountFore, DrawCross);

    public static Image GetBillingGridEditIcon() => _billingEdit ??= Draw(18, BillingScreenTheme.PrimaryBlue, DrawPencil);

    public static Image GetBillingGridDeleteIcon() => _billingDelete ??= Draw(18, BillingScreenTheme.DiscountFore, DrawCross);

    private static void DrawPencil(Graphics g, Pen pen, int s)
    {
        // For size 20 the shaft runs from (4,16) to (15,5), and the two short strokes from (4,16)
        // form the pencil's tip.
        g.DrawLine(pen, 4, s - 4, s - 5, 5);
        g.DrawLine(pen, 4, s - 4, 4, s - 8);
        g.DrawLine(pen, 4, s - 4, 8, s - 4);
    }

    private static void DrawCross(Graphics g, Pen pen, int s)
    {
        g.DrawLine(pen, 5, 5, s - 5, s - 5);
        g.DrawLine(pen, s - 5, 5, 5, s - 5);
    }

    private static Image Draw(int size, Color color, Action<Graphics, Pen, int> glyph)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        glyph(g, pen, size);
        return bmp;
    }
}
