using System.Drawing.Drawing2D;

namespace BillingApp.Reports;

/// <summary>
/// Lays out a printed page top to bottom in hundredths of an inch (the page unit of printing and
/// of the preview), advancing Y; text is measured on a 100 dpi bitmap. Mono's printer graphics
/// place text at 100/72 of its position in that unit and draw point-sized fonts 100/72 too large,
/// so on a printer the page is drawn in points (PageUnit Point) with fonts sized in world units.
/// With no Graphics the writer only measures (Y gives the height).
/// </summary>
internal sealed class PageWriter : IDisposable
{
    private readonly float _k = 1f;
    private readonly Graphics? _g;
    private readonly Bitmap _measureBitmap = new(1, 1);
    private readonly Graphics _measure;
    private readonly Dictionary<Font, Font>? _printerFonts;
    public readonly float Left, Width;
    public float Y;

    public PageWriter(Graphics? g, bool toPrinter, float left, float width, float top)
    {
        _g = g;
        if (toPrinter && g != null)
        {
            g.PageUnit = GraphicsUnit.Point;
            _k = 0.72f;
            _printerFonts = new Dictionary<Font, Font>();
        }
        Left = left;
        Width = width;
        Y = top;
        _measureBitmap.SetResolution(100, 100);
        _measure = Graphics.FromImage(_measureBitmap);
    }

    public void Dispose()
    {
        foreach (var f in _printerFonts?.Values ?? Enumerable.Empty<Font>())
            f.Dispose();
        _measure.Dispose();
        _measureBitmap.Dispose();
    }

    private RectangleF P(float x, float y, float w, float h) => new(x * _k, y * _k, w * _k, h * _k);

    private float Height(string text, Font font, float width) =>
        _measure.MeasureString(text, font, (int)Math.Max(1, width)).Height;

    private void Draw(string text, Font font, float x, float y, float w, float h, StringAlignment align)
    {
        if (_g == null) return;
        if (_printerFonts != null)
        {
            if (!_printerFonts.TryGetValue(font, out var pf))
                _printerFonts[font] = pf = new Font(font.FontFamily, font.SizeInPoints, font.Style, GraphicsUnit.World);
            font = pf;
        }
        using var sf = new StringFormat { Alignment = align, FormatFlags = StringFormatFlags.NoClip };
        _g.DrawString(text, font, Brushes.Black, P(x, y, w, h), sf);
    }

    /// <summary>A wrapped block from x (relative to Left) to the right edge.</summary>
    public void Text(string text, Font font, float x = 0, StringAlignment align = StringAlignment.Near)
    {
        var h = Height(text, font, Width - x);
        Draw(text, font, Left + x, Y, Width - x, h, align);
        Y += h;
    }

    /// <summary>Left text (wrapping when long) and right-aligned text on one line, from x to the right edge.</summary>
    public void Row(string left, string right, Font font, Font? rightFont = null, float x = 0)
    {
        rightFont ??= font;
        var rw = _measure.MeasureString(right, rightFont).Width;
        var h = Math.Max(Height(left, font, Width - x - rw), rightFont.GetHeight(_measure));
        Draw(left, font, Left + x, Y, Width - x - rw, h, StringAlignment.Near);
        Draw(right, rightFont, Left + x, Y, Width - x, h, StringAlignment.Far);
        Y += h;
    }

    /// <summary>
    /// A table row over shares of the width: the first leftCols cells left-aligned (wrapping), the
    /// rest right-aligned; boxed rows get cell borders and padding, shaded ones a grey fill.
    /// </summary>
    public void Cells(float[] widths, Font font, int leftCols, bool boxed, bool shaded, params string[] cells)
    {
        var pad = boxed ? 3f : 0f;
        var h = 0f;
        for (var i = 0; i < cells.Length; i++)
            h = Math.Max(h, Height(cells[i], font, widths[i] * Width - 2 * pad));
        h += 2 * pad;
        if (shaded) _g?.FillRectangle(Brushes.Gainsboro, P(Left, Y, Width, h));
        var x = Left;
        for (var i = 0; i < cells.Length; i++)
        {
            var cw = widths[i] * Width;
            if (boxed) _g?.DrawRectangle(Pens.Gray, x * _k, Y * _k, cw * _k, h * _k);
            Draw(cells[i], font, x + pad, Y + pad, cw - 2 * pad, h - 2 * pad, i < leftCols ? StringAlignment.Near : StringAlignment.Far);
            x += cw;
        }
        Y += h;
    }

    public void Rule(bool dashed)
    {
        Y += 3;
        using var pen = new Pen(Color.Black, 0.7f) { DashStyle = dashed ? DashStyle.Dash : DashStyle.Solid };
        _g?.DrawLine(pen, Left * _k, Y * _k, (Left + Width) * _k, Y * _k);
        Y += 4;
    }

    /// <summary>Draws the image w wide at x (relative to Left) and y, keeping its aspect; returns its height.</summary>
    public float Image(Image img, float x, float y, float w)
    {
        var h = w * img.Height / img.Width;
        _g?.DrawImage(img, P(Left + x, y, w, h));
        return h;
    }

    /// <summary>Loads an image file without keeping it locked; null when missing or unreadable.</summary>
    public static Bitmap? LoadImage(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            using var fs = File.OpenRead(path);
            using var img = System.Drawing.Image.FromStream(fs);
            return new Bitmap(img);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
