using System.Text.RegularExpressions;

namespace BillingApp.Security;

internal static partial class RegexValidationRegistry
{
    /// <summary>
    /// Matches "P" followed by one or more digits, culture-invariant.
    /// </summary>
    [GeneratedRegex(@"^P\d+$", RegexOptions.CultureInvariant)]
    internal static partial Regex GstRegistrationCategory();
}
