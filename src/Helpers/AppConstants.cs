namespace BillingApp.Helpers;

/// <summary>Fixed settings for the distributed POS build (not user-editable in shop).</summary>
public static class AppConstants
{
    /// <summary>
    /// All server calls build on this base address, and shops cannot change it.
    /// </summary>
    public const string DorreviaApiBaseUrl = "https://pos-vendor.example/SmartPOSAPI";

    public const string SupportPhoneDisplay = "+91 90000 00000";
    /// <summary>
    /// This must hold the same number as SupportPhoneDisplay, written as digits only with no plus
    /// sign or spaces.
    /// </summary>
    public const string SupportPhoneDigits = "919000000000";

    /// <summary>Category slug for this distribution.</summary>
    public const string DefaultCatalogCategorySlug = "demo-corner-store";
}
