namespace BillingApp.Helpers;

/// <summary>Images the shop saves for its bills, kept in LocalData beside the program.</summary>
public static class LocalDataPaths
{
    public static string Folder => Path.Combine(AppPaths.ExecutableDirectory, "LocalData");
    public static string SignaturePath => Path.Combine(Folder, "signature.png");
    public static string ShopLogoPath => Path.Combine(Folder, "shop_logo.png");
    public static string ShopQrCodePath => Path.Combine(Folder, "shop_qr.png");
}
