using System.Drawing.Printing;
using System.Globalization;
using BillingApp.Helpers;

namespace BillingApp.Reports;

/// <summary>
/// The A4 GST tax invoice of a bill from a <see cref="CustomTaxInvoiceRequest"/>: shop and
/// customer, the item table (continued on further pages when long), totals, the amount in words,
/// the GST summary by HSN, bank details and signature.
/// </summary>
public static class CustomTaxInvoicePrinter
{
    // Hundredths of an inch on A4.
    private const float Margin = 40f;
    private const float PageW = 827f, PageH = 1169f;
    private const float Width = PageW - 2 * Margin;
    private static readonly float[] ItemCols = { 0.06f, 0.34f, 0.10f, 0.08f, 0.12f, 0.14f, 0.16f };
    private static readonly float[] GstCols = { 0.16f, 0.16f, 0.10f, 0.14f, 0.10f, 0.14f, 0.20f };

    /// <summary>
    /// One row per HSN and rate pair, in first-seen order, summing taxable value, CGST and SGST;
    /// lines without GST (both rates 0) are left out, so a bill without GST has no rows.
    /// </summary>
    public static List<CustomTaxInvoiceGstRow> BuildGstSummaryRows(IEnumerable<CustomTaxInvoiceLine> lines) =>
        lines.Where(l => l.CgstPct > 0 || l.SgstPct > 0)
            .GroupBy(l => (Hsn: (l.Hsn ?? "").Trim(), l.CgstPct, l.SgstPct))
            .Select(grp => new CustomTaxInvoiceGstRow
            {
                Hsn = grp.Key.Hsn,
                Taxable = grp.Sum(l => l.TaxableAmount),
                CgstRate = grp.Key.CgstPct,
                CgstAmt = grp.Sum(l => l.CgstAmt),
                SgstRate = grp.Key.SgstPct,
                SgstAmt = grp.Sum(l => l.SgstAmt),
                TotalTax = grp.Sum(l => l.CgstAmt + l.SgstAmt)
            })
            .ToList();

    public static void PrintPreview(CustomTaxInvoiceRequest request, IWin32Window? owner)
    {
        using var doc = CreateDocument(request);
        using var dlg = new PrintPreviewDialog { Document = doc, Width = 900, Height = 1000, Text = "Tax invoice preview" };
        dlg.ShowDialog(owner);
    }

    /// <summary>Prints the invoice on the named printer (the BillingPrinterName setting); blank means the default printer.</summary>
    public static void Print(CustomTaxInvoiceRequest request, string? printerName)
    {
        using var doc = CreateDocument(request);
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName!.Trim();
        doc.Print();
    }

