/*
 * Keeps a local SQLite catalog of categories, products, special price types and per-product
 * special prices in step with a remote sync API reached by JSON POSTs. A two-way run backs up the
 * database and lists products whose barcodes cannot sync. It then applies server rows changed
 * since the stored sync time in one transaction, uploads rows still marked 'pending' and stores a
 * server time for the next run. A force run purges the server catalog for the slug and uploads
 * every active row. The newer last_updated wins, ties keep the local row, and three instance
 * snapshot dictionaries hold the server's view for the report's before values.
 */
using BillingApp.Database;
using BillingApp.Helpers;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;

namespace BillingApp.Services;

/// <summary>
/// Catalog sync between this POS and the online server tables
/// (<c>Categories</c>, <c>Products</c>, <c>SpecialPriceTypes</c>, <c>ProductSpecialPrices</c>).
/// Matches products by barcode, categories by name and special price types by code.
/// </summary>
public sealed partial class CatalogSyncService
{
    /// <summary>
    /// One HttpClient serves every call of this instance. Its 15-minute timeout is the outer limit,
    /// and PostJsonAsync can set a shorter per-request limit through a linked cancellation token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Serializes request payloads. The anonymous payload types already use snake_case property
    /// names, which SnakeCaseLower leaves unchanged. PropertyNamingPolicy does not touch dictionary
    /// keys, so the row dictionaries' keys are sent exactly as written.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
    /// <summary>
    /// Server view of products keyed by trimmed barcode, compared case-insensitively. Values are in
    /// FormatProductSnapshot's 'key=value; ...' form, and RecordLocalUploadReport reads them as the
    /// before side of uploaded products.
    /// </summary>
    private readonly Dictionary<string, string> _serverProductSnapshotByBarcode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server categories keyed by name. The value is the name itself, or the text 'deleted' when
    /// the server marks the category deleted.
    /// </summary>
    private readonly Dictionary<string, string> _serverCategorySnapshotByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server special price types keyed by code. Each value is 'name=...; deleted=0|1' text, used
    /// as the report's before value.
    /// </summary>
    private readonly Dictionary<string, string> _serverSpecialPriceTypeSnapshotByCode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the trimmed stored setting to the enum. The switch compares exact text, so an empty,
    /// unknown or differently cased value falls to BiDirectional.
    /// </summary>
    public async Task<CatalogSyncDirection> GetDirectionAsync()
    {
        var raw = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyCatalogSyncDirection)).Trim();
        return raw switch
        {
            "DorreViaToSmartPOS" => CatalogSyncDirection.ServerToLocal,
            "SmartPOSToDorreVia" => CatalogSyncDirection.LocalToServer,
            _ => CatalogSyncDirection.BiDirectional
        };
    }

    /// <summary>
    /// Writes the text GetDirectionAsync expects, so a value set here reads back as the same enum
    /// member. BiDirectional and any other member are stored as 'BiDirectional'.
    /// </summary>
    public async Task SetDirectionAsync(CatalogSyncDirection direction)
    {
        var value = direction switch
        {
            CatalogSyncDirection.LocalToServer => "SmartPOSToDorreVia",
            CatalogSyncDirection.ServerToLocal => "DorreViaToSmartPOS",
            _ => "BiDirectional"
        };
        await AppServices.AppSettingsRepository.SetValueAsync(AppConstants.KeyCatalogSyncDirection, value);
    }

    /// <summary>
    /// Asks the server whether this installation may replace the server catalog. Without a license
    /// key or secret it returns an error with AllowReplaceServerCatalog false and makes no request.
    /// Each successful answer is cached in settings, and that cache is the fallback when a later
    /// call fails.
    /// </summary>
    public async Task<InstallationSyncOptions> GetInstallationSyncOptionsAsync(
        CancellationToken ct = default)
    {
        var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey)).Trim();
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret)).Trim();
        if (license == "" || secret == "")
        {
            return new InstallationSyncOptions
            {
                Error = "License key and API secret are not configured."
            };
        }

        var resp = await PostJsonAsync(
            AppConstants.EndpointGetInstallationSyncOptionsPath,
            new { },
            license,
            secret,
            ct).ConfigureAwait(false);
        // On an offline or error answer, a cached '1' from an earlier successful call still grants
        // the permission, with the server error or a note attached. Any other cached value denies
        // it.
        if (!resp.Ok || resp.Root is null)
        {
            var cachedAllow = await AppServices.AppSettingsRepository.GetValueAsync(
                AppConstants.KeyAllowReplaceServerCatalog);
            if (cachedAllow == "1")
            {
                return new InstallationSyncOptions
                {
                    AllowReplaceServerCatalog = true,
                    Error = resp.Error ?? "Could not refresh permission from server (using last known allowed state)."
                };
            }

            return new InstallationSyncOptions
            {
                Error = resp.Error ?? "Could not load replace-catalog permission from server. Deploy sync/get_installation_sync_options.php and run the allow_replace_server_catalog migration."
            };
        }

        // Only a JSON number equal to 1 grants the permission. A string "1", true, 2 or a missing
        // field all give false.
        var allow = resp.Root.Value.TryGetProperty("allow_replace_server_catalog", out var allowEl)
                    && allowEl.ValueKind == JsonValueKind.Number
                    && allowEl.TryGetInt32(out var allowInt)
                    && allowInt == 1;
        var warning = ExtractString(resp.Root.Value, "warning");
        // The result is stored as '1' or '0' so the failure branch above can reuse it on a later
        // offline call.
        await AppServices.AppSettingsRepository.SetValueAsync(
            AppConstants.KeyAllowReplaceServerCatalog,
            allow ? "1" : "0");
        return new InstallationSyncOptions
        {
            AllowReplaceServerCatalog = allow,
            Warning = warning
        };
    }

    /// <summary>
    /// Counts rows not marked deleted in each of the four catalog tables over one connection, along
    /// with the database path, for display before a sync.
    /// </summary>
    public async Task<LocalCatalogSummary> GetLocalCatalogSummaryAsync(CancellationToken ct = default)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync(ct);

        return new LocalCatalogSummary
        {
            DatabasePath = DatabaseInitializer.GetDatabasePath(),
            Categories = await CountActiveRowsAsync(conn, "Categories", ct),
            Products = await CountActiveRowsAsync(conn, "Products", ct),
            SpecialPriceTypes = await CountActiveRowsAsync(conn, "SpecialPriceTypes", ct),
            ProductSpecialPrices = await CountActiveRowsAsync(conn, "ProductSpecialPrices", ct)
        };
    }

    /// <summary>
    /// Runs a full two-way sync and returns a summary. Missing credentials or an empty category
    /// slug return Ok=false before any sync step runs. Download and upload failures throw
    /// InvalidOperationException instead of returning Ok=false, so callers must catch them; in that
    /// case the stored last sync time is not advanced.
    /// </summary>
    public async Task<CatalogSyncResult> RunOnDemandSyncAsync(
        IProgress<CatalogSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report(new CatalogSyncProgress
        {
            Percent = 2,
            Message = "Preparing bi-directional sync..."
        });

        var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey)).Trim();
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret)).Trim();
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Online license settings are missing. Please set License Key and API Secret first."
            };
        }

        // The direction setting is saved as BiDirectional before the slug check, so it changes
        // even when the run stops at the next step.
        await SetDirectionAsync(CatalogSyncDirection.BiDirectional);
        var categorySlug = await GetCategorySlugAsync();
        if (string.IsNullOrWhiteSpace(categorySlug))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Catalog sync category slug is not configured in AppConstants.DefaultCatalogCategorySlug."
            };
        }

        var report = new CatalogSyncReport();
        // Snapshots left from an earlier run on this instance would otherwise make rows look
        // already present on the server in this run's report.
        ClearServerSnapshots();

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 8,
            Message = "For safety, backing up local database to server..."
        });
        // A failed backup only becomes a warning in the report, and the sync goes on.
        var backupResult = await BackupService.RunScheduledBackupAsync(
            BackupService.TargetServer,
            manualUpload: true,
            ct).ConfigureAwait(false);
        report.BackupMessage = backupResult.Success
            ? $"Local database backup uploaded to server."
            : $"Backup warning: {backupResult.Message}";

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 15,
            Message = "Checking local products for barcodes..."
        });
        // Only fills report.MissingBarcodes and changes no rows. Products with such barcodes are
        // kept out of the upload later by FilterValidUploadProducts.
        await ScanMissingLocalBarcodesAsync(report, ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 35,
            Message = $"Downloading server changes ({categorySlug})..."
        });
        // Download runs before upload. Server rows it applies are written with sync_status
        // 'synced' and so are not sent back. Local pending rows with a newer last_updated win the
        // timestamp check, stay pending and go up in the next step.
        var (downloaded, downloadServerTime) = await DownloadAndApplyServerChangesAsync(
            license, secret, categorySlug, report, ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 65,
            Message = "Uploading local changes..."
        });
        // Incremental upload: only rows still pending after the download are read, and the report
        // gets before and after values from a fresh server snapshot.
        var (uploaded, uploadServerTime) = await UploadLocalChangesAsync(license, secret, categorySlug, report, false, ct)
            .ConfigureAwait(false);

        // Either time can be null; upload returns (0, null) when nothing qualifies. Both go to
        // PickLatestServerTime, and the stored result is read back by
        // DownloadAndApplyServerChangesAsync on the next run.
        var effectiveServerTime = SyncTimeHelper.PickLatestServerTime(downloadServerTime, uploadServerTime);
        await AppServices.AppSettingsRepository.SetValueAsync(AppConstants.KeyCatalogLastSyncUtc, effectiveServerTime);
        report.SyncFinishedUtc = DateTime.UtcNow;

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 90,
            Message = "Uploading sync report to server..."
        });
        // Runs after SyncFinishedUtc is set, so the uploaded report carries the finish time. The
        // returned server path is stored on the report.
        report.SavedServerPath = await CatalogSyncReportWriter.UploadReportToServerAsync(report, ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 100,
            Message = "Sync completed."
        });
        // For example, 4 category rows sent (2 new, 2 known to the server) and 1 server delete
        // applied give 'Uploaded: 4, Downloaded: 1. Local→Server: +2 ~2 -0. Server→Local: +0 ~0
        // -1.'
        var message = $"Sync finished. Uploaded: {uploaded}, Downloaded: {downloaded}. " +
                      $"Local→Server: +{report.LocalAdded.Count} ~{report.LocalUpdated.Count} -{report.LocalDeleted.Count}. " +
                      $"Server→Local: +{report.ServerAdded.Count} ~{report.ServerUpdated.Count} -{report.ServerDeleted.Count}.";
        if (report.HasIssues)
        {
            message += $" Review report ({report.MissingBarcodes.Count} missing barcodes, {report.Duplicates.Count} duplicates).";
        }
        return new CatalogSyncResult
        {
            Ok = true,
            Message = message,
            UploadedRows = uploaded,
            DownloadedRows = downloaded,
            Report = report
        };
    }

    /// <summary>
    /// Replaces the server catalog for the category slug with the local one. The steps are: back
    /// up, scan barcodes, purge the server, mark every active local row pending, then upload all of
    /// them. A failed purge returns Ok=false before any local row is touched, and an exception from
    /// the upload propagates to the caller.
    /// </summary>
    public async Task<CatalogSyncResult> RunForceReplicateToServerAsync(
        IProgress<CatalogSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report(new CatalogSyncProgress
        {
            Percent = 2,
            Message = "Preparing force replicate to server..."
        });

        var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey)).Trim();
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret)).Trim();
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Online license settings are missing. Please set License Key and API Secret first."
            };
        }

        var categorySlug = await GetCategorySlugAsync();
        if (string.IsNullOrWhiteSpace(categorySlug))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Catalog sync category slug is not configured in AppConstants.DefaultCatalogCategorySlug."
            };
        }

        // BackupMessage starts with a fixed note, and the backup outcome is appended to it below.
        var report = new CatalogSyncReport
        {
            BackupMessage = "Force replicate — server catalog replaced from local POS."
        };
        ClearServerSnapshots();

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 8,
            Message = "Backing up local database before force replicate..."
        });
        var backupResult = await BackupService.RunScheduledBackupAsync(
            BackupService.TargetServer,
            manualUpload: true,
            ct).ConfigureAwait(false);
        if (backupResult.Success)
        {
            report.BackupMessage += " Backup uploaded.";
        }
        else
        {
            report.BackupMessage += $" Backup warning: {backupResult.Message}";
        }

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 15,
            Message = "Checking local products for barcodes..."
        });
        await ScanMissingLocalBarcodesAsync(report, ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 20,
            Message = $"Permanently removing server catalog for \"{categorySlug}\"..."
        });
        // The purge must succeed before local rows are re-marked. If it fails, the method returns
        // here and local sync state is left as it was.
        var purge = await PurgeServerTenantCatalogAsync(license, secret, categorySlug, ct).ConfigureAwait(false);
        if (!purge.Ok)
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = purge.Error ?? "Server purge failed."
            };
        }

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 35,
            Message = $"Server purge done (categories: {purge.DeletedCategories}, products: {purge.DeletedProducts}, special prices: {purge.DeletedSpecialPrices}). Preparing local catalog..."
        });
        // Marks every active local row pending with a fresh time. If the upload below throws, the
        // next incremental upload therefore resends the whole catalog.
        await RefreshLocalCatalogForForceUploadAsync(ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 45,
            Message = "Uploading full local catalog to server..."
        });
        // uploadAllLocalRows sends every non-deleted row whatever its sync_status and uses the
        // 10-minute request timeout.
        var (uploaded, serverTimeUtc) = await UploadLocalChangesAsync(
            license, secret, categorySlug, report, uploadAllLocalRows: true, ct).ConfigureAwait(false);

        report.SyncFinishedUtc = DateTime.UtcNow;
        // Only the upload's server time exists here. It becomes the stored sync time, so later
        // downloads ask only for changes made after this replace.
        await AppServices.AppSettingsRepository.SetValueAsync(
            AppConstants.KeyCatalogLastSyncUtc,
            SyncTimeHelper.PickLatestServerTime(serverTimeUtc));

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 100,
            Message = "Force replicate completed."
        });

        var message = $"Force replicate finished for \"{categorySlug}\". Uploaded {uploaded} rows. " +
                      $"Server deleted: {purge.DeletedCategories} categories, {purge.DeletedProducts} products, {purge.DeletedSpecialPrices} special prices.";
        if (report.HasIssues)
        {
            message += $" Review report ({report.MissingBarcodes.Count} missing barcodes).";
        }

        return new CatalogSyncResult
        {
            Ok = true,
            Message = message,
            UploadedRows = uploaded,
            DownloadedRows = 0,
            Report = report
        };
    }

    /// <summary>
    /// Asks the server to delete the catalog for the slug, with confirm=true in the body and a
    /// 10-minute timeout. On failure it returns zero counts and the error text. On success it reads
    /// the counts from the response's 'deleted' object.
    /// </summary>
    private async Task<PurgeServerResult> PurgeServerTenantCatalogAsync(
        string license,
        string secret,
        string categorySlug,
        CancellationToken ct)
    {
        var payload = new
        {
            category_slug = categorySlug,
            confirm = true
        };

        var resp = await PostJsonAsync(
                AppConstants.EndpointPurgeTenantCatalogPath,
                payload,
                license,
                secret,
                ct,
                TimeSpan.FromMinutes(10))
            .ConfigureAwait(false);

        if (!resp.Ok)
        {
            var error = resp.Error ?? "Purge failed.";
            // When the server error says the feature is not enabled, a hint naming the server-side
            // flag is appended to the message.
            if (error.Contains("not enabled", StringComparison.OrdinalIgnoreCase))
            {
                error += " Set allow_replace_server_catalog = 1 for this license on the server.";
            }

            return new PurgeServerResult(false, error, 0, 0, 0);
        }

        // Each count is 0 when the 'deleted' object or its field is missing or not an int32. A
        // success with an unexpected body therefore still reports Ok, with zeros.
        var categories = ExtractNestedCount(resp.Root, "deleted", "categories");
        var products = ExtractNestedCount(resp.Root, "deleted", "products");
        var prices = ExtractNestedCount(resp.Root, "deleted", "product_special_prices");
        return new PurgeServerResult(true, null, categories, products, prices);
    }

    /// <summary>
    /// Sets every non-deleted row in the four tables to 'pending' and stamps one shared UTC time in
    /// a single transaction. Either all four tables are re-marked or, if a statement throws before
    /// Commit, none are.
    /// </summary>
    private async Task RefreshLocalCatalogForForceUploadAsync(CancellationToken ct)
    {
        var now = SyncTimeHelper.UtcNowString();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync(ct);
        using var tx = conn.BeginTransaction();

        var statements = new[]
        {
            "UPDATE Categories SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE Products SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE SpecialPriceTypes SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE ProductSpecialPrices SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0"
        };

        foreach (var sql in statements)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Now", now);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        tx.Commit();
    }

    /// <summary>
    /// Marks every non-deleted row 'synced' inside the caller's transaction; deleted rows keep
    /// whatever status they had. Used after a full upload, which sends only non-deleted rows.
    /// </summary>
    private async Task MarkAllActiveCatalogSyncedAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        CancellationToken ct)
    {
        foreach (var table in new[] { "Categories", "Products", "SpecialPriceTypes", "ProductSpecialPrices" })
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE {table} SET sync_status='synced' WHERE COALESCE(is_deleted,0)=0";
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Returns the compiled-in slug trimmed. A whitespace-only value gives an empty string, which
    /// every caller treats as not configured.
    /// </summary>
    public static Task<string> GetCategorySlugAsync()
    {
        return Task.FromResult(AppConstants.DefaultCatalogCategorySlug.Trim());
    }

    /// <summary>
    /// Uploads pending local rows with no download and no report, and returns false instead of
    /// throwing. Missing credentials, an empty slug, a failed or partly applied upload and
    /// cancellation all give false.
    /// </summary>
    public async Task<bool> RunImmediateUploadAsync(CancellationToken ct = default)
    {
        var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey)).Trim();
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret)).Trim();
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        var categorySlug = (await GetCategorySlugAsync()).Trim();
        if (string.IsNullOrWhiteSpace(categorySlug))
        {
            return false;
        }

        try
        {
            // Nothing is downloaded here, so the stored sync time stays the lower bound of the next
            // download: server edits made elsewhere since then still arrive.
            await UploadLocalChangesAsync(
                license, secret, categorySlug, null, false, ct).ConfigureAwait(false);

            return true;
        }
        catch
        {
            // Every exception ends here, OperationCanceledException included. Rows whose upload
            // failed keep sync_status 'pending' for the next try.
            return false;
        }
    }

    /// <summary>
    /// Reads the rows to send, posts them, checks that the server applied them all, then marks them
    /// synced. It returns the number of rows sent and the server time, or (0, null) with no request
    /// when nothing qualifies. Any server failure or shortfall throws before local rows change, so
    /// they stay pending.
    /// </summary>
    private async Task<(int Count, string? ServerTime)> UploadLocalChangesAsync(
        string license,
        string secret,
        string categorySlug,
        CatalogSyncReport? report,
        bool uploadAllLocalRows,
        CancellationToken ct)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync(ct);

        // Rows edited from this second on may not be in what is read and sent below.
        var readUtc = SyncTimeHelper.UtcNowString();
        // With uploadAllLocalRows, every non-deleted row is read. Otherwise the rows whose
        // sync_status is 'pending' or NULL are read, deleted ones included, so local deletes reach
        // the server.
        var categories = uploadAllLocalRows
            ? await ReadAllCategoriesAsync(conn, ct)
            : await ReadPendingCategoriesAsync(conn, ct);
        var products = uploadAllLocalRows
            ? await ReadAllProductsAsync(conn, report, ct)
            : await ReadPendingProductsAsync(conn, report, ct);
        var specialPriceTypes = uploadAllLocalRows
            ? await ReadAllSpecialPriceTypesAsync(conn, ct)
            : await ReadPendingSpecialPriceTypesAsync(conn, ct);
        var productSpecialPrices = uploadAllLocalRows
            ? await ReadAllProductSpecialPricesAsync(conn, ct)
            : await ReadPendingProductSpecialPricesAsync(conn, ct);

        var pendingCount = categories.Count + products.Count + specialPriceTypes.Count + productSpecialPrices.Count;
        // Products dropped for bad barcodes are not counted. If they were the only pending rows,
        // no request is made and they stay pending.
        if (pendingCount == 0)
        {
            return (0, null);
        }

        // The extra full-catalog request for report snapshots runs only when a report is wanted.
        // RunImmediateUploadAsync passes null and skips it.
        if (report is not null)
        {
            await RefreshServerSnapshotsForUploadAsync(license, secret, categorySlug, ct).ConfigureAwait(false);
            RecordLocalUploadReport(report, categories, products, specialPriceTypes, productSpecialPrices);
        }

        // Row dictionaries are serialized as JSON objects with their keys as written, and the
        // full-upload flag travels with them.
        var payload = new
        {
            category_slug = categorySlug,
            upload_all_local_rows = uploadAllLocalRows,
            tables = new
            {
                categories,
                products,
                special_price_types = specialPriceTypes,
                product_special_prices = productSpecialPrices
            }
        };

        // Full uploads get a 10-minute limit. Incremental ones pass null and are bound only by the
        // HttpClient's 15-minute timeout.
        var resp = await PostJsonAsync(
                AppConstants.EndpointUploadCatalogPath,
                payload,
                license,
                secret,
                ct,
                requestTimeout: uploadAllLocalRows ? TimeSpan.FromMinutes(10) : null);
        if (!resp.Ok)
        {
            throw new InvalidOperationException(resp.Error ?? "Upload failed.");
        }

        // Throws when the server reports fewer applied rows than were sent for any table, before
        // any local row is marked synced.
        EnsureServerAppliedCounts(resp.Root, categories.Count, products.Count, specialPriceTypes.Count, productSpecialPrices.Count, report);

        // When the response lacks server_time, the local UTC time is used for the synced rows and
        // for the returned time.
        var serverTimeUtc = resp.Root is null
            ? SyncTimeHelper.UtcNowString()
            : ExtractString(resp.Root.Value, "server_time") ?? SyncTimeHelper.UtcNowString();
        // The read time lets the finalize step leave pending any row edited while the request was
        // running.
        await FinalizeSuccessfulUploadAsync(conn, serverTimeUtc, uploadAllLocalRows, readUtc, ct);

        return (pendingCount, serverTimeUtc);
    }

    /// <summary>
    /// Marks the just-uploaded rows synced in one transaction on the caller's open connection.
    /// Commit at the end makes the status and timestamp changes land together.
    /// </summary>
    private async Task FinalizeSuccessfulUploadAsync(
        SqliteConnection conn,
        string serverTimeUtc,
        bool uploadAllLocalRows,
        string readUtc,
        CancellationToken ct)
    {
        using var tx = conn.BeginTransaction();

        // Full upload marks every active row synced. An incremental upload marks synced, with the
        // server time as last_updated, only the pending rows edited before the read; rows edited
        // while the request was in flight stay pending for the next upload.
        if (uploadAllLocalRows)
        {
            await MarkAllActiveCatalogSyncedAsync(conn, tx, ct);
        }
        else
        {
            await MarkAllPendingSyncedAsync(conn, tx, serverTimeUtc, readUtc, ct);
        }

        // A full upload gives every active row the server time as last_updated; an incremental one
        // stamped the rows it sent above. Rows not sent keep their own time, so server edits made
        // elsewhere still win the next timestamp check against them.
        if (uploadAllLocalRows)
            await AlignLocalCatalogTimestampsAsync(conn, tx, serverTimeUtc, ct);

        tx.Commit();
    }

    /// <summary>
    /// Sets sync_status 'synced' and last_updated to the server time for rows still pending whose
    /// last_updated sorts before the read time. The comparison is on text, so it relies on both
    /// values being written in the same fixed-width layout.
    /// </summary>
    private async Task MarkAllPendingSyncedAsync(SqliteConnection conn, SqliteTransaction tx, string serverTimeUtc, string readUtc, CancellationToken ct)
    {
        foreach (var table in new[] { "Categories", "Products", "SpecialPriceTypes", "ProductSpecialPrices" })
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE {table} SET sync_status = 'synced', last_updated = @T WHERE COALESCE(sync_status, 'pending') = 'pending' AND last_updated < @Read";
            cmd.Parameters.AddWithValue("@T", serverTimeUtc);
            cmd.Parameters.AddWithValue("@Read", readUtc);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Overwrites last_updated of every non-deleted row with the server time. It is only called
    /// after a full upload, inside the finalize transaction.
    /// </summary>
    private static async Task AlignLocalCatalogTimestampsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        string serverTimeUtc,
        CancellationToken ct)
    {
        foreach (var sql in new[]
                 {
                     "UPDATE Categories SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
                     "UPDATE Products SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
                     "UPDATE SpecialPriceTypes SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
                     "UPDATE ProductSpecialPrices SET last_updated=@T WHERE COALESCE(is_deleted,0)=0"
                 })
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@T", serverTimeUtc);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Empties all three server snapshot dictionaries. Both public sync runs call it before
    /// building their report.
    /// </summary>
    private void ClearServerSnapshots()
    {
        _serverProductSnapshotByBarcode.Clear();
        _serverCategorySnapshotByName.Clear();
        _serverSpecialPriceTypeSnapshotByCode.Clear();
    }

    /// <summary>
    /// Downloads server rows changed since the stored sync time and applies them all in one local
    /// transaction, returning the rows applied and the server time. A failed request throws before
    /// the database is opened. An exception while applying disposes the transaction uncommitted, so
    /// SQLite rolls back every row applied so far.
    /// </summary>
    private async Task<(int Count, string? ServerTime)> DownloadAndApplyServerChangesAsync(
        string license,
        string secret,
        string categorySlug,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        // The stored sync time is trimmed and passed through SyncTimeHelper.GetDownloadSinceUtc,
        // whose result is sent as updated_since_utc.
        var since = SyncTimeHelper.GetDownloadSinceUtc(
            (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyCatalogLastSyncUtc)).Trim());

        var payload = new
        {
            updated_since_utc = since,
            category_slug = categorySlug
        };

        var resp = await PostJsonAsync(AppConstants.EndpointGetCatalogChangesPath, payload, license, secret, ct);
        if (!resp.Ok)
        {
            throw new InvalidOperationException(resp.Error ?? "Download failed.");
        }

        if (resp.Root is null)
        {
            return (0, null);
        }

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync(ct);
        using var tx = conn.BeginTransaction();

        var total = 0;
        // Maps server category ids to local ones. ApplyCategoriesAsync fills it and
        // ApplyProductsAsync reads it.
        var categoryIdMap = new Dictionary<int, int>();

        // Order matters. Categories come before products for the id map, and products and types
        // come before special prices, which look both up locally by barcode and code.
        total += await ApplyCategoriesAsync(conn, tx, resp.Root.Value, categoryIdMap, report, ct);
        total += await ApplyProductsAsync(conn, tx, resp.Root.Value, categoryIdMap, report, ct);
        total += await ApplySpecialPriceTypesAsync(conn, tx, resp.Root.Value, report, ct);
        total += await ApplyProductSpecialPricesAsync(conn, tx, resp.Root.Value, report, ct);

        tx.Commit();

        // A missing or blank server_time falls back to the local UTC time.
        var serverTime = ExtractString(resp.Root.Value, "server_time");
        return (total, string.IsNullOrWhiteSpace(serverTime) ? SyncTimeHelper.UtcNowString() : serverTime);
    }

    /// <summary>
    /// Reads pending or NULL-status categories as upload dictionaries, deleted ones included. The
    /// SQL COALESCE already supplies datetime('now') for a NULL last_updated, so the null branch in
    /// the mapper is only a guard.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingCategoriesAsync(
        SqliteConnection conn,
        CancellationToken ct)
    {
        return await ReadRowsAsync(conn,
            @"SELECT CategoryId, CategoryName, CreatedDate,
       COALESCE(last_updated, datetime('now')) AS last_updated,
       COALESCE(is_deleted, 0) AS is_deleted
FROM Categories
WHERE COALESCE(sync_status, 'pending') = 'pending'
ORDER BY CategoryId",
            row => new Dictionary<string, object?>
            {
                ["category_id"] = row.GetInt32(0),
                ["category_name"] = row.GetString(1),
                ["created_at"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["last_updated"] = row.IsDBNull(3) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(3),
                ["is_deleted"] = row.GetInt32(4)
            }, ct);
    }

    /// <summary>
    /// Reads pending products with their category names; each one is sent only if
    /// FilterValidUploadProducts keeps it.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingProductsAsync(
        SqliteConnection conn,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        // The last_updated column wins over LastUpdated. REAL prices are cast to decimal, and
        // stock is rounded with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5
        // becomes 4. Product ids are sent as text.
        var all = await ReadRowsAsync(conn,
            @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId,
       c.CategoryName, p.MRP, p.PurchasePrice, p.SellingPrice, p.StockQuantity,
       p.CreatedDate,
       COALESCE(p.last_updated, p.LastUpdated, datetime('now')) AS last_updated,
       COALESCE(p.is_deleted, 0) AS is_deleted
FROM Products p
LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.sync_status, 'pending') = 'pending'
ORDER BY p.ProductId",
            row => new Dictionary<string, object?>
            {
                ["product_id"] = row.GetInt32(0).ToString(),
                ["barcode"] = row.IsDBNull(1) ? null : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["category_id"] = row.GetInt32(3),
                ["category_name"] = row.IsDBNull(4) ? null : row.GetString(4),
                ["standard_price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["purchase_price"] = row.IsDBNull(6) ? 0m : (decimal)row.GetDouble(6),
                ["offer_price"] = row.IsDBNull(7) ? 0m : (decimal)row.GetDouble(7),
                ["stock_quantity"] = row.IsDBNull(8) ? 0 : (int)Math.Round(row.GetDouble(8)),
                ["created_at"] = row.IsDBNull(9) ? null : row.GetString(9),
                ["last_updated"] = row.IsDBNull(10) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(10),
                ["is_deleted"] = row.GetInt32(11)
            }, ct);

        // Filtering happens after the read, so a product with a bad barcode is still read but
        // never reaches the payload.
        return FilterValidUploadProducts(all, report);
    }

    /// <summary>
    /// Full-upload variant of the category read: only non-deleted rows, whatever their sync_status.
    /// It is used only when uploadAllLocalRows is true, after the server purge.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllCategoriesAsync(SqliteConnection conn, CancellationToken ct)
        => ReadRowsAsync(conn,
            @"SELECT CategoryId, CategoryName, CreatedDate,
       COALESCE(last_updated, datetime('now')) AS last_updated,
       COALESCE(is_deleted, 0) AS is_deleted
FROM Categories
WHERE COALESCE(is_deleted, 0) = 0
ORDER BY CategoryId",
            row => new Dictionary<string, object?>
            {
                ["category_id"] = row.GetInt32(0),
                ["category_name"] = row.GetString(1),
                ["created_at"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["last_updated"] = row.IsDBNull(3) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(3),
                ["is_deleted"] = row.GetInt32(4)
            }, ct);

    /// <summary>
    /// Full-upload variant of the product read: every non-deleted product, with the same column
    /// mapping and barcode filter as the pending read.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadAllProductsAsync(
        SqliteConnection conn,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var all = await ReadRowsAsync(conn,
            @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId,
       c.CategoryName, p.MRP, p.PurchasePrice, p.SellingPrice, p.StockQuantity,
       p.CreatedDate,
       COALESCE(p.last_updated, p.LastUpdated, datetime('now')) AS last_updated,
       COALESCE(p.is_deleted, 0) AS is_deleted
FROM Products p
LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductId",
            row => new Dictionary<string, object?>
            {
                ["product_id"] = row.GetInt32(0).ToString(),
                ["barcode"] = row.IsDBNull(1) ? null : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["category_id"] = row.GetInt32(3),
                ["category_name"] = row.IsDBNull(4) ? null : row.GetString(4),
                ["standard_price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["purchase_price"] = row.IsDBNull(6) ? 0m : (decimal)row.GetDouble(6),
                ["offer_price"] = row.IsDBNull(7) ? 0m : (decimal)row.GetDouble(7),
                ["stock_quantity"] = row.IsDBNull(8) ? 0 : (int)Math.Round(row.GetDouble(8)),
                ["created_at"] = row.IsDBNull(9) ? null : row.GetString(9),
                ["last_updated"] = row.IsDBNull(10) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(10),
                ["is_deleted"] = row.GetInt32(11)
            }, ct);

        return FilterValidUploadProducts(all, report);
    }

    /// <summary>
    /// Full-upload variant for special price types. UpdatedAt is the fallback when last_updated is
    /// NULL.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllSpecialPriceTypesAsync(
        SqliteConnection conn,
        CancellationToken ct)
        => ReadRowsAsync(conn,
            @"SELECT Id, Code, Name, Description, IsActive,
       COALESCE(last_updated, UpdatedAt, datetime('now')) AS last_updated,
       COALESCE(is_deleted, 0) AS is_deleted
FROM SpecialPriceTypes
WHERE COALESCE(is_deleted, 0) = 0
ORDER BY Id",
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["code"] = row.IsDBNull(1) ? "" : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["description"] = row.IsDBNull(3) ? null : row.GetString(3),
                ["is_active"] = row.GetInt32(4),
                ["last_updated"] = row.IsDBNull(5) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(5),
                ["is_deleted"] = row.GetInt32(6)
            }, ct);

    /// <summary>
    /// Full-upload variant for prices. The inner joins keep only prices whose product and type rows
    /// exist, and prices of deleted products are left out too. Each row carries the product barcode
    /// and type code, the keys ApplyProductSpecialPricesAsync matches on.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllProductSpecialPricesAsync(
        SqliteConnection conn,
        CancellationToken ct)
        => ReadRowsAsync(conn,
            $@"SELECT psp.Id, psp.ProductId, p.BarcodeId, psp.SpecialPriceTypeId, spt.Code, psp.Price,
       COALESCE(psp.last_updated, psp.UpdatedAt, datetime('now')) AS last_updated,
       COALESCE(psp.is_deleted, 0) AS is_deleted
FROM ProductSpecialPrices psp
INNER JOIN Products p ON p.ProductId = psp.ProductId
INNER JOIN SpecialPriceTypes spt ON spt.Id = psp.SpecialPriceTypeId
WHERE COALESCE(psp.is_deleted, 0) = 0 AND COALESCE(p.is_deleted, 0) = 0
ORDER BY psp.Id",
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["product_id"] = row.GetInt32(1).ToString(),
                ["product_barcode"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["special_price_type_id"] = row.GetInt32(3),
                ["special_price_type_code"] = row.IsDBNull(4) ? "" : row.GetString(4),
                ["price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["last_updated"] = row.IsDBNull(6) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(6),
                ["is_deleted"] = row.GetInt32(7)
            }, ct);

    /// <summary>
    /// Keeps products whose barcode passes IsValidSyncBarcode and, when a report is given, logs the
    /// rest to report.MissingBarcodes. For example, 'P104' and an empty barcode are dropped, while
    /// 'ABC123' is kept.
    /// </summary>
    private List<Dictionary<string, object?>> FilterValidUploadProducts(
        List<Dictionary<string, object?>> all,
        CatalogSyncReport? report)
    {
        var valid = new List<Dictionary<string, object?>>();
        foreach (var row in all)
        {
            var barcode = row["barcode"]?.ToString();
            if (IsValidSyncBarcode(barcode))
            {
                valid.Add(row);
            }
            else
            {
                // Report columns are reused here: Key holds the local product id, BeforeValue the
                // name, Field the category name and AfterValue the rejected barcode.
                report?.MissingBarcodes.Add(new SyncReportRow
                {
                    EntityType = "Product",
                    Source = "Local",
                    Action = "Skipped upload",
                    Key = row["product_id"]?.ToString() ?? "",
                    BeforeValue = row["name"]?.ToString(),
                    Field = row["category_name"]?.ToString(),
                    AfterValue = barcode,
                    Notes = "Missing or invalid barcode — not uploaded."
                });
            }
        }

        return valid;
    }

    /// <summary>
    /// Reads pending or NULL-status special price types, deleted ones included, so type deletes are
    /// uploaded.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingSpecialPriceTypesAsync(
        SqliteConnection conn,
        CancellationToken ct)
    {
        return await ReadRowsAsync(conn,
            @"SELECT Id, Code, Name, Description, IsActive,
       COALESCE(last_updated, UpdatedAt, datetime('now')) AS last_updated,
       COALESCE(is_deleted, 0) AS is_deleted
FROM SpecialPriceTypes
WHERE COALESCE(sync_status, 'pending') = 'pending'
ORDER BY Id",
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["code"] = row.IsDBNull(1) ? "" : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["description"] = row.IsDBNull(3) ? null : row.GetString(3),
                ["is_active"] = row.GetInt32(4),
                ["last_updated"] = row.IsDBNull(5) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(5),
                ["is_deleted"] = row.GetInt32(6)
            }, ct);
    }

    /// <summary>
    /// Reads pending prices. The inner joins drop prices whose product or type row is gone, so
    /// those prices are not sent.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingProductSpecialPricesAsync(
        SqliteConnection conn,
        CancellationToken ct)
    {
        return await ReadRowsAsync(conn,
            @"SELECT psp.Id, psp.ProductId, p.BarcodeId, psp.SpecialPriceTypeId, spt.Code, psp.Price,
       COALESCE(psp.last_updated, psp.UpdatedAt, datetime('now')) AS last_updated,
       COALESCE(psp.is_deleted, 0) AS is_deleted
FROM ProductSpecialPrices psp
INNER JOIN Products p ON p.ProductId = psp.ProductId
INNER JOIN SpecialPriceTypes spt ON spt.Id = psp.SpecialPriceTypeId
WHERE COALESCE(psp.sync_status, 'pending') = 'pending'
ORDER BY psp.Id",
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["product_id"] = row.GetInt32(1).ToString(),
                ["product_barcode"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["special_price_type_id"] = row.GetInt32(3),
                ["special_price_type_code"] = row.IsDBNull(4) ? "" : row.GetString(4),
                ["price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["last_updated"] = row.IsDBNull(6) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(6),
                ["is_deleted"] = row.GetInt32(7)
            }, ct);
    }

    /// <summary>
    /// Runs the query on the given connection with no transaction and maps each row through the
    /// caller's function. Returns an empty list when nothing matches.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(
        SqliteConnection conn,
        string sql,
        Func<SqliteDataReader, Dictionary<string, object?>> map,
        CancellationToken ct)
    {
        var list = new List<Dictionary<string, object?>>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(map(r));
        }

        return list;
    }

    /// <summary>
    /// Applies the server's categories. Rows with an id of 0 or less, or a blank name, are skipped.
    /// A server category whose name matches a local one with a different id is merged into that
    /// local row; otherwise it is upserted by id. Every handled id, applied or kept, goes into
    /// categoryIdMap. Returns the number of rows written.
    /// </summary>
    private async Task<int> ApplyCategoriesAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        JsonElement root,
        Dictionary<int, int> categoryIdMap,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var rows = ExtractTableArray(root, "categories");
        var count = 0;
        foreach (var item in rows.EnumerateArray())
        {
            var id = ExtractInt(item, "category_id");
            if (id <= 0)
            {
                continue;
            }

            var name = (ExtractString(item, "category_name") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));
            var isDeleted = ExtractInt(item, "is_deleted") > 0 ? 1 : 0;
            // The snapshot is recorded before the timestamp check, so it reflects the server even
            // when the local row is kept.
            _serverCategorySnapshotByName[name] = isDeleted > 0 ? "deleted" : name;

            // The name match is case-insensitive through SQLite's lower(trim()), which folds only
            // ASCII letters.
            var existingByNameId = await GetCategoryIdByNameAsync(conn, tx, name, ct);
            // Example: the server sends id 7 'Snacks' while local has 'snacks' as id 3. The server
            // row updates local id 3 if it is newer, and map[7] = 3 either way, so products in
            // server category 7 land in local category 3.
            if (existingByNameId > 0 && existingByNameId != id)
            {
                // The local row is newer or equally new, so it is kept, but the id is still mapped
                // so products find the category.
                if (!await ShouldApplyServerRowAsync(conn, tx, "Categories", "CategoryId", existingByNameId, incoming, ct))
                {
                    categoryIdMap[id] = existingByNameId;
                    continue;
                }

                using var mergeCmd = conn.CreateCommand();
                mergeCmd.Transaction = tx;
                mergeCmd.CommandText = @"UPDATE Categories
SET CategoryName = @Name,
    last_updated = @Last,
    is_deleted = @Del,
    sync_status = 'synced'
WHERE CategoryId = @ExistingId";
                mergeCmd.Parameters.AddWithValue("@Name", name);
                mergeCmd.Parameters.AddWithValue("@Last", incoming);
                mergeCmd.Parameters.AddWithValue("@Del", isDeleted);
                mergeCmd.Parameters.AddWithValue("@ExistingId", existingByNameId);
                await mergeCmd.ExecuteNonQueryAsync(ct);

                categoryIdMap[id] = existingByNameId;
                report.ServerUpdated.Add(MakeReportRow("Category", "Server→Local", name, "Merged by name", incoming, isDeleted > 0 ? "deleted" : "active"));
                count++;
                continue;
            }

            // With no name conflict, the timestamp check runs against the row holding the server
            // id, and a missing row always passes.
            if (!await ShouldApplyServerRowAsync(conn, tx, "Categories", "CategoryId", id, incoming, ct))
            {
                categoryIdMap[id] = id;
                report.Skipped.Add(MakeReportRow("Category", "Server→Local", name, incoming, "Local kept", "Kept local version (last_updated)."));
                continue;
            }

            // Checked before the upsert to choose between the Added and Updated report lists.
            var existed = await RowExistsAsync(conn, tx, "Categories", "CategoryId", id, ct);
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Upsert on CategoryId. CreatedDate is set only when the row is inserted and is left
            // untouched on update.
            cmd.CommandText = @"INSERT INTO Categories (CategoryId, CategoryName, CreatedDate, last_updated, is_deleted, sync_status)
