using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Shows the number the next bill will get, without using it up, and sets it.</summary>
public sealed class BillNumberSettingsForm : Form
{
    private readonly NumericUpDown _numNext = new() { Name = "numNext", Minimum = 1, Maximum = int.MaxValue, Width = 140 };
    private readonly Button _btnSave = new() { Name = "btnSave", Text = "Save", Width = 100, Height = 32, Enabled = false };
    private readonly Button _btnClose = new() { Text = "Close", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
    private readonly Label _lblStatus = new() { Name = "lblStatus", AutoSize = true };

    public BillNumberSettingsForm()
    {
        Text = "Bill numbers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(380, 150);
        UITheme.ApplyForm(this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(14), ColumnCount = 2 };
        layout.Controls.Add(new Label { Text = "Next bill number", AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(_numNext);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _btnSave, _btnClose });
        layout.Controls.Add(new Label());
        layout.Controls.Add(buttons);
        layout.Controls.Add(new Label());
        layout.Controls.Add(_lblStatus);
        Controls.Add(layout);
        UITheme.ApplySuccessButton(_btnSave);
        UITheme.ApplyStandardButton(_btnClose);
        CancelButton = _btnClose;

        _btnSave.Click += async (_, _) =>
        {
            await AppServices.BillingService.SetNextInvoiceNumberAsync((int)_numNext.Value);
            _lblStatus.Text = $"Saved: the next bill will be {_numNext.Value}.";
        };
        Load += async (_, _) =>
        {
            // Read as BillingService.GetNextInvoiceNumberAsync does, without storing the one after.
            var raw = await AppServices.AppSettingsRepository.GetValueAsync("InvoiceNumberNext");
            var next = int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : await AppServices.InvoiceRepository.GetMaxInvoiceSequenceAsync() + 1;
            _numNext.Value = Math.Max(1, next);
            _btnSave.Enabled = true;
        };
    }
}
