namespace BillingApp.Helpers;

/// <summary>
/// Paths relative to the shipped executable, not the process working directory, so shortcuts
/// and mixed launch folders still see the same files next to the .exe.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Folder of the deployed application: uses <see cref="Environment.ProcessPath"/> when it is the running app,
    /// otherwise <see cref="AppContext.BaseDirectory"/> (e.g. during <c>dotnet run</c> the host is <c>dotnet.exe</c>).
    /// </summary>
    public static string ExecutableDirectory
    {
        get
        {
            // Trailing separators are trimmed so both returned paths have the same form.
            var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            try
            {
                var processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    // Under dotnet.exe or Mono the process path points at the host, not the app,
                    // so the base directory is used.
                    if (Path.GetFileName(processPath).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                        || Type.GetType("Mono.Runtime") != null)
                    {
                        return baseDir;
                    }

                    var processDir = Path.GetDirectoryName(processPath);
                    if (!string.IsNullOrWhiteSpace(processDir))
                    {
                        return processDir;
                    }
                }
            }
            catch
            {
            }

            return baseDir;
        }
    }
}
