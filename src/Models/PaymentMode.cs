namespace BillingApp.Models;

public class PaymentMode
{
    public int PaymentModeId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Fee added to the bill when this mode is chosen, in percent.</summary>
    public decimal FeePercent { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }
}
