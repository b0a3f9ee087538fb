namespace BillingApp.Helpers;

/// <summary>Fixed settings for the distributed POS build (not user-editable in shop).</summary>
public static class AppConstants
{
    /// <summary>
    /// All server calls build on this base address, and shops cannot change it.
    /// </summary>
    public const string DorreviaApiBaseUrl = "https://pos-vendor.example/SmartPOSAPI";

    /// <summary>
    /// The portal base URL to call: the environment variable BILLINGAPP_PORTAL_URL when it is set
    /// (for example the local stand-in stubs/portal_stub.py), else the fixed URL given.
    /// </summary>
    public static string PortalUrl(string fixedUrl) =>
        Environment.GetEnvironmentVariable("BILLINGAPP_PORTAL_URL") is { } url && !string.IsNullOrWhiteSpace(url) ? url.Trim() : fixedUrl;

    public const string SupportPhoneDisplay = "+91 90000 00000";
    /// <summary>
    /// This must hold the same number as SupportPhoneDisplay, written as digits only with no plus
    /// sign or spaces.
    /// </summary>
    public const string SupportPhoneDigits = "919000000000";

    /// <summary>Category slug for this distribution.</summary>
    public const string DefaultCatalogCategorySlug = "demo-corner-store";

    /// <summary>AppSettings keys.</summary>
    public const string KeyDorreviaLicenseKey = "DorreviaLicenseKey";
    public const string KeyDorreviaApiSecret = "DorreviaApiSecret";
    public const string KeyCatalogSyncDirection = "CatalogSyncDirection";
    public const string KeyCatalogLastSyncUtc = "CatalogLastSyncUtc";
    /// <summary>Last answer of the server's replace-catalog permission, for offline use.</summary>
    public const string KeyAllowReplaceServerCatalog = "AllowReplaceServerCatalog";

    /// <summary>Catalog sync paths under <see cref="DorreviaApiBaseUrl"/>.</summary>
    public const string EndpointGetInstallationSyncOptionsPath = "/sync/get_installation_sync_options.php";
    public const string EndpointGetCatalogChangesPath = "/sync/get_catalog_changes.php";
    public const string EndpointUploadCatalogPath = "/sync/upload_catalog.php";
    public const string EndpointPurgeTenantCatalogPath = "/sync/purge_tenant_catalog.php";

    /// <summary>Request headers that carry the installation's credentials.</summary>
    public const string HeaderAppLicense = "X-Dorrevia-License";
    public const string HeaderAppSecret = "X-Dorrevia-Secret";
    public const string HeaderAppMachineId = "X-Dorrevia-Machine-Id";
}
