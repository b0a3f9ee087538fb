/*
 * Maintains the payment modes used at billing. The grid is filled by hand from _all, the list
 * returned by GetAllOrderedAsync, with each mode's id kept in a hidden column. Selected reads that
 * id from the current row and looks it up in _all, so the grid and _all must come from the same
 * load. A selection change copies the mode into the edit boxes. Add inserts a new active mode and
 * Save rewrites the selected one from the boxes, while the third button flips IsActive. Each of
 * these changes reloads the grid and reselects the affected mode.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using Microsoft.Data.Sqlite;

namespace BillingApp.Forms;

/// <summary>
/// Payment modes offered at billing: the list (inactive ones included), add, edit the name, fee %
/// and order of the selected mode, and deactivate or reactivate it.
/// </summary>
public class PaymentModeForm : Form
{
    private readonly DataGridView dgModes = new() { Name = "dgModes" };
    private readonly TextBox txtName = new() { Name = "txtName", Location = new Point(70, 22), Width = 200 };
    /// <summary>
    /// The fee runs from 0 to 100 percent, with two decimals.
    /// </summary>
    private readonly NumericUpDown numFee = new() { Name = "numFee", Location = new Point(330, 22), Width = 80, DecimalPlaces = 2, Maximum = 100 };
    /// <summary>
    /// The order runs from 0 to 9999.
    /// </summary>
    private readonly NumericUpDown numOrder = new() { Name = "numOrder", Location = new Point(470, 22), Width = 70, Maximum = 9999 };
    private readonly Button btnAdd = new() { Name = "btnAdd", Text = "Add", Location = new Point(556, 18), Size = new Size(80, 30) };
    private readonly Button btnSave = new() { Name = "btnSave", Text = "Save", Location = new Point(642, 18), Size = new Size(80, 30) };
    private readonly Button btnActive = new() { Name = "btnActive", Text = "Deactivate", Location = new Point(728, 18), Size = new Size(100, 30) };
    private List<PaymentMode> _all = new();

    public PaymentModeForm()
    {
        Text = "Payment modes";
        ClientSize = new Size(860, 440);
        StartPosition = FormStartPosition.CenterParent;
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 64 };
        pnlTop.Controls.Add(new Label { Text = "Name:", AutoSize = true, Location = new Point(12, 25) });
        pnlTop.Controls.Add(new Label { Text = "Fee %:", AutoSize = true, Location = new Point(280, 25) });
        pnlTop.Controls.Add(new Label { Text = "Order:", AutoSize = true, Location = new Point(420, 25) });
        pnlTop.Controls.AddRange(new Control[] { txtName, numFee, numOrder, btnAdd, btnSave, btnActive });

        dgModes.Dock = DockStyle.Fill;
        dgModes.AllowUserToAddRows = false;
        dgModes.ReadOnly = true;
        dgModes.RowHeadersVisible = false;
        dgModes.MultiSelect = false;
        dgModes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgModes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden id column is what Selected reads; it holds an int because rows are added with
        // m.PaymentModeId.
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "PaymentModeId", Visible = false });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "ModeName", HeaderText = "Payment mode", FillWeight = 200 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "FeePercent", HeaderText = "Fee %", FillWeight = 60 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "SortOrder", HeaderText = "Order", FillWeight = 50 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "IsActive", HeaderText = "Active", FillWeight = 50 });
        Controls.Add(dgModes);
        Controls.Add(pnlTop);

        UITheme.ApplyForm(this);
        UITheme.ApplySuccessButton(btnAdd);
        UITheme.ApplyPrimaryButton(btnSave);
        ManagementScreenTheme.StyleSecondaryButton(btnActive);
        ManagementScreenTheme.Apply(this);

        // With null no row is chosen explicitly, so the current cell stays wherever the grid puts
        // it.
        Load += async (_, _) => await LoadGridAsync(null);
        dgModes.SelectionChanged += (_, _) => ShowSelected();
        btnAdd.Click += async (_, _) => await SaveAsync(null);
        // Does nothing when no mode is selected.
        btnSave.Click += async (_, _) =>
        {
            var m = Selected();
            if (m != null) await SaveAsync(m.PaymentModeId);
        };
        btnActive.Click += async (_, _) =>
        {
            var m = Selected();
            if (m == null) return;
            // Flips the current state. Reselecting the mode afterwards updates the button text to
            // the opposite action.
            await AppServices.PaymentModeRepository.SetActiveAsync(m.PaymentModeId, !m.IsActive);
            await LoadGridAsync(m.PaymentModeId);
        };
    }

    private async Task LoadGridAsync(int? selectId)
    {
        _all = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
        dgModes.Rows.Clear();
        foreach (var m in _all)
        {
            // The fee is shown with at most two decimals: 2.50 shows as "2.5" and 0 as "0".
            var i = dgModes.Rows.Add(m.PaymentModeId, m.Name, m.FeePercent.ToString("0.##"), m.SortOrder, m.IsActive ? "Yes" : "No");
            // Makes the mode just saved or toggled the current row again.
            if (m.PaymentModeId == selectId)
                dgModes.CurrentCell = dgModes.Rows[i].Cells["ModeName"];
        }
        // Run after the loop so the edit boxes and the toggle text match whichever row ends up
        // current.
        ShowSelected();
    }

    /// <summary>Puts the selected mode in the edit boxes.</summary>
    private void ShowSelected()
    {
        var m = Selected();
        if (m == null) return;
        txtName.Text = m.Name;
        // Clamped into the control's range, because NumericUpDown.Value throws outside Minimum to
        // Maximum; a stored fee of 150 shows as 100.
        numFee.Value = Math.Min(Math.Max(m.FeePercent, 0), numFee.Maximum);
        numOrder.Value = Math.Min(Math.Max(m.SortOrder, 0), numOrder.Maximum);
        btnActive.Text = m.IsActive ? "Deactivate" : "Activate";
    }

    private PaymentMode? Selected()
    {
        // The pattern matches only a boxed int: no current row or an empty id cell gives null.
        if (dgModes.CurrentRow?.Cells["PaymentModeId"].Value is not int id) return null;
        return _all.FirstOrDefault(m => m.PaymentModeId == id);
    }

    /// <summary>Adds a mode (id null) or rewrites the name, fee and order of the given one.</summary>
    private async Task SaveAsync(int? id)
    {
        var name = txtName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Enter a payment mode name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtName.Focus();
            return;
        }
        // An edit starts from the stored record, so fields not shown here keep their values; a new
        // mode starts active.
        var mode = id.HasValue
            ? await AppServices.PaymentModeRepository.GetByIdAsync(id.Value)
            : new PaymentMode { IsActive = true };
        // If the id is no longer found, nothing is saved.
        if (mode == null) return;
        mode.Name = name;
        mode.FeePercent = numFee.Value;
        mode.SortOrder = (int)numOrder.Value;
        try
        {
            if (id.HasValue)
                await AppServices.PaymentModeRepository.UpdateAsync(mode);
            else
                mode.PaymentModeId = await AppServices.PaymentModeRepository.InsertAsync(mode);
            await LoadGridAsync(mode.PaymentModeId);
        }
        catch (SqliteException)
        {
            // Names are unique.
            MessageBox.Show(this, $"A payment mode named \"{name}\" already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
