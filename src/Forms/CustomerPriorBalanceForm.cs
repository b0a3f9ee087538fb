/*
 * Builds its layout in code: a heading with the amount owed, a two-decimal input capped at that
 * amount, and OK and Skip buttons. The input is copied to RepaymentAmount only when OK is clicked,
 * so Skip or closing leaves it at 0.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>
    /// Shown when a customer with earlier dues is picked for a bill: asks how much of those dues is
    /// paid with this bill. OK leaves the amount in RepaymentAmount.
    /// </summary>
    public class CustomerPriorBalanceForm : Form
    {
        private readonly NumericUpDown _numRepay = new() { DecimalPlaces = 2, Width = 160, ThousandsSeparator = true };

        /// <summary>The part of the earlier dues paid now, 0 up to the amount due.</summary>
        public decimal RepaymentAmount { get; private set; }

        public CustomerPriorBalanceForm(decimal amountDue)
        {
            Text = "Previous balance";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(400, 170);
            UITheme.ApplyForm(this);

            // A negative amount due caps the input at 0, so only zero can then be entered.
            _numRepay.Maximum = Math.Max(0m, amountDue);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2 };
            var lblDue = new Label
            {
                Text = $"This customer owes ₹{amountDue:N2} from earlier bills.",
                AutoSize = true,
                Font = UITheme.HeaderFont
            };
            // Cells fill left to right across two columns, so the heading spans both and the
            // caption and input share the next row.
            layout.Controls.Add(lblDue);
            layout.SetColumnSpan(lblDue, 2);
            layout.Controls.Add(new Label { Text = "Paid now toward dues", AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(_numRepay);

            var btnOk = new Button { Text = "OK", Width = 100, Height = 32, DialogResult = DialogResult.OK };
            var btnSkip = new Button { Text = "Skip", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
            UITheme.ApplySuccessButton(btnOk);
            UITheme.ApplyStandardButton(btnSkip);
            // With right-to-left flow, Skip (added first) sits rightmost and OK sits to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(btnSkip);
            buttons.Controls.Add(btnOk);
            // An empty label fills the left cell so the buttons land in the right column.
            layout.Controls.Add(new Label());
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = btnOk;
            CancelButton = btnSkip;
            // Enter also raises this through AcceptButton; Escape goes through Skip and leaves the
            // amount at 0.
            btnOk.Click += (_, _) => RepaymentAmount = _numRepay.Value;
            // Selecting all the text on show lets typing replace the starting 0.
            Shown += (_, _) => _numRepay.Select(0, _numRepay.Text.Length);
        }
    }
}
