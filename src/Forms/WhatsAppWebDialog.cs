using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

public sealed class WhatsAppWebDialog : Form
{
    private readonly string _url;
    private readonly string _dialogTitle;
    private readonly WebView2 _webView;

    public WhatsAppWebDialog(string url, string? dialogTitle = null)
    {
        _webView = new WebView2 { Dock = DockStyle.Fill };
        _url = url;
        // A null or blank title falls back to "WhatsApp".
        _dialogTitle = string.IsNullOrWhiteSpace(dialogTitle) ? "WhatsApp" : dialogTitle;
        Text = _dialogTitle;
        // Manual placement: the window is positioned in the Shown handler once it is on screen.
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        Width = 900;
        Height = 720;
        MaximizeBox = false;
        MinimizeBox = true;
        UITheme.ApplyForm(this);

        var topBar = new Panel
        {
            Height = 44,
            Dock = DockStyle.Top,
            BackColor = UITheme.PanelBackColor,
            Padding = new Padding(10, 8, 10, 8)
        };

        var label = new Label
        {
            Text = "WhatsApp Web will open here. If needed, scan QR once. Then click Send in WhatsApp.",
            AutoSize = false,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
            ForeColor = Color.FromArgb(70, 70, 70)
        };

        var close = new Button
        {
            Text = "Close",
            Width = 90,
            Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(220, 220, 220)
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => Close();

        topBar.Controls.Add(label);
        topBar.Controls.Add(close);

        // The Fill view is added before the Top bar, so the bar takes its edge first and the view
        // fills the rest.
        Controls.Add(_webView);
        Controls.Add(topBar);

        // Fires only after the window is actually on screen, so Screen.FromControl
        // below returns the monitor the window is on.
        Shown += WhatsAppWebDialog_Shown;

        Load += WhatsAppWebDialog_Load;
        // The browser control is disposed when the form closes.
        FormClosed += (_, _) => _webView.Dispose();
    }

    private void WhatsAppWebDialog_Shown(object? sender, EventArgs e)
    {
        var area = Screen.FromControl(this).WorkingArea;

        // The height never exceeds the screen's working area; the window spans the
        // monitor's full width and is centred vertically.
        int height = Math.Min(Height, Math.Max(480, area.Height - 24));
        // For example, a working area 1040 high gives height min(720, 1016) = 720 and a top offset
        // of (1040 − 720) / 2 = 160.
        Bounds = new Rectangle(area.Left, area.Top + Math.Max(0, (area.Height - height) / 2), area.Width, height);
    }

    private async void WhatsAppWebDialog_Load(object? sender, EventArgs e)
    {
        try
        {
            var userData = GetUserDataFolder();
            Directory.CreateDirectory(userData);
            // A null browser folder uses the installed WebView2 runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            // The environment must be attached before Source is set. Setting Source first would
            // start the control with the default profile and not this folder.
            await _webView.EnsureCoreWebView2Async(env);
            _webView.Source = new Uri(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to load WhatsApp Web inside the app.\n\n" + ex.Message,
                "WhatsApp Web",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
    }

    private static string GetUserDataFolder()
    {
        // Keep a persistent profile so WhatsApp stays logged in.
        // Stored under the current user's LocalAppData.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "BillingApp", "WebView2", "WhatsAppWeb");
    }
}
