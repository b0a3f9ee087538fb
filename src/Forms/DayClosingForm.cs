/*
 * Builds today's closing record from three sources: the service's sales summary, opening balance
 * and any saved closing; the denomination counts; and the notes. Every edit to a count or to the
 * opening balance runs ShowCash. ShowCash calls ReadInputs to copy all inputs and the summary into
 * _closing, then recomputes cash in hand, expected cash (opening plus cash sales) and their
 * difference. Save stays disabled until loading finishes; it then passes _closing, the user id and
 * the edit reason to the service and keeps the closing it returns. In the sign-out flow a
 * successful save closes the window; otherwise the window stays open for later edits.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// Today's closing: the day's sales by payment bucket, the opening balance, the counted notes
    /// with cash in hand, expected cash and difference, and notes. A saved closing is edited with a
    /// reason. In the sign-out flow the user saves, signs out without saving, or stays signed in
    /// (<see cref="SkipSignOut"/>).
    /// </summary>
    public class DayClosingForm : Form
    {
        /// <summary>
        /// Pairs each note value with accessors for its count field on DayClosing, so loading,
        /// reading and building the boxes all loop over one list. _txtCounts[i] always belongs to
        /// NoteCounts[i].
        /// </summary>
        private static readonly (int Note, Func<DayClosing, int> Get, Action<DayClosing, int> Set)[] NoteCounts =
        {
            (500, c => c.Count500, (c, v) => c.Count500 = v), (200, c => c.Count200, (c, v) => c.Count200 = v),
            (100, c => c.Count100, (c, v) => c.Count100 = v), (50, c => c.Count50, (c, v) => c.Count50 = v),
            (20, c => c.Count20, (c, v) => c.Count20 = v), (10, c => c.Count10, (c, v) => c.Count10 = v),
            (5, c => c.Count5, (c, v) => c.Count5 = v), (2, c => c.Count2, (c, v) => c.Count2 = v),
            (1, c => c.Count1, (c, v) => c.Count1 = v)
        };

        private readonly User _user;
        private readonly bool _isSignOutFlow;
        /// <summary>
        /// Starts as a blank closing for today. LoadClosingAsync replaces it with the saved closing
        /// when one comes back, and each successful save replaces it with the service's result.
        /// </summary>
        private DayClosing _closing = new() { BusinessDate = DateTime.Today };
        private DayClosingSalesSummary _summary = new();
        private readonly TableLayoutPanel _left = new() { ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(14) };
        private readonly TableLayoutPanel _right = new() { ColumnCount = 2, Dock = DockStyle.Right, Width = 220, Padding = new Padding(14) };
        private readonly Label _lblSales = new() { Name = "lblSales", AutoSize = true };
        private readonly TextBox _txtOpening = new() { Name = "txtOpening", Width = 130 };
        private readonly TextBox[] _txtCounts = NoteCounts.Select(n => new TextBox { Name = "txt" + n.Note, Width = 80 }).ToArray();
        private readonly Label _lblCash = new() { Name = "lblCash", AutoSize = true, Font = UITheme.HeaderFont };
        private readonly TextBox _txtNotes = new() { Name = "txtNotes", Multiline = true, Width = 260, Height = 54 };
        private readonly TextBox _txtReason = new() { Name = "txtEditReason", Width = 260, Enabled = false };
        private readonly Label _lblStatus = new() { Name = "lblStatus", AutoSize = true, MaximumSize = new Size(420, 0) };
        /// <summary>
        /// Save stays disabled until LoadClosingAsync has set the summary and any saved closing, so
        /// it cannot send a closing with an empty summary.
        /// </summary>
        private readonly Button _btnSave = new() { Name = "btnSave", Text = "Save", Width = 110, Height = 32, Enabled = false };

        /// <summary>Set when the user chose to stay signed in.</summary>
        public bool SkipSignOut { get; private set; }

        /// <summary>Set once a closing was saved from this window.</summary>
        public bool SavedSuccessfully { get; private set; }

        public DayClosingForm(User user, bool isSignOutFlow)
        {
            _user = user;
            _isSignOutFlow = isSignOutFlow;
            Text = "Day Closing – " + DateTime.Today.ToString("dd MMM yyyy");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(760, 500);
            UITheme.ApplyForm(this);

            Place(_left, "Today's sales", _lblSales);
            Place(_left, "Opening balance", _txtOpening);
            Place(_left, "Cash check", _lblCash);
            Place(_left, "Notes", _txtNotes);
            Place(_left, "Reason for edit", _txtReason);
            Place(_left, "", _lblStatus);
            for (int i = 0; i < NoteCounts.Length; i++)
            {
                Place(_right, "₹" + NoteCounts[i].Note + " ×", _txtCounts[i]);
                // Every count change recomputes the cash figures at once.
                _txtCounts[i].TextChanged += (_, _) => ShowCash();
            }
            _txtOpening.TextChanged += (_, _) => ShowCash();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
            if (isSignOutFlow)
            {
                // Both sign-out buttons only close the window. The caller tells the outcomes apart
                // through SkipSignOut and SavedSuccessfully.
                buttons.Controls.Add(MakeButton("btnStay", "Stay signed in", () => { SkipSignOut = true; Close(); }));
                buttons.Controls.Add(MakeButton("btnSignOut", "Sign out without saving", Close));
            }
            else
            {
                buttons.Controls.Add(MakeButton("btnClose", "Close", Close));
            }
            // The panel flows right to left, so Save, added last, sits to the left of the other
            // buttons.
            buttons.Controls.Add(_btnSave);
            UITheme.ApplySuccessButton(_btnSave);
            Controls.Add(_left);
            Controls.Add(_right);
            Controls.Add(buttons);

            _btnSave.Click += async (_, _) => await SaveAsync();
            Load += async (_, _) => await LoadClosingAsync();
        }

        private static void Place(TableLayoutPanel table, string label, Control input)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
            table.Controls.Add(input);
        }

        private Button MakeButton(string name, string text, Action click)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true, Height = 32 };
            UITheme.ApplyStandardButton(button);
            button.Click += (_, _) => click();
            return button;
        }

        private async Task LoadClosingAsync()
        {
            var (summary, opening, existing) = await AppServices.DayClosingService.LoadForDateAsync(DateTime.Today);
            _summary = summary;
            // Each value set below reads every input back into _closing, so the saved closing is
            // taken over only once the inputs show it.
            var loaded = existing ?? _closing;
            // The opening balance comes from the service, not from the saved closing. The format
            // drops trailing zeros, so 1500.50 shows as "1500.5".
            _txtOpening.Text = opening.ToString("0.##");
            for (int i = 0; i < NoteCounts.Length; i++)
                _txtCounts[i].Text = NoteCounts[i].Get(loaded).ToString();
            _txtNotes.Text = loaded.ClosingNotes;
            _closing = loaded;
            // A positive ClosingId marks a closing that is already stored, which is the only case
            // where an edit reason applies.
            _txtReason.Enabled = _closing.ClosingId > 0;
            _lblSales.Text = $"Total ₹ {summary.TotalSales:N2}  ({summary.TotalBills} bills)\nCash ₹ {summary.CashSales:N2}\n"
                + $"Card ₹ {summary.CardSales:N2}\nUPI ₹ {summary.UpiSales:N2}\nCredit ₹ {summary.CreditSales:N2}";
            // Run once more after _closing and the summary are in place, because the TextChanged
            // calls above wrote into the previous object with the previous summary.
            ShowCash();
            _btnSave.Enabled = true;
        }

        /// <summary>Copies the inputs and today's sales into the closing; text that is no number counts as 0.</summary>
        private void ReadInputs()
        {
            for (int i = 0; i < NoteCounts.Length; i++)
                NoteCounts[i].Set(_closing, int.TryParse(_txtCounts[i].Text, out var count) ? count : 0);
            _closing.OpeningBalance = decimal.TryParse(_txtOpening.Text, out var opening) ? opening : 0;
            _closing.ClosingNotes = _txtNotes.Text.Trim();
            // The sales figures always come from the loaded summary, overwriting whatever the
            // closing held.
            _closing.TotalSales = _summary.TotalSales;
            _closing.CashSales = _summary.CashSales;
            _closing.CardSales = _summary.CardSales;
            _closing.UpiSales = _summary.UpiSales;
            _closing.CreditSales = _summary.CreditSales;
            _closing.TotalBills = _summary.TotalBills;
        }

        private void ShowCash()
        {
            ReadInputs();
            // Expected cash is the opening balance plus cash sales. For example, an opening of
            // 1,000 with cash sales of 4,500 expects 5,500, so a count of 5,400 shows a difference
            // of -100.
            var inHand = DayClosingService.CalculateCashInHand(_closing);
            var expected = _closing.OpeningBalance + _closing.CashSales;
            _lblCash.Text = $"Cash in hand ₹ {inHand:N2}\nExpected cash ₹ {expected:N2}\nDifference ₹ {inHand - expected:N2}";
        }

        private async Task SaveAsync()
        {
            // Reads the inputs again so the text as it stands at the click is what gets saved.
            ReadInputs();
            try
            {
                // The service's returned closing is kept, so any later save from this window sends
                // that stored record.
                _closing = await AppServices.DayClosingService.SaveAsync(_closing, _user.UserId, _txtReason.Text);
            }
            catch (Exception ex)
            {
                // On any failure the message appears in the status label, the window stays open
                // and SavedSuccessfully is left unchanged.
                _lblStatus.ForeColor = BillingScreenTheme.DiscountFore;
                _lblStatus.Text = ex.Message;
                return;
            }
            SavedSuccessfully = true;
            if (_isSignOutFlow)
            {
                Close();
                return;
            }
            _lblStatus.ForeColor = BillingScreenTheme.AccentGreenDark;
            _lblStatus.Text = "Saved at " + _closing.ClosedAt.ToString("HH:mm");
            _txtReason.Clear();
            // After a save the closing is stored, so any further save is an edit and the reason
            // box is enabled for it.
            _txtReason.Enabled = true;
        }
    }
}
