/*
 * Draws and prints retail price stickers carrying the shop name, product title, a Code 128
 * barcode, MRP and selling price, and packed and expiry dates. Print picks a route by printer
 * name. Names that look like ink, laser or dot-matrix models go straight to the GDI driver route.
 * Otherwise, when a name is given, a raw TSPL job printing rows of three identical labels is tried
 * first, and the GDI route runs if that returns false or throws. The GDI route and the preview
 * both draw through DrawStickerContent, and every route takes its encoded text from
 * GetStickerBarcodeData.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ZXing;
using ZXing.Common;

namespace BillingApp.Reports;

/// <summary>
/// Sticker 3.4cm×2.5cm (shop · product · barcode · MRP/SP · dates). Optional ·unit in barcode.
/// TSPL path: 102.5mm × 25mm ROW (3 labels), CODEPAGE 1252.
/// Driver path: GDI row of 3 labels.
/// </summary>
public static class BarcodeStickerPrinter
{
    private const double StickerWidthCm = 3.4;
    private const double StickerHeightCm = 2.5;
    private const double StickerRowWidthCm = 10.2;
    private const int LabelsPerRow = 3;
    private const int DotsPerMm = 8;

    /// <summary>
    /// Encoded string for the barcode only in this print (does not change UNIT / PLU in the app).
    /// When "·unit" is on: serial + space + unit (e.g. "1016431 kg"). Else catalog ID alone.
    /// </summary>
    public static string GetStickerBarcodeData(BarcodeStickerPayload p)
    {
        // A null BarcodeId becomes empty, so with the unit flag on and unit "pcs" the result is
        // just "pcs". With the flag off or a blank unit, the trimmed id is returned, possibly
        // empty.
        string id = (p.BarcodeId ?? "").Trim();
        if (!p.ShowUnitInBarcode)
            return id;
        string u = (p.MeasureUnitCode ?? "").Trim();
        if (string.IsNullOrEmpty(u))
            return id;
        return string.IsNullOrEmpty(id) ? u : id + " " + u;
    }

    /// <summary>Single-label paper size: 34x25mm.</summary>
    public static PaperSize StickerPaperSize => new("Sticker34x25mm",
        (int)Math.Round(StickerWidthCm / 2.54 * 100.0 / 10.0 * 10.0),
        (int)Math.Round(StickerHeightCm / 2.54 * 100.0 / 10.0 * 10.0));

    /// <summary>Driver path 3-label row: 102mm W x 25mm H.</summary>
    public static PaperSize StickerRowPaperSize => new("StickerRow102x25mm",
        (int)Math.Round(StickerRowWidthCm / 2.54 * 100.0 / 10.0 * 10.0),
        (int)Math.Round(StickerHeightCm / 2.54 * 100.0 / 10.0 * 10.0));

    /// <summary>Read-only preview bitmap (no printer required).</summary>
    public static Bitmap RenderPreviewBitmap(BarcodeStickerPayload payload, int previewWidthPx = 476)
    {
        // The height keeps the sticker's 3.4:2.5 aspect, e.g. 476 × 2.5 / 3.4 = 350 px; Math.Max
        // keeps a tiny width from giving a zero height.
        int previewHeightPx = Math.Max(1, (int)Math.Round(previewWidthPx * StickerHeightCm / StickerWidthCm));
        return RenderStickerBitmap(payload, previewWidthPx, previewHeightPx);
    }

    public static void Print(BarcodeStickerPayload payload, int copies = 1, string? printerName = null)
    {
        // Copies are clamped to 1..999, so zero or a negative count still prints one sticker.
        if (copies < 1) copies = 1;
        if (copies > 999) copies = 999;

        // Dot-matrix / ink printers ignore TSPL SIZE/BARCODE — use GDI driver path instead
        if (ShouldUseDriverPath(printerName))
        {
            PrintViaWindowsDriver(payload, copies, printerName);
            return;
        }

        // TSPL: 3 labels per row on 102.5mm roll
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            // A false result from the raw send or any exception drops to the GDI code below. A
            // null or blank name skips TSPL entirely, and since PrinterName is then left unset,
            // PrintDocument uses the default printer.
            try { if (TryPrintTsplRows(payload, copies, printerName.Trim())) return; }
            catch { /* fall through to GDI row driver path */ }
        }

        // GDI row driver path (3 stickers per row)
        using var doc = new PrintDocument();
        doc.DocumentName = "Sticker-" + payload.BarcodeId;
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName.Trim();
        doc.OriginAtMargins = false;
        // PaperSize is in hundredths of an inch: 10.2 cm / 2.54 × 100 = 401.57 → 402 wide, and 2.5
        // cm gives 98.43 → 98 high. Zero margins with OriginAtMargins off put the drawing origin
        // at the page corner.
        doc.DefaultPageSettings.PaperSize = StickerRowPaperSize;
        doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

        // These locals are captured by the PrintPage closure and live across every page of the
        // job: the cached row bitmap, the label count and DPI it was built for, and how many
        // stickers have been printed so far.
        Bitmap? cache = null;
        int cacheLabelsInRow = 0;
        float cacheDpiX = 96f, cacheDpiY = 96f;
        int printed = 0;

        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;
            var g = e.Graphics;
            float dpiX = g.DpiX;
            float dpiY = g.DpiY;

            // Each page is one row. For 7 copies the pages carry 3, 3 and then 1 sticker.
            int labelsInRow = Math.Min(LabelsPerRow, copies - printed);

            // The row bitmap is rebuilt only when none exists, when the label count changes (the
            // last, shorter row), or when the device DPI moves by more than half a dot.
            if (cache is null || cacheLabelsInRow != labelsInRow ||
                Math.Abs(cacheDpiX - dpiX) > 0.5f || Math.Abs(cacheDpiY - dpiY) > 0.5f)
            {
                cache?.Dispose();
                cacheDpiX = dpiX;
                cacheDpiY = dpiY;
                // Single sticker size in device pixels
                int pageWidthPx  = Math.Max(1, (int)Math.Round(StickerWidthCm  / 2.54 * dpiX));
                int pageHeightPx = Math.Max(1, (int)Math.Round(StickerHeightCm    / 2.54 * dpiY));
                cacheLabelsInRow = labelsInRow;
                // The bitmap is always three sticker slots wide, so a last row of one sticker
                // prints at the left with two white slots.
                cache = RenderStickerRowBitmap(payload, pageWidthPx, pageHeightPx, labelsInRow, dpiX, dpiY);
            }

            // For a printer, Display units are hundredths of an inch, the same unit as PageBounds,
            // so the whole row bitmap is stretched over the full page. Nearest-neighbour sampling
            // keeps bar edges from blending into grey.
            g.PageUnit = GraphicsUnit.Display;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // Use exact PrintPageEventArgs.PageBounds dimensions
            var destRect = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
            g.DrawImage(cache, destRect);

            printed += labelsInRow;
            // Stop once the count of stickers printed reaches the requested copies.
            e.HasMorePages = printed < copies;
        };

        // EndPrint releases the cached bitmap; the catch below also disposes it when Print throws
        // before EndPrint runs, then passes the error on to the caller.
        doc.EndPrint += (_, _) =>
        {
            cache?.Dispose();
            cache = null;
        };

        try { doc.Print(); }
        catch (Exception)
        {
            cache?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// This is a case-insensitive substring test on the name. "EPSON LQ-310" matches via "lq-",
    /// while a blank name returns false.
    /// </summary>
    private static bool ShouldUseDriverPath(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        string n = printerName.Trim().ToLowerInvariant();
        return n.Contains("ink") || n.Contains("laser") || n.Contains("dot matrix")
            || n.Contains("lq-") || n.Contains("epson lq");
    }

    /// <summary>
    /// Same row layout as the fallback in Print; here too exceptions from Print propagate to the
    /// caller.
    /// </summary>
    private static void PrintViaWindowsDriver(BarcodeStickerPayload payload, int copies, string? printerName)
    {
        using var doc = new PrintDocument();
        doc.DocumentName = "Sticker-" + payload.BarcodeId;
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName.Trim();
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.PaperSize = StickerRowPaperSize;
        doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

        Bitmap? cache = null;
        int cacheLabelsInRow = 0;
        float cacheDpiX = 96f, cacheDpiY = 96f;
        int printed = 0;

        // This per-page handler behaves like the one in Print: one row of up to three stickers per
        // page, with the bitmap reused until the label count or DPI changes.
        doc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;
            var g = e.Graphics;
            float dpiX = g.DpiX;
            float dpiY = g.DpiY;

            int labelsInRow = Math.Min(LabelsPerRow, copies - printed);

            if (cache is null || cacheLabelsInRow != labelsInRow ||
                Math.Abs(cacheDpiX - dpiX) > 0.5f || Math.Abs(cacheDpiY - dpiY) > 0.5f)
            {
                cache?.Dispose();
                cacheDpiX = dpiX;
                cacheDpiY = dpiY;
                int pageWidthPx  = Math.Max(1, (int)Math.Round(StickerWidthCm  / 2.54 * dpiX));
                int pageHeightPx = Math.Max(1, (int)Math.Round(StickerHeightCm    / 2.54 * dpiY));
                cacheLabelsInRow = labelsInRow;
                cache = RenderStickerRowBitmap(payload, pageWidthPx, pageHeightPx, labelsInRow, dpiX, dpiY);
            }

            g.PageUnit = GraphicsUnit.Display;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // Use exact PrintPageEventArgs.PageBounds dimensions
            var destRect = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
            g.DrawImage(cache, destRect);

            printed += labelsInRow;
            e.HasMorePages = printed < copies;
        };

        doc.EndPrint += (_, _) =>
        {
            cache?.Dispose();
            cache = null;
        };

        doc.Print();
    }

    private static bool TryPrintTsplRows(BarcodeStickerPayload p, int copies, string printerName)
    {
        // Each row supports 3 labels. Convert pieces -> number of rows.
        int rows = (int)Math.Ceiling(copies / (double)LabelsPerRow);
        // There is one row per three copies, rounded up. Every row carries three identical labels,
        // so 7 copies give 3 rows and 9 labels. The row count is capped at 999.
        if (rows < 1) rows = 1;
        if (rows > 999) rows = 999;

        var t = new StringBuilder(4096);

        // The job header sets the full row size, direction, reference, offset and tear mode, then
        // CLS clears the label image buffer before any drawing commands.
        t.AppendLine("SIZE 102.5 mm,25 mm");
        t.AppendLine("DIRECTION 0,0");
        t.AppendLine("REFERENCE 0,0");
        t.AppendLine("OFFSET 0 mm");
        t.AppendLine("SET PEEL OFF");
        t.AppendLine("SET CUTTER OFF");
        t.AppendLine("SET PARTIAL_CUTTER OFF");
        t.AppendLine("SET TEAR ON");
        t.AppendLine("CLS");
        t.AppendLine("CODEPAGE 1252");

        // These are the x anchors, in printer dots, of the three label columns. Each element below
        // passes 180 as its rotation argument.
        foreach (int x in new[] { 792, 519, 246 })
        {
            t.AppendLine($"TEXT {x - 4},178,\"0\",180,9,10,\" {TsplEsc(p.ShopName)}\"");

            string data = GetStickerBarcodeData(p);
            // The title is built as in DrawStickerContent, except that it is joined with a single
            // space and cut to 26 characters before escaping.
            string productLine = string.IsNullOrWhiteSpace(p.MeasureUnitCode)
                ? (p.UnitValue ?? "").Trim()
                : ((p.UnitValue ?? "").Trim() + " " + p.MeasureUnitCode.Trim()).Trim();
            string title = !p.ShowUnitInBarcode || string.IsNullOrWhiteSpace(productLine)
                ? p.ProductName
                : p.ProductName + " " + productLine;

            t.AppendLine($"TEXT {x},155,\"ROMAN.TTF\",180,1,7,\"{TsplEsc(TrimForLabel(title, 26))}\"");
            // The 0.00 format in an interpolated string uses the current culture, so the decimal
            // separator follows the machine's settings, unlike the invariant formatting in
            // DrawStickerContent.
            t.AppendLine($"TEXT {x},57,\"0\",180,7,10,\"MRP:{p.MRP:0.00}\"");
            t.AppendLine($"TEXT {x - 101},57,\"0\",180,7,10,\"SP:{p.SellingPrice:0.00}\"");
            // The printer's own human-readable line is turned off (0), so the encoded text is
            // printed by the separate TEXT command that follows.
            t.AppendLine($"BARCODE {x},133,\"128M\",52,0,180,2,2,\"!104{TsplEsc(data)}\"");
            t.AppendLine($"TEXT {x - 10},82,\"ROMAN.TTF\",180,1,7,\"{TsplEsc(data)}\"");
            t.AppendLine($"TEXT {x},29,\"0\",180,6,7,\"PKD:{p.PackedDate:dd-MM-yyyy}\"");
            t.AppendLine($"TEXT {x - 104},29,\"0\",180,6,7,\"EXP:{p.ExpiryDate:dd-MM-yyyy}\"");
        }

        // This prints the composed three-label row `rows` times.
        t.AppendLine($"PRINT 1,{rows}");

        // Encoded in code page 1252 to match CODEPAGE 1252 above, so accented shop or product
        // names print as written.
        byte[] tspl = Encoding.GetEncoding(1252).GetBytes(t.ToString());
        // The helper's result is passed straight back, and false makes Print continue on the GDI
        // route.
        return RawPrinterHelper.SendBytesToPrinter(printerName, tspl, "Barcode Stickers (TSPL)");
    }

    private static string TsplEsc(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // A backslash becomes a space and a double quote becomes a single quote, so the value
        // cannot end the quoted TSPL string argument early.
        return s.Replace("\\", " ")
                .Replace("\"", "'")
                .Trim();
    }

    private static string TrimForLabel(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string v = value.Trim();
        // The text is cut hard, with no ellipsis, after trimming. A null or whitespace-only value
        // gives "".
        return v.Length <= maxLen ? v : v.Substring(0, maxLen);
    }

    private static Bitmap RenderStickerBitmap(BarcodeStickerPayload payload, int pxW, int pxH, float dpiX = 96f, float dpiY = 96f)
    {
        var bmp = new Bitmap(pxW, pxH, PixelFormat.Format32bppRgb);
        // Graphics.FromImage takes its DPI from the bitmap, so point-sized fonts scale to device
        // pixels. At 300 dpi, a 6.7 pt font is about 6.7 / 72 × 300 ≈ 28 px.
        bmp.SetResolution(dpiX, dpiY);

        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.PageUnit = GraphicsUnit.Pixel;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        DrawStickerContent(g, new Rectangle(0, 0, pxW, pxH), payload);

        return bmp;
    }

    private static Bitmap RenderStickerRowBitmap(BarcodeStickerPayload payload, int stickerPxW, int stickerPxH, int labelsInRow, float dpiX = 96f, float dpiY = 96f)
    {
        // For any positive sticker width, this is three times that width.
        int rowW = Math.Max(stickerPxW, stickerPxW * LabelsPerRow);
        var bmp = new Bitmap(rowW, stickerPxH, PixelFormat.Format32bppRgb);
        bmp.SetResolution(dpiX, dpiY);

        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.PageUnit = GraphicsUnit.Pixel;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Only the first labelsInRow slots are drawn, each offset by a whole sticker width.
        for (int i = 0; i < labelsInRow; i++)
        {
            int ox = i * stickerPxW;
            DrawStickerContent(g, new Rectangle(ox, 0, stickerPxW, stickerPxH), payload);
        }

        return bmp;
    }

    internal static void DrawStickerContent(Graphics g, Rectangle r, BarcodeStickerPayload p)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;

        // Padding is 2% of the width, but at least 1.5 px. For the 476 × 350 preview, pad = 9.52,
        // leaving an inner box of about 456.96 × 330.96.
        float pad = Math.Max(1.5f, r.Width * 0.02f);
        var inner = new RectangleF(r.X + pad, r.Y + pad, r.Width - 2 * pad, r.Height - 2 * pad);
        // A box smaller than 8 px either way draws nothing and leaves the area white.
        if (inner.Width < 8f || inner.Height < 8f) return;

        // Scale is measured against a 126 × 92 reference box. For the preview it is min(3.627,
        // 3.597) = 3.597, so 5.7 × 3.597 = 20.5 is clamped to the 6.7 pt maximum, and the other
        // font sizes also hit their caps.
        float scale = Math.Min(inner.Width / 126f, inner.Height / 92f);
        float shopSize  = Math.Clamp(5.7f * scale, 4.6f, 6.7f);
        float prodSize  = Math.Clamp(4.8f * scale, 4.0f, 5.8f);
        float priceSize = Math.Clamp(3.9f * scale, 3.2f, 4.6f);
        float dateSize  = Math.Clamp(3.6f * scale, 3.0f, 4.2f);
        float topGap    = Math.Max(6f, inner.Height * 0.09f);
        float bottomGap = Math.Max(12f, inner.Height * 0.16f);

        using var fontShop  = new Font("Segoe UI", shopSize,  FontStyle.Bold, GraphicsUnit.Point);
        using var fontProd  = new Font("Segoe UI", prodSize,  FontStyle.Bold, GraphicsUnit.Point);
        using var fontPrice = new Font("Segoe UI", priceSize, FontStyle.Bold, GraphicsUnit.Point);
        using var fontDate  = new Font("Consolas", dateSize,  FontStyle.Bold, GraphicsUnit.Point);
        using var brush = new SolidBrush(Color.Black);
        using var sfLeft   = new StringFormat { Alignment = StringAlignment.Near,  LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };
        using var sfCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        using var sfRight  = new StringFormat { Alignment = StringAlignment.Far,   LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };

        float shopH  = Math.Max(fontShop.Height * 0.95f, 7f);
        float prodH  = Math.Max(fontProd.Height * 0.95f, 7f);
        float bcodeH = Math.Max(fontDate.Height * 0.95f, 7f);
        float priceH = Math.Max(fontPrice.Height * 0.95f, 7f);
        float datesH = priceH;
        float minBarH = Math.Max(10f, inner.Height * 0.14f);
        float gapL1 = 0.5f, gapL2 = 1.0f, bdGap = 6f, gap3 = 1.0f, gap4 = 1.0f;
        // This is the height reserved for every text band and gap. The barcode gets whatever
        // height is left.
        float contentH = topGap + shopH + gapL1 + prodH + gapL2 + bdGap + bcodeH + gap3 + priceH + gap4 + datesH + bottomGap;
        // The barcode takes the height left after the text, at least minBarH but never more than 22%
        // of the inner height.
        float barH = Math.Max(minBarH, inner.Height - contentH);
        barH = Math.Min(barH, inner.Height * 0.22f);
        float nominalH = contentH + barH;
        // When the bands overflow, every reserved height and gap except topGap is multiplied by k.
        // Font sizes stay unchanged, so text is fitted into the shorter rectangles with ellipsis
        // trimming.
        if (nominalH > inner.Height)
        {
            float k = inner.Height / nominalH;
            shopH *= k;
            prodH *= k;
            bcodeH *= k;
            priceH *= k;
            datesH *= k;
            barH   *= k;
            gapL1 *= k;
            gapL2 *= k;
            bdGap *= k;
            gap3  *= k;
            gap4  *= k;
            bottomGap *= k;
        }
        float y = inner.Y + topGap;
        g.DrawString(p.ShopName, fontShop, brush,
            new RectangleF(inner.X, y, inner.Width, shopH), sfCenter);
        y += shopH + gapL1;

        string productLine = string.IsNullOrWhiteSpace(p.MeasureUnitCode)
            ? (p.UnitValue ?? "").Trim()
            : ((p.UnitValue ?? "").Trim() + " " + p.MeasureUnitCode.Trim()).Trim();
        string title = !p.ShowUnitInBarcode || string.IsNullOrWhiteSpace(productLine)
            ? p.ProductName
            : p.ProductName + "  " + productLine;
        g.DrawString(title, fontProd, brush,
            new RectangleF(inner.X, y, inner.Width, prodH), sfCenter);
        y += prodH + gapL2;

        // The barcode is built at no less than 32 × 18 px. It is then drawn into the barH-high
        // destination, whatever size it came out.
        int cw = Math.Max(32, (int)inner.Width);
        int ch = Math.Max(18, (int)barH);
        string barcodeData = GetStickerBarcodeData(p);
        using (var code = BuildBarcodeBitmap(barcodeData, cw, ch))
        {
            var dest = new RectangleF(inner.X, y, inner.Width, barH);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // Rounding the destination to whole pixels, with nearest-neighbour sampling, keeps
            // each bar a solid edge.
            g.DrawImage(code, Rectangle.Round(dest));
        }
        y += barH + bdGap;

        g.DrawString(barcodeData, fontDate, brush,
            new RectangleF(inner.X, y, inner.Width, bcodeH), sfCenter);
        y += bcodeH + gap3;

        // Invariant culture groups digits as 123,456.50, not in the Indian lakh style 1,23,456.50.
        string mrp = "MRP: ₹" + p.MRP.ToString("N2", ci);
        string sp  = "SP: ₹" + p.SellingPrice.ToString("N2", ci);
        // The split is at 48% of the width. MRP is left-aligned in the left part and SP is centred
        // in the right, each keeping 2 px clear of the split.
        float half = inner.X + inner.Width * 0.48f;

        g.DrawString(mrp, fontPrice, brush,
            new RectangleF(inner.X, y, half - inner.X - 2, priceH), sfLeft);
        g.DrawString(sp, fontPrice, brush,
            new RectangleF(half + 2, y, inner.Right - half - 2, priceH), sfCenter);
        y += priceH + gap4;

        string dateText = $"PKD: {p.PackedDate:dd-MM-yyyy}   EXP: {p.ExpiryDate:dd-MM-yyyy}";
        float minY = y;
        // The dates are pinned so they never run into the bottomGap strip, even if that
        // overlaps the price line above.
        float maxY = inner.Bottom - bottomGap - datesH;
        // Taking the smaller of the running y and the highest start that still ends above
        // bottomGap lifts the dates when the bands above run long.
        float safeY = Math.Min(minY, maxY);
        g.DrawString(dateText, fontPrice, brush, new RectangleF(inner.X, safeY, inner.Width, datesH), sfLeft);
    }

    /// <summary>
    /// An empty string gives 0.9 of the font height. Otherwise the measured height plus 2 is
    /// clamped between 0.85 and 3 font heights.
    /// </summary>
    private static float MeasureLineHeight(Graphics g, string text, Font font, float maxWidth)
    {
        if (string.IsNullOrEmpty(text))
            return font.Height * 0.9f;
        SizeF m = g.MeasureString(text, font, new SizeF(maxWidth, 5000f), StringFormat.GenericTypographic);
        return Math.Max(font.Height * 0.85f, Math.Min(m.Height + 2f, font.Height * 3f));
    }

    private static Bitmap BuildBarcodeBitmap(string barcodeId, int targetWidthPx, int targetHeightPx)
    {
        // The barcode is rendered well above target size and then downscaled. For a 400 × 60
        // target, the request is 960 × 75 with a 12-module quiet margin and no text under the
        // bars.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = Math.Max(220, (int)(targetWidthPx * 2.4)),
                Height = Math.Max(52, (int)(targetHeightPx * 1.25)),
                Margin = 12,
                PureBarcode = true
            }
        };

        var pixelData = writer.Write(barcodeId);
        var rawBitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppRgb);
        var bitmapData = rawBitmap.LockBits(
            new Rectangle(0, 0, pixelData.Width, pixelData.Height),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppRgb);
        try
        {
            // A single block copy works here because rows of a 32-bit bitmap are exactly width × 4
            // bytes, matching the packed pixel array.
            Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
        }
        finally
        {
            rawBitmap.UnlockBits(bitmapData);
        }

        // When the rendered size already equals the target, the raw bitmap is returned and no
        // scaling pass runs.
        if (pixelData.Width == targetWidthPx && pixelData.Height == targetHeightPx)
            return rawBitmap;

        var scaled = new Bitmap(targetWidthPx, targetHeightPx, PixelFormat.Format32bppRgb);
        using (var sg = Graphics.FromImage(scaled))
        {
            sg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            sg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            sg.Clear(Color.White);
            // Nearest-neighbour downscaling onto a white canvas keeps bars pure black and white
            // instead of grey blends.
            sg.DrawImage(rawBitmap, 0, 0, targetWidthPx, targetHeightPx);
        }
        // Once scaled, the raw bitmap is no longer needed and is released; the caller owns the
        // returned one.
        rawBitmap.Dispose();
        return scaled;
    }
}
