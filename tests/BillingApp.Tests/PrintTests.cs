/*
 * Checks the printing paths from the call to real output. A thermal receipt and a TSPL sticker job
 * are sent to a CUPS queue. The test then polls the folder where the output lands until a file
 * written since just before the call contains that run's unique marker. The GST summary grouping
 * and the amount-in-words formatter are checked as direct calls. The last test expects a sticker
 * that cannot be drawn to surface as an exception to the caller.
 */
using System.Diagnostics;
using BillingApp.Helpers;
using BillingApp.Reports;
using static BillingApp.Reports.ThermalPrinterHelper;

namespace BillingApp.Tests;

/// <summary>Printing goes to the CUPS printer "PDF" (cups-pdf), which writes each job to ~/PDF.</summary>
public class PrintTests
{
    private static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to the end before WaitForExit, so a child that writes more than
        // the pipe buffer cannot stall while the test waits on it.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Waits up to 60 s for a file in dir, written since the given time, whose text holds marker.</summary>
    private static string? WaitForText(string dir, string pattern, DateTime sinceUtc, string marker, Func<string, string> read)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            // The folder may not exist until the first job lands, so a missing directory only
            // means another 500 ms poll, not an error.
            if (Directory.Exists(dir))
                foreach (var f in new DirectoryInfo(dir).GetFiles(pattern).Where(f => f.LastWriteTimeUtc >= sinceUtc))
                {
                    // Only files stamped at or after sinceUtc are read, so output left by earlier
                    // runs is skipped. The read function is pdftotext for PDFs and a plain file
                    // read for spool files.
                    var text = read(f.FullName);
                    if (text.Contains(marker)) return text;
                }
            Thread.Sleep(500);
        }
        return null;
    }

    [Fact]
    public void Receipt_with_two_lines_discount_and_gst_prints_to_the_pdf_printer()
    {
        // The time-based invoice number is unique to this run, so it is the marker that picks this
        // job's PDF out from older ones.
        var bill = "PT-" + DateTime.Now.ToString("HHmmssfff");
        var lines = new List<ThermalReceiptItemLine>();
        foreach (var (name, qty, rate, pct) in new[] { ("Milk 1L", 2m, 55m, 2.5m), ("Rice 5kg", 1m, 400m, 9m) })
        {
            // Worked: milk 2 × 55 = 110 taxable, and 2.5% CGST plus 2.5% SGST makes 115.50; rice
            // 400 at 9% plus 9% makes 472.00. These are the line totals asserted below.
            GstCalculationHelper.ComputeLineGst(qty * rate, pct, pct, out _, out _, out var total);
            lines.Add(new ThermalReceiptItemLine(name, "pc", qty, rate, rate, total, null));
        }
        // The summary figures follow from the lines: taxable 110 + 400 = 510, CGST 2.75 + 36 =
        // 38.75 (SGST the same), and 587.50 less the 7.50 discount leaves 580 payable.
        var request = new ThermalReceiptRequest
        {
            ShopName = "Test Shop", InvoiceNumber = bill, BillDate = DateTime.Now, Lines = lines, DiscountAmount = 7.5m,
            FinalAmount = 580m, ShowGstSummaryOnReceipt = true, ReceiptTaxableSubtotal = 510m, ReceiptTotalCgst = 38.75m, ReceiptTotalSgst = 38.75m
        };
        // Two seconds are taken off so that a PDF stamped just before the call still counts.
        var since = DateTime.UtcNow.AddSeconds(-2);

        ThermalPrinterHelper.Print(request, "PDF", printUnit: false);

        var pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var text = WaitForText(pdfDir, "*.pdf", since, bill, f => Run("pdftotext", $"-layout \"{f}\" -"));
        Assert.NotNull(text);
        // Line totals with GST on top (115.50, 472.00), their sum, the discount, the payable and the GST.
        foreach (var shown in new[] { "Milk 1L", "115.50", "Rice 5kg", "472.00", "587.50", "-7.50", "580.00", "77.50" })
            Assert.Contains(shown, text);
        Assert.DoesNotContain("(pc)", text);
    }

    [Fact]
    public void Gst_summary_of_a_two_rate_invoice_has_one_row_per_hsn_and_rate()
    {
        static CustomTaxInvoiceLine Line(string hsn, decimal taxable, decimal pct) => new()
        {
            Hsn = hsn, TaxableAmount = taxable, CgstPct = pct, SgstPct = pct, CgstAmt = taxable * pct / 100, SgstAmt = taxable * pct / 100
        };

        // Worked: the two 0401 lines at 2.5% merge into taxable 160 with CGST 2.5 + 1.5 = 4, SGST
        // 4 and total 8. The 1006 line gives 400 with 36 + 36 = 72. The blank-HSN line at 0% adds
        // no row, so only two rows come back, 0401 first.
        var rows = CustomTaxInvoicePrinter.BuildGstSummaryRows(new[]
        {
            Line("0401", 100m, 2.5m), Line("1006", 400m, 9m), Line("0401", 60m, 2.5m), Line("", 50m, 0m)
        });

        Assert.Equal(2, rows.Count);
        Assert.Equal(("0401", 160m, 2.5m, 4m, 4m, 8m), (rows[0].Hsn, rows[0].Taxable, rows[0].CgstRate, rows[0].CgstAmt, rows[0].SgstAmt, rows[0].TotalTax));
        Assert.Equal(("1006", 400m, 9m, 36m, 36m, 72m), (rows[1].Hsn, rows[1].Taxable, rows[1].SgstRate, rows[1].CgstAmt, rows[1].SgstAmt, rows[1].TotalTax));
    }

    [Fact]
    public void Sum_in_words_uses_crore_lakh_and_paise()
    {
        // In Indian grouping 12345678.05 reads as 1,23,45,678 rupees and 5 paise.
        Assert.Equal("Rupees One Crore Twenty Three Lakh Forty Five Thousand Six Hundred Seventy Eight and Five Paise Only",
            RupeesInWords.Format(12345678.05m));
    }

    [Fact]
    public void Sticker_payload_goes_to_a_named_label_printer_as_tspl_through_the_spooler()
    {
        // The time-stamped barcode makes the marker searched for in the spool unique to this run.
        var barcode = "77" + DateTime.Now.ToString("HHmmssfff");
        var payload = new BarcodeStickerPayload
        {
            ShopName = "Test Shop", ProductName = "Milk", UnitValue = "1", MeasureUnitCode = "L", BarcodeId = barcode,
            MRP = 60m, SellingPrice = 55m, PackedDate = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(3)
        };
        var since = DateTime.UtcNow.AddSeconds(-2);

        // "PDF" is no ink/laser name, so the code sends TSPL raw; the spooler keeps the job's data file.
        BarcodeStickerPrinter.Print(payload, 3, "PDF");

        // CUPS data files are read as plain text and matched on the fixed prefix followed by this
        // run's barcode.
        var job = WaitForText("/var/spool/cups", "d*", since, "!104" + barcode, File.ReadAllText);
        Assert.NotNull(job);
        Assert.Contains("MRP:60.00", job);
        Assert.Contains("PRINT 1,1", job);
    }

    [Fact]
    public void Stickers_whose_barcode_cannot_be_drawn_raise_the_error_to_the_printing_screen()
    {
        var payload = new BarcodeStickerPayload
        {
            ShopName = "Test Shop", ProductName = "Coffee", BarcodeId = "CAFÉ-250", MRP = 60m, SellingPrice = 55m,
            PackedDate = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(3)
        };

        // Code 128 has no É: the page cannot be drawn on the default printer (PDF), and the caller must hear of it.
        Assert.ThrowsAny<Exception>(() => BarcodeStickerPrinter.Print(payload, 3));
    }
}
