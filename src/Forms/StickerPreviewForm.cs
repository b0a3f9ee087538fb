/*
 * Shows a rendered barcode sticker and lets the user choose how many to print, or only view it
 * when printing is not allowed. The sticker printer's renderer builds the preview bitmap once the
 * form is shown, and the bitmap is disposed when the form closes. A copy selector from 1 to 999
 * drives a label showing the total at three stickers per count, and the caller reads Copies after
 * an OK result. With printing off, the Print button is hidden and Enter maps to Close, so the
 * dialog's buttons can only end it as Cancel.
 */
using BillingApp.Reports;
using System;
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>Bitmap preview of a barcode sticker with a count selector for printing.</summary>
    public sealed class StickerPreviewForm : Form
    {
        private readonly BarcodeStickerPayload _payload;
        private readonly bool _allowPrint;
        /// <summary>
        /// Caption beside the copy selector; a null or blank argument falls back to "Count".
        /// </summary>
        private readonly string _countHint;
        /// <summary>
        /// These start as null! and are assigned in the constructor, which is why
        /// RefreshComputedCountLabel still checks them before use.
        /// </summary>
        private PictureBox _pic = null!;
        private NumericUpDown _numCopies = null!;
        private Label _lblComputedCopies = null!;

        /// <summary>Number of stickers to print. Valid only when the dialog closes with OK and printing was allowed.</summary>
        public int Copies => (int)_numCopies.Value;

        public StickerPreviewForm(BarcodeStickerPayload payload, bool allowPrint = true, string countHint = "Count")
        {
            _payload = payload;
            _allowPrint = allowPrint;
            _countHint = string.IsNullOrWhiteSpace(countHint) ? "Count" : countHint;

            Text = "Sticker preview — 3.4 × 2.5 cm";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 520);
            UITheme.ApplyForm(this);

            var lbl = new Label
            {
                Text = "Preview (same as print layout). Use the barcode printer profile set in Settings.",
                AutoSize = false,
                Size = new Size(480, 36),
                Location = new Point(12, 10),
                ForeColor = Color.FromArgb(70, 70, 70)
            };

            _pic = new PictureBox
            {
                Location = new Point(12, 48),
                Size = new Size(496, 360),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };

            var labelCount = new Label
            {
                Text = _countHint,
                AutoSize = false,
                Size = new Size(180, 24),
                Location = new Point(12, 418),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The range 1 to 999 keeps the count above zero and caps the printed total at 2997.
            _numCopies = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 999,
                Value = 1,
                Location = new Point(200, 415),
                Width = 80
            };
            _numCopies.ValueChanged += (_, _) => RefreshComputedCountLabel();

            _lblComputedCopies = new Label
            {
                Text = "",
                AutoSize = false,
                Size = new Size(230, 22),
                Location = new Point(200, 442),
                ForeColor = Color.FromArgb(70, 70, 70),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var btnPrint = new Button
            {
                Text = _allowPrint ? "Print" : "OK",
                Location = new Point(300, 410),
                Size = new Size(110, 36),
                DialogResult = DialogResult.OK,
                Visible = _allowPrint
            };
            UITheme.ApplySuccessButton(btnPrint);

            var btnClose = new Button
            {
                Text = "Close",
                Location = new Point(420, 410),
                Size = new Size(100, 36),
                DialogResult = DialogResult.Cancel
            };
            UITheme.ApplyStandardButton(btnClose);

            Controls.Add(lbl);
            Controls.Add(_pic);
            Controls.Add(labelCount);
            Controls.Add(_numCopies);
            Controls.Add(_lblComputedCopies);
            Controls.Add(btnPrint);
            Controls.Add(btnClose);

            CancelButton = btnClose;
            // With printing off the Print button is hidden, so Enter is routed to Close instead.
            AcceptButton = _allowPrint ? btnPrint : btnClose;

            // Called once directly so the label has text before the first ValueChanged.
            RefreshComputedCountLabel();

            Shown += StickerPreviewForm_Shown;
            FormClosed += StickerPreviewForm_FormClosed;
        }

        private void RefreshComputedCountLabel()
        {
            if (_lblComputedCopies == null || _numCopies == null) return;
            if (!_allowPrint)
            {
                _lblComputedCopies.Text = "Preview only";
                return;
            }
            int stickers = (int)_numCopies.Value;
            // Each count prints three stickers: a value of 4 shows "Will print: 4 x 3 = 12", and
            // the 999 maximum gives 2997.
            int totalStickers = stickers * 3;
            _lblComputedCopies.Text = $"Will print: {stickers} x 3 = {totalStickers}";
        }

        private void StickerPreviewForm_Shown(object? sender, EventArgs e)
        {
            try
            {
                // Rendering waits for Shown so the window appears first. On failure the warning is
                // shown and the box stays empty.
                var bmp = BarcodeStickerPrinter.RenderPreviewBitmap(_payload);
                // The new bitmap is set before the old one is disposed, so the box never holds a
                // disposed image.
                var old = _pic.Image;
                _pic.Image = bmp;
                old?.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not build preview: " + ex.Message, "Preview", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void StickerPreviewForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // The box does not dispose its image, so the rendered bitmap is released here and the
            // reference is cleared.
            _pic.Image?.Dispose();
            _pic.Image = null;
        }
    }
}