VALUES (@Id, @Name, COALESCE(@CreatedDate, datetime('now')), @Last, @Del, 'synced')
ON CONFLICT(CategoryId) DO UPDATE SET
    CategoryName = excluded.CategoryName,
    last_updated = excluded.last_updated,
    is_deleted = excluded.is_deleted,
    sync_status = 'synced'";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@CreatedDate", (object?)ExtractString(item, "created_at") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleted);
            await cmd.ExecuteNonQueryAsync(ct);
            categoryIdMap[id] = id;

            // A deleted server row is a soft delete: the row stays with is_deleted = 1.
            if (isDeleted > 0)
            {
                report.ServerDeleted.Add(MakeReportRow("Category", "Server→Local", name, existed ? "Was active" : "", "Deleted", "Marked deleted from server."));
            }
            else if (existed)
            {
                report.ServerUpdated.Add(MakeReportRow("Category", "Server→Local", name, "Existing", name, "Applied server change."));
            }
            else
            {
                report.ServerAdded.Add(MakeReportRow("Category", "Server→Local", name, "", name, "New category from server."));
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Applies server products, matched to local ones by trimmed barcode. Rows without a valid
    /// barcode are logged and skipped. Existing rows are updated only when the server's
    /// last_updated is newer, and new barcodes are inserted. A constraint failure on one row is
    /// recorded as a duplicate and does not stop the others. Returns the rows written.
    /// </summary>
    private async Task<int> ApplyProductsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        JsonElement root,
        Dictionary<int, int> categoryIdMap,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var rows = ExtractTableArray(root, "products");
        var count = 0;
        foreach (var item in rows.EnumerateArray())
        {
            var barcode = (ExtractString(item, "barcode") ?? "").Trim();
            var name = ExtractString(item, "name") ?? "";
            var categoryName = (ExtractString(item, "category_name") ?? "").Trim();
            var mrp = ExtractDecimal(item, "standard_price");
            var selling = ExtractDecimal(item, "offer_price");
            var purchase = ExtractDecimal(item, "purchase_price");
            var stock = ExtractInt(item, "stock_quantity");
            var isDeletedProduct = ExtractInt(item, "is_deleted") > 0;

            // The snapshot is recorded for every valid barcode before the timestamp check, so
            // skipped rows still give the report a server view.
            if (IsValidSyncBarcode(barcode))
            {
                _serverProductSnapshotByBarcode[barcode] = FormatProductSnapshot(
                    name, barcode, categoryName, mrp, selling, purchase, stock, isDeletedProduct);
            }

            // Invalid barcodes, including generated 'P'-plus-digits ones, are logged with the
            // server's raw values and not applied.
            if (!IsValidSyncBarcode(barcode))
            {
                report?.MissingBarcodes.Add(new SyncReportRow
                {
                    EntityType = "Product",
                    Source = "Server",
                    Action = "Skipped",
                    Key = ExtractString(item, "product_id") ?? "",
                    BeforeValue = ExtractString(item, "name"),
                    Field = ExtractString(item, "category_name"),
                    AfterValue = barcode,
                    Notes = "Missing or invalid barcode on server — not applied locally."
                });
                continue;
            }
            var incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));

            // No local product with this barcode means an insert, with no timestamp check.
            var existingId = await GetProductIdByBarcodeAsync(conn, tx, barcode, ct);
            if (existingId > 0 && !await ShouldApplyServerRowAsync(conn, tx, "Products", "ProductId", existingId, incoming, ct))
            {
                report.Skipped.Add(MakeReportRow("Product", "Server→Local", barcode, incoming, "Local kept", "Kept local version (last_updated)."));
                continue;
            }

            var serverCategoryId = ExtractInt(item, "category_id");
            // The category is chosen by first match: the id map from ApplyCategoriesAsync, then a
            // local category with the server's name, then the server id itself, else 1. For
            // example, server id 9 absent from the map with name 'Dairy', held locally as id 4,
            // gives 4. With no local match it gives 9, and no name with id 0 gives 1.
            var categoryId = 1;
            if (serverCategoryId > 0 && categoryIdMap.TryGetValue(serverCategoryId, out var mapped))
            {
                categoryId = mapped;
            }
            else if (!string.IsNullOrWhiteSpace(categoryName))
            {
                var byServerName = await GetCategoryIdByNameAsync(conn, tx, categoryName, ct);
                if (byServerName > 0)
                {
                    categoryId = byServerName;
                }
                else if (serverCategoryId > 0)
                {
                    categoryId = serverCategoryId;
                }
            }
            else if (serverCategoryId > 0)
            {
                categoryId = serverCategoryId;
            }

            // Makes sure the chosen category id exists, creating it with the server name or
            // 'Category N'. INSERT OR IGNORE leaves an existing row with that id unchanged, even
            // when its name differs.
            using (var ensureCat = conn.CreateCommand())
            {
                ensureCat.Transaction = tx;
                ensureCat.CommandText = @"INSERT OR IGNORE INTO Categories (CategoryId, CategoryName, CreatedDate, last_updated, is_deleted, sync_status)
VALUES (@Id, @Name, datetime('now'), @Last, 0, 'synced')";
                ensureCat.Parameters.AddWithValue("@Id", categoryId);
                ensureCat.Parameters.AddWithValue("@Name", string.IsNullOrWhiteSpace(categoryName)
                    ? $"Category {categoryId}"
                    : categoryName);
                ensureCat.Parameters.AddWithValue("@Last", incoming);
                await ensureCat.ExecuteNonQueryAsync(ct);
            }

            // Local state before the write, kept for the report's before value.
            var before = existingId > 0 ? await ReadProductSnapshotAsync(conn, tx, existingId, ct) : null;

            try
            {
                // The update keeps the local ProductId and writes both LastUpdated and
                // last_updated. Fields the server does not send, such as tax rates and HSN code,
                // are left as they are.
                if (existingId > 0)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE Products SET
    ProductName = @Name,
    CategoryId = @CategoryId,
    MRP = @Mrp,
    SellingPrice = @Selling,
    PurchasePrice = @Purchase,
    StockQuantity = @Stock,
    LastUpdated = @Last,
    last_updated = @Last,
    is_deleted = @Del,
    sync_status = 'synced'
WHERE ProductId = @Id";
                    cmd.Parameters.AddWithValue("@Id", existingId);
                    cmd.Parameters.AddWithValue("@Name", name);
                    cmd.Parameters.AddWithValue("@CategoryId", categoryId);
                    cmd.Parameters.AddWithValue("@Mrp", mrp);
                    cmd.Parameters.AddWithValue("@Selling", selling);
                    cmd.Parameters.AddWithValue("@Purchase", purchase);
                    cmd.Parameters.AddWithValue("@Stock", stock);
                    cmd.Parameters.AddWithValue("@Last", incoming);
                    cmd.Parameters.AddWithValue("@Del", isDeletedProduct ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync(ct);
                    var after = FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeletedProduct);
                    if (isDeletedProduct)
                    {
                        report.ServerDeleted.Add(MakeReportRow("Product", "Server→Local", barcode, before, after, "Marked deleted from server."));
                    }
                    else
                    {
                        report.ServerUpdated.Add(MakeReportRow("Product", "Server→Local", barcode, before, after, "Updated from server (matched by barcode)."));
                    }
                }
                else
                {
                    // New products get fixed values for fields the server does not send: branded,
                    // barcode not generated, no unit or dates, zero CGST and SGST, and an empty
                    // HSN code. ProductId is left to the database.
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO Products (
    BarcodeId, ProductName, CategoryId, IsBranded, IsBarcodeGenerated, Unit, PackedDate, ExpiryDate,
    MRP, SellingPrice, PurchasePrice, StockQuantity, CgstPercent, SgstPercent, HsnCode, CreatedDate, LastUpdated,
    last_updated, is_deleted, sync_status
)
VALUES (
    @Barcode, @Name, @CategoryId, 1, 0, NULL, NULL, NULL,
    @Mrp, @Selling, @Purchase, @Stock, 0, 0, '', COALESCE(@CreatedDate, datetime('now')), @Last,
    @Last, @Del, 'synced'
)";
                    cmd.Parameters.AddWithValue("@Barcode", barcode);
                    cmd.Parameters.AddWithValue("@Name", name);
                    cmd.Parameters.AddWithValue("@CategoryId", categoryId);
                    cmd.Parameters.AddWithValue("@Mrp", mrp);
                    cmd.Parameters.AddWithValue("@Selling", selling);
                    cmd.Parameters.AddWithValue("@Purchase", purchase);
                    cmd.Parameters.AddWithValue("@Stock", stock);
                    cmd.Parameters.AddWithValue("@CreatedDate", (object?)ExtractString(item, "created_at") ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Last", incoming);
                    cmd.Parameters.AddWithValue("@Del", isDeletedProduct ? 1 : 0);
                    await cmd.ExecuteNonQueryAsync(ct);
                    var after = FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeletedProduct);
                    report.ServerAdded.Add(MakeReportRow("Product", "Server→Local", barcode, "", after, "New product from server."));
                }

                count++;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // SQLite error code 19 is SQLITE_CONSTRAINT. The failing statement is aborted
                // while the surrounding transaction stays usable, and the row is neither counted
                // nor retried.
                report.Duplicates.Add(MakeReportRow("Product", "Server→Local", barcode, before,
                    FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeletedProduct),
                    "Duplicate barcode conflict while applying server row."));
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the first category whose trimmed name matches ignoring ASCII case, or 0 when none
    /// does. Deleted categories also match.
    /// </summary>
    private async Task<int> GetCategoryIdByNameAsync(SqliteConnection conn, SqliteTransaction tx, string name, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT CategoryId
FROM Categories
WHERE lower(trim(CategoryName)) = lower(trim(@Name))
LIMIT 1";
        cmd.Parameters.AddWithValue("@Name", name);
        var value = await cmd.ExecuteScalarAsync(ct);
        if (value == null || value == DBNull.Value)
        {
            return 0;
        }

        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Applies server special price types matched by code, falling back to the server id when no
    /// local row has the code. Rows with an id of 0 or less are skipped, and a deleted type is kept
    /// with is_deleted = 1. Returns the rows written.
    /// </summary>
    private async Task<int> ApplySpecialPriceTypesAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        JsonElement root,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var rows = ExtractTableArray(root, "special_price_types");
        var count = 0;
        foreach (var item in rows.EnumerateArray())
        {
            var id = ExtractInt(item, "id");
            if (id <= 0)
            {
                continue;
            }

            // A missing code becomes 'TYPE' plus the id, so id 5 gives 'TYPE5'. The code is not
            // trimmed here, while the local lookup trims both sides.
            var code = ExtractString(item, "code") ?? $"TYPE{id}";
            var incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));

            var isDeleted = ExtractInt(item, "is_deleted") > 0;
            _serverSpecialPriceTypeSnapshotByCode[code] = $"name={ExtractString(item, "name") ?? ""}; deleted={(isDeleted ? 1 : 0)}";

            var localTypeId = await GetSpecialPriceTypeIdByCodeAsync(conn, tx, code, ct);
            // The timestamp check and the upsert below use the local row found by code when there is
            // one, otherwise the server id, so a local type holding the server id under another code
            // is left alone.
            var rowId = localTypeId > 0 ? localTypeId : id;
            // The local type is newer or equally new, so it is kept and reported as skipped.
            if (!await ShouldApplyServerRowAsync(conn, tx, "SpecialPriceTypes", "Id", rowId, incoming, ct))
            {
                report.Skipped.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, incoming, "Local kept", "Kept local version."));
                continue;
            }

            // Computed after the check and before the upsert so the report can tell Added from
            // Updated. A code match already proves the row exists.
            var existed = localTypeId > 0 || await RowExistsAsync(conn, tx, "SpecialPriceTypes", "Id", id, ct);

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO SpecialPriceTypes (Id, Code, Name, Description, IsActive, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
VALUES (@Id, @Code, @Name, @Desc, @IsActive, datetime('now'), @Last, @Last, @Del, 'synced')
ON CONFLICT(Id) DO UPDATE SET
    Code = excluded.Code,
    Name = excluded.Name,
    Description = excluded.Description,
    IsActive = excluded.IsActive,
    UpdatedAt = excluded.UpdatedAt,
    last_updated = excluded.last_updated,
    is_deleted = excluded.is_deleted,
    sync_status = 'synced'";
            cmd.Parameters.AddWithValue("@Id", rowId);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", ExtractString(item, "name") ?? "");
            cmd.Parameters.AddWithValue("@Desc", (object?)ExtractString(item, "description") ?? DBNull.Value);
            // A deleted type is stored inactive whatever is_active says. Otherwise any positive
            // is_active gives 1.
            cmd.Parameters.AddWithValue("@IsActive", !isDeleted && ExtractInt(item, "is_active") > 0 ? 1 : 0);
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleted ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct);

            if (isDeleted)
            {
                report.ServerDeleted.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "Active", "Deleted", "From server."));
            }
            else if (existed)
            {
                report.ServerUpdated.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "Existing", ExtractString(item, "name") ?? "", "Applied server change."));
            }
            else
            {
                report.ServerAdded.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "", ExtractString(item, "name") ?? "", "New from server."));
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Applies server special prices keyed by product barcode and type code, both resolved to local
    /// ids, and upserts them on the (ProductId, SpecialPriceTypeId) pair. Rows that cannot be
    /// resolved, or whose local row is newer, are reported as skipped. Returns the rows written.
    /// </summary>
    private async Task<int> ApplyProductSpecialPricesAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        JsonElement root,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var rows = ExtractTableArray(root, "product_special_prices");
        var count = 0;
        foreach (var item in rows.EnumerateArray())
        {
            var barcode = (ExtractString(item, "product_barcode") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                // Without a barcode, the server's product_id is looked up as a local ProductId and
                // that product's barcode is used. A non-numeric id gives an empty barcode, and the
                // row is skipped below.
                barcode = await ResolveBarcodeForServerProductIdAsync(conn, tx, ExtractString(item, "product_id"), ct);
            }

            var typeCode = (ExtractString(item, "special_price_type_code") ?? "").Trim();
            // Skips rows whose barcode is still blank or generated, or whose type code is blank.
            // The report key is the server's product_id:type_id pair.
            if (!IsValidSyncBarcode(barcode) || string.IsNullOrWhiteSpace(typeCode))
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", $"{ExtractString(item, "product_id")}:{ExtractInt(item, "special_price_type_id")}",
                    barcode, typeCode, "Missing barcode or type code."));
                continue;
            }

            // Both lookups depend on ApplyProductsAsync and ApplySpecialPriceTypesAsync having run
            // earlier in the same transaction.
            var productId = await GetProductIdByBarcodeAsync(conn, tx, barcode, ct);
            var typeId = await GetSpecialPriceTypeIdByCodeAsync(conn, tx, typeCode, ct);
            if (productId <= 0 || typeId <= 0)
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", barcode + ":" + typeCode, "", "", "Product or special price type not found locally."));
                continue;
            }

            var incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));

            // The local pair is packed as 'productId:typeId', for example '12:3', and unpacked by
            // ShouldApplyCompositeServerRowAsync.
            if (!await ShouldApplyCompositeServerRowAsync(conn, tx, incoming, $"{productId}:{typeId}", ct))
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", barcode + ":" + typeCode, incoming, "Local kept", "Kept local."));
                continue;
            }

            var isDeleted = ExtractInt(item, "is_deleted") > 0;
            var price = ExtractDecimal(item, "price");
            // Soft-deleted local prices count as existing, so re-adding one is reported as an
            // update.
            var existed = await ProductSpecialPriceExistsAsync(conn, tx, productId, typeId, ct);

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
VALUES (@Pid, @Tid, @Price, datetime('now'), @Last, @Last, @Del, 'synced')
ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET
    Price = excluded.Price,
    UpdatedAt = excluded.UpdatedAt,
    last_updated = excluded.last_updated,
    is_deleted = excluded.is_deleted,
    sync_status = 'synced'";
            cmd.Parameters.AddWithValue("@Pid", productId);
            cmd.Parameters.AddWithValue("@Tid", typeId);
            cmd.Parameters.AddWithValue("@Price", ExtractDecimal(item, "price"));
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleted ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct);
            var key = barcode + ":" + typeCode;
            if (isDeleted)
            {
                report.ServerDeleted.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, price.ToString("0.##"), "Deleted", "From server."));
            }
            else if (existed)
            {
                report.ServerUpdated.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, "Existing", price.ToString("0.##"), "Applied server change."));
            }
            else
            {
                report.ServerAdded.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, "", price.ToString("0.##"), "New from server."));
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Decides last-writer-wins for one row. It returns true when no row has the key, or when the
    /// server's normalized last_updated sorts after the local one; equal times keep the local row.
    /// A NULL local last_updated becomes a fixed early placeholder before normalizing. Table and
    /// key column are put into the SQL text, so callers pass fixed names.
    /// </summary>
    private async Task<bool> ShouldApplyServerRowAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        string table,
        string keyCol,
        int key,
        string incomingLast,
        CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $@"SELECT COALESCE(last_updated, '1970-01-01 00:00:00')
