namespace BillingApp.Models;

/// <summary>
/// One business day's closing: the day's sales by payment bucket, the counted notes and the cash
/// check.
/// </summary>
public class DayClosing
{
    public int ClosingId { get; set; }
    public DateTime BusinessDate { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal TotalSales { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal UpiSales { get; set; }
    public decimal CreditSales { get; set; }
    public int TotalBills { get; set; }
    public int Count500 { get; set; }
    public int Count200 { get; set; }
    public int Count100 { get; set; }
    public int Count50 { get; set; }
    public int Count20 { get; set; }
    public int Count10 { get; set; }
    public int Count5 { get; set; }
    public int Count2 { get; set; }
    public int Count1 { get; set; }
    public decimal CashInHand { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CashDifference { get; set; }
    public string ClosingNotes { get; set; } = "";
    public int ClosedByUserId { get; set; }
    public DateTime ClosedAt { get; set; }
    public DateTime LastUpdated { get; set; }
    /// <summary>Filled only when the query joins the user.</summary>
    public string? ClosedByUsername { get; set; }
}
