namespace BillingApp.Models;

/// <summary>One business day's invoices totalled by payment bucket.</summary>
public class DayClosingSalesSummary
{
    public decimal TotalSales { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal UpiSales { get; set; }
    public decimal CreditSales { get; set; }
    public int TotalBills { get; set; }
}
