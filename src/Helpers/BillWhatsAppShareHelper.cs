using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>Registers a saved bill with the portal and builds the customer's view link.</summary>
public static class BillWhatsAppShareHelper
{
    /// <summary>
    /// Returns (ok, link, error): the link is {api}/bills/view.php?token=... on success; with no
    /// licence key or API secret set, or when the portal refuses, ok is false and link is "".
    /// </summary>
    public static async Task<(bool ok, string link, string error)> TryRegisterAndBuildLinkAsync(
        string invoiceNumber, string? shopName, IReadOnlyDictionary<string, object?> payload)
    {
        var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaLicenseKey))?.Trim() ?? "";
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync(AppConstants.KeyDorreviaApiSecret))?.Trim() ?? "";
        if (license.Length == 0 || license == "0" || secret.Length == 0 || secret == "0")
            return (false, "", "License key / API secret not configured.");

        var (ok, error, token) = await DorreviaPosApiClient.RegisterBillAsync(
            AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl), license, secret, invoiceNumber, shopName, payload);
        if (!ok || string.IsNullOrWhiteSpace(token))
            return (false, "", error ?? "The portal returned no bill token.");
        return (true, DorreviaPosApiClient.BuildBillViewUrl(AppConstants.PortalUrl(AppConstants.DorreviaApiBaseUrl), token!), "");
    }
}
