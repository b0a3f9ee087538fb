using BillingApp.Forms;

namespace BillingApp.Helpers;

/// <summary>Opens WhatsApp Web inside the app on a chat with the message typed in.</summary>
public static class WhatsAppWebSender
{
    /// <summary>
    /// Digits only; a bare 10-digit number gets India's 91, as the SMS send does. The user presses
    /// Send in WhatsApp; this waits until the dialog is closed.
    /// </summary>
    public static void ShowWhatsAppWeb(IWin32Window? owner, string phone, string text)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 10)
            digits = "91" + digits;
        var url = $"https://web.whatsapp.com/send?phone={digits}&text={Uri.EscapeDataString(text ?? "")}";
        using var dlg = new WhatsAppWebDialog(url, "WhatsApp – " + digits);
        dlg.ShowDialog(owner);
    }
}
