/*
 * Lists the saved day closings in a read-only grid and opens today's closing dialog from the same
 * window. Rows are fetched from the day closing service in three cases: when the form loads, when
 * Refresh is clicked, and after the closing dialog is dismissed. Because of the last case, a
 * closing saved in that dialog appears without a manual refresh. Each fetch replaces the grid's
 * data source with a freshly projected list.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>The saved day closings, newest first, and today's closing.</summary>
    public class DayClosingReportForm : Form
    {
        /// <summary>
        /// The signed-in user, handed on to the closing dialog.
        /// </summary>
        private readonly User _user;
        private readonly DataGridView _grid = new()
        {
            Name = "gridClosings", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        public DayClosingReportForm(User user)
        {
            _user = user;
            Text = "Day Closing Report";
            UITheme.ApplyForm(this);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8) };
            var btnToday = new Button { Name = "btnToday", Text = "Today's closing", AutoSize = true, Height = 30 };
            var btnRefresh = new Button { Name = "btnRefresh", Text = "Refresh", AutoSize = true, Height = 30 };
            ManagementScreenTheme.StylePrimaryButton(btnToday);
            ManagementScreenTheme.StyleSecondaryButton(btnRefresh);
            top.Controls.Add(btnToday);
            top.Controls.Add(btnRefresh);
            // The Fill grid is added before the Top panel so that the panel claims its strip first
            // and the grid fills the space that remains.
            Controls.Add(_grid);
            Controls.Add(top);
            ManagementScreenTheme.Apply(this);

            btnToday.Click += async (_, _) =>
            {
                // isSignOutFlow is false here. ShowDialog blocks until the dialog closes, so the
                // reload below runs only after the user is done with it.
                using (var frm = new DayClosingForm(_user, isSignOutFlow: false))
                    frm.ShowDialog(this);
                await LoadRowsAsync();
            };
            btnRefresh.Click += async (_, _) => await LoadRowsAsync();
            Load += async (_, _) => await LoadRowsAsync();
        }

        /// <summary>
        /// Rows keep the order in which the service returns them.
        /// </summary>
        private async Task LoadRowsAsync()
        {
            var rows = await AppServices.DayClosingService.GetReportRowsAsync();
            // The anonymous property names become the column headers (CashDifference shows as
            // "Difference"), and both dates are turned into display text. ToList is needed because
            // DataGridView binds to an IList, not to a lazy Select sequence.
            _grid.DataSource = rows.Select(c => new
            {
                Date = c.BusinessDate.ToString("dd-MM-yyyy"),
                Opening = c.OpeningBalance,
                c.TotalSales,
                Cash = c.CashSales,
                Card = c.CardSales,
                Upi = c.UpiSales,
                Credit = c.CreditSales,
                Bills = c.TotalBills,
                c.CashInHand,
                c.ExpectedCash,
                Difference = c.CashDifference,
                Notes = c.ClosingNotes,
                ClosedBy = c.ClosedByUsername,
                ClosedAt = c.ClosedAt.ToString("dd-MM-yyyy HH:mm")
            }).ToList();
        }
    }
}
