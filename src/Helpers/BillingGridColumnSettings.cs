/*
 * Keeps the billing grid's column widths in app settings, one integer setting per entry in
 * Columns. LoadWidthsAsync reads every entry through AppServices.AppSettingsRepository,
 * SaveWidthsAsync writes every entry back, and RestoreSavedWidths loads the widths and applies
 * them to a live DataGridView. Stored values are clamped to 30–500 on both load and save. The two
 * Notify methods raise static events so other open forms can react after widths are applied.
 */
using System.Globalization;
using System.Text.Json;
using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>Billing form shows stock only when <c>ShowStockInBillingGrid</c> is "1" (default). Keys <c>BillingColWidth_{ColumnKey}</c> store pixel widths.</summary>
public static class BillingGridColumnSettings
{
    /// <summary>AppSettings key for whether the billing grid includes the stock column.</summary>
    public const string ShowStockSettingKey = "ShowStockInBillingGrid";

    /// <summary>Raised after the user applies column widths from <em>Billing Grid Columns</em> (in-process only).</summary>
    public static event EventHandler? WidthsChangedFromBilling;

    /// <summary>Raised after the user applies column widths from <em>Settings</em> (in-process only).</summary>
    public static event EventHandler? WidthsChangedFromSettings;

    /// <summary>
    /// The sender is null because the event is static; nothing happens when there are no
    /// subscribers.
    /// </summary>
    internal static void NotifyWidthsChangedFromBilling() => WidthsChangedFromBilling?.Invoke(null, EventArgs.Empty);

    internal static void NotifyWidthsChangedFromSettings() => WidthsChangedFromSettings?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Key must match the grid column's name, because RestoreSavedWidths looks columns up by it and
    /// the width dictionaries use it.
    /// </summary>
    public sealed class ColumnSpec
    {
        public required string Key { get; init; }
        public required string DisplayName { get; init; }
        public required string SettingKey { get; init; }
        public int DefaultWidth { get; init; }
        public int DefaultMinWidth { get; init; }
    }

    /// <summary>
    /// Keys must be unique: LoadWidthsAsync stores results by Key, so a duplicate would overwrite
    /// an earlier entry. Load and save both walk this array in order.
    /// </summary>
    public static readonly ColumnSpec[] Columns =
    [
        new() { Key = "ProductName", DisplayName = "Product Name", SettingKey = "BillingColWidth_ProductName", DefaultWidth = 150, DefaultMinWidth = 80 },
        new() { Key = "Stock", DisplayName = "Stock", SettingKey = "BillingColWidth_Stock", DefaultWidth = 48, DefaultMinWidth = 40 },
        new() { Key = "Unit", DisplayName = "Unit", SettingKey = "BillingColWidth_Unit", DefaultWidth = 44, DefaultMinWidth = 36 },
        new() { Key = "PurchasePrice", DisplayName = "Purchase Price (PP)", SettingKey = "BillingColWidth_PurchasePrice", DefaultWidth = 56, DefaultMinWidth = 48 },
        new() { Key = "MRP", DisplayName = "MRP", SettingKey = "BillingColWidth_MRP", DefaultWidth = 50, DefaultMinWidth = 44 },
        new() { Key = "GstCgstPct", DisplayName = "CGST %", SettingKey = "BillingColWidth_GstCgstPct", DefaultWidth = 42, DefaultMinWidth = 38 },
        new() { Key = "GstSgstPct", DisplayName = "SGST %", SettingKey = "BillingColWidth_GstSgstPct", DefaultWidth = 42, DefaultMinWidth = 38 },
        new() { Key = "HsnCode", DisplayName = "HSN", SettingKey = "BillingColWidth_HsnCode", DefaultWidth = 58, DefaultMinWidth = 48 },
        new() { Key = "Sp", DisplayName = "SP (special price)", SettingKey = "BillingColWidth_Sp", DefaultWidth = 132, DefaultMinWidth = 100 },
        new() { Key = "Qty", DisplayName = "Qty", SettingKey = "BillingColWidth_Qty", DefaultWidth = 48, DefaultMinWidth = 40 },
        new() { Key = "Total", DisplayName = "Total", SettingKey = "BillingColWidth_Total", DefaultWidth = 56, DefaultMinWidth = 48 },
        new() { Key = "Act", DisplayName = "Actions", SettingKey = "BillingColWidth_Act", DefaultWidth = 68, DefaultMinWidth = 60 },
    ];

    public static async Task<Dictionary<string, int>> LoadWidthsAsync()
    {
        // Ordinal comparison makes keys case-sensitive, so "qty" would not match "Qty".
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var spec in Columns)
        {
            // Reads run one after another, one awaited call per column.
            var raw = await AppServices.AppSettingsRepository.GetValueAsync(spec.SettingKey);
            // Examples: "200" gives 200, "1000" gives 500 and "10" gives 30. Null, empty or
            // non-numeric text gives the spec default, which is used unclamped.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var w))
            {
                result[spec.Key] = Math.Clamp(w, 30, 500);
            }
            else
            {
                result[spec.Key] = spec.DefaultWidth;
            }
        }

        return result;
    }

    public static async Task SaveWidthsAsync(IReadOnlyDictionary<string, int> widths)
    {
        foreach (var spec in Columns)
        {
            // Keys missing from the dictionary are saved as the default, so every setting key is
            // written. A width of 20 is stored as "30".
            var w = widths.TryGetValue(spec.Key, out var v) ? v : spec.DefaultWidth;
            await AppServices.AppSettingsRepository.SetValueAsync(
                spec.SettingKey,
                Math.Clamp(w, 30, 500).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Sets the saved width on each of the grid's columns listed above.</summary>
    public static async Task RestoreSavedWidths(DataGridView grid)
    {
        var widths = await LoadWidthsAsync();
        // The grid may have been disposed while the load was awaited, so the method stops before
        // it touches any columns.
        if (grid.IsDisposed) return;
        foreach (var spec in Columns)
        {
            // Columns the grid lacks are skipped. The indexer below cannot throw, because
            // LoadWidthsAsync fills every Key.
            if (grid.Columns[spec.Key] is { } column)
                column.Width = Math.Max(column.MinimumWidth, widths[spec.Key]);
        }
    }

    /// <summary>
    /// No clamping happens here: values are returned as found, an unknown key gives 60, and a known
    /// key absent from widths gives its DefaultWidth.
    /// </summary>
    public static int GetWidth(IReadOnlyDictionary<string, int> widths, string columnKey)
    {
        var spec = Columns.FirstOrDefault(c => c.Key == columnKey);
        if (spec is null)
        {
            return 60;
        }

        return widths.TryGetValue(columnKey, out var w) ? w : spec.DefaultWidth;
    }
}
