/*
 * Copies the SQLite database into a timestamped file and can upload that file to a remote portal,
 * reporting staged progress and raising InProgressChanged around each run. BackupAsync is the core
 * path. It snapshots the live database through SQLite's online backup into a temp file, copies
 * that file into the target folder with retries, and waits until the copy opens for reading. It
 * then reads license and secret settings before uploading. Backup wraps it synchronously,
 * RunScheduledBackupAsync maps a destination word to local, server or both, and Restore overwrites
 * the database file with a chosen backup.
 */
using BillingApp.Database;
using BillingApp.Helpers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BillingApp.Services;

public static class BackupService
{
    /// <summary>
    /// Raised with true before a BackupAsync run does any work and with false from its finally
    /// block, so listeners see false even after failure or cancellation. It is not raised when the
    /// folder argument is blank, because that check returns first. The sender is always null.
    /// </summary>
    public static event EventHandler<bool>? InProgressChanged;

    /// <summary>Destination of <see cref="RunScheduledBackupAsync"/> that uploads without a local copy.</summary>
    public const string TargetServer = "server";

    private static void SetInProgress(bool busy) => InProgressChanged?.Invoke(null, busy);

    /// <summary>
    /// Returns a tuple instead of throwing. Success is true only when the local copy exists and, if
    /// uploadToServer is set, the upload also succeeded. BackupPath is set whenever the local file
    /// was written, even when the upload step fails. It is null when nothing was written or when an
    /// exception escaped. manualUpload is passed to the upload call and picks the Manual or
    /// Scheduled label in the error log.
    /// </summary>
    public static async Task<(bool Success, string Message, string? BackupPath)> BackupAsync(
        string targetFolder,
        bool uploadToServer = true,
        bool manualUpload = true,
        IProgress<BackupProgressInfo>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(targetFolder))
            return (false, "Please choose a folder.", null);

