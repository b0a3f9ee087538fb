/*
 * One dialog serves both adding and editing: with existing null it builds a new Customer,
 * otherwise it edits the passed instance in place. The constructor fills the inputs from existing
 * and falls back to the name and phone arguments where existing gives null. SaveAsync checks the
 * name, turns blank optional fields into null, and then inserts or updates through the customer
 * repository. SavedCustomer is set and the dialog returns OK only after that write, so after an
 * insert it carries the id returned by InsertAsync.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// Adds a customer (existing null, optionally prefilled with a name or phone) or edits one, and
    /// saves it before closing with OK.
    /// </summary>
    public class CustomerEditForm : Form
    {
        /// <summary>
        /// Null selects add mode. Otherwise this is the caller's object, and it is changed directly
        /// by SaveAsync.
        /// </summary>
        private readonly Customer? _existing;
        private readonly TextBox _txtName = new() { Width = 260 };
        private readonly TextBox _txtPhone = new() { Width = 260 };
        private readonly TextBox _txtBlock = new() { Width = 260 };
        private readonly TextBox _txtAltMobile = new() { Width = 260 };
        private readonly Button _btnSave = new() { Text = "Save", Width = 100, Height = 32 };
        private readonly Button _btnCancel = new() { Text = "Cancel", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };

        /// <summary>The saved customer, with its id.</summary>
        public Customer? SavedCustomer { get; private set; }

        public CustomerEditForm(Customer? existing, string? name = null, string? phone = null)
        {
            _existing = existing;
            Text = existing is null ? "Add Customer" : "Edit Customer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 230);
            UITheme.ApplyForm(this);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2 };
            void AddRow(string label, Control input)
            {
                layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                layout.Controls.Add(input);
            }
            AddRow("Name *", _txtName);
            AddRow("Mobile", _txtPhone);
            AddRow("Block / Street", _txtBlock);
            AddRow("Alternate mobile", _txtAltMobile);
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnSave);
            layout.Controls.Add(new Label());
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            UITheme.ApplySuccessButton(_btnSave);
            UITheme.ApplyStandardButton(_btnCancel);
            AcceptButton = _btnSave;
            CancelButton = _btnCancel;

            // The existing customer's value wins, then the argument, then an empty string. For
            // example, with existing null and a phone argument, the Mobile box starts filled. In
            // edit mode a null Phone on existing also falls back to the phone argument.
            _txtName.Text = existing?.Name ?? name ?? "";
            _txtPhone.Text = existing?.Phone ?? phone ?? "";
            _txtBlock.Text = existing?.BlockNumber ?? "";
            _txtAltMobile.Text = existing?.AlternateMobile ?? "";
            _btnSave.Click += async (_, _) => await SaveAsync();
        }

        private async Task SaveAsync()
        {
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                MessageBox.Show(this, "Please enter the customer's name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                return;
            }

            // Blank optional boxes are stored as null rather than an empty string, so emptying a
            // box clears that value.
            string? Optional(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();
            // CreatedDate is set only for a new customer; an edited one keeps its own.
            var customer = _existing ?? new Customer { CreatedDate = DateTime.Now };
            customer.Name = _txtName.Text.Trim();
            customer.Phone = Optional(_txtPhone);
            customer.BlockNumber = Optional(_txtBlock);
            customer.AlternateMobile = Optional(_txtAltMobile);
            customer.UpdatedDate = DateTime.Now;
            if (_existing is null)
                customer.CustomerId = await AppServices.CustomerRepository.InsertAsync(customer);
            else
                await AppServices.CustomerRepository.UpdateAsync(customer);
            SavedCustomer = customer;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
