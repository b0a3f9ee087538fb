/*
 * Describes a kind of milk coupon: the milk product it is for, the price per packet and its
 * delivery schedule; a new type is active by default.
 */
namespace BillingApp.Models;

public class MilkCouponType
{
    public int CouponTypeId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int MilkProductId { get; set; }
    public decimal MilkPricePerPacket { get; set; }
    /// <summary>A packet is due every FrequencyDays days for DurationDays days.</summary>
    public int FrequencyDays { get; set; } = 1;
    /// <summary>
    /// With the defaults, a new type runs daily for thirty days.
    /// </summary>
    public int DurationDays { get; set; } = 30;
    public bool IsActive { get; set; } = true;
}
