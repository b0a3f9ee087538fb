/*
 * One delivery against a coupon: delivery date, milk product, price charged, and record creation
 * time.
 */
namespace BillingApp.Models;

public class MilkCouponDelivery
{
    public int DeliveryId { get; set; }
    public int CouponId { get; set; }
    public DateTime DeliveryDate { get; set; }
    public int MilkProductId { get; set; }
    public decimal PriceCharged { get; set; }
    public DateTime CreatedDate { get; set; }
}
