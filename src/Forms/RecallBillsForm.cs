/*
 * Lists held bills fetched from the hold-bill repository in a grid, one row per bill with a hidden
 * id column, and lets the user delete or recall them. The grid is loaded when the form loads and
 * again after every delete, replacing all rows. Recall, by button or double-click, reads the
 * current row's id and fetches that bill. If the bill is found, it is exposed as SelectedHoldBill
 * and the form closes with OK. Close returns Cancel.
 */
using BillingApp.Helpers;
using BillingApp.Services;
using BillingApp.Models;

namespace BillingApp.Forms;

public sealed class RecallBillsForm : Form
{
    private readonly DataGridView _grid = new();
    private readonly Button _btnRecall = new();
    private readonly Button _btnClose = new();

    public HoldBill? SelectedHoldBill { get; private set; }

    public RecallBillsForm()
    {
        Text = "Recall Bills";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 460);
        MinimumSize = new Size(760, 380);
        FormBorderStyle = FormBorderStyle.Sizable;
        BackColor = BillingScreenTheme.ContentBack;

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        // This hidden column holds the bill id, and both delete and recall read it back from here
        // rather than keeping a separate list.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HoldBillId", HeaderText = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HoldCode", HeaderText = "Hold No." });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustomerName", HeaderText = "Customer" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemCount", HeaderText = "Items" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FinalAmount", HeaderText = "Amount" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedDate", HeaderText = "Held At" });
        // Each row shows a Delete button, and its clicks arrive through CellContentClick, not
        // Click.
        _grid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "DeleteRow",
            HeaderText = "",
            Text = "Delete",
            UseColumnTextForButtonValue = true,
            Width = 80
        });
        _grid.CellContentClick += Grid_CellContentClick;
        _grid.DoubleClick += (_, _) => RecallSelected();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10), BackColor = BillingScreenTheme.PaymentPanelBack };
        _btnRecall.Text = "Recall";
        _btnRecall.Size = new Size(110, 34);
        _btnRecall.Location = new Point(10, 10);
        _btnRecall.Click += (_, _) => RecallSelected();

        _btnClose.Text = "Close";
        _btnClose.Size = new Size(110, 34);
        _btnClose.Location = new Point(130, 10);
        // Setting DialogResult on a modally shown form closes it, so no Close call is needed here.
        _btnClose.Click += (_, _) => DialogResult = DialogResult.Cancel;

        bottom.Controls.Add(_btnRecall);
        bottom.Controls.Add(_btnClose);

        Controls.Add(_grid);
        Controls.Add(bottom);

        // Loading starts from the Load event, so the grid starts empty and fills once the
        // repository call returns.
        Load += async (_, _) => await LoadHeldAsync();
    }

    private async Task LoadHeldAsync()
    {
        // Rows are cleared after the await, so two reloads that overlap each leave one copy of
        // the list.
        var rows = await AppServices.HoldBillRepository.GetHeldAsync();
        _grid.Rows.Clear();
        foreach (var h in rows)
        {
            _grid.Rows.Add(
                h.HoldBillId,
                h.HoldCode,
                string.IsNullOrWhiteSpace(h.CustomerName) ? "-" : h.CustomerName,
                h.ItemCount,
                h.FinalAmount.ToString("N2"),
                h.CreatedDate.ToString("dd-MM-yyyy HH:mm"));
        }
    }

    private async void Grid_CellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        // Content clicks in the other columns are ignored, and only the button column deletes.
        if (_grid.Columns[e.ColumnIndex].Name != "DeleteRow") return;
        var idObj = _grid.Rows[e.RowIndex].Cells["HoldBillId"].Value;
        if (idObj == null) return;
        var id = Convert.ToInt32(idObj);
        await AppServices.HoldBillRepository.DeleteAsync(id);
        // Reloads from the repository rather than removing the row locally, so the grid shows what
        // is stored.
        await LoadHeldAsync();
    }

    private async void RecallSelected()
    {
        if (_grid.CurrentRow == null) return;
        var idObj = _grid.CurrentRow.Cells["HoldBillId"].Value;
        if (idObj == null) return;
        var id = Convert.ToInt32(idObj);
        // The bill is fetched by id rather than built from the grid's display values.
        SelectedHoldBill = await AppServices.HoldBillRepository.GetByIdAsync(id);
        // When no bill comes back, the dialog stays open with SelectedHoldBill null.
        if (SelectedHoldBill == null) return;
        DialogResult = DialogResult.OK;
        Close();
    }
}
