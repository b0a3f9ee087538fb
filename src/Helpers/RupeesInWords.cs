namespace BillingApp.Helpers;

/// <summary>An amount in Indian English words (lakh, crore), as printed on the tax invoice.</summary>
public static class RupeesInWords
{
    private static readonly string[] Ones =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    };

    private static readonly string[] Tens =
        { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    /// <summary>
    /// E.g. 1234.50 gives "Rupees One Thousand Two Hundred Thirty Four and Fifty Paise Only";
    /// the amount is rounded to the paisa and a negative amount is written as its size.
    /// </summary>
    public static string Format(decimal amount)
    {
        var abs = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var rupees = (long)Math.Floor(abs);
        var paise = (int)((abs - rupees) * 100m);
        var text = "Rupees " + Words(rupees);
        if (paise > 0)
            text += " and " + Words(paise) + " Paise";
        return text + " Only";
    }

    private static string Words(long n)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
        if (n < 1000) return Part(n, 100, "Hundred");
        if (n < 100_000) return Part(n, 1000, "Thousand");
        if (n < 10_000_000) return Part(n, 100_000, "Lakh");
        return Part(n, 10_000_000, "Crore");
    }

    private static string Part(long n, long unit, string name) =>
        Words(n / unit) + " " + name + (n % unit > 0 ? " " + Words(n % unit) : "");
}
