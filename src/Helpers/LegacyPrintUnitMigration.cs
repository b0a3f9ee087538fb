using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>
/// Older versions had one flag, PrintUnitOnBill, for showing the unit everywhere on a bill; it is
/// now three settings (billing grid, receipt preview, bill print).
/// </summary>
public static class LegacyPrintUnitMigration
{
    public const string LegacyKey = "PrintUnitOnBill";

    /// <summary>
    /// An old flag set to "1" turns the three settings on once and is then cleared, so later
    /// changes to the three stand. Failures are logged, never thrown: billing loads its settings
    /// right after.
    /// </summary>
    public static async Task TryMigrateFromSingleFlagAsync()
    {
        try
        {
            var repo = AppServices.AppSettingsRepository;
            if (await repo.GetValueAsync(LegacyKey) != "1") return;
            foreach (var key in new[] { "PrintUnitOnBillingGrid", "PrintUnitOnReceiptPreview", "PrintUnitOnBillPrint" })
                await repo.SetValueAsync(key, "1");
            await repo.SetValueAsync(LegacyKey, "0");
        }
        catch (Exception ex)
        {
            Logger.Error("Print-unit setting migration failed", ex);
        }
    }
}
