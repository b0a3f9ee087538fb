/*
 * Per-customer summary row that combines coupon activity (active coupons, packets delivered, milk
 * revenue) with invoice totals and other-product sales. Every field is a plain settable value.
 */
namespace BillingApp.Models;

public class MilkCouponImpactRow
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int ActiveCouponCount { get; set; }
    public int MilkPacketsDelivered { get; set; }
    public decimal MilkRevenue { get; set; }
    public int TotalInvoicesCount { get; set; }
    public decimal TotalInvoicesFinalAmount { get; set; }
    public decimal TotalInvoicesActualPaid { get; set; }
    public int OtherProductsInvoicesCount { get; set; }
    public decimal OtherProductsSales { get; set; }
    public decimal TotalEarned { get; set; }
}
