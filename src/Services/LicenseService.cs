/*
 * Decides whether the app may run and what expiry warning to show, using the local licence row and
 * AppSettings values. When AppConstants.PortalUrl yields a non-blank base, the in-memory portal
 * session is verified against the portal API, and the returned subscription end and shop details
 * are copied locally before the dates are judged. Without that base, the licence server settings
 * decide: with no server the expiry may be extended once by a week, and with a server a
 * confirmation within 14 days is demanded.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Serves as both the warning threshold and the length of the one-time grace; 7 or fewer
        /// days left produces a warning.
        /// </summary>
        private const int ExpiryWarningDays = 7;
        private const int ServerRecheckDays = 14;
        /// <summary>Local demo only: extends valid-to by 7 days once when today is within trial/expiry window (≤20 days).</summary>
        private const string OfflineGraceWeekSettingKey = "LicenseOfflineGraceWeekApplied";

        private readonly IAppLicenseRepository _licenseRepo;
        private readonly IAppSettingsRepository _settingsRepo;

        public LicenseService(IAppLicenseRepository licenseRepo, IAppSettingsRepository settingsRepo)
        {
            _licenseRepo = licenseRepo;
            _settingsRepo = settingsRepo;
        }

        /// <summary>When false, this installation is treated as offline/demo: no internet re-check, optional one-time +7 day grace.</summary>
        private static bool IsRemoteLicenseServerConfigured(string apiBase, string systemId)
        {
            // The settings repository returns "0" for missing keys, so "0" is treated as unset,
            // the same as blank.
            if (string.IsNullOrWhiteSpace(apiBase) || string.Equals(apiBase.Trim(), "0", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrWhiteSpace(systemId) || string.Equals(systemId.Trim(), "0", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        public async Task<(bool IsValid, string Message, int? DaysUntilExpiry)> ValidateLicenseAsync()
        {
            // Ensuring a row first means a fresh database starts a 14-day trial instead of failing
            // with license not found.
            await _licenseRepo.EnsureDefaultLicenseAsync();
            var license = await _licenseRepo.GetCurrentLicenseAsync();
            
            if (license == null)
            {
                return (false, "License not found. Please contact administrator.", null);
            }

            // Only dates are compared, so a licence stays valid through the whole of its
            // ValidToDate.
            var now = DateTime.Now.Date;
            var validTo = license.ValidToDate.Date;

            // Portal (online) path: a portal session is required and is verified against the API.
            const string poApiUrl = "https://portal.example/posapi";
            string? poApiBase = BillingApp.Helpers.AppConstants.PortalUrl(poApiUrl);
            // The portal URL is never blank, so this block always runs and returns; the
            // settings-based path below is never reached from here.
            if (!string.IsNullOrWhiteSpace(poApiBase))
            {
                var session = PortalSessionStore.GetSessionToken();
                if (string.IsNullOrEmpty(session))
                {
                    return (false, "Portal session missing. Please sign in again.", null);
                }
                else
                {
                    var (ok, err, subTo, _, shopDivisionId, shopName, shopAddress, shopPhone) =
                        await DorreviaPosApiClient.PortalVerifyAsync(poApiBase!, session);
                    if (ok)
                    {
                        await PortalShopProfileApplier.ApplyAsync(shopName, shopAddress, shopPhone);
                        // A blank or unparsable subscription date leaves the stored dates in
                        // force. A parsed date also clears an earlier expired flag.
                        if (!string.IsNullOrWhiteSpace(subTo))
                        {
                            var subDate = DateTime.TryParse(subTo, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var d) ? d.Date : (DateTime?)null;
                            if (subDate.HasValue)
                            {
                                license.ValidToDate = subDate.Value;
                                license.IsTrialExpired = false;
                                license.LastCheckedDate = DateTime.UtcNow;
                                await _licenseRepo.UpdateLicenseAsync(license);
                            }
                        }
                    }
                    else
                    {
                        // Network error: keep going with local dates (don't lock them out)
                        if (err == null || !err.StartsWith("Cannot reach", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any other portal error (invalid/expired session, auth failed): sign-in required.
                            return (false, (err ?? "Subscription check failed.") + "\r\nPlease sign in again if the problem continues.", null);
                        }

                        // Only an error text beginning with "Cannot reach" gets here.
                        // LastCheckedDate is stamped even though the server confirmed nothing.
                        license.LastCheckedDate = DateTime.UtcNow;
                        await _licenseRepo.UpdateLicenseAsync(license);
                    }
                }

                // Validate using (possibly refreshed) local dates.
                validTo = license.ValidToDate.Date;
                // Example: with ValidToDate 10 June, on 11 June the check fails as expired, while
                // on 10 June it passes with 0 days left.
                if (license.IsTrialExpired || now > validTo)
                {
                    return (false, "Your subscription has expired.\r\nPlease contact administrator to renew.", null);
                }

                // Example: with ValidToDate 20 June, on 15 June diff is 5, which is within 7, so a
                // warning is returned; a diff of 8 returns valid with an empty message.
                var diff = (validTo - now).Days;
                if (diff <= ExpiryWarningDays)
                {
                    return (true, $"Your subscription will expire in {diff} days.\r\nPlease renew to avoid interruption.", diff);
                }
                return (true, string.Empty, diff);
            }

            // Local/offline path: no portal API URL.
            var apiBase = await _settingsRepo.GetValueAsync("LicenseServerBaseUrl");
            var systemId = await _settingsRepo.GetValueAsync("LicenseSystemId");
            var useRemoteLicense = IsRemoteLicenseServerConfigured(apiBase, systemId);

            // Demo / offline: no internet step — once per DB, +7 days if today is within ≤20 days of current valid-to.
            if (!useRemoteLicense)
            {
                // The grace flag is stored once per database in AppSettings. Any value other than
                // "1", including the "0" for a missing key, means the grace is unused.
                var applied = await _settingsRepo.GetValueAsync(OfflineGraceWeekSettingKey);
                if (applied != "1")
                {
                    var expiry = license.ValidToDate.Date;
                    // ExpiryWarningDays + 13 is 20, so the week is added only when expiry is at
                    // most 20 days away. The flag is set either way, so a licence further out
                    // never gets the grace later. Example: today 1 May, expiry 15 May becomes 22
                    // May.
                    if (expiry <= now.AddDays(ExpiryWarningDays + 13))
                    {
                        license.ValidToDate = license.ValidToDate.Date.AddDays(ExpiryWarningDays);
                        license.TrialDays += ExpiryWarningDays;
                        await _licenseRepo.UpdateLicenseAsync(license);
                    }
                    await _settingsRepo.SetValueAsync(OfflineGraceWeekSettingKey, "1");
                    // The row is re-read so validTo reflects what was actually stored, with dates
                    // truncated to yyyy-MM-dd.
                    license = await _licenseRepo.GetCurrentLicenseAsync();
                    if (license == null)
                        return (false, "License not found. Please contact administrator.", null);
                    validTo = license.ValidToDate.Date;
                }
            }

            // Remote token server only: periodic re-check (never run this block when no license URL is configured).
            if (useRemoteLicense && !license.IsTrialExpired)
            {
                if (license.LastCheckedDate.HasValue)
                {
                    var lastCheck = license.LastCheckedDate.Value.Date;
                    // Example: last check 1 May and today 16 May give 15 days, over the 14-day
                    // limit, so validation fails until a sync stamps LastCheckedDate again.
                    if ((now - lastCheck).TotalDays > ServerRecheckDays)
                    {
                        return (false, $"Please connect to internet so the app can confirm license validity.\r\nNo server confirmation for more than {ServerRecheckDays} days.", null);
                    }
                }
                else
                {
                    return (false, "Please connect to internet to confirm license validity.", null);
                }
            }
            
            if (license.IsTrialExpired || now > validTo)
            {
                return (false, "Your trial period has expired.\r\nPlease contact administrator to activate the software.", null);
            }

            var warningDays = (validTo - now).Days;
            if (warningDays <= ExpiryWarningDays)
            {
                return (true, $"Your license will expire in {warningDays} days.\r\nPlease renew to avoid interruption.", warningDays);
            }

            return (true, string.Empty, warningDays);
        }

        public async Task<AppLicense?> GetCurrentLicenseAsync()
        {
            return await _licenseRepo.GetCurrentLicenseAsync();
        }

        public async Task UpdateLicenseAsync(AppLicense license)
        {
            // Any write through this method stamps the check time, so it also resets the 14-day
            // server re-check clock.
            license.LastCheckedDate = DateTime.Now;
            await _licenseRepo.UpdateLicenseAsync(license);
        }
    }
}
