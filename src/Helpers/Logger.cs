namespace BillingApp.Helpers;

/// <summary>
/// Appends timestamped lines to logs/app.log beside the program; logging never throws.
/// </summary>
public static class Logger
{
    private static readonly object Sync = new();

    public static string LogFilePath => Path.Combine(AppPaths.ExecutableDirectory, "logs", "app.log");

    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    public static void Warning(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written must not break the caller.
        }
    }
}
