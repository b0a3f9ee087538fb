/*
 * Lists customers matching the search box in one grid and the selected customer's due history in a
 * second grid. LoadGridAsync refills _list and the grid from SearchAsync, optionally reselecting
 * an id, and then ShowSelectedAsync puts that customer's due in numDue and loads its history. Add
 * and edit run through CustomerEditForm, and the grid reloads after OK. Setting the due writes the
 * new amount and a history entry with the difference and resulting balance, then reloads so every
 * view shows stored values. Selected maps the current row's hidden CustomerId back to _list.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Customers: search and list, add and edit through <see cref="CustomerEditForm"/>, delete, set the
/// selected customer's amount due (each change logged) and show that customer's due history.
/// </summary>
public class CustomerForm : Form
{
    private readonly DataGridView dgCustomers = new() { Name = "dgCustomers" };
    private readonly DataGridView dgHistory = new() { Name = "dgHistory" };
    /// <summary>
    /// Every text change triggers a full repository search and grid refill.
    /// </summary>
    private readonly TextBox txtSearch = new() { Name = "txtSearch", Location = new Point(82, 20), Width = 240 };
    private readonly Button btnAdd = new() { Name = "btnAdd", Text = "Add", Location = new Point(334, 16), Size = new Size(80, 30) };
    private readonly Button btnEdit = new() { Name = "btnEdit", Text = "Edit", Location = new Point(420, 16), Size = new Size(80, 30) };
    private readonly Button btnDelete = new() { Name = "btnDelete", Text = "Delete", Location = new Point(506, 16), Size = new Size(80, 30) };
    /// <summary>
    /// The box accepts ±9,999,999 with two decimals. ShowSelectedAsync clamps any due outside that
    /// range before showing it.
    /// </summary>
    private readonly NumericUpDown numDue = new() { Name = "numDue", Location = new Point(700, 20), Width = 110, DecimalPlaces = 2, Minimum = -9999999, Maximum = 9999999 };
    private readonly Button btnSetDue = new() { Name = "btnSetDue", Text = "Set due", Location = new Point(818, 16), Size = new Size(90, 30) };
    private readonly Label lblHistory = new() { Name = "lblHistory", Dock = DockStyle.Top, Height = 26, Text = "Due history", TextAlign = ContentAlignment.MiddleLeft, Font = UITheme.HeaderFont };
    private List<Customer> _list = new();

    public CustomerForm()
    {
        Text = "Customers";
        ClientSize = new Size(940, 560);
        StartPosition = FormStartPosition.CenterParent;
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 60 };
        pnlTop.Controls.Add(new Label { Text = "Search :", AutoSize = true, Location = new Point(12, 23) });
        pnlTop.Controls.Add(new Label { Text = "Amount due:", AutoSize = true, Location = new Point(604, 23) });
        pnlTop.Controls.AddRange(new Control[] { txtSearch, btnAdd, btnEdit, btnDelete, numDue, btnSetDue });

        SetupGrid(dgCustomers);
        dgCustomers.Dock = DockStyle.Fill;
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustomerId", Visible = false });
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustName", HeaderText = "Name", FillWeight = 160 });
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phone", HeaderText = "Mobile" });
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "BlockNumber", HeaderText = "Block / Street" });
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "AlternateMobile", HeaderText = "Alternate mobile" });
        dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "AmountDue", HeaderText = "Amount due", FillWeight = 70 });

        SetupGrid(dgHistory);
        dgHistory.Dock = DockStyle.Fill;
        dgHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 80 });
        dgHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "InvoiceNumber", HeaderText = "Bill", FillWeight = 50 });
        dgHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "ChangeAmount", HeaderText = "Change", FillWeight = 60 });
        dgHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "BalanceAfter", HeaderText = "Balance after", FillWeight = 60 });
        dgHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "Note", FillWeight = 180 });
        var pnlHistory = new Panel { Dock = DockStyle.Bottom, Height = 190 };
        pnlHistory.Controls.Add(dgHistory);
        pnlHistory.Controls.Add(lblHistory);

        // The Fill grid is added before the docked panels so that it takes only the space they
        // leave.
        Controls.Add(dgCustomers);
        Controls.Add(pnlHistory);
        Controls.Add(pnlTop);

        UITheme.ApplyForm(this);
        UITheme.ApplySuccessButton(btnAdd);
        UITheme.ApplyPrimaryButton(btnEdit);
        ManagementScreenTheme.StyleDangerButton(btnDelete);
        UITheme.ApplyPrimaryButton(btnSetDue);
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) => await LoadGridAsync(null);
        txtSearch.TextChanged += async (_, _) => await LoadGridAsync(null);
        dgCustomers.SelectionChanged += async (_, _) => await ShowSelectedAsync();
        // A row index of -1 is the header row, and double-clicks there are ignored.
        dgCustomers.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await EditAsync(); };
        btnAdd.Click += async (_, _) => await AddAsync();
        btnEdit.Click += async (_, _) => await EditAsync();
        btnDelete.Click += async (_, _) => await DeleteAsync();
        btnSetDue.Click += async (_, _) => await SetDueAsync();
    }

    private static void SetupGrid(DataGridView grid)
    {
        grid.AllowUserToAddRows = false;
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    private async Task LoadGridAsync(int? selectId)
    {
        _list = await AppServices.CustomerRepository.SearchAsync(txtSearch.Text);
        dgCustomers.Rows.Clear();
        foreach (var c in _list)
        {
            // The due is shown as N2 text for display only. Selected and SetDueAsync take the
            // number from _list, not from this cell.
            var i = dgCustomers.Rows.Add(c.CustomerId, c.Name, c.Phone, c.BlockNumber, c.AlternateMobile, c.AmountDue.ToString("N2"));
            if (c.CustomerId == selectId)
                dgCustomers.CurrentCell = dgCustomers.Rows[i].Cells["CustName"];
        }
        await ShowSelectedAsync();
    }

    private Customer? Selected()
    {
        if (dgCustomers.CurrentRow?.Cells["CustomerId"].Value is not int id) return null;
        return _list.FirstOrDefault(c => c.CustomerId == id);
    }

    /// <summary>Puts the selected customer's due in the box and lists its due history.</summary>
    private async Task ShowSelectedAsync()
    {
        var c = Selected();
        dgHistory.Rows.Clear();
        // The heading is reset before the early return, so clearing the selection also drops the
        // customer's name from it.
        lblHistory.Text = c == null ? "Due history" : "Due history — " + c.DisplayName;
        if (c == null) return;
        // NumericUpDown throws when given a value outside its range, hence the clamp. For example,
        // a due of 12,000,000 is shown as 9,999,999.
        numDue.Value = Math.Min(Math.Max(c.AmountDue, numDue.Minimum), numDue.Maximum);
        var history = await AppServices.CustomerAmountDueHistoryRepository.GetByCustomerIdAsync(c.CustomerId);
        // A later selection may have refilled the grid meanwhile.
        if (Selected()?.CustomerId != c.CustomerId) return;
        // The rows are cleared again because two calls for the same customer can both reach this
        // point after their awaits, and without this the history would be listed twice.
        dgHistory.Rows.Clear();
        foreach (var h in history)
            dgHistory.Rows.Add(h.CreatedDate.ToString("dd-MM-yyyy HH:mm"), h.InvoiceNumber, h.ChangeAmount.ToString("N2"), h.BalanceAfter.ToString("N2"), h.Note);
    }

    private async Task AddAsync()
    {
        // The dialog is disposed when this method ends; SavedCustomer is read before that happens.
        using var dlg = new CustomerEditForm(null);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            await LoadGridAsync(dlg.SavedCustomer?.CustomerId);
    }

    private async Task EditAsync()
    {
        var c = Selected();
        if (c == null) return;
        using var dlg = new CustomerEditForm(c);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            await LoadGridAsync(c.CustomerId);
    }

    private async Task DeleteAsync()
    {
        var c = Selected();
        if (c == null) return;
        if (MessageBox.Show(this, $"Delete customer \"{c.DisplayName}\"?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        await AppServices.CustomerRepository.DeleteAsync(c.CustomerId);
        await LoadGridAsync(null);
    }

    /// <summary>Sets the amount due to the entered value and logs the change.</summary>
    private async Task SetDueAsync()
    {
        var c = Selected();
        if (c == null) return;
        var newDue = numDue.Value;
        // An unchanged value writes nothing and logs no history entry.
        if (newDue == c.AmountDue) return;
        await AppServices.CustomerRepository.UpdateAmountDueAsync(c.CustomerId, newDue);
        // ChangeAmount is measured from the due loaded with _list. For example, moving from 250.00
        // to 100.00 logs -150.00 with BalanceAfter 100.00.
        await AppServices.CustomerAmountDueHistoryRepository.InsertAsync(new CustomerAmountDueHistory
        {
            CustomerId = c.CustomerId,
            ChangeAmount = newDue - c.AmountDue,
            BalanceAfter = newDue,
            Note = "Amount due set by hand",
            CreatedDate = DateTime.Now
        });
        // The reload shows the stored due in the grid and the new entry in the history.
        await LoadGridAsync(c.CustomerId);
    }
}
