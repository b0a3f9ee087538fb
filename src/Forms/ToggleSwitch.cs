/*
 * Draws a pill-shaped on/off switch with a sliding white knob and optional text to its right,
 * sizing the track and knob from the control's height. A left click or the Space key flips
 * Checked, and the setter raises CheckedChanged and repaints only when the value actually changes.
 * The background is filled with the parent's colour so the rounded track's corners blend into
 * whatever the switch sits on. Fill colours can be changed through OnColor and OffColor, while the
 * border colours are fixed fields.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BillingApp.Forms
{
    /// <summary>Simple on/off control.</summary>
    public class ToggleSwitch : Control
    {
        /// <summary>
        /// Backing value; it starts unchecked, matching the DefaultValue(false) attribute.
        /// </summary>
        private bool _checked;
        private Color onColor = Color.FromArgb(40, 167, 69);
        private Color offColor = Color.FromArgb(108, 117, 125);
        private Color onBorderColor = Color.FromArgb(40, 167, 69);
        private Color offBorderColor = Color.FromArgb(108, 117, 125);

        public ToggleSwitch()
        {
            DoubleBuffered = true;
            // UserPaint with double buffering avoids flicker. Selectable and TabStop let the
            // control take focus so Space reaches OnKeyDown. ResizeRedraw repaints on resize
            // because track and knob follow Height and the text area follows Width.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            MinimumSize = new Size(48, 24);
            Height = 32;
            Width = 200;
        }

        [Browsable(true)]
        [DefaultValue(false)]
        public bool Checked
        {
            get => _checked;
            set
            {
                // Assigning the current value does nothing, so a handler that sets the same value
                // raises no second event.
                if (_checked == value)
                    return;
                _checked = value;
                OnCheckedChanged(EventArgs.Empty);
                Invalidate();
            }
        }

        public event EventHandler? CheckedChanged;

        protected virtual void OnCheckedChanged(EventArgs e) => CheckedChanged?.Invoke(this, e);

        /// <summary>
        /// Hidden keeps the designer from writing the colour into generated code. Setting it only
        /// repaints and leaves the border colour unchanged.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color OnColor { get => onColor; set { onColor = value; Invalidate(); } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color OffColor { get => offColor; set { offColor = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            if (Parent != null)
            {
                using var parentBrush = new SolidBrush(Parent.BackColor);
                pevent.Graphics.FillRectangle(parentBrush, ClientRectangle);
            }
            else
                base.OnPaintBackground(pevent);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Worked example at the default height 32: trackH = 26, so the track is 52 x 26 at y =
            // 3. The knob is 22 x 22 at y = 5, at x = 28 when on or x = 2 when off. Text starts at
            // x = 62 with 200 - 62 - 4 = 134 px of width. At the 24 px minimum height, trackH is
            // floored to 18.
            int trackH = Math.Max(18, Height - 6);
            int trackW = trackH * 2;
            var trackRect = new Rectangle(0, (Height - trackH) / 2, trackW, trackH);
            Color borderColor = _checked ? onBorderColor : offBorderColor;
            Color fillColor = _checked ? onColor : offColor;

            using (GraphicsPath track = GetRoundRectangle(trackRect, trackH / 2))
            using (var fillBrush = new SolidBrush(fillColor))
            using (var borderPen = new Pen(borderColor, 1.5f))
            {
                g.FillPath(fillBrush, track);
                g.DrawPath(borderPen, track);
            }

            int knobSize = Math.Max(10, trackH - 4);
            var knobRect = new Rectangle(
                _checked ? trackRect.Right - knobSize - 2 : trackRect.Left + 2,
                trackRect.Y + (trackH - knobSize) / 2,
                knobSize,
                knobSize);
            using (GraphicsPath knob = GetRoundRectangle(knobRect, knobSize / 2))
            using (var knobBrush = new SolidBrush(Color.White))
                g.FillPath(knobBrush, knob);

            if (!string.IsNullOrEmpty(Text))
            {
                int textX = trackRect.Right + 10;
                // Math.Max keeps the text rectangle at least 1 px wide when the control is
                // narrower than the track plus its margin.
                var textRect = new Rectangle(textX, 0, Math.Max(1, Width - textX - 4), Height);
                using var brush = new SolidBrush(ForeColor);
                using var format = new StringFormat
                {
                    LineAlignment = StringAlignment.Center,
                    Alignment = StringAlignment.Near,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.LineLimit
                };
                g.DrawString(Text, Font, brush, textRect, format);
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter-circle arcs, one per corner, clockwise from
        /// top-left. With the radius at half the height, as both callers pass, the ends become
        /// semicircles and a square rectangle becomes a circle.
        /// </summary>
        private static GraphicsPath GetRoundRectangle(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only left clicks toggle; other buttons reach the base handler without changing
            // state.
            if (e.Button == MouseButtons.Left)
                Checked = !Checked;
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                Checked = !_checked;
                // Marking the key handled stops further processing of the Space press after it has
                // toggled the switch.
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
    }
}
