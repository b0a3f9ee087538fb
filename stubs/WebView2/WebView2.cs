// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms / .Core). The real
// control needs the Windows-only Edge WebView2 runtime, which this machine lacks; this one renders
// no web page, it shows the address it was sent to in a read-only text box. Only the members
// WhatsAppWebDialog uses exist.
namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox _address = new()
        {
            Dock = DockStyle.Top,
            ReadOnly = true,
            Multiline = true,
            Height = 64,
            Font = new Font("Segoe UI", 10f)
        };

        private Uri? _source;

        public WebView2()
        {
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "(WebView2 stand-in: no browser runtime here; the page above is not loaded.)",
                TextAlign = ContentAlignment.MiddleCenter
            });
            Controls.Add(_address);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => Task.CompletedTask;

        /// <summary>The address the control was sent to; shown in its text box.</summary>
        public Uri? Source
        {
            get => _source;
            set
            {
                _source = value;
                _address.Text = value?.OriginalString ?? "";
            }
        }
    }
}
