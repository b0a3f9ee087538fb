/*
 * Builds a bill's 80 mm thermal receipt as a single page whose length fits its content.
 * ShowPreview and Print both go through CreateDocument, which runs Draw twice. The first run has
 * no Graphics and only measures, so the page height can be set. The second run, in the PrintPage
 * handler, draws on the preview or the printer. Draw passes the page top to bottom through one
 * PageWriter, with each section gated by flags in the request. Logo and QR images go through the
 * Image helper, and a UPI payment QR is built by UpiQr.
 */
using System.Drawing.Printing;
using System.Globalization;
using QRCoder;

namespace BillingApp.Reports;

/// <summary>
/// The 80 mm thermal receipt of a bill: one long page laid out from a <see cref="ThermalReceiptRequest"/>,
/// shown in a print preview or printed. Amounts use the invariant culture ("1,234.50").
/// </summary>
public static class ThermalPrinterHelper
{
    /// <summary>One bill line; Unit prints only when the caller asks for units, Hsn when the request shows HSN.</summary>
    public sealed record ThermalReceiptItemLine(
        string Name, string? Unit, decimal Quantity, decimal Mrp, decimal SellingPrice, decimal Total, string? Hsn);

    /// <summary>
    /// Init-only inputs that Draw only reads. Its boolean flags and the null or blank checks on its
    /// strings decide which receipt sections appear.
    /// </summary>
    public sealed class ThermalReceiptRequest
    {
        public string ShopName { get; init; } = "";
        public string? ShopAddress { get; init; }
        public string? ShopPhone { get; init; }
        /// <summary>
        /// Printed as "Mobile: ..." only when PrintCustomerDetailLines is set and the value is not
        /// blank.
        /// </summary>
        public string? CustomerMobile { get; init; }
        public string? CustomerBlock { get; init; }
        public bool PrintCustomerDetailLines { get; init; }
        public bool PrintLogo { get; init; }
        public bool PrintQrCode { get; init; }
        public string? LogoImagePath { get; init; }
        public string? QrImagePath { get; init; }
        /// <summary>
        /// Percent of the logo's base share of 0.4 of the print width. At 100 the logo is 0.4 × 283
        /// ≈ 113 hundredths wide; at 250 or more the share reaches the full width and is capped
        /// there.
        /// </summary>
        public int LogoScalePercent { get; init; } = 100;
        /// <summary>
        /// Percent of the 0.45 base share, applied to both the QR image file and the generated UPI
        /// QR.
        /// </summary>
        public int QrScalePercent { get; init; } = 100;
        /// <summary>upi://pay?... ; when set, a payment QR is generated from it.</summary>
        public string? UpiPaymentUri { get; init; }
        public string InvoiceNumber { get; init; } = "";
        public DateTime BillDate { get; init; }
        public IReadOnlyList<ThermalReceiptItemLine> Lines { get; init; } = Array.Empty<ThermalReceiptItemLine>();
        public bool ShowHsnOnReceipt { get; init; }
        public decimal DiscountAmount { get; init; }
        public decimal RewardDiscountAmount { get; init; }
        public decimal FinalAmount { get; init; }
        public decimal ActualPaid { get; init; }
        public decimal RoundOffAmount { get; init; }
        /// <summary>
        /// A non-blank label prints the fee row even when PaymentFeeAmount is zero.
        /// </summary>
        public string? PaymentFeeLabel { get; init; }
        public decimal PaymentFeeAmount { get; init; }
        public bool ShowPaidBalanceOnReceipt { get; init; }
        /// <summary>
        /// Null hides the row; an empty string still prints it with a blank right side.
        /// </summary>
        public string? RewardPointsEarnedDisplay { get; init; }
        public string? RewardPointsRedeemedDisplay { get; init; }
        public bool ShowGstSummaryOnReceipt { get; init; }
        public decimal ReceiptTaxableSubtotal { get; init; }
        public decimal ReceiptTotalCgst { get; init; }
        public decimal ReceiptTotalSgst { get; init; }
        public decimal PriorBalanceRepayment { get; init; }
        /// <summary>
        /// Null hides the "Total balance due" row; zero still prints it as 0.00.
        /// </summary>
        public decimal? CustomerOutstandingBalanceAfter { get; init; }
        public float TotalPayableLabelFontPt { get; init; } = 9f;
        public float TotalPayableAmountFontPt { get; init; } = 9f;
    }

    // Hundredths of an inch: 80 mm paper, 72 mm printed.
    private const int PaperWidth = 315;
    /// <summary>
    /// 283 of the 315 leaves 32 hundredths, split evenly as side margins.
    /// </summary>
    private const float PrintWidth = 283f;
    /// <summary>
    /// (315 − 283) / 2 = 16 hundredths of an inch on each side.
    /// </summary>
    private const float Left = (PaperWidth - PrintWidth) / 2f;
    /// <summary>
    /// The page is made 2 × Top taller than the measured content, so this gap appears both above
    /// and below.
    /// </summary>
    private const float Top = 12f;

