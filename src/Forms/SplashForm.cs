using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>Minimal, professional startup splash.</summary>
    public class SplashForm : Form
    {
        /// <summary>
        /// Timer that closes the splash once; it is stopped in its own tick before Close.
        /// </summary>
        private readonly System.Windows.Forms.Timer _closeTimer;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Width = 520;
            Height = 260;
            ShowInTaskbar = false;
            TopMost = true;

            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            var header = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(0, 120, 215) };
            var title = new Label
            {
                Text = "DorreVia SmartPOS",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                AutoSize = true,
                BackColor = Color.Transparent,
            };
            title.Left = 110;
            title.Top = 24;

            var logo = new PictureBox
            {
                Width = 72,
                Height = 72,
                Left = 24,
                Top = 4,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
            };
            try
            {
                string baseDir = AppPaths.ExecutableDirectory;
                string[] candidates =
                {
                    Path.Combine(baseDir, "dorrevia-logo.png"),
                    Path.Combine(baseDir, "dorrevia-logo.jpg"),
                    Path.Combine(baseDir, "dorrevia-logo.jpeg"),
                    Path.Combine(baseDir, "DorreVia SmartPOS Logo.png"),
                    Path.Combine(baseDir, "DorreVia SmartPOS Logo.jpg"),
                    Path.Combine(baseDir, "DorreVia SmartPOS Logo.jpeg"),
                };
                // FirstOrDefault returns null when no candidate exists, which the check below
                // treats as no logo. The list order sets precedence, so dorrevia-logo.png wins
                // over every other name.
                string? found = candidates.FirstOrDefault(File.Exists);
                if (!string.IsNullOrWhiteSpace(found))
                    logo.Image = Image.FromFile(found);
            }
            catch
            {
                // ignore logo load errors
            }
            header.Controls.Add(logo);
            header.Controls.Add(title);
            // A PictureBox does not dispose its image; this releases the logo file with the splash.
            Disposed += (_, _) => logo.Image?.Dispose();

            // The labels sit in the panel, below the header, so their tops count from the header's
            // bottom edge.
            var sub = new Label
            {
                Text = "Smart billing for modern retail",
                ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                AutoSize = true,
                Left = 28,
                Top = 110 - header.Height
            };

            var loader = new Label
            {
                Text = "Loading, please wait...",
                ForeColor = Color.FromArgb(120, 120, 120),
                Font = new Font("Segoe UI", 10, FontStyle.Italic),
                AutoSize = true
            };
            loader.Left = 28;
            loader.Top = 150 - header.Height;

            var copyright = new Label
            {
                Text = $"© {DateTime.Now.Year} DorreVia SmartPOS",
                ForeColor = Color.FromArgb(160, 160, 160),
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true
            };
            copyright.Left = 28;
            // With the form 260 high and the header 80, this gives 260 - 60 - 80 = 120 inside the
            // panel; the tagline and loader land at 30 and 70.
            copyright.Top = Height - 60 - header.Height;

            panel.Controls.Add(sub);
            panel.Controls.Add(loader);
            panel.Controls.Add(copyright);
            // The fill panel is added before the header, so the header docks to the top first and
            // the panel fills only the space beneath it. Reversing the order would put the panel
            // under the header.
            Controls.Add(panel);
            Controls.Add(header);

            _closeTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // Stopping first keeps the tick from firing again while Close runs.
            _closeTimer.Tick += (_, _) =>
            {
                _closeTimer.Stop();
                Close();
            };

            // Starting on Shown rather than in the constructor counts the 5 seconds from when the
            // splash is actually visible.
            Shown += (_, _) => _closeTimer.Start();
        }
    }
}
