/*
 * Plain data row of one customer's membership period, with counters of free packets, purchases and
 * purchase total.
 */
namespace BillingApp.Models;

public class MilkMembership
{
    public int MembershipId { get; set; }
    public int CustomerId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int FreeMilkPacketsGiven { get; set; }
    public int PurchasesMade { get; set; }
    public decimal TotalPurchaseAmount { get; set; }
}
