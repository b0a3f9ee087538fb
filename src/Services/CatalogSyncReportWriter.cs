/*
 * Turns a CatalogSyncReport into an Excel workbook on disk and can send that file to the server.
 * WriteWorkbook writes a Summary sheet with times, the backup message and one count per outcome,
 * then one sheet per outcome list with a shared header row. It stores the saved path on the
 * report. UploadReportToServerAsync always writes the workbook first, then needs a stored license
 * key and API secret before uploading, and turns any failure into a logged null.
 */
using BillingApp.Helpers;
using ClosedXML.Excel;

namespace BillingApp.Services;

/// <summary>
/// Writes a sync run's report as an .xlsx workbook, one sheet per outcome, and uploads it.
/// </summary>
public static class CatalogSyncReportWriter
{
    /// <summary>Saves the workbook beside the program under SyncReports.</summary>
    public static string WriteWorkbook(CatalogSyncReport report)
    {
        // CreateDirectory does nothing when the folder already exists.
        var folder = Path.Combine(AppPaths.ExecutableDirectory, "SyncReports");
        Directory.CreateDirectory(folder);
        // The file name carries the run's start time to the second.
        var path = Path.Combine(folder, $"catalog_sync_{report.SyncStartedUtc:yyyyMMdd_HHmmss}.xlsx");
        using var wb = new XLWorkbook();
        var summary = wb.Worksheets.Add("Summary");
        summary.Cell(1, 1).Value = "Started (UTC)";
        summary.Cell(1, 2).Value = report.SyncStartedUtc.ToString("yyyy-MM-dd HH:mm:ss");
        summary.Cell(2, 1).Value = "Finished (UTC)";
        // A run with no finish time leaves this cell empty.
        summary.Cell(2, 2).Value = report.SyncFinishedUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
        summary.Cell(3, 1).Value = "Backup";
        summary.Cell(3, 2).Value = report.BackupMessage ?? "";
        // This list sets both the order of counts on Summary and the order of the sheet tabs after
        // it.
        var sheets = new (string Name, List<SyncReportRow> Rows)[]
        {
            ("Missing barcodes", report.MissingBarcodes), ("Local added", report.LocalAdded),
            ("Local updated", report.LocalUpdated), ("Local deleted", report.LocalDeleted),
            ("Server added", report.ServerAdded), ("Server updated", report.ServerUpdated),
            ("Server deleted", report.ServerDeleted), ("Duplicates", report.Duplicates), ("Skipped", report.Skipped)
        };
        // Counts start at row 5, leaving row 4 blank below the three header rows.
        var line = 5;
        foreach (var (name, rows) in sheets)
        {
            summary.Cell(line, 1).Value = name;
            // The post-increment moves to the next Summary row after each count.
            summary.Cell(line++, 2).Value = rows.Count;
            var ws = wb.Worksheets.Add(name);
            // Headers fill row 1, so report row i goes to sheet row i + 2.
            string[] headers = ["Entity", "Source", "Action", "Key", "Field", "Before", "After", "Notes"];
            for (var c = 0; c < headers.Length; c++)
                ws.Cell(1, c + 1).Value = headers[c];
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                string?[] values = [r.EntityType, r.Source, r.Action, r.Key, r.Field, r.BeforeValue, r.AfterValue, r.Notes];
                for (var c = 0; c < values.Length; c++)
                    ws.Cell(i + 2, c + 1).Value = values[c] ?? "";
            }
        }
        wb.SaveAs(path);
        // Recorded on the report so callers can find the local copy whatever the upload does.
        report.SavedLocalPath = path;
        return path;
    }

    /// <summary>
    /// Writes the workbook and uploads it; returns the server's saved path, or null when the
    /// upload failed or the credentials are missing (the local copy stays).
    /// </summary>
    public static async Task<string?> UploadReportToServerAsync(CatalogSyncReport report, CancellationToken ct = default)
    {
        try
        {
            var path = WriteWorkbook(report);
            var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey)).Trim();
            var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret)).Trim();
            // The workbook is already saved at this point, so missing credentials still leave the
            // local file.
            if (license.Length == 0 || secret.Length == 0)
                return null;
            var (ok, error, savedPath) = await DorreviaPosApiClient.UploadSyncReportAsync(
                AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl), license, secret, path, ct).ConfigureAwait(false);
            if (!ok)
                Logger.Warning("Sync report upload failed: " + error);
            // The server's path is returned only on success; failures log the server's error text.
            return ok ? savedPath : null;
        }
        catch (Exception ex)
        {
            // Catches failures from writing the workbook and from the upload alike.
            Logger.Error("Sync report could not be written", ex);
            return null;
        }
    }
}
