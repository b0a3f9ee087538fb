/*
 * Plain data row of the shop's name and address, with creation and update times.
 */
namespace BillingApp.Models;

public class ShopDetail
{
    public int ShopId { get; set; }
    public string ShopName { get; set; } = "";
    public string Address { get; set; } = "";
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }
}