        SetInProgress(true);
        try
        {
            // Stage percentages rise 5, 25, 55, 70 and 100. The same progress object is also
            // handed to the upload call.
            progress?.Report(new BackupProgressInfo { Stage = "Reading database…", Percent = 5 });
            var sourcePath = DatabaseInitializer.GetDatabasePath();
            if (!File.Exists(sourcePath))
                return (false, "Database file not found.", null);

            Directory.CreateDirectory(targetFolder);
            // The name is only as fine as one second of local time. Two runs into one folder
            // within the same second get the same name, and the copy step overwrites the earlier
            // file.
            var fileName = $"billing_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db";
            var destPath = Path.Combine(targetFolder, fileName);

            progress?.Report(new BackupProgressInfo { Stage = "Creating local backup…", Percent = 25 });
            // The blocking SQLite work runs on the thread pool. ct can only stop it from starting,
            // because nothing inside the copy checks the token.
            await Task.Run(() => CreateSqliteBackup(sourcePath, destPath), ct).ConfigureAwait(false);

            progress?.Report(new BackupProgressInfo { Stage = "Verifying backup file…", Percent = 55 });
            // Confirms the finished file can be opened before success is reported or its path is
            // handed to the uploader.
            await WaitForFileReadableAsync(destPath, ct).ConfigureAwait(false);

            if (!uploadToServer)
            {
                progress?.Report(new BackupProgressInfo { Stage = "Backup complete", Percent = 100 });
                return (true, "Backup completed.", destPath);
            }

            progress?.Report(new BackupProgressInfo { Stage = "Uploading to DorreVia server…", Percent = 70 });
            // A missing setting becomes an empty string, so the check below treats absent and
            // blank values alike.
            var license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")
                .ConfigureAwait(false))?.Trim() ?? "";
            var secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")
                .ConfigureAwait(false))?.Trim() ?? "";
            // The local file is kept and its path returned even though the result is a failure.
            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
                return (false,
                    "Local backup created but license/API secret not configured for server upload.",
                    destPath);

            var (okUp, upMsg, _) = await DorreviaPosApiClient.UploadBackupAsync(
                    AppConstants.PortalUrl("https://smartpos-api.example/DorreViaSmartPOSAPI"),
                    license,
                    secret,
                    destPath,
                    manualUpload,
                    progress,
                    ct)
                .ConfigureAwait(false);
            if (!okUp)
            {
                Logger.Error((manualUpload ? "Manual" : "Scheduled") + " backup server copy failed: " + upMsg);
                return (false, "Local backup created but server upload failed: " + upMsg, destPath);
            }

            progress?.Report(new BackupProgressInfo { Stage = "Backup complete", Percent = 100 });
            return (true, "Backup completed.", destPath);
        }
        catch (Exception ex)
        {
            // Any exception ends here, including OperationCanceledException from ct. It is
            // reported as a failure with no path, even if a local file had already been written.
            Logger.Error("Backup failed", ex);
            return (false, "Backup failed: " + ex.Message, null);
        }
        finally
        {
            SetInProgress(false);
        }
    }

    /// <summary>
    /// Blocks the caller until BackupAsync finishes, with upload on by default, and drops the path
    /// from the result.
    /// </summary>
    public static (bool Success, string Message) Backup(string targetFolder)
    {
        var r = BackupAsync(targetFolder).GetAwaiter().GetResult();
        return (r.Success, r.Message);
    }

    /// <summary>
    /// Takes a consistent copy through SQLite's online backup API into a uniquely named temp file
    /// rather than copying the live file directly. Pooling is off and pools are cleared, so no
    /// connection holds the snapshot while it is copied. The temp file and its companions are
    /// removed in finally.
    /// </summary>
    private static void CreateSqliteBackup(string sourcePath, string destPath)
    {
        // Removes any stale destination file and its -wal/-shm companions first, so old log files
        // never sit beside the new backup.
        DeleteBackupSidecars(destPath);

        var snapshot = Path.Combine(Path.GetTempPath(), "dorrevia_bak_" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var src = new SqliteConnection("Data Source=" + sourcePath + ";Pooling=False"))
            {
                src.Open();
                using var dst = new SqliteConnection("Data Source=" + snapshot + ";Pooling=False");
                dst.Open();
                src.BackupDatabase(dst);
            }

            SqliteConnection.ClearAllPools();
            CopyFileWithRetry(snapshot, destPath);
        }
        finally
        {
            DeleteBackupSidecars(snapshot);
        }
    }

    /// <summary>
    /// Deletes the file and its -wal and -shm companions, swallowing every delete error, so a
    /// locked file is simply left in place.
    /// </summary>
    private static void DeleteBackupSidecars(string dbPath)
    {
        foreach (var sidecar in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
        {
            if (!File.Exists(sidecar)) continue;
            try { File.Delete(sidecar); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Retries only on IOException, sleeping 50, 100, … 400 ms between the eight default attempts,
    /// 1.8 s in all. Other exceptions propagate at once. Clearing the destination before each copy
    /// lets a retry start fresh.
    /// </summary>
    private static void CopyFileWithRetry(string source, string dest, int attempts = 8)
    {
        IOException? last = null;
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                DeleteBackupSidecars(dest);
                File.Copy(source, dest, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                last = ex;
                Thread.Sleep(50 * (i + 1));
            }
        }
        // last is set whenever at least one attempt ran; the fallback covers an attempts value of
        // zero or less.
        throw last ?? new IOException("Could not copy backup file.");
    }

    /// <summary>
    /// Polls up to twelve times for a read handle and shares read/write, so the probe does not
    /// block other users of the file. Delays grow from 50 to 600 ms, 3.9 s in all, and a cancelled
    /// ct throws instead of waiting.
    /// </summary>
    private static async Task WaitForFileReadableAsync(string path, CancellationToken ct)
    {
        IOException? last = null;
        for (var i = 0; i < 12; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return;
            }
            catch (IOException ex)
            {
                last = ex;
                await Task.Delay(50 * (i + 1), ct).ConfigureAwait(false);
            }
        }
        throw last ?? new IOException("Backup file is locked by another process.");
    }

    /// <summary>
    /// Clears connection pools, overwrites the live database with the chosen file, and then deletes
    /// the old -wal and -shm files so they are not paired with the restored data. If deleting a
    /// companion throws, failure is reported even though the database file has already been
    /// replaced.
    /// </summary>
    public static (bool Success, string Message) Restore(string backupFilePath)
    {
        try
        {
            if (!File.Exists(backupFilePath))
                return (false, "Backup file not found.");
            var dbPath = DatabaseInitializer.GetDatabasePath();
            SqliteConnection.ClearAllPools();
            File.Copy(backupFilePath, dbPath, overwrite: true);
            var walPath = dbPath + "-wal";
            var shmPath = dbPath + "-shm";
            if (File.Exists(walPath)) File.Delete(walPath);
            if (File.Exists(shmPath)) File.Delete(shmPath);
            return (true, "Database restored. Please restart the application.");
        }
        catch (Exception ex)
        {
            Logger.Error("Restore failed", ex);
            return (false, "Restore failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Lives under the user's local application data folder and is created if absent.
    /// </summary>
    public static string GetAutoBackupLocalFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorreVia SmartPOS", "AutoBackups");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// destination is trimmed and lower-cased. local keeps the file in the auto-backup folder,
    /// server writes to a temp folder and uploads, and both does each. Any other word does neither:
    /// the file goes to the temp folder, is not uploaded, and is then deleted. A null destination
    /// throws before any backup starts.
    /// </summary>
    public static async Task<(bool Success, string Message, string? BackupPath)> RunScheduledBackupAsync(
        string destination,
        bool manualUpload = false,
        CancellationToken ct = default)
    {
        var mode = destination.Trim().ToLowerInvariant();
        var saveLocal = mode is "local" or "both";
        var uploadToServer = mode is "server" or "both";
        var folder = saveLocal
            ? GetAutoBackupLocalFolder()
            : Path.Combine(Path.GetTempPath(), "dorrevia_autobak");
        Directory.CreateDirectory(folder);
        var result = await BackupAsync(folder, uploadToServer, manualUpload, null, ct).ConfigureAwait(false);
        // Without a local copy, the temp file and its companions are removed whether or not the
        // upload succeeded, yet the returned BackupPath still names that file.
        if (!saveLocal && result.BackupPath != null)
        {
            try { DeleteBackupSidecars(result.BackupPath); }
            catch { /* ignore */ }
        }

        return result;
    }
}
