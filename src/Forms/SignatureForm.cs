/*
 * Lets the user pick a signature image, preview it, and write it to the local signature path as
 * PNG, then record that path in app settings. When the form loads, an existing file at that path
 * is read into memory and shown. Loading another file replaces the preview, and Clear empties it.
 * Two image objects are kept in step: _loaded holds the decoded source and the picture box shows a
 * separate Bitmap copy, so both loading a new file and Clear dispose both objects. Save works from
 * the displayed copy, so it is refused while the box is empty.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BillingApp.Services;
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>Authorized signatory image for custom tax invoices.</summary>
    public class SignatureForm : Form
    {
        /// <summary>
        /// Decoded source image. It is null before any load, after Clear, and when the saved file
        /// could not be read.
        /// </summary>
        private Image? _loaded;
        private readonly PictureBox _pic = new();
        private readonly Button _btnLoad = new();
        private readonly Button _btnSave = new();
        private readonly Button _btnClear = new();

        public SignatureForm()
        {
            Text = "Signature image";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(520, 420);
            MinimumSize = new Size(400, 360);
            BackColor = UITheme.FormBackColor;
            UITheme.ApplyForm(this);
            ManagementScreenTheme.Apply(this);

            var main = new Panel
            {
                BackColor = UITheme.PanelBackColor,
                Padding = new Padding(20),
                Location = new Point(20, 16),
                Size = new Size(460, 320),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };

            var hint = new Label
            {
                Text = "Load an image of your signature (PNG or JPG). It is saved on this computer for custom tax invoices.",
                AutoSize = false,
                Size = new Size(420, 44),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            main.Controls.Add(hint);

            _pic.BorderStyle = BorderStyle.FixedSingle;
            _pic.BackColor = Color.White;
            _pic.Location = new Point(20, 56);
            _pic.Size = new Size(420, 160);
            _pic.SizeMode = PictureBoxSizeMode.Zoom;
            main.Controls.Add(_pic);

            _btnLoad.Text = "Load image…";
            _btnLoad.Location = new Point(20, 230);
            _btnLoad.Size = new Size(120, 32);
            _btnSave.Text = "Save";
            _btnSave.Location = new Point(150, 230);
            _btnSave.Size = new Size(100, 32);
            UITheme.ApplySuccessButton(_btnSave);
            _btnClear.Text = "Clear";
            _btnClear.Location = new Point(260, 230);
            _btnClear.Size = new Size(80, 32);

            _btnLoad.Click += BtnLoad_Click;
            _btnSave.Click += BtnSave_Click;
            // Clear only empties memory and the preview; a file already saved at the signature
            // path stays on disk.
            _btnClear.Click += (_, _) =>
            {
                _loaded?.Dispose();
                _loaded = null;
                // The image is detached from the box before it is disposed, so the box never
                // paints a disposed image.
                var shown = _pic.Image;
                _pic.Image = null;
                shown?.Dispose();
            };

            main.Controls.Add(_btnLoad);
            main.Controls.Add(_btnSave);
            main.Controls.Add(_btnClear);
            Controls.Add(main);

            // Reading the saved file waits for Load, so an existing signature is already shown
            // when the form opens.
            Load += (_, _) => TryLoadExisting();
            FormClosed += (_, _) => _loaded?.Dispose();
        }

        private void TryLoadExisting()
        {
            string path = LocalDataPaths.SignaturePath;
            // With no saved file yet, the form opens with an empty preview.
            if (!File.Exists(path)) return;
            // A file that cannot be read or decoded is ignored silently, leaving the preview
            // empty.
            try
            {
                // The displayed image is a Bitmap copy, so _pic.Image and _loaded are separate
                // objects, each needing its own disposal. The file is read into memory, as
                // Image.FromFile would hold it open and Save could not write it again.
                _loaded = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                _pic.Image = new Bitmap(_loaded);
            }
            catch { }
        }

        private void BtnLoad_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
                Title = "Select signature image"
            };
            // Cancelling the dialog leaves the current image and preview untouched.
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The previous image is disposed before replacing it; if the new file fails to
                // load, _loaded still refers to the disposed object while the box keeps its old
                // copy. The old copy is disposed once the new one is shown.
                _loaded?.Dispose();
                _loaded = Image.FromStream(new MemoryStream(File.ReadAllBytes(ofd.FileName)));
                var shown = _pic.Image;
                _pic.Image = new Bitmap(_loaded);
                shown?.Dispose();
            }
            catch (Exception ex)
            {
                // The message carries the exception text, for example when the chosen file is not
                // an image.
                MessageBox.Show("Could not load image: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private async void BtnSave_Click(object? sender, EventArgs e)
        {
            // The box is empty before any load or after Clear, so nothing is written without a
            // displayed image.
            if (_pic.Image == null)
            {
                MessageBox.Show("Load an image first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Creates the folder on first save and does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LocalDataPaths.SignaturePath)!);
                // The displayed Bitmap copy is encoded as PNG whatever the source format. A JPG,
                // BMP or GIF pick is therefore stored as PNG under the same path each time,
                // replacing any earlier signature.
                _pic.Image.Save(LocalDataPaths.SignaturePath, System.Drawing.Imaging.ImageFormat.Png);
                // The setting is written only after the file exists. The await runs inside the
                // try, so a failure here reaches the same warning message.
                await AppServices.AppSettingsRepository.SetValueAsync("SignatureImagePath", LocalDataPaths.SignaturePath);
                MessageBox.Show("Signature saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
