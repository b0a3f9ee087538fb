namespace BillingApp.Models;

/// <summary>A coupon with its type and customer names, for lists.</summary>
public class MilkCouponListRow : MilkCoupon
{
    public string CouponTypeName { get; set; } = "";
    public string CustomerName { get; set; } = "";
}
