namespace BillingApp.Helpers;

/// <summary>GST of a bill line, added on top of the line amount (the amount is the taxable value).</summary>
public static class GstCalculationHelper
{
    /// <summary>
    /// CGST and SGST are each rounded to the paisa; the line total is amount + CGST + SGST.
    /// For example 100 at 9% + 9% gives 9.00, 9.00 and 118.00.
    /// </summary>
    public static void ComputeLineGst(decimal lineAmount, decimal cgstPercent, decimal sgstPercent,
        out decimal cgstAmount, out decimal sgstAmount, out decimal lineTotal)
    {
        cgstAmount = Math.Round(lineAmount * cgstPercent / 100m, 2, MidpointRounding.AwayFromZero);
        sgstAmount = Math.Round(lineAmount * sgstPercent / 100m, 2, MidpointRounding.AwayFromZero);
        lineTotal = lineAmount + cgstAmount + sgstAmount;
    }
}
