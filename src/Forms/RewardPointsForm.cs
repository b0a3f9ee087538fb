/*
 * Shows reward point history entries in the fill grid and each customer's earned, redeemed and
 * balance totals in the right-hand grid. On Load the customer list is fetched once. It fills the
 * customer filter behind an "All customers" entry and is used to look up each customer's reward
 * record for the balance grid, after which the history search runs. The Search button reruns that
 * search with whatever the date, customer and type filters hold, while the balance grid is built
 * only at Load.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// The reward points history filtered by dates, customer and entry type, beside each customer's
    /// points balance.
    /// </summary>
    public class RewardPointsForm : Form
    {
        /// <summary>
        /// The range starts 30 days before the day the form is created, and both ends are sent with
        /// their time part dropped.
        /// </summary>
        private readonly DateTimePicker _dtFrom = new() { Name = "dtFrom", Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today.AddDays(-30) };
        private readonly DateTimePicker _dtTo = new() { Name = "dtTo", Format = DateTimePickerFormat.Short, Width = 110 };
        private readonly ComboBox _cmbCustomer = new() { Name = "cmbCustomer", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, DisplayMember = "Name" };
        /// <summary>
        /// Index 0 means no type filter; any other item is sent as the entry type text.
        /// </summary>
        private readonly ComboBox _cmbType = new() { Name = "cmbType", DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Items = { "All", "Earn", "Redeem" }, SelectedIndex = 0 };
        private readonly DataGridView _gridHistory = NewGrid("gridHistory");
        private readonly DataGridView _gridBalances = NewGrid("gridBalances");

        public RewardPointsForm()
        {
            Text = "Reward Points";
            UITheme.ApplyForm(this);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8) };
            var btnSearch = new Button { Name = "btnSearch", Text = "Search", Width = 90, Height = 28 };
            ManagementScreenTheme.StylePrimaryButton(btnSearch);
            foreach (var (label, input) in new (string, Control)[] { ("From", _dtFrom), ("To", _dtTo), ("Customer", _cmbCustomer), ("Type", _cmbType) })
            {
                top.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(6, 7, 2, 0) });
                top.Controls.Add(input);
            }
            top.Controls.Add(btnSearch);
            _gridBalances.Dock = DockStyle.Right;
            _gridBalances.Width = 420;
            // The fill grid is added first so it is docked last, after the top bar and the
            // 420-pixel balance grid on the right have taken their space.
            Controls.Add(_gridHistory);
            Controls.Add(_gridBalances);
            Controls.Add(top);
            ManagementScreenTheme.Apply(this);

            btnSearch.Click += async (_, _) => await SearchAsync();
            Load += async (_, _) =>
            {
                var customers = await AppServices.CustomerRepository.GetAllAsync();
                _cmbCustomer.Items.Add(new Customer { Name = "All customers" });
                _cmbCustomer.Items.AddRange(customers.ToArray());
                // The placeholder is added and selected before the first search, because
                // SearchAsync casts the selected item to Customer.
                _cmbCustomer.SelectedIndex = 0;
                var balances = new List<object>();
                foreach (var c in customers)
                {
                    var reward = await AppServices.RewardPointsRepository.GetByCustomerIdAsync(c.CustomerId);
                    // Customers with no reward record are left out of the balance grid rather than
                    // shown with zeros.
                    if (reward != null)
                        balances.Add(new { Customer = c.Name, reward.PointsEarned, reward.PointsRedeemed, Balance = reward.PointsBalance });
                }
                _gridBalances.DataSource = balances;
                await SearchAsync();
            };
        }

        private static DataGridView NewGrid(string name) => new()
        {
            Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        private async Task SearchAsync()
        {
            var customer = (Customer)_cmbCustomer.SelectedItem;
            // An item whose CustomerId is not positive, such as the placeholder added in Load with
            // no id set, sends null and so searches all customers.
            var rows = await AppServices.CustomerRewardHistoryRepository.GetFilteredAsync(_dtFrom.Value.Date, _dtTo.Value.Date,
                customer.CustomerId > 0 ? customer.CustomerId : null, _cmbType.SelectedIndex > 0 ? (string)_cmbType.SelectedItem : null);
            // Rows are projected into anonymous objects so the grid's generated columns take these
            // property names as headers; the date becomes fixed dd-MM-yyyy HH:mm text.
            _gridHistory.DataSource = rows.Select(h => new
            {
                Date = h.CreatedDate.ToString("dd-MM-yyyy HH:mm"),
                Customer = h.CustomerName,
                Bill = h.InvoiceNumber,
                Type = h.EntryType,
                Points = h.PointsDelta,
                h.BalanceAfter,
                h.Note
            }).ToList();
        }
    }
}
