/*
 * Audit entry for an edit to a day closing: who made it, when, and the reason; username optional.
 */
namespace BillingApp.Models;

public class DayClosingEditAudit
{
    public int EditId { get; set; }
    public int ClosingId { get; set; }
    public int EditedByUserId { get; set; }
    public DateTime EditedAt { get; set; }
    public string EditReason { get; set; } = "";
    public string? EditedByUsername { get; set; }
}
