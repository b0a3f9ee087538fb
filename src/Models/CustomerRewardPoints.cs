/*
 * Per-customer reward totals: points earned, points redeemed and the current balance, all
 * decimals, plus the last update time.
 */
namespace BillingApp.Models
{
    public class CustomerRewardPoints
    {
        public int RewardId { get; set; }

        public int CustomerId { get; set; }

        public decimal PointsEarned { get; set; }

        public decimal PointsRedeemed { get; set; }

        public decimal PointsBalance { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