FROM {table}
WHERE {keyCol} = @Id
LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", key);
        var value = await cmd.ExecuteScalarAsync(ct);
        if (value == null || value == DBNull.Value)
        {
            return true;
        }

        var localLast = NormalizeTimestamp(value.ToString());
        // Ordinal text comparison follows time order only while both sides share one fixed-width,
        // year-first layout, which is why both have passed through NormalizeTimestamp.
        return string.CompareOrdinal(incomingLast, localLast) > 0;
    }

    /// <summary>
    /// Applies the same rule as ShouldApplyServerRowAsync to special prices, whose key is the
    /// product and type id pair. A key that does not split into exactly two integers returns true,
    /// so the server row is applied.
    /// </summary>
    private async Task<bool> ShouldApplyCompositeServerRowAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        string incomingLast,
        string key,
        CancellationToken ct)
    {
        var parts = key.Split(':');
        // For example, '12:3' gives product 12 and type 3, while '12' or 'a:3' fall through to
        // true.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var productId) || !int.TryParse(parts[1], out var typeId))
        {
            return true;
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT COALESCE(last_updated, '1970-01-01 00:00:00')
FROM ProductSpecialPrices
WHERE ProductId = @Pid AND SpecialPriceTypeId = @Tid
LIMIT 1";
        cmd.Parameters.AddWithValue("@Pid", productId);
        cmd.Parameters.AddWithValue("@Tid", typeId);
        var value = await cmd.ExecuteScalarAsync(ct);
        if (value == null || value == DBNull.Value)
        {
            return true;
        }

        var localLast = NormalizeTimestamp(value.ToString());
        return string.CompareOrdinal(incomingLast, localLast) > 0;
    }

    /// <summary>
    /// A barcode syncs only when it is non-blank and, after trimming, is not 'P' followed only by
    /// digits. 'P42' and ' P007 ' are rejected, while 'p42', 'P42A' and 'ABC123' pass, since the
    /// pattern is case-sensitive and anchored at both ends.
    /// </summary>
    private static bool IsValidSyncBarcode(string? barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        var trimmed = barcode.Trim();
        return !GeneratedBarcodeRegex().IsMatch(trimmed);
    }

    /// <summary>
    /// Reads applied.&lt;table&gt; from an upload response. A missing or non-object 'applied', a
    /// missing field or a value that is not an int32 all give 0.
    /// </summary>
    private static int ExtractAppliedCount(JsonElement? root, string table)
    {
        if (root is null || !root.Value.TryGetProperty("applied", out var applied)
            || applied.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        if (!applied.TryGetProperty(table, out var count) || count.ValueKind != JsonValueKind.Number
            || !count.TryGetInt32(out var value))
        {
            return 0;
        }

        return value;
    }

    /// <summary>
    /// Same lookup as ExtractAppliedCount for any parent and child pair, with the same 0 fallback.
    /// </summary>
    private static int ExtractNestedCount(JsonElement? root, string parent, string child)
    {
        if (root is null || !root.Value.TryGetProperty(parent, out var parentEl)
            || parentEl.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        if (!parentEl.TryGetProperty(child, out var count) || count.ValueKind != JsonValueKind.Number
            || !count.TryGetInt32(out var value))
        {
            return 0;
        }

        return value;
    }

    /// <summary>
    /// Builds a suffix listing the server's skipped items as 'entity [key]: reason', with '?' for a
    /// missing field. Returns an empty string when there are none.
    /// </summary>
    private static string FormatUploadSkippedDetails(JsonElement? root)
    {
        if (root is null || !root.Value.TryGetProperty("skipped", out var skipped)
            || skipped.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var details = new List<string>();
        foreach (var item in skipped.EnumerateArray())
        {
            var entity = item.TryGetProperty("entity", out var e) ? e.GetString() : "?";
            var key = item.TryGetProperty("key", out var k) ? k.GetString() : "?";
            var reason = item.TryGetProperty("reason", out var r) ? r.GetString() : "?";
            details.Add($"{entity} [{key}]: {reason}");
            // Stops after 8 entries and adds '…', so 10 skipped items show the first 8 plus the
            // ellipsis.
            if (details.Count >= 8)
            {
                details.Add("…");
                break;
            }
        }

        return details.Count == 0 ? string.Empty : " Skipped on server: " + string.Join("; ", details) + ".";
    }

    /// <summary>
    /// Compares the per-table applied counts in the upload response with the rows sent and throws
    /// InvalidOperationException on any shortfall. More applied than sent is accepted. Nothing is
    /// checked when nothing was sent.
    /// </summary>
    private static void EnsureServerAppliedCounts(
        JsonElement? root,
        int sentCategories,
        int sentProducts,
        int sentSpecialTypes,
        int sentProductPrices,
        CatalogSyncReport? report)
    {
        if (sentCategories + sentProducts + sentSpecialTypes + sentProductPrices == 0)
        {
            return;
        }

        var appliedCategories = ExtractAppliedCount(root, "categories");
        var appliedProducts = ExtractAppliedCount(root, "products");
        var appliedTypes = ExtractAppliedCount(root, "special_price_types");
        var appliedPrices = ExtractAppliedCount(root, "product_special_prices");

        var problems = new List<string>();
        // For example, 5 products sent and 3 applied adds 'products: server applied 3 of 5'. A
        // response with no 'applied' object reads as 0 and fails every table that had rows.
        if (sentCategories > 0 && appliedCategories < sentCategories)
        {
            problems.Add($"categories: server applied {appliedCategories} of {sentCategories}");
        }

        if (sentProducts > 0 && appliedProducts < sentProducts)
        {
            problems.Add($"products: server applied {appliedProducts} of {sentProducts}");
        }

        if (sentSpecialTypes > 0 && appliedTypes < sentSpecialTypes)
        {
            problems.Add($"special price types: server applied {appliedTypes} of {sentSpecialTypes}");
        }

        if (sentProductPrices > 0 && appliedPrices < sentProductPrices)
        {
            problems.Add($"product special prices: server applied {appliedPrices} of {sentProductPrices}");
        }

        if (problems.Count == 0)
        {
            return;
        }

        var skippedDetail = FormatUploadSkippedDetails(root);
        var message = "Upload incomplete — " + string.Join("; ", problems) + "." +
                      skippedDetail +
                      " Pending rows were not marked synced.";
        // When there is a report, the message is also put in its Skipped list before throwing.
        report?.Skipped.Add(MakeReportRow(
            "Upload",
            "Local→Server",
            "catalog",
            "",
            "",
            message + " Check DorreVia SmartPOSAPI/logs/api.log on the server for details."));
        // Thrown before FinalizeSuccessfulUploadAsync, so no row is marked synced.
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds a report row with Action and Field left unset. Callers put whatever fits into
    /// BeforeValue and AfterValue, such as a timestamp or a snapshot.
    /// </summary>
    private static SyncReportRow MakeReportRow(
        string entity,
        string source,
        string key,
        string? before,
        string? after,
        string? notes = null)
    {
        return new SyncReportRow
        {
            EntityType = entity,
            Source = source,
            Key = key,
            BeforeValue = before,
            AfterValue = after,
            Notes = notes
        };
    }

    /// <summary>
    /// Sorts the rows about to be uploaded into the report's added, updated and deleted lists,
    /// using the server snapshots to tell new rows from existing ones. It only writes to the
    /// report. It runs after RefreshServerSnapshotsForUploadAsync and before the upload request, so
    /// it records what is being sent even if the upload then fails.
    /// </summary>
    private void RecordLocalUploadReport(
        CatalogSyncReport report,
        List<Dictionary<string, object?>> categories,
        List<Dictionary<string, object?>> products,
        List<Dictionary<string, object?>> specialPriceTypes,
        List<Dictionary<string, object?>> productSpecialPrices)
    {
        foreach (var row in categories)
        {
            var name = row["category_name"]?.ToString() ?? "";
            // is_deleted comes from the read mappers as an int. Any other value counts as not
            // deleted.
            if (row["is_deleted"] is int d && d > 0)
            {
                report.LocalDeleted.Add(MakeReportRow("Category", "Local→Server", name,
                    _serverCategorySnapshotByName.GetValueOrDefault(name, "Was active"), "Deleted", "Uploaded delete."));
                continue;
            }

            var snapshot = $"name={name}; last_updated={row["last_updated"]}";
            // A name present in the server snapshot, even as 'deleted', counts as an update;
            // otherwise it counts as an addition.
            if (_serverCategorySnapshotByName.ContainsKey(name))
            {
                report.LocalUpdated.Add(MakeReportRow("Category", "Local→Server", name,
                    _serverCategorySnapshotByName.GetValueOrDefault(name), snapshot, "Uploaded update."));
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("Category", "Local→Server", name, "", snapshot, "Uploaded new category."));
            }
        }

        foreach (var row in products)
        {
            var barcode = row["barcode"]?.ToString() ?? "";
            var name = row["name"]?.ToString() ?? "";
            var category = row["category_name"]?.ToString() ?? "";
            // The mappers box decimals and ints, so the pattern match normally succeeds, and
            // Convert handles any other type.
            var mrp = row["standard_price"] is decimal m ? m : Convert.ToDecimal(row["standard_price"] ?? 0m);
            var sell = row["offer_price"] is decimal s ? s : Convert.ToDecimal(row["offer_price"] ?? 0m);
            var buy = row["purchase_price"] is decimal b ? b : Convert.ToDecimal(row["purchase_price"] ?? 0m);
            var stock = row["stock_quantity"] is int st ? st : Convert.ToInt32(row["stock_quantity"] ?? 0);
            var deleted = row["is_deleted"] is int del && del > 0;
            var after = FormatProductSnapshot(name, barcode, category, mrp, sell, buy, stock, deleted);
            // A barcode missing from the snapshot gets the placeholder text as its before value.
            var before = _serverProductSnapshotByBarcode.GetValueOrDefault(barcode, "(not on server / unknown)");

            if (deleted)
            {
                report.LocalDeleted.Add(MakeReportRow("Product", "Local→Server", barcode, before, after, "Uploaded delete."));
                continue;
            }

            // Products already on the server are reported field by field; unknown barcodes are
            // reported as additions.
            if (_serverProductSnapshotByBarcode.ContainsKey(barcode))
            {
                AddLocalProductFieldChanges(report, barcode, before, after);
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("Product", "Local→Server", barcode, "", after, "Uploaded new product."));
            }
        }

        foreach (var row in specialPriceTypes)
        {
            var code = row["code"]?.ToString() ?? "";
            var deleted = row["is_deleted"] is int d && d > 0;
            var after = $"name={row["name"]}; active={row["is_active"]}; deleted={(deleted ? 1 : 0)}";
            var before = _serverSpecialPriceTypeSnapshotByCode.GetValueOrDefault(code, "(not on server / unknown)");
            if (deleted)
            {
                report.LocalDeleted.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, before, after, "Uploaded delete."));
            }
            else if (_serverSpecialPriceTypeSnapshotByCode.ContainsKey(code))
            {
                report.LocalUpdated.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, before, after, "Uploaded update."));
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, "", after, "Uploaded new type."));
            }
        }

        foreach (var row in productSpecialPrices)
        {
            var barcode = row["product_barcode"]?.ToString() ?? "";
            var typeCode = row["special_price_type_code"]?.ToString() ?? "";
            var key = barcode + ":" + typeCode;
            var price = row["price"] is decimal p ? p : Convert.ToDecimal(row["price"] ?? 0m);
            var deleted = row["is_deleted"] is int d && d > 0;
            var after = deleted ? "Deleted" : price.ToString("0.##");
            if (deleted)
            {
                report.LocalDeleted.Add(MakeReportRow("ProductSpecialPrice", "Local→Server", key, "", after, "Uploaded delete."));
            }
            else
            {
                // No server snapshot is kept for special prices, so every non-deleted price is
                // reported as an update with an unknown before value, never as an addition.
                report.LocalUpdated.Add(MakeReportRow("ProductSpecialPrice", "Local→Server", key, "(server price unknown)", after, "Uploaded price."));
            }
        }
    }

    /// <summary>
    /// Compares the server and local snapshots of one product field by field and adds a
    /// LocalUpdated row for each changed field. The barcode is not compared. When nothing differs,
    /// a single whole-product row is added instead, so every uploaded product appears in the
    /// report.
    /// </summary>
    private static void AddLocalProductFieldChanges(
        CatalogSyncReport report,
        string barcode,
        string before,
        string after)
    {
        var beforeFields = ParseSnapshotFields(before);
        var afterFields = ParseSnapshotFields(after);
        var anyDiff = false;
        // Example: before 'mrp=10; sell=9' and after 'mrp=12; sell=9' give one row with Field
        // 'mrp', 10 → 12. A field missing on either side compares as empty text.
        foreach (var field in new[] { "name", "category", "mrp", "sell", "buy", "stock", "deleted" })
        {
            var oldVal = beforeFields.GetValueOrDefault(field, "");
            var newVal = afterFields.GetValueOrDefault(field, "");
            if (!string.Equals(oldVal, newVal, StringComparison.Ordinal))
            {
                anyDiff = true;
                report.LocalUpdated.Add(new SyncReportRow
                {
                    EntityType = "Product",
                    Source = "Local→Server",
                    Key = barcode,
                    Field = field,
                    BeforeValue = oldVal,
                    AfterValue = newVal,
                    Notes = "Uploaded field change."
                });
            }
        }

        if (!anyDiff)
        {
            report.LocalUpdated.Add(MakeReportRow("Product", "Local→Server", barcode, before, after, "Uploaded update."));
        }
    }

    /// <summary>
    /// Splits 'key=value; key=value' text on ';' and each part at its first '='. Keys and values
    /// are trimmed, parts with no key before '=' are dropped, and a repeated key keeps its last
    /// value. Keys match case-insensitively.
    /// </summary>
    private static Dictionary<string, string> ParseSnapshotFields(string snapshot)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in snapshot.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq > 0)
            {
                fields[part[..eq].Trim()] = part[(eq + 1)..].Trim();
            }
        }

        return fields;
    }

    /// <summary>
    /// Requests the whole server catalog for the slug, using the earliest possible since-time. It
    /// loads categories, valid-barcode products and coded special price types into the snapshots,
    /// adding or overwriting entries without clearing first. A failed request returns silently and
    /// leaves the snapshots as they were, so the report then shows more rows as additions.
    /// </summary>
    private async Task RefreshServerSnapshotsForUploadAsync(
        string license,
        string secret,
        string categorySlug,
        CancellationToken ct)
    {
        var payload = new { updated_since_utc = "1970-01-01 00:00:00", category_slug = categorySlug };
        var resp = await PostJsonAsync(AppConstants.EndpointGetCatalogChangesPath, payload, license, secret, ct)
            .ConfigureAwait(false);
        if (!resp.Ok || resp.Root is null)
        {
            return;
        }

        foreach (var item in ExtractTableArray(resp.Root.Value, "categories").EnumerateArray())
        {
            var name = (ExtractString(item, "category_name") ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                var isDeleted = ExtractInt(item, "is_deleted") > 0;
                _serverCategorySnapshotByName[name] = isDeleted ? "deleted" : name;
            }
        }

        foreach (var item in ExtractTableArray(resp.Root.Value, "products").EnumerateArray())
        {
            var barcode = (ExtractString(item, "barcode") ?? "").Trim();
            if (!IsValidSyncBarcode(barcode))
            {
                continue;
            }

            _serverProductSnapshotByBarcode[barcode] = FormatProductSnapshot(
                ExtractString(item, "name") ?? "",
                barcode,
                ExtractString(item, "category_name") ?? "",
                ExtractDecimal(item, "standard_price"),
                ExtractDecimal(item, "offer_price"),
                ExtractDecimal(item, "purchase_price"),
                ExtractInt(item, "stock_quantity"),
                ExtractInt(item, "is_deleted") > 0);
        }

        foreach (var item in ExtractTableArray(resp.Root.Value, "special_price_types").EnumerateArray())
        {
            var code = ExtractString(item, "code") ?? "";
            if (string.IsNullOrWhiteSpace(code))
            {
                continue;
            }

            var isDeleted = ExtractInt(item, "is_deleted") > 0;
            _serverSpecialPriceTypeSnapshotByCode[code] = $"name={ExtractString(item, "name") ?? ""}; deleted={(isDeleted ? 1 : 0)}";
        }
    }

    /// <summary>
    /// Lists every non-deleted local product whose barcode fails IsValidSyncBarcode in
    /// report.MissingBarcodes. It only reads, on its own connection outside any transaction.
    /// </summary>
    private async Task ScanMissingLocalBarcodesAsync(CatalogSyncReport report, CancellationToken ct)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"SELECT p.ProductId, p.BarcodeId, p.ProductName, c.CategoryName
