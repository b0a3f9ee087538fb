using System.Diagnostics;

namespace BillingApp.Reports;

/// <summary>
/// Hands raw printer-language bytes (TSPL for label printers) to a named printer through the
/// system spooler, here CUPS: `lp -d printer -o raw`, unchanged by any driver.
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>True when the spooler accepted the job.</summary>
    public static bool SendBytesToPrinter(string printerName, byte[] bytes, string documentName)
    {
        try
        {
            var psi = new ProcessStartInfo("lp", $"-d \"{printerName}\" -t \"{documentName}\" -o raw")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var lp = Process.Start(psi)!;
            lp.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            lp.StandardInput.Close();
            lp.WaitForExit(30000);
            return lp.HasExited && lp.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
