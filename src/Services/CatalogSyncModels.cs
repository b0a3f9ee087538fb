namespace BillingApp.Services;

/// <summary>One step of a catalog sync run, for a progress bar.</summary>
public sealed class CatalogSyncProgress
{
    public int Percent { get; init; }
    public string Message { get; init; } = "";
}

public sealed class CatalogSyncResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public int UploadedRows { get; init; }
    public int DownloadedRows { get; init; }
    public CatalogSyncReport? Report { get; init; }
}

/// <summary>One row of the sync report workbook.</summary>
public sealed class SyncReportRow
{
    public string EntityType { get; init; } = "";
    public string Source { get; init; } = "";
    public string? Action { get; init; }
    public string Key { get; init; } = "";
    public string? Field { get; init; }
    public string? BeforeValue { get; init; }
    public string? AfterValue { get; init; }
    public string? Notes { get; init; }
}

/// <summary>Counts of the local catalog's rows that are not deleted.</summary>
public sealed class LocalCatalogSummary
{
    public string DatabasePath { get; init; } = "";
    public int Categories { get; init; }
    public int Products { get; init; }
    public int SpecialPriceTypes { get; init; }
    public int ProductSpecialPrices { get; init; }
}

/// <summary>The server's permissions for this installation.</summary>
public sealed class InstallationSyncOptions
{
    public bool AllowReplaceServerCatalog { get; init; }
    public string? Warning { get; init; }
    public string? Error { get; init; }
}