FROM Products p
LEFT JOIN Categories c ON c.CategoryId = p.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0";
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var barcode = r.IsDBNull(1) ? "" : r.GetString(1);
            if (IsValidSyncBarcode(barcode))
            {
                continue;
            }

            report?.MissingBarcodes.Add(new SyncReportRow
            {
                EntityType = "Product",
                Source = "Local",
                Action = "Missing barcode",
                Key = r.GetInt32(0).ToString(),
                BeforeValue = r.IsDBNull(2) ? "" : r.GetString(2),
                Field = r.IsDBNull(3) ? "" : r.GetString(3),
                AfterValue = barcode,
                Notes = "Assign a barcode before this product can sync."
            });
        }
    }

    /// <summary>
    /// Returns the first product whose BarcodeId equals the trimmed barcode, deleted rows included,
    /// or 0 when none does.
    /// </summary>
    private static async Task<int> GetProductIdByBarcodeAsync(SqliteConnection conn, SqliteTransaction tx, string barcode, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT ProductId FROM Products WHERE BarcodeId = @B LIMIT 1";
        cmd.Parameters.AddWithValue("@B", barcode.Trim());
        var v = await cmd.ExecuteScalarAsync(ct);
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Returns the first special price type whose code matches after trimming and ASCII case
    /// folding, or 0.
    /// </summary>
    private static async Task<int> GetSpecialPriceTypeIdByCodeAsync(SqliteConnection conn, SqliteTransaction tx, string code, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id FROM SpecialPriceTypes WHERE lower(trim(Code)) = lower(trim(@C)) LIMIT 1";
        cmd.Parameters.AddWithValue("@C", code);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// True when any row has the key, soft-deleted rows included. Table and key column are placed
    /// in the SQL text.
    /// </summary>
    private static async Task<bool> RowExistsAsync(SqliteConnection conn, SqliteTransaction tx, string table, string keyCol, int key, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT 1 FROM {table} WHERE {keyCol} = @Id LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", key);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v != null && v != DBNull.Value;
    }

    /// <summary>
    /// True when a price row exists for the pair, whether soft-deleted or not.
    /// </summary>
    private static async Task<bool> ProductSpecialPriceExistsAsync(SqliteConnection conn, SqliteTransaction tx, int productId, int typeId, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM ProductSpecialPrices WHERE ProductId = @P AND SpecialPriceTypeId = @T LIMIT 1";
        cmd.Parameters.AddWithValue("@P", productId);
        cmd.Parameters.AddWithValue("@T", typeId);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v != null && v != DBNull.Value;
    }

    /// <summary>
    /// Turns a server product id into the barcode of the local product with that ProductId.
    /// Non-numeric, zero or negative ids, or no match, give an empty string.
    /// </summary>
    private static async Task<string> ResolveBarcodeForServerProductIdAsync(
        SqliteConnection conn, SqliteTransaction tx, string? productId, CancellationToken ct)
    {
        if (!int.TryParse(productId, out var id) || id <= 0)
        {
            return "";
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT BarcodeId FROM Products WHERE ProductId = @Id LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", id);
        var v = await cmd.ExecuteScalarAsync(ct);
        return v == null || v == DBNull.Value ? "" : v.ToString() ?? "";
    }

    /// <summary>
    /// Reads one local product in FormatProductSnapshot form for the report, or null when the id
    /// has no row.
    /// </summary>
    private static async Task<string?> ReadProductSnapshotAsync(
        SqliteConnection conn, SqliteTransaction tx, int productId, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT p.ProductName, p.BarcodeId, c.CategoryName, p.MRP, p.SellingPrice, p.PurchasePrice, p.StockQuantity, COALESCE(p.is_deleted,0)
FROM Products p
LEFT JOIN Categories c ON c.CategoryId = p.CategoryId
WHERE p.ProductId = @Id";
        cmd.Parameters.AddWithValue("@Id", productId);
        using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            return null;
        }

        return FormatProductSnapshot(
            r.GetString(0),
            r.IsDBNull(1) ? "" : r.GetString(1),
            r.IsDBNull(2) ? "" : r.GetString(2),
            (decimal)r.GetDouble(3),
            (decimal)r.GetDouble(4),
            (decimal)r.GetDouble(5),
            (int)Math.Round(r.GetDouble(6)),
            r.GetInt32(7) > 0);
    }

    /// <summary>
    /// Builds the 'key=value; ...' text that ParseSnapshotFields reads back. Amounts use '0.##', so
    /// 10 prints '10', 12.5 prints '12.5' and 9.999 rounds to '10'. Interpolation uses the current
    /// culture, the same for server and local snapshots.
    /// </summary>
    private static string FormatProductSnapshot(
        string name,
        string barcode,
        string category,
        decimal mrp,
        decimal selling,
        decimal purchase,
        int stock,
        bool deleted)
    {
        return $"name={name}; barcode={barcode}; category={category}; mrp={mrp:0.##}; sell={selling:0.##}; buy={purchase:0.##}; stock={stock}; deleted={(deleted ? 1 : 0)}";
    }

    /// <summary>
    /// Matches 'P' followed by one or more digits and nothing else; in .NET, \d also matches
    /// non-ASCII Unicode digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GeneratedBarcodeRegexInstance = new("^P\\d+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static System.Text.RegularExpressions.Regex GeneratedBarcodeRegex() => GeneratedBarcodeRegexInstance;

    /// <summary>
    /// Posts a JSON payload to the sync API with the license, secret and machine id headers and
    /// returns (Ok, Error, Root). Ok is true only when the body parses as JSON with ok set to true;
    /// the HTTP status is used only in error text. A network failure or unparseable body gives a
    /// null Root, while an ok-false answer keeps its parsed Root. Cancellation and timeouts are not
    /// caught and propagate as exceptions.
    /// </summary>
    private async Task<(bool Ok, string? Error, JsonElement? Root)> PostJsonAsync(
        string relativePath,
        object payload,
        string license,
        string secret,
        CancellationToken ct,
        TimeSpan? requestTimeout = null)
    {
        // A per-request timeout links a new token to the caller's so either one can cancel.
        // Without a timeout, the caller's token is used directly.
        using var timeoutCts = requestTimeout is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeoutCts is not null && requestTimeout is not null)
        {
            timeoutCts.CancelAfter(requestTimeout.Value);
        }

        var token = timeoutCts?.Token ?? ct;
        // The base URL's trailing slash is dropped, so relative paths are expected to start with
        // '/'.
        var url = $"{AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl).TrimEnd('/')}{relativePath}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation(AppConstants.HeaderAppLicense, license);
        req.Headers.TryAddWithoutValidation(AppConstants.HeaderAppSecret, secret);
        req.Headers.TryAddWithoutValidation(AppConstants.HeaderAppMachineId, MachineIdProvider.GetMachineId());
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        req.Content = new StringContent(JsonSerializer.Serialize(payload, _json), Encoding.UTF8, "application/json");

        HttpResponseMessage sent;
        try
        {
            sent = await _http.SendAsync(req, token);
        }
        catch (HttpRequestException ex)
        {
            // An unreachable server is a failed call like an error answer, so callers' offline
            // fallbacks run.
            return (false, $"Cannot reach sync API: {ex.Message}", null);
        }

        using var resp = sent;
        // The body is read with the same token, so the timeout also covers reading the response.
        var body = await resp.Content.ReadAsStringAsync(token);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone keeps the root usable after the JsonDocument is disposed at the end of this
            // block.
            var root = doc.RootElement.Clone();
            // ok must be the JSON literal true; "true" or 1 count as failure. The error text is
            // the body's 'error' or, when that is missing, 'HTTP' plus the status code, such as
            // 'HTTP 500'.
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
            {
                return (false, ExtractString(root, "error") ?? $"HTTP {(int)resp.StatusCode}", root);
            }

            return (true, null, root);
        }
        catch
        {
            // Any exception while parsing, such as from an HTML error page, gives a generic
            // message with the status code and no Root.
            return (false, $"Unexpected response from server (HTTP {(int)resp.StatusCode}).", null);
        }
    }

    /// <summary>
    /// Counts rows whose is_deleted is 0 or NULL. The table name is placed in the SQL text, so
    /// callers pass one of the fixed catalog table names.
    /// </summary>
    internal static async Task<int> CountActiveRowsAsync(SqliteConnection connection, string table, CancellationToken token)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE COALESCE(is_deleted,0)=0";
        var v = await cmd.ExecuteScalarAsync(token);
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Returns tables.&lt;tableName&gt; when it is an array. Otherwise it returns a default
    /// JsonElement, whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement ExtractTableArray(JsonElement root, string tableName)
    {
        if (!root.TryGetProperty("tables", out var tables) || tables.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        if (!tables.TryGetProperty(tableName, out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return default;
        }

        return arr;
    }

    /// <summary>
    /// Returns a string value as it is and a number as its raw JSON text, so 42 gives '42'. A null
    /// or missing property gives null, and any other kind goes through JsonElement.ToString.
    /// </summary>
    private static string? ExtractString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v))
        {
            return null;
        }

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            _ => v.ToString()
        };
    }

    /// <summary>
    /// Accepts a JSON number that fits in an int32, or a string that parses as one. 2.5, a number
    /// beyond the int32 range, 'abc' or a missing property all give 0.
    /// </summary>
    private static int ExtractInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v))
        {
            return 0;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
        {
            return n;
        }

        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s))
        {
            return s;
        }

        return 0;
    }

    /// <summary>
    /// Accepts a JSON number that fits a decimal, or numeric text. Anything else, or a missing
    /// property, gives 0.
    /// </summary>
    private static decimal ExtractDecimal(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v))
        {
            return 0m;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n))
        {
            return n;
        }

        // Text is read with a dot as the decimal separator, as in JSON, whatever the machine's
        // culture.
        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var s))
        {
            return s;
        }

        return 0m;
    }

    /// <summary>
    /// Reads an unmarked time as UTC, as sync times are, whatever the machine's time zone and
    /// culture; text that fails to parse becomes "now", so a bad server timestamp always looks
    /// newer than any local row.
    /// </summary>
    private static string NormalizeTimestamp(string? raw) => SyncTimeHelper.PickLatestServerTime(raw);

    /// <summary>
    /// Outcome of a server purge. The counts are 0 when the purge failed or the response lacked
    /// them.
    /// </summary>
    private sealed record PurgeServerResult(
        bool Ok,
        string? Error,
        int DeletedCategories,
        int DeletedProducts,
        int DeletedSpecialPrices);
}
