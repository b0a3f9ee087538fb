namespace BillingApp.Models;

/// <summary>One row for the management delivery grid (joins customer, coupon type, product name).</summary>
public class MilkCouponDeliveryListRow
{
    /// <summary>
    /// Flat, read-only shape for display; the joined names are not kept in the delivery table.
    /// </summary>
    public int DeliveryId { get; set; }
    public int CouponId { get; set; }
    public int CustomerId { get; set; }
    public int CouponTypeId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CouponTypeName { get; set; } = string.Empty;
    public DateTime DeliveryDate { get; set; }
    public int MilkProductId { get; set; }
    /// <summary>
    /// Nullable, so a delivery whose product has no matching name still lists.
    /// </summary>
    public string? ProductName { get; set; }
    public decimal PriceCharged { get; set; }
    public DateTime CreatedDate { get; set; }
}
