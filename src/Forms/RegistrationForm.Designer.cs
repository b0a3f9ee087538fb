using BillingApp.Helpers;

namespace BillingApp.Forms;

public partial class RegistrationForm : Form
{
    private System.ComponentModel.IContainer components = null!;
    private Label lblTitle = null!;
    private Label lblUsername = null!;
    private TextBox txtUsername = null!;
    private Label lblPassword = null!;
    private TextBox txtPassword = null!;
    private Label lblConfirm = null!;
    private TextBox txtConfirmPassword = null!;
    private Button btnRegister = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblTitle = new Label();
        lblUsername = new Label();
        txtUsername = new TextBox();
        lblPassword = new Label();
        txtPassword = new TextBox();
        lblConfirm = new Label();
        txtConfirmPassword = new TextBox();
        btnRegister = new Button();
        SuspendLayout();
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        lblTitle.Location = new Point(90, 20);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(140, 21);
        lblTitle.Text = "Register New User";
        lblUsername.AutoSize = true;
        lblUsername.Location = new Point(30, 60);
        lblUsername.Text = "Username:";
        txtUsername.Location = new Point(140, 57);
        txtUsername.Size = new Size(200, 23);
        lblPassword.AutoSize = true;
        lblPassword.Location = new Point(30, 95);
        lblPassword.Text = "Password:";
        txtPassword.Location = new Point(140, 92);
        txtPassword.PasswordChar = '*';
        txtPassword.Size = new Size(200, 23);
        lblConfirm.AutoSize = true;
        lblConfirm.Location = new Point(30, 130);
        lblConfirm.Text = "Confirm Password:";
        txtConfirmPassword.Location = new Point(140, 127);
        txtConfirmPassword.PasswordChar = '*';
        txtConfirmPassword.Size = new Size(200, 23);
        btnRegister.Location = new Point(140, 168);
        btnRegister.Size = new Size(110, 36);
        btnRegister.Text = "Register";
        btnRegister.Click += btnRegister_Click;
        UITheme.ApplyPrimaryButton(btnRegister);
        BackColor = UITheme.FormBackColor;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(370, 230);
        Controls.Add(lblTitle);
        Controls.Add(lblUsername);
        Controls.Add(txtUsername);
        Controls.Add(lblPassword);
        Controls.Add(txtPassword);
        Controls.Add(lblConfirm);
        Controls.Add(txtConfirmPassword);
        Controls.Add(btnRegister);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Registration";
        ResumeLayout(false);
        PerformLayout();
    }
}
