namespace BillingApp.Forms
{
    public partial class BillingForm : System.Windows.Forms.Form
    {
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tabsBilling = new System.Windows.Forms.TabControl();
            loadingOverlay = new System.Windows.Forms.Panel();
            loadingLabel = new System.Windows.Forms.Label();
            pnlPayment = new System.Windows.Forms.Panel();
            pnlRewardPoints = new System.Windows.Forms.Panel();
            lblRewardPointsHeader = new System.Windows.Forms.Label();
            tlpRewardInner = new System.Windows.Forms.TableLayoutPanel();
            lblAvailableRewardPoints = new System.Windows.Forms.Label();
            lblEarnThisBill = new System.Windows.Forms.Label();
            lblRedeem = new System.Windows.Forms.Label();
            numRedeemPoints = new System.Windows.Forms.NumericUpDown();
            lblRedeemValue = new System.Windows.Forms.Label();
            lblTotalLabel = new System.Windows.Forms.Label();
            lblTotal = new System.Windows.Forms.Label();
            lblDiscount = new System.Windows.Forms.Label();
            pnlDiscHost = new System.Windows.Forms.Panel();
            cmbDiscountMode = new System.Windows.Forms.ComboBox();
            numDiscountValue = new System.Windows.Forms.NumericUpDown();
            lblFinalLabel = new System.Windows.Forms.Label();
            lblFinalAmount = new System.Windows.Forms.Label();
            lblPaid = new System.Windows.Forms.Label();
            lblBalanceLabel = new System.Windows.Forms.Label();
            lblBalance = new System.Windows.Forms.Label();
            lblRoundOffLabel = new System.Windows.Forms.Label();
            lblRoundOffAmt = new System.Windows.Forms.Label();
            lblPaymentMode = new System.Windows.Forms.Label();
            cmbPaymentMode = new System.Windows.Forms.ComboBox();
            lblPaymentFee = new System.Windows.Forms.Label();
            chkCredit = new System.Windows.Forms.CheckBox();
            lblCustomer = new System.Windows.Forms.Label();
            cmbCustomer = new System.Windows.Forms.ComboBox();
            pnlRewardPayRow = new System.Windows.Forms.Panel();
            btnWhatsApp = new System.Windows.Forms.Button();
            btnViewBillIcon = new System.Windows.Forms.Button();
            btnPrintIcon = new System.Windows.Forms.Button();
            btnSavePrint = new System.Windows.Forms.Button();
            btnNewBill = new System.Windows.Forms.Button();
            btnAddProduct = new System.Windows.Forms.Button();
            btnCloseBill = new System.Windows.Forms.Button();
            pnlBillingBody = new System.Windows.Forms.Panel();
            pnlBillingFooter = new System.Windows.Forms.Panel();
            tlpBillingFooter = new System.Windows.Forms.TableLayoutPanel();
            flpBillingToolbar = new System.Windows.Forms.FlowLayoutPanel();
            tt = new System.Windows.Forms.ToolTip(components);
            numPaidValue = new System.Windows.Forms.NumericUpDown();
            pnlPaidHost = new System.Windows.Forms.Panel();
            loadingOverlay.SuspendLayout();
            pnlPayment.SuspendLayout();
            pnlRewardPoints.SuspendLayout();
            tlpRewardInner.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numRedeemPoints).BeginInit();
            pnlDiscHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numDiscountValue).BeginInit();
            pnlBillingBody.SuspendLayout();
            pnlBillingFooter.SuspendLayout();
            tlpBillingFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numPaidValue).BeginInit();
            pnlPaidHost.SuspendLayout();
            SuspendLayout();
            // 
            // tabsBilling
            // 
            tabsBilling.Dock = System.Windows.Forms.DockStyle.Fill;
            tabsBilling.Font = new System.Drawing.Font("Segoe UI", 10F);
            tabsBilling.Location = new System.Drawing.Point(0, 0);
            tabsBilling.Margin = new System.Windows.Forms.Padding(4);
            tabsBilling.Name = "tabsBilling";
            tabsBilling.Padding = new System.Drawing.Point(10, 8);
            tabsBilling.SelectedIndex = 0;
            tabsBilling.Size = new System.Drawing.Size(1378, 932);
            tabsBilling.TabIndex = 0;
            tabsBilling.SelectedIndexChanged += tabsBilling_SelectedIndexChanged;
            // 
            // loadingOverlay
            // 
            loadingOverlay.BackColor = System.Drawing.Color.FromArgb(80, 255, 255, 255);
            loadingOverlay.Controls.Add(loadingLabel);
            loadingOverlay.Dock = System.Windows.Forms.DockStyle.Fill;
            loadingOverlay.Location = new System.Drawing.Point(0, 0);
            loadingOverlay.Margin = new System.Windows.Forms.Padding(4);
            loadingOverlay.Name = "loadingOverlay";
            loadingOverlay.Size = new System.Drawing.Size(1778, 1050);
            loadingOverlay.TabIndex = 3;
            loadingOverlay.Visible = false;
            // 
            // loadingLabel
            // 
            loadingLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            loadingLabel.AutoSize = true;
            loadingLabel.BackColor = System.Drawing.Color.Transparent;
            loadingLabel.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            loadingLabel.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            loadingLabel.Location = new System.Drawing.Point(1156, 816);
            loadingLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            loadingLabel.Name = "loadingLabel";
            loadingLabel.Size = new System.Drawing.Size(364, 30);
            loadingLabel.TabIndex = 0;
            loadingLabel.Text = "Saving and printing, please wait...";
            // 
            // pnlPayment
            // 
            pnlPayment.AutoScroll = true;
            pnlPayment.BackColor = System.Drawing.Color.FromArgb(250, 251, 252);
            pnlPayment.Controls.Add(pnlRewardPoints);
            pnlPayment.Controls.Add(lblTotalLabel);
            pnlPayment.Controls.Add(lblTotal);
            pnlPayment.Controls.Add(lblDiscount);
            pnlPayment.Controls.Add(pnlDiscHost);
            pnlPayment.Controls.Add(lblFinalLabel);
            pnlPayment.Controls.Add(lblFinalAmount);
            pnlPayment.Controls.Add(lblPaid);
            pnlPayment.Controls.Add(pnlPaidHost);
            pnlPayment.Controls.Add(lblBalanceLabel);
            pnlPayment.Controls.Add(lblBalance);
            pnlPayment.Controls.Add(lblRoundOffLabel);
            pnlPayment.Controls.Add(lblRoundOffAmt);
            pnlPayment.Controls.Add(lblPaymentMode);
            pnlPayment.Controls.Add(cmbPaymentMode);
            pnlPayment.Controls.Add(lblPaymentFee);
            pnlPayment.Controls.Add(chkCredit);
            pnlPayment.Controls.Add(lblCustomer);
            pnlPayment.Controls.Add(cmbCustomer);
            pnlPayment.Controls.Add(pnlRewardPayRow);
            pnlPayment.Dock = System.Windows.Forms.DockStyle.Right;
            pnlPayment.Location = new System.Drawing.Point(1378, 0);
            pnlPayment.Margin = new System.Windows.Forms.Padding(0);
            pnlPayment.Name = "pnlPayment";
            pnlPayment.Padding = new System.Windows.Forms.Padding(14, 14, 14, 16);
            pnlPayment.Size = new System.Drawing.Size(400, 932);
            pnlPayment.TabIndex = 1;
            // 
            // pnlRewardPoints
            // 
            pnlRewardPoints.BackColor = System.Drawing.Color.White;
            pnlRewardPoints.Controls.Add(lblRewardPointsHeader);
            pnlRewardPoints.Controls.Add(tlpRewardInner);
            pnlRewardPoints.Location = new System.Drawing.Point(12, 183);
            pnlRewardPoints.Margin = new System.Windows.Forms.Padding(4);
            pnlRewardPoints.Name = "pnlRewardPoints";
            pnlRewardPoints.Padding = new System.Windows.Forms.Padding(10, 8, 10, 12);
            pnlRewardPoints.Size = new System.Drawing.Size(360, 240);
            pnlRewardPoints.TabIndex = 0;
            // 
            // lblRewardPointsHeader
            // 
            lblRewardPointsHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblRewardPointsHeader.ForeColor = System.Drawing.Color.FromArgb(40, 55, 75);
            lblRewardPointsHeader.Location = new System.Drawing.Point(10, 6);
            lblRewardPointsHeader.Name = "lblRewardPointsHeader";
            lblRewardPointsHeader.Size = new System.Drawing.Size(340, 22);
            lblRewardPointsHeader.TabIndex = 0;
            lblRewardPointsHeader.Text = "Reward points";
            // 
            // tlpRewardInner
            // 
            tlpRewardInner.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            tlpRewardInner.ColumnCount = 2;
            tlpRewardInner.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 118F));
            tlpRewardInner.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRewardInner.Controls.Add(lblAvailableRewardPoints, 0, 0);
            tlpRewardInner.Controls.Add(lblEarnThisBill, 0, 1);
            tlpRewardInner.Controls.Add(lblRedeem, 0, 2);
            tlpRewardInner.Controls.Add(numRedeemPoints, 1, 2);
            tlpRewardInner.Controls.Add(lblRedeemValue, 0, 3);
            tlpRewardInner.Location = new System.Drawing.Point(10, 32);
            tlpRewardInner.Margin = new System.Windows.Forms.Padding(0);
            tlpRewardInner.Name = "tlpRewardInner";
            tlpRewardInner.Padding = new System.Windows.Forms.Padding(2, 4, 2, 4);
            tlpRewardInner.RowCount = 4;
            tlpRewardInner.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRewardInner.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRewardInner.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42F));
            tlpRewardInner.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRewardInner.Size = new System.Drawing.Size(340, 188);
            tlpRewardInner.TabIndex = 0;
            // 
            // lblAvailableRewardPoints
            // 
            lblAvailableRewardPoints.AutoSize = true;
            lblAvailableRewardPoints.BackColor = System.Drawing.Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblAvailableRewardPoints, 2);
            lblAvailableRewardPoints.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblAvailableRewardPoints.ForeColor = System.Drawing.Color.FromArgb(45, 55, 70);
            lblAvailableRewardPoints.Location = new System.Drawing.Point(2, 4);
            lblAvailableRewardPoints.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblAvailableRewardPoints.Name = "lblAvailableRewardPoints";
            lblAvailableRewardPoints.Size = new System.Drawing.Size(144, 28);
            lblAvailableRewardPoints.TabIndex = 0;
            lblAvailableRewardPoints.Text = "Available: 0 pts";
            lblAvailableRewardPoints.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblEarnThisBill
            // 
            lblEarnThisBill.AutoSize = true;
            lblEarnThisBill.BackColor = System.Drawing.Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblEarnThisBill, 2);
            lblEarnThisBill.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Italic);
            lblEarnThisBill.ForeColor = System.Drawing.Color.FromArgb(0, 110, 75);
            lblEarnThisBill.Location = new System.Drawing.Point(2, 38);
            lblEarnThisBill.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            lblEarnThisBill.Name = "lblEarnThisBill";
            lblEarnThisBill.Size = new System.Drawing.Size(154, 25);
            lblEarnThisBill.TabIndex = 1;
            lblEarnThisBill.Text = "This bill earns: —";
            lblEarnThisBill.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblRedeem
            // 
            lblRedeem.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblRedeem.AutoSize = true;
            lblRedeem.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblRedeem.ForeColor = System.Drawing.Color.FromArgb(45, 55, 70);
            lblRedeem.Location = new System.Drawing.Point(2, 77);
            lblRedeem.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            lblRedeem.Name = "lblRedeem";
            lblRedeem.Size = new System.Drawing.Size(87, 36);
            lblRedeem.TabIndex = 2;
            lblRedeem.Text = "Redeem pts:";
            lblRedeem.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // numRedeemPoints
            // 
            numRedeemPoints.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            numRedeemPoints.Font = new System.Drawing.Font("Segoe UI", 10F);
            numRedeemPoints.Location = new System.Drawing.Point(120, 75);
            numRedeemPoints.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            numRedeemPoints.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            numRedeemPoints.Name = "numRedeemPoints";
            numRedeemPoints.Size = new System.Drawing.Size(218, 34);
            numRedeemPoints.TabIndex = 3;
            numRedeemPoints.ThousandsSeparator = true;
            numRedeemPoints.ValueChanged += numRedeemPoints_ValueChanged;
            // 
            // lblRedeemValue
            // 
            lblRedeemValue.AutoSize = true;
            lblRedeemValue.BackColor = System.Drawing.Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblRedeemValue, 2);
            lblRedeemValue.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblRedeemValue.ForeColor = System.Drawing.Color.FromArgb(0, 105, 175);
            lblRedeemValue.Location = new System.Drawing.Point(2, 121);
            lblRedeemValue.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            lblRedeemValue.Name = "lblRedeemValue";
            lblRedeemValue.Size = new System.Drawing.Size(160, 28);
            lblRedeemValue.TabIndex = 4;
            lblRedeemValue.Text = "Discount: ₹0.00";
            lblRedeemValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblTotalLabel
            // 
            lblTotalLabel.AutoSize = true;
            lblTotalLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblTotalLabel.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblTotalLabel.Location = new System.Drawing.Point(21, 24);
            lblTotalLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblTotalLabel.Name = "lblTotalLabel";
            lblTotalLabel.Size = new System.Drawing.Size(58, 28);
            lblTotalLabel.TabIndex = 0;
            lblTotalLabel.Text = "Total:";
            lblTotalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblTotal
            // 
            lblTotal.AutoSize = true;
            lblTotal.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblTotal.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            lblTotal.Location = new System.Drawing.Point(108, 21);
            lblTotal.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblTotal.Name = "lblTotal";
            lblTotal.Size = new System.Drawing.Size(53, 28);
            lblTotal.TabIndex = 1;
            lblTotal.Text = "0.00";
            // 
            // lblDiscount
            // 
            lblDiscount.AutoSize = true;
            lblDiscount.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblDiscount.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblDiscount.Location = new System.Drawing.Point(21, 78);
            lblDiscount.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblDiscount.Name = "lblDiscount";
            lblDiscount.Size = new System.Drawing.Size(48, 28);
            lblDiscount.TabIndex = 2;
            lblDiscount.Text = "Disc";
            lblDiscount.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // pnlDiscHost
            // 
            pnlDiscHost.BackColor = System.Drawing.Color.White;
            pnlDiscHost.Controls.Add(cmbDiscountMode);
            pnlDiscHost.Controls.Add(numDiscountValue);
            pnlDiscHost.Location = new System.Drawing.Point(112, 66);
            pnlDiscHost.Margin = new System.Windows.Forms.Padding(4);
            pnlDiscHost.Name = "pnlDiscHost";
            pnlDiscHost.Size = new System.Drawing.Size(281, 41);
            pnlDiscHost.TabIndex = 3;
            // 
            // cmbDiscountMode
            // 
            cmbDiscountMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cmbDiscountMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            cmbDiscountMode.Font = new System.Drawing.Font("Segoe UI", 10F);
            cmbDiscountMode.Items.AddRange(new object[] { "%", "Amount" });
            cmbDiscountMode.Location = new System.Drawing.Point(2, 4);
            cmbDiscountMode.Margin = new System.Windows.Forms.Padding(4);
            cmbDiscountMode.Name = "cmbDiscountMode";
            cmbDiscountMode.Size = new System.Drawing.Size(106, 36);
            cmbDiscountMode.TabIndex = 0;
            // 
            // numDiscountValue
            // 
            numDiscountValue.DecimalPlaces = 2;
            numDiscountValue.Font = new System.Drawing.Font("Segoe UI", 10F);
            numDiscountValue.Location = new System.Drawing.Point(111, 5);
            numDiscountValue.Margin = new System.Windows.Forms.Padding(4);
            numDiscountValue.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            numDiscountValue.Name = "numDiscountValue";
            numDiscountValue.Size = new System.Drawing.Size(165, 34);
            numDiscountValue.TabIndex = 1;
            numDiscountValue.ThousandsSeparator = true;
            // 
            // lblFinalLabel
            // 
            lblFinalLabel.AutoSize = true;
            lblFinalLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblFinalLabel.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblFinalLabel.Location = new System.Drawing.Point(412, 79);
            lblFinalLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblFinalLabel.Name = "lblFinalLabel";
            lblFinalLabel.Size = new System.Drawing.Size(57, 28);
            lblFinalLabel.TabIndex = 4;
            lblFinalLabel.Text = "Final:";
            lblFinalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblFinalAmount
            // 
            lblFinalAmount.AutoSize = true;
            lblFinalAmount.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblFinalAmount.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            lblFinalAmount.Location = new System.Drawing.Point(502, 79);
            lblFinalAmount.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblFinalAmount.Name = "lblFinalAmount";
            lblFinalAmount.Size = new System.Drawing.Size(53, 28);
            lblFinalAmount.TabIndex = 5;
            lblFinalAmount.Text = "0.00";
            // 
            // lblPaid
            // 
            lblPaid.AutoSize = true;
            lblPaid.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblPaid.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblPaid.Location = new System.Drawing.Point(21, 124);
            lblPaid.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblPaid.Name = "lblPaid";
            lblPaid.Size = new System.Drawing.Size(53, 28);
            lblPaid.TabIndex = 6;
            lblPaid.Text = "Paid:";
            lblPaid.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblBalanceLabel
            // 
            lblBalanceLabel.AutoSize = true;
            lblBalanceLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblBalanceLabel.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblBalanceLabel.Location = new System.Drawing.Point(412, 138);
            lblBalanceLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblBalanceLabel.Name = "lblBalanceLabel";
            lblBalanceLabel.Size = new System.Drawing.Size(82, 28);
            lblBalanceLabel.TabIndex = 8;
            lblBalanceLabel.Text = "Balance:";
            lblBalanceLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblBalance
            // 
            lblBalance.AutoSize = true;
            lblBalance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblBalance.ForeColor = System.Drawing.Color.FromArgb(0, 120, 215);
            lblBalance.Location = new System.Drawing.Point(502, 138);
            lblBalance.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblBalance.Name = "lblBalance";
            lblBalance.Size = new System.Drawing.Size(53, 28);
            lblBalance.TabIndex = 9;
            lblBalance.Text = "0.00";
            // 
            // lblRoundOffLabel
            // 
            lblRoundOffLabel.AutoSize = true;
            lblRoundOffLabel.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblRoundOffLabel.ForeColor = System.Drawing.Color.FromArgb(120, 80, 0);
            lblRoundOffLabel.Location = new System.Drawing.Point(585, 147);
            lblRoundOffLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblRoundOffLabel.Name = "lblRoundOffLabel";
            lblRoundOffLabel.Size = new System.Drawing.Size(105, 28);
            lblRoundOffLabel.TabIndex = 10;
            lblRoundOffLabel.Text = "Round Off:";
            lblRoundOffLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblRoundOffLabel.Visible = false;
            // 
            // lblRoundOffAmt
            // 
            lblRoundOffAmt.AutoSize = true;
            lblRoundOffAmt.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblRoundOffAmt.ForeColor = System.Drawing.Color.FromArgb(120, 80, 0);
            lblRoundOffAmt.Location = new System.Drawing.Point(698, 147);
            lblRoundOffAmt.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblRoundOffAmt.Name = "lblRoundOffAmt";
            lblRoundOffAmt.Size = new System.Drawing.Size(53, 28);
            lblRoundOffAmt.TabIndex = 11;
            lblRoundOffAmt.Text = "0.00";
            lblRoundOffAmt.Visible = false;
            // 
            // lblPaymentMode
            // 
            lblPaymentMode.AutoSize = true;
            lblPaymentMode.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblPaymentMode.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblPaymentMode.Location = new System.Drawing.Point(924, 115);
            lblPaymentMode.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblPaymentMode.Name = "lblPaymentMode";
            lblPaymentMode.Size = new System.Drawing.Size(102, 28);
            lblPaymentMode.TabIndex = 12;
            lblPaymentMode.Text = "Pay mode:";
            lblPaymentMode.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbPaymentMode
            // 
            cmbPaymentMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cmbPaymentMode.Font = new System.Drawing.Font("Segoe UI", 10F);
            cmbPaymentMode.FormattingEnabled = true;
            cmbPaymentMode.Location = new System.Drawing.Point(924, 156);
            cmbPaymentMode.Margin = new System.Windows.Forms.Padding(4);
            cmbPaymentMode.Name = "cmbPaymentMode";
            cmbPaymentMode.Size = new System.Drawing.Size(331, 36);
            cmbPaymentMode.TabIndex = 13;
            // 
            // lblPaymentFee
            // 
            lblPaymentFee.AutoSize = true;
            lblPaymentFee.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            lblPaymentFee.ForeColor = System.Drawing.Color.FromArgb(120, 70, 0);
            lblPaymentFee.Location = new System.Drawing.Point(525, 158);
            lblPaymentFee.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblPaymentFee.Name = "lblPaymentFee";
            lblPaymentFee.Size = new System.Drawing.Size(0, 23);
            lblPaymentFee.TabIndex = 14;
            lblPaymentFee.Visible = false;
            // 
            // chkCredit
            // 
            chkCredit.Font = new System.Drawing.Font("Segoe UI", 10F);
            chkCredit.Location = new System.Drawing.Point(924, 62);
            chkCredit.Margin = new System.Windows.Forms.Padding(4);
            chkCredit.Name = "chkCredit";
            chkCredit.Size = new System.Drawing.Size(225, 36);
            chkCredit.TabIndex = 15;
            chkCredit.Text = "Credit (Pay later)";
            chkCredit.UseVisualStyleBackColor = false;
            chkCredit.CheckedChanged += chkCredit_CheckedChanged;
            // 
            // lblCustomer
            // 
            lblCustomer.AutoSize = true;
            lblCustomer.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblCustomer.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
            lblCustomer.Location = new System.Drawing.Point(922, 257);
            lblCustomer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblCustomer.Name = "lblCustomer";
            lblCustomer.Size = new System.Drawing.Size(100, 28);
            lblCustomer.TabIndex = 16;
            lblCustomer.Text = "Customer:";
            lblCustomer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbCustomer
            // 
            cmbCustomer.Font = new System.Drawing.Font("Segoe UI", 10F);
            cmbCustomer.FormattingEnabled = true;
            cmbCustomer.Location = new System.Drawing.Point(922, 294);
            cmbCustomer.Margin = new System.Windows.Forms.Padding(4);
            cmbCustomer.Name = "cmbCustomer";
            cmbCustomer.Size = new System.Drawing.Size(333, 36);
            cmbCustomer.TabIndex = 17;
            // 
            // pnlRewardPayRow
            // 
            pnlRewardPayRow.BackColor = System.Drawing.Color.Transparent;
            pnlRewardPayRow.Location = new System.Drawing.Point(12, 62);
            pnlRewardPayRow.Margin = new System.Windows.Forms.Padding(4);
            pnlRewardPayRow.Name = "pnlRewardPayRow";
            pnlRewardPayRow.Size = new System.Drawing.Size(360, 80);
            pnlRewardPayRow.TabIndex = 19;
            // 
            // btnWhatsApp
            // 
            btnWhatsApp.BackColor = System.Drawing.Color.FromArgb(250, 251, 252);
            btnWhatsApp.Cursor = System.Windows.Forms.Cursors.Hand;
            btnWhatsApp.FlatAppearance.BorderSize = 0;
            btnWhatsApp.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnWhatsApp.Location = new System.Drawing.Point(1494, 65);
            btnWhatsApp.Margin = new System.Windows.Forms.Padding(4);
            btnWhatsApp.Name = "btnWhatsApp";
            btnWhatsApp.Size = new System.Drawing.Size(51, 45);
            btnWhatsApp.TabIndex = 4;
            btnWhatsApp.TabStop = false;
            tt.SetToolTip(btnWhatsApp, "Send bill to customer via WhatsApp");
            btnWhatsApp.UseVisualStyleBackColor = false;
            btnWhatsApp.Visible = false;
            btnWhatsApp.Click += btnWhatsApp_Click;
            // 
            // btnViewBillIcon
            // 
            btnViewBillIcon.FlatAppearance.BorderSize = 0;
            btnViewBillIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnViewBillIcon.Image = CreateViewBillIconBitmap();
            btnViewBillIcon.Location = new System.Drawing.Point(1503, 213);
            btnViewBillIcon.Margin = new System.Windows.Forms.Padding(4);
            btnViewBillIcon.Name = "btnViewBillIcon";
            btnViewBillIcon.Size = new System.Drawing.Size(32, 37);
            btnViewBillIcon.TabIndex = 2;
            btnViewBillIcon.TabStop = false;
            tt.SetToolTip(btnViewBillIcon, "View saved bills");
            btnViewBillIcon.UseVisualStyleBackColor = true;
            btnViewBillIcon.Click += btnViewBillIcon_Click;
            // 
            // btnPrintIcon
            // 
            btnPrintIcon.FlatAppearance.BorderSize = 0;
            btnPrintIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnPrintIcon.Image = CreatePrintIconBitmap();
            btnPrintIcon.Location = new System.Drawing.Point(1499, 138);
            btnPrintIcon.Margin = new System.Windows.Forms.Padding(4);
            btnPrintIcon.Name = "btnPrintIcon";
            btnPrintIcon.Size = new System.Drawing.Size(41, 41);
            btnPrintIcon.TabIndex = 0;
            btnPrintIcon.TabStop = false;
            tt.SetToolTip(btnPrintIcon, "Save & Print bill");
            btnPrintIcon.UseVisualStyleBackColor = true;
            btnPrintIcon.Click += btnPrintIcon_Click;
            // 
            // btnSavePrint
            // 
            btnSavePrint.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnSavePrint.Location = new System.Drawing.Point(1566, 4);
            btnSavePrint.Margin = new System.Windows.Forms.Padding(4);
            btnSavePrint.Name = "btnSavePrint";
            btnSavePrint.Size = new System.Drawing.Size(186, 54);
            btnSavePrint.TabIndex = 1;
            btnSavePrint.Text = "Save";
            btnSavePrint.UseVisualStyleBackColor = true;
            btnSavePrint.Click += btnSavePrint_Click;
            // 
            // btnNewBill
            // 
            btnNewBill.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnNewBill.Location = new System.Drawing.Point(1278, 138);
            btnNewBill.Margin = new System.Windows.Forms.Padding(4);
            btnNewBill.Name = "btnNewBill";
            btnNewBill.Size = new System.Drawing.Size(186, 54);
            btnNewBill.TabIndex = 3;
            btnNewBill.Text = "New Bill Tab";
            btnNewBill.UseVisualStyleBackColor = true;
            btnNewBill.Click += btnNewBill_Click;
            // 
            // btnAddProduct
            // 
            btnAddProduct.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnAddProduct.Location = new System.Drawing.Point(1278, 279);
            btnAddProduct.Margin = new System.Windows.Forms.Padding(4);
            btnAddProduct.Name = "btnAddProduct";
            btnAddProduct.Size = new System.Drawing.Size(186, 54);
            btnAddProduct.TabIndex = 6;
            btnAddProduct.Text = "Add Product";
            btnAddProduct.UseVisualStyleBackColor = true;
            btnAddProduct.Click += btnAddProduct_Click;
            // 
            // btnCloseBill
            // 
            btnCloseBill.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnCloseBill.Location = new System.Drawing.Point(1278, 200);
            btnCloseBill.Margin = new System.Windows.Forms.Padding(4);
            btnCloseBill.Name = "btnCloseBill";
            btnCloseBill.Size = new System.Drawing.Size(186, 54);
            btnCloseBill.TabIndex = 5;
            btnCloseBill.Text = "Close Bill Tab";
            btnCloseBill.UseVisualStyleBackColor = true;
            btnCloseBill.Click += btnCloseBill_Click;
            // 
            // pnlBillingBody
            // 
            pnlBillingBody.BackColor = System.Drawing.Color.FromArgb(228, 241, 252);
            pnlBillingBody.Controls.Add(tabsBilling);
            pnlBillingBody.Controls.Add(pnlPayment);
            pnlBillingBody.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlBillingBody.Location = new System.Drawing.Point(0, 0);
            pnlBillingBody.Margin = new System.Windows.Forms.Padding(0);
            pnlBillingBody.Name = "pnlBillingBody";
            pnlBillingBody.Size = new System.Drawing.Size(1778, 932);
            pnlBillingBody.TabIndex = 4;
            // 
            // pnlBillingFooter
            // 
            pnlBillingFooter.BackColor = System.Drawing.Color.FromArgb(220, 236, 248);
            pnlBillingFooter.Controls.Add(tlpBillingFooter);
            pnlBillingFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlBillingFooter.Location = new System.Drawing.Point(0, 932);
            pnlBillingFooter.Margin = new System.Windows.Forms.Padding(0);
            pnlBillingFooter.Name = "pnlBillingFooter";
            pnlBillingFooter.Padding = new System.Windows.Forms.Padding(10, 8, 12, 10);
            pnlBillingFooter.Size = new System.Drawing.Size(1778, 118);
            pnlBillingFooter.TabIndex = 5;
            // 
            // tlpBillingFooter
            // 
            tlpBillingFooter.ColumnCount = 2;
            tlpBillingFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpBillingFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpBillingFooter.Controls.Add(flpBillingToolbar, 0, 0);
            tlpBillingFooter.Controls.Add(btnSavePrint, 1, 0);
            tlpBillingFooter.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpBillingFooter.Location = new System.Drawing.Point(10, 8);
            tlpBillingFooter.Margin = new System.Windows.Forms.Padding(0);
            tlpBillingFooter.Name = "tlpBillingFooter";
            tlpBillingFooter.RowCount = 1;
            tlpBillingFooter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpBillingFooter.Size = new System.Drawing.Size(1756, 100);
            tlpBillingFooter.TabIndex = 0;
            // 
            // flpBillingToolbar
            // 
            flpBillingToolbar.Dock = System.Windows.Forms.DockStyle.Fill;
            flpBillingToolbar.Location = new System.Drawing.Point(0, 0);
            flpBillingToolbar.Margin = new System.Windows.Forms.Padding(0);
            flpBillingToolbar.Name = "flpBillingToolbar";
            flpBillingToolbar.Padding = new System.Windows.Forms.Padding(4, 6, 4, 6);
            flpBillingToolbar.Size = new System.Drawing.Size(1562, 100);
            flpBillingToolbar.TabIndex = 0;
            flpBillingToolbar.WrapContents = true;
            // 
            // numPaidValue
            // 
            numPaidValue.DecimalPlaces = 2;
            numPaidValue.Font = new System.Drawing.Font("Segoe UI", 10F);
            numPaidValue.Location = new System.Drawing.Point(3, 3);
            numPaidValue.Margin = new System.Windows.Forms.Padding(4);
            numPaidValue.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            numPaidValue.Name = "numPaidValue";
            numPaidValue.Size = new System.Drawing.Size(272, 34);
            numPaidValue.TabIndex = 0;
            numPaidValue.ThousandsSeparator = true;
            // 
            // pnlPaidHost
            // 
            pnlPaidHost.BackColor = System.Drawing.Color.White;
            pnlPaidHost.Controls.Add(numPaidValue);
            pnlPaidHost.Location = new System.Drawing.Point(112, 124);
            pnlPaidHost.Margin = new System.Windows.Forms.Padding(4);
            pnlPaidHost.Name = "pnlPaidHost";
            pnlPaidHost.Size = new System.Drawing.Size(281, 42);
            pnlPaidHost.TabIndex = 7;
            // 
            // BillingForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(144F, 144F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            ClientSize = new System.Drawing.Size(1778, 1050);
            Controls.Add(pnlBillingBody);
            Controls.Add(pnlBillingFooter);
            Controls.Add(loadingOverlay);
            KeyPreview = true;
            Margin = new System.Windows.Forms.Padding(4);
            MinimumSize = new System.Drawing.Size(900, 550);
            Name = "BillingForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Billing";
            Activated += BillingForm_Activated;
            Enter += (_, _) => ReloadSettingsOnReturn();
            Load += BillingForm_Load;
            KeyDown += BillingForm_KeyDown;
            KeyUp += BillingForm_KeyUp;
            loadingOverlay.ResumeLayout(false);
            loadingOverlay.PerformLayout();
            pnlPayment.ResumeLayout(false);
            pnlPayment.PerformLayout();
            pnlRewardPoints.ResumeLayout(false);
            tlpRewardInner.ResumeLayout(false);
            tlpRewardInner.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numRedeemPoints).EndInit();
            pnlDiscHost.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)numDiscountValue).EndInit();
            pnlBillingBody.ResumeLayout(false);
            pnlBillingFooter.ResumeLayout(false);
            tlpBillingFooter.ResumeLayout(false);
            tlpBillingFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numPaidValue).EndInit();
            pnlPaidHost.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