    private static PrintDocument CreateDocument(CustomTaxInvoiceRequest r)
    {
        var doc = new PrintDocument { DocumentName = "Invoice " + r.InvoiceNumber, OriginAtMargins = false };
        doc.DefaultPageSettings.PaperSize = new PaperSize("A4", (int)PageW, (int)PageH);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        var nextLine = 0;
        doc.BeginPrint += (_, _) => nextLine = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Inch;
            g.PageScale = 0.01f;
            using var w = new Writer(g);
            if (nextLine == 0) DrawHeader(w, r);
            if (nextLine < r.Lines.Count)
            {
                w.Cells(ItemCols, w.Bold, true, "#", "Item", "HSN", "Qty", "Rate", "Tax", "Amount");
                while (nextLine < r.Lines.Count && w.Y < PageH - Margin - 40)
                {
                    var l = r.Lines[nextLine++];
                    var tax = l.CgstAmt + l.SgstAmt;
                    w.Cells(ItemCols, w.Body, false, l.Serial.ToString(CultureInfo.InvariantCulture), l.ItemName, l.Hsn,
                        Q(l.Qty), M(l.Rate), tax > 0 ? $"{M(tax)} ({Q(l.CgstPct + l.SgstPct)}%)" : "—", M(l.LineTotal));
                }
                if (nextLine < r.Lines.Count) { e.HasMorePages = true; return; }
                w.Cells(ItemCols, w.Bold, true, "", "Total", "", Q(r.Lines.Sum(l => l.Qty)), "",
                    M(r.Lines.Sum(l => l.CgstAmt + l.SgstAmt)), M(r.Lines.Sum(l => l.LineTotal)));
            }

            // The closing blocks go on a page of their own when they do not fit under the table.
            float footerH;
            using (var bmp = new Bitmap(1, 1))
            using (var mg = Graphics.FromImage(bmp))
            {
                mg.PageUnit = GraphicsUnit.Inch;
                mg.PageScale = 0.01f;
                using var mw = new Writer(mg);
                DrawFooter(mw, r);
                footerH = mw.Y - Margin;
            }
            if (w.Y > Margin && w.Y + footerH > PageH - Margin)
            {
                nextLine = r.Lines.Count + 1; // the next page holds only the closing blocks
                e.HasMorePages = true;
                return;
            }
            DrawFooter(w, r);
            e.HasMorePages = false;
        };
        return doc;
    }

    private static string M(decimal d) => d.ToString("N2", CultureInfo.InvariantCulture);
    private static string Q(decimal d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    private static void DrawHeader(Writer w, CustomTaxInvoiceRequest r)
    {
        var textLeft = 0f;
        var top = w.Y;
        if (!string.IsNullOrWhiteSpace(r.LogoPath) && File.Exists(r.LogoPath))
        {
            try
            {
                using var fs = File.OpenRead(r.LogoPath);
                using var img = Image.FromStream(fs);
                var h = 90f;
                var iw = Math.Min(150f, h * img.Width / img.Height);
                w.G.DrawImage(img, Margin, top, iw, h);
                textLeft = iw + 15;
            }
            catch (Exception) { /* no logo */ }
        }
        w.Text(r.ShopName, w.Title, textLeft);
        if (!string.IsNullOrWhiteSpace(r.ShopAddress)) w.Text(r.ShopAddress, w.Body, textLeft);
        if (!string.IsNullOrWhiteSpace(r.ShopMobile)) w.Text("Mobile: " + r.ShopMobile, w.Body, textLeft);
        w.Y = Math.Max(w.Y, textLeft > 0 ? top + 90 : 0) + 10;
        w.Text("TAX INVOICE", w.Title, 0, StringAlignment.Center);
        w.Line();

        var blockTop = w.Y;
        w.Text("Bill to:", w.Bold);
        w.Text(string.IsNullOrWhiteSpace(r.CustomerName) ? "Cash customer" : r.CustomerName, w.Body);
        if (!string.IsNullOrWhiteSpace(r.CustomerAddress)) w.Text(r.CustomerAddress, w.Body);
        if (!string.IsNullOrWhiteSpace(r.CustomerMobile)) w.Text("Mobile: " + r.CustomerMobile, w.Body);
        var leftBottom = w.Y;
        w.Y = blockTop;
        var inv = CultureInfo.InvariantCulture;
        w.Text("Invoice No: " + r.InvoiceNumber, w.Bold, Width / 2);
        w.Text("Invoice date: " + r.BillDate.ToString("dd/MM/yyyy", inv), w.Body, Width / 2);
        w.Text("Due date: " + r.DueDate.ToString("dd/MM/yyyy", inv), w.Body, Width / 2);
        w.Y = Math.Max(leftBottom, w.Y) + 10;
    }

    private static void DrawFooter(Writer w, CustomTaxInvoiceRequest r)
    {
        w.Y += 10;
        var x = Width * 0.55f;
        if (r.DiscountAmount > 0) w.Pair("Discount", "-" + M(r.DiscountAmount), w.Body, x);
        if (r.RewardDiscountAmount > 0) w.Pair("Reward discount", "-" + M(r.RewardDiscountAmount), w.Body, x);
        if (r.RoundOffAmount != 0) w.Pair("Round off", (r.RoundOffAmount > 0 ? "+" : "") + M(r.RoundOffAmount), w.Body, x);
        w.Pair("Total amount", "₹ " + M(r.FinalAmount), w.Bold, x);
        if (r.ShowPaidBalanceOnReceipt)
        {
            w.Pair("Received", M(r.ActualPaidForReceipt), w.Body, x);
            w.Pair("Balance", M(r.FinalAmount - r.ActualPaidForReceipt), w.Body, x);
        }
        w.Y += 6;
        w.Text("Amount in words: " + RupeesInWords.Format(r.FinalAmount), w.Bold);

        if (r.ShowGstTables && r.GstRows.Count > 0)
        {
            w.Y += 10;
            w.Text("GST summary", w.Bold);
            w.Cells(GstCols, w.Bold, true, "HSN", "Taxable", "CGST %", "CGST", "SGST %", "SGST", "Total tax");
            foreach (var g in r.GstRows)
                w.Cells(GstCols, w.Body, false, g.Hsn, M(g.Taxable), Q(g.CgstRate), M(g.CgstAmt), Q(g.SgstRate), M(g.SgstAmt), M(g.TotalTax));
            w.Cells(GstCols, w.Bold, true, "Total", M(r.GstRows.Sum(g => g.Taxable)), "", M(r.GstRows.Sum(g => g.CgstAmt)), "",
                M(r.GstRows.Sum(g => g.SgstAmt)), M(r.GstRows.Sum(g => g.TotalTax)));
        }

        w.Y += 14;
        var blockTop = w.Y;
        if (r.BankName != null || r.BankAccount != null || r.BankIfsc != null || r.BankHolderName != null)
        {
            w.Text("Bank details", w.Bold);
            if (r.BankHolderName != null) w.Text("Account name: " + r.BankHolderName, w.Body);
            if (r.BankName != null) w.Text("Bank: " + r.BankName, w.Body);
            if (r.BankAccount != null) w.Text("A/c No: " + r.BankAccount, w.Body);
            if (r.BankIfsc != null) w.Text("IFSC: " + r.BankIfsc, w.Body);
        }
        var leftBottom = w.Y;
        w.Y = blockTop;
        w.Text("For " + r.ShopName, w.Bold, x);
        if (!string.IsNullOrWhiteSpace(r.SignaturePath) && File.Exists(r.SignaturePath))
        {
            try
            {
                using var fs = File.OpenRead(r.SignaturePath);
                using var img = Image.FromStream(fs);
                var iw = Math.Min(200f, 60f * img.Width / img.Height);
                w.G.DrawImage(img, Margin + x, w.Y + 4, iw, 60f);
            }
            catch (Exception) { /* no signature */ }
        }
        w.Y += 70;
        w.Text("Authorised signatory", w.Body, x);
        w.Y = Math.Max(w.Y, leftBottom);
    }

    /// <summary>Writes top to bottom within the margins, advancing Y; fonts live as long as the page.</summary>
    private sealed class Writer : IDisposable
    {
        public readonly Graphics G;
        public float Y = Margin;
        public readonly Font Title = new("Segoe UI", 14f, FontStyle.Bold);
        public readonly Font Body = new("Segoe UI", 9f);
        public readonly Font Bold = new("Segoe UI", 9f, FontStyle.Bold);

        public Writer(Graphics g) => G = g;

        public void Dispose()
        {
            Title.Dispose();
            Body.Dispose();
            Bold.Dispose();
        }

        public void Text(string text, Font font, float x = 0, StringAlignment align = StringAlignment.Near)
        {
            using var sf = new StringFormat { Alignment = align };
            var h = G.MeasureString(text, font, (int)(Width - x), sf).Height;
            G.DrawString(text, font, Brushes.Black, new RectangleF(Margin + x, Y, Width - x, h), sf);
            Y += h;
        }

        public void Pair(string label, string value, Font font, float x)
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Far };
            var h = font.GetHeight(G) + 2;
            G.DrawString(label, font, Brushes.Black, new RectangleF(Margin + x, Y, Width - x, h));
            G.DrawString(value, font, Brushes.Black, new RectangleF(Margin + x, Y, Width - x, h), sf);
            Y += h;
        }

        public void Line()
        {
            Y += 4;
            G.DrawLine(Pens.Black, Margin, Y, Margin + Width, Y);
            Y += 6;
        }

        /// <summary>A boxed table row; text cells (the second column) wrap, the rest are right-aligned.</summary>
        public void Cells(float[] widths, Font font, bool shaded, params string[] cells)
        {
            var h = 0f;
            for (var i = 0; i < cells.Length; i++)
                h = Math.Max(h, G.MeasureString(cells[i], font, (int)(widths[i] * Width - 6)).Height);
            h += 6;
            if (shaded) G.FillRectangle(Brushes.Gainsboro, Margin, Y, Width, h);
            using var sfRight = new StringFormat { Alignment = StringAlignment.Far };
            var x = Margin;
            for (var i = 0; i < cells.Length; i++)
            {
                var cw = widths[i] * Width;
                G.DrawRectangle(Pens.Gray, x, Y, cw, h);
                G.DrawString(cells[i], font, Brushes.Black, new RectangleF(x + 3, Y + 3, cw - 6, h - 6),
                    i <= 2 ? StringFormat.GenericDefault : sfRight);
                x += cw;
            }
            Y += h;
        }
    }
}
