/*
 * Collects the outcome of one catalog sync run. It holds UTC start and finish times, row lists
 * grouped by what changed locally and on the server, lists of problem rows, and messages and paths
 * from an accompanying backup. HasIssues and HasChanges summarize the lists.
 */
namespace BillingApp.Services;

public sealed class CatalogSyncReport
{
    /// <summary>
    /// The start time is taken when the object is created unless an initializer sets it;
    /// SyncFinishedUtc stays null until assigned.
    /// </summary>
    public DateTime SyncStartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? SyncFinishedUtc { get; set; }
    public List<SyncReportRow> MissingBarcodes { get; } = [];
    public List<SyncReportRow> LocalAdded { get; } = [];
    public List<SyncReportRow> LocalUpdated { get; } = [];
    public List<SyncReportRow> LocalDeleted { get; } = [];
    public List<SyncReportRow> ServerAdded { get; } = [];
    public List<SyncReportRow> ServerUpdated { get; } = [];
    public List<SyncReportRow> ServerDeleted { get; } = [];
    public List<SyncReportRow> Duplicates { get; } = [];
    public List<SyncReportRow> Skipped { get; } = [];
    public string? BackupMessage { get; set; }
    public string? SavedLocalPath { get; set; }
    public string? SavedServerPath { get; set; }

    /// <summary>
    /// Only missing barcodes, duplicates and skipped rows count as issues, and a report can have
    /// changes and issues at once.
    /// </summary>
    public bool HasIssues =>
        MissingBarcodes.Count > 0 || Duplicates.Count > 0 || Skipped.Count > 0;

    public bool HasChanges =>
        LocalAdded.Count > 0 || LocalUpdated.Count > 0 || LocalDeleted.Count > 0
        || ServerAdded.Count > 0 || ServerUpdated.Count > 0 || ServerDeleted.Count > 0;
}