    public static void ShowPreview(ThermalReceiptRequest request, IWin32Window? owner, bool printUnit)
    {
        using var doc = CreateDocument(request, printUnit);
        using var dlg = new PrintPreviewDialog { Document = doc, Width = 480, Height = 760, Text = "Bill preview" };
        // 1.0 shows the page at 100 %.
        dlg.PrintPreviewControl.Zoom = 1.0;
        dlg.ShowDialog(owner);
    }

    /// <summary>Prints the receipt on the named printer (the BillingPrinterName setting); blank means the default printer.</summary>
    public static void Print(ThermalReceiptRequest request, string? printerName, bool printUnit)
    {
        using var doc = CreateDocument(request, printUnit);
        // A blank or whitespace name leaves the printer chosen by PrintDocument's default
        // settings.
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName!.Trim();
        doc.Print();
    }

    /// <summary>The page is as long as the receipt: the layout is measured once first.</summary>
    private static PrintDocument CreateDocument(ThermalReceiptRequest r, bool printUnit)
    {
        // Measuring pass: with null Graphics, PageWriter only advances Y, and Draw returns the
        // content height.
        var height = Draw(null, false, r, printUnit);
        var doc = new PrintDocument { DocumentName = "Bill " + r.InvoiceNumber, OriginAtMargins = false };
        // PaperSize is in hundredths of an inch. For example, a measured height of 600.4 gives
        // ceil(600.4 + 24) = 625.
        doc.DefaultPageSettings.PaperSize = new PaperSize("Receipt80mm", PaperWidth, (int)Math.Ceiling(height + 2 * Top));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // The same request and printUnit are drawn again. Both passes measure text on PageWriter's
        // 100 dpi bitmap, so the drawn layout matches the measured height.
        doc.PrintPage += (_, e) =>
        {
            // Preview pages are drawn in hundredths of an inch. Only a real print asks PageWriter
            // for its point-unit printer mode.
            Draw(e.Graphics!, !doc.PrintController.IsPreview, r, printUnit);
            // The whole receipt is always one page.
            e.HasMorePages = false;
        };
        return doc;
    }

