/*
 * Refreshes the local licence row from a licence server named by the LicenseServerBaseUrl and
 * LicenseSystemId settings. TrySyncAsync posts the system key, machine id, user name and UTC time
 * as JSON. It then copies the returned dates and active flag into the licence row. The result
 * separates reaching the server (Ok) from actually updating the row (Synced), with a message for
 * the user.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    public class ServerLicenseSyncService
    {
        private readonly IAppLicenseRepository _licenseRepo;
        private readonly IAppSettingsRepository _settingsRepo;

        public ServerLicenseSyncService(IAppLicenseRepository licenseRepo, IAppSettingsRepository settingsRepo)
        {
            _licenseRepo = licenseRepo;
            _settingsRepo = settingsRepo;
        }

        public async Task<(bool Ok, bool Synced, string Message)> TrySyncAsync(string? username = null)
        {
            var apiBase = await _settingsRepo.GetValueAsync("LicenseServerBaseUrl");
            var systemId = await _settingsRepo.GetValueAsync("LicenseSystemId");

            // The "0" checks match the default that the settings repository returns for missing
            // keys.
            if (string.IsNullOrWhiteSpace(apiBase) || string.IsNullOrWhiteSpace(systemId) || apiBase == "0" || systemId == "0")
            {
                return (false, false, "License server is not configured on this machine.");
            }

            // Trimming trailing slashes from the base makes the path join with exactly one slash.
            var url = apiBase.TrimEnd('/') + "/api/license_check.php";
            var machineId = MachineIdProvider.GetMachineId();

            // The 10-second timeout bounds the wait. A timeout or connection failure is caught
            // below and reported with Ok false.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            var payload = JsonSerializer.Serialize(new
            {
                systemKey = systemId,
                machineId = machineId,
                username = username ?? "",
                clientTime = DateTime.UtcNow
            });

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                response = await http.PostAsync(url, content);
            }
            catch (Exception)
            {
                return (false, false, "Server not reachable.");
            }

            // A non-success status counts as reached (Ok true) but not synced.
            if (!response.IsSuccessStatusCode)
            {
                return (true, false, "License server returned an error.");
            }

            var json = await response.Content.ReadAsStringAsync();
            try
            {
                var doc = JsonDocument.Parse(json);
                // isActive, validFrom, validTo and lastCheckedAt are required, and a missing or
                // mistyped one throws into the catch below; message is optional.
                var isActive = doc.RootElement.GetProperty("isActive").GetBoolean();
                var validFrom = doc.RootElement.GetProperty("validFrom").GetString() ?? "";
                var validTo = doc.RootElement.GetProperty("validTo").GetString() ?? "";
                var isTrial = doc.RootElement.TryGetProperty("isTrial", out var trialEl) && trialEl.GetBoolean();
                var lastChecked = doc.RootElement.GetProperty("lastCheckedAt").GetString() ?? "";
                var msg = doc.RootElement.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";

                var vf = DateTime.Parse(validFrom);
                var vt = DateTime.Parse(validTo);
                // An empty lastCheckedAt falls back to local now. The date strings are parsed with
                // the current culture.
                var lc = string.IsNullOrWhiteSpace(lastChecked) ? DateTime.Now : DateTime.Parse(lastChecked);

                await _licenseRepo.EnsureDefaultLicenseAsync();
                var license = await _licenseRepo.GetCurrentLicenseAsync();
                if (license == null)
                {
                    return (true, false, "Local license row not found.");
                }

                license.ValidFromDate = vf.Date;
                license.ValidToDate = vt.Date;
                // An inactive server answer marks the local licence expired, which makes
                // LicenseService reject it. The LastCheckedDate written here is what its 14-day
                // re-check reads, and TrialDays is reset to 14 on every sync.
                license.IsTrialExpired = !isActive;
                license.LastCheckedDate = lc;
                license.TrialDays = 14;

                await _licenseRepo.UpdateLicenseAsync(license);

                return (true, true, msg);
            }
            catch
            {
                // Any parsing or database error is reported as an invalid response with Synced
                // false.
                return (true, false, "Invalid response from license server.");
            }
        }
    }
}
