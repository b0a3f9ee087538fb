/*
 * Plain data row for an issued coupon; a new object starts with Status "Active" and a
 * MilkDeliveredCount of zero.
 */
namespace BillingApp.Models;

/// <summary>A coupon of one type issued to one customer.</summary>
public class MilkCoupon
{
    public int CouponId { get; set; }
    public int CouponTypeId { get; set; }
    public int CustomerId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal CouponPaidAmount { get; set; }
    public string Status { get; set; } = "Active";
    public int MilkDeliveredCount { get; set; }
    public DateTime CreatedDate { get; set; }
}
