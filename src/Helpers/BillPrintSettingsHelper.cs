using BillingApp.Repositories;

namespace BillingApp.Helpers;

/// <summary>Reads bill print toggles from <see cref="IAppSettingsRepository"/>.</summary>
public static class BillPrintSettingsHelper
{
    /// <summary>Canonical key: when not &quot;0&quot;, printed bills show paid and balance.</summary>
    public const string PrintPaidBalanceOnBillKey = "PrintPaidBalanceOnBill";

    /// <summary>Legacy key, read when the canonical key is not set.</summary>
    public const string LegacyPrintDueAmountKey = "PrintDueAmountInBill";

    /// <summary>
    /// The canonical key wins whenever it holds text; the legacy key is checked only when it is
    /// blank.
    /// </summary>
    public static async Task<bool> GetPrintPaidBalanceOnBillAsync(IAppSettingsRepository repo)
    {
        var canonical = await repo.GetValueAsync(PrintPaidBalanceOnBillKey);
        if (!string.IsNullOrWhiteSpace(canonical))
        {
            // Any value but exactly "0" turns the option on, including "false" or "no".
            return canonical != "0";
        }

        var legacy = await repo.GetValueAsync(LegacyPrintDueAmountKey);
        // With neither key set, the option defaults to on.
        return string.IsNullOrWhiteSpace(legacy) || legacy != "0";
    }
}