    /// <summary>
    /// Negative values keep their sign, e.g. −0.4 gives "-0.40"; callers add a "+" themselves where
    /// one is wanted.
    /// </summary>
    private static string M(decimal d) => d.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Draws the receipt (only measures when g is null) and returns the height used below the top margin.</summary>
    private static float Draw(Graphics? g, bool toPrinter, ThermalReceiptRequest r, bool printUnit)
    {
        // These fonts are disposed when Draw returns. The writer, declared after them, is disposed
        // first along with any printer copies it made of them.
        using var fShop = new Font("Segoe UI", 11f, FontStyle.Bold);
        using var fBody = new Font("Segoe UI", 8f);
        using var fBold = new Font("Segoe UI", 8f, FontStyle.Bold);
        using var fSmall = new Font("Segoe UI", 7f);
        using var fPayLabel = new Font("Segoe UI", r.TotalPayableLabelFontPt, FontStyle.Bold);
        using var fPayAmount = new Font("Segoe UI", r.TotalPayableAmountFontPt, FontStyle.Bold);
        using var w = new PageWriter(g, toPrinter, Left, PrintWidth, Top);

        // A missing or unreadable logo file makes LoadImage return null, and Image then skips it
        // with no spacing.
        if (r.PrintLogo)
            Image(w, PageWriter.LoadImage(r.LogoImagePath), 0.4f * r.LogoScalePercent / 100f);
        w.Text(r.ShopName, fShop, 0, StringAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.ShopAddress)) w.Text(r.ShopAddress!, fBody, 0, StringAlignment.Center);
        if (!string.IsNullOrWhiteSpace(r.ShopPhone)) w.Text("Ph: " + r.ShopPhone, fBody, 0, StringAlignment.Center);
        // Each Rule moves Y down by 7 (3 above the line, 4 below).
        w.Rule(true);
        w.Row("Bill No: " + r.InvoiceNumber, r.BillDate.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture), fBody);
        if (r.PrintCustomerDetailLines)
        {
            if (!string.IsNullOrWhiteSpace(r.CustomerBlock)) w.Text("Block: " + r.CustomerBlock, fBody);
            if (!string.IsNullOrWhiteSpace(r.CustomerMobile)) w.Text("Mobile: " + r.CustomerMobile, fBody);
        }
        w.Rule(true);

        // The shares add up to 1.00 of the print width. The Item column gets 0.36 × 283 ≈ 102
        // hundredths and wraps long names.
        float[] cols = { 0.36f, 0.10f, 0.17f, 0.17f, 0.20f };
        // leftCols 1 left-aligns only the Item column; Qty, MRP, Rate and Amount are
        // right-aligned.
        w.Cells(cols, fBold, 1, false, false, "Item", "Qty", "MRP", "Rate", "Amount");
        w.Rule(true);
        foreach (var l in r.Lines)
        {
            var name = l.Name;
            // For example, name "Rice", unit "kg" and HSN "1006" give "Rice (kg) HSN 1006" when
            // both options are on.
            if (printUnit && !string.IsNullOrWhiteSpace(l.Unit)) name += " (" + l.Unit + ")";
            if (r.ShowHsnOnReceipt && !string.IsNullOrWhiteSpace(l.Hsn)) name += " HSN " + l.Hsn;
            // "0.###" drops trailing zeros: 2 prints "2" and 1.500 prints "1.5".
            w.Cells(cols, fBody, 1, false, false, name, l.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
                M(l.Mrp), M(l.SellingPrice), M(l.Total));
        }
        w.Rule(true);

        // Sub total is summed from the lines' Totals, not taken from a request field, so it can
        // differ from FinalAmount by the adjustments listed below it.
        w.Row($"Items: {r.Lines.Count}  Qty: {r.Lines.Sum(l => l.Quantity).ToString("0.###", CultureInfo.InvariantCulture)}",
            "Sub total " + M(r.Lines.Sum(l => l.Total)), fBody);
        if (r.DiscountAmount > 0) w.Row("Discount", "-" + M(r.DiscountAmount), fBody);
        if (r.RewardDiscountAmount > 0) w.Row("Reward discount", "-" + M(r.RewardDiscountAmount), fBody);
        if (!string.IsNullOrWhiteSpace(r.PaymentFeeLabel)) w.Row(r.PaymentFeeLabel!, "+" + M(r.PaymentFeeAmount), fBody);
        // Only positive round-off gets a "+"; negative amounts already carry "-" from M.
        if (r.RoundOffAmount != 0) w.Row("Round off", (r.RoundOffAmount > 0 ? "+" : "") + M(r.RoundOffAmount), fBody);
        w.Rule(true);
        // The label and the amount each use their own font, so their sizes can be set separately.
        w.Row("TOTAL PAYABLE", "₹ " + M(r.FinalAmount), fPayLabel, fPayAmount);
        w.Rule(true);
        if (r.ShowPaidBalanceOnReceipt)
        {
            w.Row("Paid", M(r.ActualPaid), fBody);
            // Overpayment gives a negative balance, e.g. final 400 with 500 paid prints "-100.00".
            w.Row("Balance", M(r.FinalAmount - r.ActualPaid), fBody);
        }
        if (r.PriorBalanceRepayment > 0) w.Row("Old balance paid", M(r.PriorBalanceRepayment), fBody);
        if (r.CustomerOutstandingBalanceAfter is decimal due) w.Row("Total balance due", M(due), fBold);
        if (r.RewardPointsEarnedDisplay != null) w.Row("Reward points earned", r.RewardPointsEarnedDisplay, fBody);
        if (r.RewardPointsRedeemedDisplay != null) w.Row("Reward points redeemed", r.RewardPointsRedeemedDisplay, fBody);

        if (r.ShowGstSummaryOnReceipt)
        {
            w.Rule(true);
            w.Text("GST summary", fBold, 0, StringAlignment.Center);
            w.Row("Taxable value", M(r.ReceiptTaxableSubtotal), fSmall);
            w.Row("CGST", M(r.ReceiptTotalCgst), fSmall);
            w.Row("SGST", M(r.ReceiptTotalSgst), fSmall);
            w.Row("Total GST", M(r.ReceiptTotalCgst + r.ReceiptTotalSgst), fSmall);
        }

        // The QR image file and the UPI QR are independent, so both can print one after the other.
        if (r.PrintQrCode)
            Image(w, PageWriter.LoadImage(r.QrImagePath), 0.45f * r.QrScalePercent / 100f);
        if (!string.IsNullOrWhiteSpace(r.UpiPaymentUri))
        {
            Image(w, UpiQr(r.UpiPaymentUri!), 0.45f * r.QrScalePercent / 100f);
            w.Text("Scan to pay (UPI)", fSmall, 0, StringAlignment.Center);
        }
        // Excludes the top margin; CreateDocument adds it back twice for the page height.
        return w.Y - Top;
    }

    /// <summary>Draws the image centred at the given share of the width (at most all of it), then disposes it.</summary>
    private static void Image(PageWriter w, Bitmap? img, float widthShare)
    {
        // Null means the file was missing or unreadable, and nothing is drawn or spaced.
        if (img == null) return;
        using (img)
        {
            // Caps the share at 1, so 0.45 × 300 % = 1.35 still draws only 283 wide.
            var iw = PrintWidth * Math.Min(1f, widthShare);
            // PageWriter.Image leaves Y alone, so it is advanced here: 4 above, the image height,
            // then 4 below. A square image 127 wide adds 135 to Y.
            w.Y += 4 + w.Image(img, (PrintWidth - iw) / 2, w.Y + 4, iw) + 4;
        }
    }

    private static Bitmap UpiQr(string uri)
    {
        using var gen = new QRCodeGenerator();
        // Error-correction level M; the QR's size grows with the URI's length.
        using var data = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCode(data);
        // Draws 8 pixels per QR module, and the returned bitmap belongs to the caller.
        return qr.GetGraphic(8);
    }
}
