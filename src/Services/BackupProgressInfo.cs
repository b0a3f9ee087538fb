/*
 * Holds a progress percentage and stage text, both set only during initialization.
 */
namespace BillingApp.Services;

public sealed class BackupProgressInfo
{
    public int Percent { get; init; }
    public string Stage { get; init; } = "";
}
