using System.Globalization;

namespace BillingApp.Helpers;

/// <summary>Catalog sync times: UTC text in the form yyyy-MM-dd HH:mm:ss.</summary>
public static class SyncTimeHelper
{
    private const string Format = "yyyy-MM-dd HH:mm:ss";
    private const string Epoch = "1970-01-01 00:00:00";

    public static string UtcNowString() => DateTime.UtcNow.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>The latest of the given times that parse; the current UTC time when none does.</summary>
    public static string PickLatestServerTime(params string?[] serverTimes)
    {
        DateTime? latest = null;
        foreach (var t in serverTimes)
        {
            if (TryParse(t, out var dt) && (latest is null || dt > latest))
                latest = dt;
        }
        return latest?.ToString(Format, CultureInfo.InvariantCulture) ?? UtcNowString();
    }

    /// <summary>The stored last sync time as the download's lower bound; the epoch when blank or unreadable.</summary>
    public static string GetDownloadSinceUtc(string? lastSyncUtc) =>
        TryParse(lastSyncUtc, out var dt) ? dt.ToString(Format, CultureInfo.InvariantCulture) : Epoch;

    private static bool TryParse(string? value, out DateTime dt) =>
        DateTime.TryParse(value?.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
}
