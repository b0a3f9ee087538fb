/*
 * Pulls the backup schedule from the portal API and stores it locally as the single schedule row
 * that AutoBackupScheduler reads. It reads the license key and API secret from settings and runs a
 * recovery attempt if either is empty. Every failure ends in a false return instead of an
 * exception, including exceptions caught below.
 */
using System.Threading;
using System.Threading.Tasks;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services;

public static class BackupScheduleSyncService
{
    public static async Task<bool> SyncFromServerAsync(CancellationToken ct = default)
    {
        try
        {
            var license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")
                .ConfigureAwait(false)).Trim();
            var api = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")
                .ConfigureAwait(false)).Trim();

            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(api))
            {
                await PortalSettingsRecoveryService.TryRecoverAsync(AppServices.AppSettingsRepository, false)
                    .ConfigureAwait(false);
                license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")
                    .ConfigureAwait(false)).Trim();
                api = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")
                    .ConfigureAwait(false)).Trim();
            }

            // Without both credentials the sync is skipped and nothing is logged.
            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(api))
                return false;

            var (ok, err, schedule, installId, shopLabel) = await DorreviaPosApiClient
                .GetBackupScheduleAsync(AppConstants.PortalUrl("https://pos-portal.example/PosApi"), license, api, ct)
                .ConfigureAwait(false);
            if (!ok || schedule == null)
            {
                // A failure without an error text returns false silently.
                if (!string.IsNullOrWhiteSpace(err))
                    Logger.Error($"Backup schedule sync failed: {err}", null);
                return false;
            }

            var existing = await AppServices.BackupScheduleRepository.GetAsync().ConfigureAwait(false);
            var row = new PosBackupSchedule
            {
                InstallationId = installId,
                ShopLabel = shopLabel ?? "",
                IsEnabled = schedule.IsEnabled,
                Destination = schedule.Destination,
                Frequency = schedule.Frequency,
                RunAtTime = NormalizeRunTime(schedule.RunAtTime),
                RunWeekday = schedule.RunWeekday,
                TimezoneName = schedule.TimezoneName,
                RetentionDays = schedule.RetentionDays,
                LastRunSlotKey = existing?.LastRunSlotKey,
                LastSyncedUtc = System.DateTime.UtcNow,
            };
            await AppServices.BackupScheduleRepository.UpsertAsync(row).ConfigureAwait(false);
            return true;
        }
        catch (System.Exception ex)
        {
            Logger.Error("Backup schedule sync error", ex);
            return false;
        }
    }

    /// <summary>
    /// Parsable times are rewritten as hh:mm:ss, so "9:5" is stored as "09:05:00"; anything else is
    /// stored trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeRunTime(string raw)
    {
        if (System.TimeSpan.TryParse(raw.Trim(), out var ts))
            return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        return raw.Trim();
    }
}
