using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// Adds or edits one unit of measure. The code is required and must not belong to another
    /// unit; the dialog closes with OK only then.
    /// </summary>
    public class AddMeasureUnitForm : Form
    {
        private readonly string _originalCode;
        private readonly TextBox _txtCode = new() { Width = 220, CharacterCasing = CharacterCasing.Upper };
        private readonly TextBox _txtName = new() { Width = 220 };
        private readonly NumericUpDown _numSort = new() { Width = 100, Minimum = 0, Maximum = 9999 };
        private readonly CheckBox _chkActive = new() { Text = "Active", AutoSize = true };
        private readonly Label _lblError = new() { AutoSize = true, ForeColor = BillingScreenTheme.DiscountFore };
        private readonly Button _btnOk = new() { Text = "Save", Width = 100, Height = 32 };
        private readonly Button _btnCancel = new() { Text = "Cancel", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };

        public string UnitCode => _txtCode.Text.Trim().ToUpperInvariant();
        public string UnitName => _txtName.Text.Trim();
        public int SortOrder => (int)_numSort.Value;
        public bool Active => _chkActive.Checked;

        public AddMeasureUnitForm(string title, string code, string name, int sortOrder, bool active)
        {
            _originalCode = (code ?? "").Trim();
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(400, 230);
            UITheme.ApplyForm(this);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2 };
            void AddRow(string label, Control input)
            {
                layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                layout.Controls.Add(input);
            }
            AddRow("Code *", _txtCode);
            AddRow("Description", _txtName);
            AddRow("Order", _numSort);
            AddRow("", _chkActive);
            AddRow("", _lblError);
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnOk);
            AddRow("", buttons);
            Controls.Add(layout);
            UITheme.ApplySuccessButton(_btnOk);
            UITheme.ApplyStandardButton(_btnCancel);
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            _txtCode.Text = _originalCode;
            _txtName.Text = name ?? "";
            _numSort.Value = Math.Min(Math.Max(sortOrder, 0), 9999);
            _chkActive.Checked = active;
            _btnOk.Click += async (_, _) => await ValidateAndCloseAsync();
        }

        private async Task ValidateAndCloseAsync()
        {
            _lblError.Text = "";
            var code = UnitCode;
            if (code.Length == 0)
            {
                _lblError.Text = "Enter a unit code.";
                _txtCode.Focus();
                return;
            }
            var all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
            if (!string.Equals(code, _originalCode, StringComparison.OrdinalIgnoreCase)
                && all.Any(u => string.Equals(u.Code, code, StringComparison.OrdinalIgnoreCase)))
            {
                _lblError.Text = $"Unit code {code} already exists.";
                _txtCode.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
