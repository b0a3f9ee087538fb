namespace BillingApp.Models;

/// <summary>
/// A bill parked for later; its lines live only in SnapshotJson.
/// </summary>
public class HoldBill
{
    public int HoldBillId { get; set; }

    /// <summary>KOT-001, KOT-002 - unique hold code.</summary>
    public string HoldCode { get; set; } = "";

    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }

    /// <summary>
    /// Summary figures held beside the snapshot so lists need not parse the JSON.
    /// </summary>
    public decimal FinalAmount { get; set; }
    public int ItemCount { get; set; }

    /// <summary>Held | Converted (saved as a bill); a deleted hold is removed.</summary>
    public string Status { get; set; } = "Held";

    public DateTime CreatedDate { get; set; }
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// JSON blob with the held bill's contents.
    /// </summary>
    public string SnapshotJson { get; set; } = "";
}
