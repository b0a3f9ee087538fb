/*
 * Plain data row for a special price type; new objects start active.
 */
namespace BillingApp.Models;

public class SpecialPriceType
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
