/*
 * Prints or previews an A4 GST tax invoice from a request object. CreateDocument builds a
 * PrintDocument whose page handler carries one counter, nextLine, across pages. The first page
 * draws the header, each page fills item rows until near the bottom, and the totals, GST summary,
 * bank and signature blocks follow once every line is out. The footer is first measured with a
 * writer that has no Graphics, so it can move whole to a fresh page; BuildGstSummaryRows prepares
 * the GST rows the footer prints.
 */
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
    // Hundredths of an inch (the printer's unit) on A4.
    private const float Margin = 40f;
    /// <summary>
    /// 827 by 1169 hundredths of an inch is 8.27 by 11.69 inches; with 40 on each side the usable
    /// width is 747.
    /// </summary>
    private const float PageW = 827f, PageH = 1169f;
    private const float Width = PageW - 2 * Margin;
    /// <summary>
    /// Column widths are fractions of Width, and each set sums to 1; for example the Item column is
    /// 0.34 × 747 ≈ 254.
    /// </summary>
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
        // The document is disposed only after the modal preview closes, because the dialog renders
        // its pages from it.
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
        // With OriginAtMargins off and zero margins, coordinates are taken from the page, so the
        // Margin constant alone sets the inset.
        var doc = new PrintDocument { DocumentName = "Invoice " + r.InvoiceNumber, OriginAtMargins = false };
        doc.DefaultPageSettings.PaperSize = new PaperSize("A4", (int)PageW, (int)PageH);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        var nextLine = 0;
        // nextLine is the index of the next item line, shared by every page of one run. BeginPrint
        // resets it, so a new run, such as printing again from the preview, starts again with the
        // header.
        doc.BeginPrint += (_, _) => nextLine = 0;
        doc.PrintPage += (_, e) =>
        {
            // Fonts are created and disposed for each page.
            using var fonts = new Fonts();
            using var w = new PageWriter(e.Graphics!, !doc.PrintController.IsPreview, Margin, Width, Margin);
            // nextLine is 0 only before any line has printed, so the header goes on the first page
            // only.
            if (nextLine == 0) DrawHeader(w, fonts, r);
            if (nextLine < r.Lines.Count)
            {
                // Column headings repeat at the top of each page that still has lines to print; a
                // bill with no lines gets no table at all.
                w.Cells(ItemCols, fonts.Bold, 3, true, true, "#", "Item", "HSN", "Qty", "Rate", "Tax", "Amount");
                // Rows are added until Y reaches 1169 − 40 − 40 = 1089, leaving the last 40 above
                // the bottom margin free.
                while (nextLine < r.Lines.Count && w.Y < PageH - Margin - 40)
                {
                    var l = r.Lines[nextLine++];
                    var tax = l.CgstAmt + l.SgstAmt;
                    // The tax cell shows CGST plus SGST with the combined rate, e.g. 12.50 (5%);
                    // an untaxed line shows a dash.
                    w.Cells(ItemCols, fonts.Body, 3, true, false, l.Serial.ToString(CultureInfo.InvariantCulture), l.ItemName, l.Hsn,
                        Q(l.Qty), M(l.Rate), tax > 0 ? $"{M(tax)} ({Q(l.CgstPct + l.SgstPct)}%)" : "—", M(l.LineTotal));
                }
                // If lines are still waiting, another page is needed, and its handler call skips
                // the header and continues from nextLine.
                if (nextLine < r.Lines.Count) { e.HasMorePages = true; return; }
                // The totals row of summed quantity, tax and line totals is printed only after the
                // last line.
                w.Cells(ItemCols, fonts.Bold, 3, true, true, "", "Total", "", Q(r.Lines.Sum(l => l.Qty)), "",
                    M(r.Lines.Sum(l => l.CgstAmt + l.SgstAmt)), M(r.Lines.Sum(l => l.LineTotal)));
            }

            // The closing blocks go on a page of their own when they do not fit under the table.
            float footerH;
            // A writer with no Graphics, with Y starting at 0, runs the footer once; the Y it ends
            // at is the footer's height.
            using (var mw = new PageWriter(null, false, Margin, Width, 0))
            {
                DrawFooter(mw, fonts, r);
                footerH = mw.Y;
            }
            // w.Y still at its starting Margin means the page is empty. Without that test, a
            // footer taller than a page would keep moving to a new page forever.
            if (w.Y > Margin && w.Y + footerH > PageH - Margin)
            {
                // Count + 1 is past every line and is not 0, so the next page draws neither the
                // header nor the table, only the footer; for example, with 30 lines nextLine
                // becomes 31.
                nextLine = r.Lines.Count + 1; // the next page holds only the closing blocks
                e.HasMorePages = true;
                return;
            }
            DrawFooter(w, fonts, r);
            e.HasMorePages = false;
        };
        return doc;
    }

    /// <summary>
    /// M gives 1,234.50; Q gives 2.5, 3 or 0.25, dropping trailing zeros and rounding past two
    /// decimals.
    /// </summary>
    private static string M(decimal d) => d.ToString("N2", CultureInfo.InvariantCulture);
    private static string Q(decimal d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    private static void DrawHeader(PageWriter w, Fonts f, CustomTaxInvoiceRequest r)
    {
        var textLeft = 0f;
        var top = w.Y;
        using (var logo = PageWriter.LoadImage(r.LogoPath))
        {
            if (logo != null)
            {
                // The logo width is 90 times its aspect ratio, capped at 150: a 400×200 logo gives
                // min(150, 180) = 150, and the shop text then starts 15 to its right.
                var iw = Math.Min(150f, 90f * logo.Width / logo.Height);
                w.Image(logo, 0, top, iw);
                textLeft = iw + 15;
            }
        }
        w.Text(r.ShopName, f.Title, textLeft);
        if (!string.IsNullOrWhiteSpace(r.ShopAddress)) w.Text(r.ShopAddress, f.Body, textLeft);
        if (!string.IsNullOrWhiteSpace(r.ShopMobile)) w.Text("Mobile: " + r.ShopMobile, f.Body, textLeft);
        // With a logo the block is at least 90 tall, so the title clears it; without one, textLeft
        // is 0 and Y stays where the text ended.
        w.Y = Math.Max(w.Y, textLeft > 0 ? top + 90 : 0) + 10;
        w.Text("TAX INVOICE", f.Title, 0, StringAlignment.Center);
        w.Rule(false);

        // The customer block and the invoice number and dates share one top edge, left of and
        // right of Width / 2; Y then moves to whichever column ended lower.
        var blockTop = w.Y;
        w.Text("Bill to:", f.Bold);
        w.Text(string.IsNullOrWhiteSpace(r.CustomerName) ? "Cash customer" : r.CustomerName, f.Body);
        if (!string.IsNullOrWhiteSpace(r.CustomerAddress)) w.Text(r.CustomerAddress, f.Body);
        if (!string.IsNullOrWhiteSpace(r.CustomerMobile)) w.Text("Mobile: " + r.CustomerMobile, f.Body);
        var leftBottom = w.Y;
        w.Y = blockTop;
        var inv = CultureInfo.InvariantCulture;
        w.Text("Invoice No: " + r.InvoiceNumber, f.Bold, Width / 2);
        w.Text("Invoice date: " + r.BillDate.ToString("dd/MM/yyyy", inv), f.Body, Width / 2);
        w.Text("Due date: " + r.DueDate.ToString("dd/MM/yyyy", inv), f.Body, Width / 2);
        w.Y = Math.Max(leftBottom, w.Y) + 10;
    }

    private static void DrawFooter(PageWriter w, Fonts f, CustomTaxInvoiceRequest r)
    {
        w.Y += 10;
        // The amount rows and the signature start at 55% of the width, about 411 of 747.
        var x = Width * 0.55f;
        if (r.DiscountAmount > 0) w.Row("Discount", "-" + M(r.DiscountAmount), f.Body, null, x);
        if (r.RewardDiscountAmount > 0) w.Row("Reward discount", "-" + M(r.RewardDiscountAmount), f.Body, null, x);
        // A negative round-off already carries its minus sign from M, so only positive values get
        // a plus.
        if (r.RoundOffAmount != 0) w.Row("Round off", (r.RoundOffAmount > 0 ? "+" : "") + M(r.RoundOffAmount), f.Body, null, x);
        w.Row("Total amount", "₹ " + M(r.FinalAmount), f.Bold, null, x);
        if (r.ShowPaidBalanceOnReceipt)
        {
            w.Row("Received", M(r.ActualPaidForReceipt), f.Body, null, x);
            // Balance is the final amount minus the amount received, so an overpayment prints as a
            // negative number.
            w.Row("Balance", M(r.FinalAmount - r.ActualPaidForReceipt), f.Body, null, x);
        }
        w.Y += 6;
        w.Text("Amount in words: " + RupeesInWords.Format(r.FinalAmount), f.Bold);

        // The GST table needs both the request's switch and at least one row; BuildGstSummaryRows
        // yields none for a bill without GST.
        if (r.ShowGstTables && r.GstRows.Count > 0)
        {
            w.Y += 10;
            w.Text("GST summary", f.Bold);
            w.Cells(GstCols, f.Bold, 1, true, true, "HSN", "Taxable", "CGST %", "CGST", "SGST %", "SGST", "Total tax");
            foreach (var g in r.GstRows)
                w.Cells(GstCols, f.Body, 1, true, false, g.Hsn, M(g.Taxable), Q(g.CgstRate), M(g.CgstAmt), Q(g.SgstRate), M(g.SgstAmt), M(g.TotalTax));
            w.Cells(GstCols, f.Bold, 1, true, true, "Total", M(r.GstRows.Sum(g => g.Taxable)), "", M(r.GstRows.Sum(g => g.CgstAmt)), "",
                M(r.GstRows.Sum(g => g.SgstAmt)), M(r.GstRows.Sum(g => g.TotalTax)));
        }

        w.Y += 14;
        var blockTop = w.Y;
        // Bank details print when any of the four fields is non-null. Each line then prints only
        // for its own non-null field, so an empty string still prints its label.
        if (r.BankName != null || r.BankAccount != null || r.BankIfsc != null || r.BankHolderName != null)
        {
            w.Text("Bank details", f.Bold);
            if (r.BankHolderName != null) w.Text("Account name: " + r.BankHolderName, f.Body);
            if (r.BankName != null) w.Text("Bank: " + r.BankName, f.Body);
            if (r.BankAccount != null) w.Text("A/c No: " + r.BankAccount, f.Body);
            if (r.BankIfsc != null) w.Text("IFSC: " + r.BankIfsc, f.Body);
        }
        var leftBottom = w.Y;
        // The signature block starts at the same top as the bank block, on the right.
        w.Y = blockTop;
        w.Text("For " + r.ShopName, f.Bold, x);
        using (var sign = PageWriter.LoadImage(r.SignaturePath))
        {
            if (sign != null)
                w.Image(sign, x, w.Y + 4, Math.Min(200f, 60f * sign.Width / sign.Height));
        }
        // 70 units are kept for the signature whether or not an image loaded.
        w.Y += 70;
        w.Text("Authorised signatory", f.Body, x);
        // Y ends at whichever of the two blocks reaches further down.
        w.Y = Math.Max(w.Y, leftBottom);
    }

    /// <summary>
    /// Holds the fonts for one page, disposed together when the page handler ends.
    /// </summary>
    private sealed class Fonts : IDisposable
    {
        public readonly Font Title = new("Segoe UI", 14f, FontStyle.Bold);
        public readonly Font Body = new("Segoe UI", 9f);
        public readonly Font Bold = new("Segoe UI", 9f, FontStyle.Bold);

        public void Dispose()
        {
            Title.Dispose();
            Body.Dispose();
            Bold.Dispose();
        }
    }
}
