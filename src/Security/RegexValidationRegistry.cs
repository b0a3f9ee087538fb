/*
 * Shares one regex instance that matches a capital P followed only by digits, such as P1024.
 */
using System.Text.RegularExpressions;

namespace BillingApp.Security;

internal static partial class RegexValidationRegistry
{
    private static readonly Regex GeneratedBarcodeRegex = new(@"^P\d+$", RegexOptions.CultureInvariant);
    internal static Regex GeneratedBarcode() => GeneratedBarcodeRegex;
}
