/*
 * Reward points earned and redeemed for one customer on one invoice; IsActive is an integer, not a
 * bool.
 */
namespace BillingApp.Models
{
    public class CustomerRewardTransaction
    {
        public int TransactionId { get; set; }

        public int InvoiceId { get; set; }

        public int CustomerId { get; set; }

        public decimal PointsEarned { get; set; }

        public decimal PointsRedeemed { get; set; }

        public int IsActive { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
