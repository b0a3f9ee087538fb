namespace BillingApp;

/// <summary>
/// The start-up settings that newer .NET generates for WinForms programs, written out for
/// .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
