using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>
    /// Tells the cashier no product matches the searched or scanned text. "Add product" closes with
    /// OK and OpenAddProduct set, so the caller opens the product form for that text.
    /// </summary>
    public class BarcodeNotFoundForm : Form
    {
        public bool OpenAddProduct { get; private set; }

        public BarcodeNotFoundForm(string text)
        {
            Text = "Product not found";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 140);
            UITheme.ApplyForm(this);

            var lbl = new Label
            {
                Text = $"No product found for \"{text}\".",
                AutoSize = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                Font = UITheme.HeaderFont
            };
            var btnAdd = new Button { Text = "Add product", Width = 120, Height = 32, DialogResult = DialogResult.OK };
            var btnClose = new Button { Text = "Close", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
            UITheme.ApplyPrimaryButton(btnAdd);
            UITheme.ApplyStandardButton(btnClose);
            btnAdd.Click += (_, _) => OpenAddProduct = true;
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnAdd);
            Controls.Add(lbl);
            Controls.Add(buttons);
            AcceptButton = btnAdd;
            CancelButton = btnClose;
        }
    }
}
