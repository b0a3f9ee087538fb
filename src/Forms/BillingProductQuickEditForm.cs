/*
 * A modal dialog that edits a product's name and barcode in place. The constructor fills two text
 * boxes from the given Product. Save trims and checks both values, writes them onto that same
 * instance, stamps LastUpdated and stores it through the product repository. The dialog closes
 * with OK only after the update returns. An empty field or a failed update leaves it open with a
 * warning, so the caller sees OK only for a stored change.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>
    /// Edits the name and barcode of a product on a bill line, saving the same Product instance it
    /// was given; the bill line reads them back after OK.
    /// </summary>
    public class BillingProductQuickEditForm : Form
    {
        /// <summary>
        /// This is the caller's own instance and it is changed in place, so after OK the caller
        /// reads the new name and barcode from the object it passed in.
        /// </summary>
        private readonly Product _product;
        private readonly TextBox _txtName = new() { Width = 280 };
        private readonly TextBox _txtBarcode = new() { Width = 280 };

        public BillingProductQuickEditForm(Product product)
        {
            _product = product;
            Text = "Edit product";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 150);
            UITheme.ApplyForm(this);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2 };
            layout.Controls.Add(new Label { Text = "Name *", AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(_txtName);
            layout.Controls.Add(new Label { Text = "Barcode *", AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(_txtBarcode);
            var btnSave = new Button { Text = "Save", Width = 100, Height = 32 };
            // Cancel closes the dialog through its DialogResult with no handler. Save has no
            // DialogResult, so it closes only when SaveAsync sets OK.
            var btnCancel = new Button { Text = "Cancel", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
            UITheme.ApplySuccessButton(btnSave);
            UITheme.ApplyStandardButton(btnCancel);
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnSave);
            // The blank label fills the first column of the last row, so the buttons land in the
            // second column under the inputs.
            layout.Controls.Add(new Label());
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            _txtName.Text = product.ProductName;
            _txtBarcode.Text = product.BarcodeId;
            btnSave.Click += async (_, _) => await SaveAsync();
        }

        private async Task SaveAsync()
        {
            var name = _txtName.Text.Trim();
            var barcode = _txtBarcode.Text.Trim();
            // Both values are trimmed first, so a field holding only spaces counts as empty and
            // nothing is written.
            if (name.Length == 0 || barcode.Length == 0)
            {
                MessageBox.Show(this, "Enter the product's name and barcode.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _product.ProductName = name;
            _product.BarcodeId = barcode;
            _product.LastUpdated = DateTime.Now;
            try
            {
                await AppServices.ProductRepository.UpdateAsync(_product);
            }
            catch (Exception ex)
            {
                // The barcode index is unique, so a barcode another product has fails here.
                MessageBox.Show(this, "Could not save the product: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reached only after UpdateAsync returned without an exception.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
