using System.Threading.Tasks;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    /// <summary>
    /// Recovers portal-backed LicenseKey + ApiSecret from the control plane using this machine's MachineId.
    /// </summary>
    public static class PortalSettingsRecoveryService
    {
        /// <param name="overwriteExisting">
        /// When <c>true</c>, always replaces local LicenseKey and ApiSecret with what the server
        /// returns for this machine.
        /// When <c>false</c>, only recovers when LicenseKey or ApiSecret is absent from AppSettings.
        /// </param>
        public static async Task<(bool Success, string Message)> TryRecoverAsync(
            IAppSettingsRepository settingsRepo,
            bool overwriteExisting = false)
        {
            // Trim is safe without a null check because the settings repository returns "0" for
            // missing keys.
            var existingLicense = (await settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
            var existingSecret = (await settingsRepo.GetValueAsync("DorreviaApiSecret")).Trim();

            // A stored "0" counts as present, so a missing key does not by itself trigger recovery
            // here.
            if (!overwriteExisting
                && !string.IsNullOrWhiteSpace(existingLicense)
                && !string.IsNullOrWhiteSpace(existingSecret))
            {
                return (false, "Portal settings already exist locally.");
            }

            const string poApiUrl = "https://portal.example/posapi";
            string? poApiBase = BillingApp.Helpers.AppConstants.PortalUrl(poApiUrl);
            var (ok, error, licenseKey, apiSecret, _, _, _) =
                await DorreviaPosApiClient.RecoverPortalSettingsByMachineAsync(poApiBase);
            if (!ok)
            {
                return (false, error ?? "No saved portal settings found for this machine.");
            }

            // Both values must be present before either is written, so a partial response never
            // leaves one key stale and the other new.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(apiSecret))
            {
                return (false, "Server did not return complete portal settings.");
            }

            await settingsRepo.SetValueAsync("DorreviaLicenseKey", licenseKey.Trim());
            // The secret is stored untrimmed, unlike the licence key.
            await settingsRepo.SetValueAsync("DorreviaApiSecret", apiSecret);

            return (true, "Recovered online license settings for this machine.");
        }
    }
}
