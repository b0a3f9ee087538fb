using System.Security.Cryptography;
using System.Text;

namespace BillingApp.Helpers;

/// <summary>
/// A stable id for this machine: a hash of the machine's own id file where the system keeps one,
/// else of the machine name, so it is the same on every start.
/// </summary>
public static class MachineIdProvider
{
    private static string? _cached;

    public static string GetMachineId()
    {
        if (_cached != null) return _cached;
        var source = Environment.MachineName;
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path))
            {
                source = File.ReadAllText(path).Trim() + "|" + source;
                break;
            }
        }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        return _cached = BitConverter.ToString(hash, 0, 16).Replace("-", "");
    }
}
