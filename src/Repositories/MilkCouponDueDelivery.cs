/*
 * Plain data holder for coupon, customer, schedule and milk price fields, with no behavior of its
 * own.
 */
namespace BillingApp.Repositories;

public class MilkCouponDueDelivery
{
    public int CouponId { get; set; }
    public int CouponTypeId { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int FrequencyDays { get; set; }
    public int MilkProductId { get; set; }
    public decimal MilkPricePerPacket { get; set; }
}
