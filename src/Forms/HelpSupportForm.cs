/*
 * A fixed-size dialog that shows the support phone number and this machine's id, with a button
 * that copies the id to the clipboard. A link starts a WhatsApp chat with the support number by
 * handing a URL to Process.Start. A local helper lays out each row of a two-column table: a label
 * on the left and a flow panel of controls on the right.
 */
using System.Diagnostics;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>The support contact and this machine's id, which support asks for.</summary>
public sealed class HelpSupportForm : Form
{
    public HelpSupportForm()
    {
        Text = "Help & Support";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 190);
        UITheme.ApplyForm(this);

        // The box is read-only, so the id can still be selected and copied but not edited.
        var machineId = new TextBox { Name = "txtMachineId", Text = MachineIdProvider.GetMachineId(), ReadOnly = true, Width = 300 };
        var copy = new Button { Text = "Copy", Width = 80, Height = 28 };
        copy.Click += (_, _) => Clipboard.SetText(machineId.Text);
        var whatsApp = new LinkLabel { Text = "Chat on WhatsApp", AutoSize = true };
        whatsApp.LinkClicked += (_, _) =>
        {
            // Any exception from starting the process is logged as a warning and is not shown to
            // the user; the dialog stays open.
            try { Process.Start("https://wa.me/" + AppConstants.SupportPhoneDigits); }
            catch (Exception ex) { Logger.Warning("Could not open WhatsApp link: " + ex.Message); }
        };
        // The Cancel DialogResult closes the modal dialog on click, and setting CancelButton lets
        // Escape do the same.
        var close = new Button { Text = "Close", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        UITheme.ApplyStandardButton(copy);
        UITheme.ApplyStandardButton(close);
        CancelButton = close;

        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), ColumnCount = 2 };
        // Each call adds exactly two cells, so with ColumnCount 2 every call fills one whole row.
        void Row(string label, params Control[] inputs)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
            var flow = new FlowLayoutPanel { AutoSize = true };
            flow.Controls.AddRange(inputs);
            layout.Controls.Add(flow);
        }
        Row("Support phone", new Label { Text = AppConstants.SupportPhoneDisplay, AutoSize = true, Font = UITheme.HeaderFont, Margin = new Padding(3, 6, 3, 3) }, whatsApp);
        Row("Machine ID", machineId, copy);
        // The empty label keeps the Close button in the right-hand column, under the inputs.
        Row("", close);
        Controls.Add(layout);
    }
}
