/*
 * Backup schedule settings. New instances start with schedule id 1, disabled, a local destination,
 * a daily run at 02:00:00 in Asia/Kolkata, and 30-day retention.
 */
namespace BillingApp.Models;

public class PosBackupSchedule
{
    public int ScheduleId { get; set; } = 1;
    public int InstallationId { get; set; }
    public string ShopLabel { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string Destination { get; set; } = "local";
    public string Frequency { get; set; } = "daily";
    /// <summary>
    /// The time of day is held as text in hh:mm:ss form, not as a TimeSpan.
    /// </summary>
    public string RunAtTime { get; set; } = "02:00:00";
    /// <summary>Monday=1..Sunday=7; only when Frequency is weekly.</summary>
    public int? RunWeekday { get; set; }
    public string TimezoneName { get; set; } = "Asia/Kolkata";
    public int RetentionDays { get; set; } = 30;
    public string? LastRunSlotKey { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
}
