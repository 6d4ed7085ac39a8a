namespace RecIt.LoginForm
{
    partial class LoginForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
            this.lblServer = new System.Windows.Forms.Label();
            this.lblPrt = new System.Windows.Forms.Label();
            this.cmbxServer = new System.Windows.Forms.ComboBox();
            this.cmbxPort = new System.Windows.Forms.ComboBox();
            this.lblLogin = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.cmbxLogin = new System.Windows.Forms.ComboBox();
            this.txbxPassword = new System.Windows.Forms.TextBox();
            this.chbxUseNextTime = new System.Windows.Forms.CheckBox();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.prbar = new System.Windows.Forms.ProgressBar();
            this.lblResult = new System.Windows.Forms.Label();
            this.lblLanguage = new System.Windows.Forms.Label();
            this.cmbxLanguage = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(38, 65);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(38, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "Server";
            // 
            // lblPrt
            // 
            this.lblPrt.AutoSize = true;
            this.lblPrt.Location = new System.Drawing.Point(260, 65);
            this.lblPrt.Name = "lblPrt";
            this.lblPrt.Size = new System.Drawing.Size(26, 13);
            this.lblPrt.TabIndex = 1;
            this.lblPrt.Text = "Port";
            // 
            // cmbxServer
            // 
            this.cmbxServer.FormattingEnabled = true;
            this.cmbxServer.Location = new System.Drawing.Point(106, 62);
            this.cmbxServer.Name = "cmbxServer";
            this.cmbxServer.Size = new System.Drawing.Size(121, 21);
            this.cmbxServer.TabIndex = 2;
            // 
            // cmbxPort
            // 
            this.cmbxPort.FormattingEnabled = true;
            this.cmbxPort.Location = new System.Drawing.Point(318, 62);
            this.cmbxPort.Name = "cmbxPort";
            this.cmbxPort.Size = new System.Drawing.Size(121, 21);
            this.cmbxPort.TabIndex = 3;
            // 
            // lblLogin
            // 
            this.lblLogin.AutoSize = true;
            this.lblLogin.Location = new System.Drawing.Point(38, 106);
            this.lblLogin.Name = "lblLogin";
            this.lblLogin.Size = new System.Drawing.Size(33, 13);
            this.lblLogin.TabIndex = 0;
            this.lblLogin.Text = "Login";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(259, 106);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(53, 13);
            this.lblPassword.TabIndex = 1;
            this.lblPassword.Text = "Password";
            // 
            // cmbxLogin
            // 
            this.cmbxLogin.FormattingEnabled = true;
            this.cmbxLogin.Location = new System.Drawing.Point(106, 103);
            this.cmbxLogin.Name = "cmbxLogin";
            this.cmbxLogin.Size = new System.Drawing.Size(121, 21);
            this.cmbxLogin.TabIndex = 4;
            // 
            // txbxPassword
            // 
            this.txbxPassword.Location = new System.Drawing.Point(318, 103);
            this.txbxPassword.Name = "txbxPassword";
            this.txbxPassword.PasswordChar = '*';
            this.txbxPassword.Size = new System.Drawing.Size(121, 20);
            this.txbxPassword.TabIndex = 5;
            // 
            // chbxUseNextTime
            // 
            this.chbxUseNextTime.AutoSize = true;
            this.chbxUseNextTime.Location = new System.Drawing.Point(95, 140);
            this.chbxUseNextTime.Name = "chbxUseNextTime";
            this.chbxUseNextTime.Size = new System.Drawing.Size(137, 17);
            this.chbxUseNextTime.TabIndex = 6;
            this.chbxUseNextTime.Text = "Store and use next time";
            this.chbxUseNextTime.UseVisualStyleBackColor = true;
            // 
            // btnApply
            // 
            this.btnApply.Location = new System.Drawing.Point(106, 253);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 7;
            this.btnApply.Text = "Apply";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(294, 253);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // prbar
            // 
            this.prbar.Location = new System.Drawing.Point(95, 179);
            this.prbar.Name = "prbar";
            this.prbar.Size = new System.Drawing.Size(285, 23);
            this.prbar.TabIndex = 8;
            // 
            // lblResult
            // 
            this.lblResult.AutoSize = true;
            this.lblResult.Location = new System.Drawing.Point(178, 219);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(0, 13);
            this.lblResult.TabIndex = 9;
            // 
            // lblLanguage
            // 
            this.lblLanguage.AutoSize = true;
            this.lblLanguage.Location = new System.Drawing.Point(41, 22);
            this.lblLanguage.Name = "lblLanguage";
            this.lblLanguage.Size = new System.Drawing.Size(55, 13);
            this.lblLanguage.TabIndex = 10;
            this.lblLanguage.Text = "Language";
            // 
            // cmbxLanguage
            // 
            this.cmbxLanguage.FormattingEnabled = true;
            this.cmbxLanguage.Location = new System.Drawing.Point(106, 19);
            this.cmbxLanguage.Name = "cmbxLanguage";
            this.cmbxLanguage.Size = new System.Drawing.Size(121, 21);
            this.cmbxLanguage.TabIndex = 1;
            this.cmbxLanguage.SelectedIndexChanged += new System.EventHandler(this.cmbxLanguage_SelectedIndexChanged);
            // 
            // LoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(474, 310);
            this.Controls.Add(this.cmbxLanguage);
            this.Controls.Add(this.lblLanguage);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.prbar);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.chbxUseNextTime);
            this.Controls.Add(this.txbxPassword);
            this.Controls.Add(this.cmbxLogin);
            this.Controls.Add(this.cmbxPort);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.cmbxServer);
            this.Controls.Add(this.lblLogin);
            this.Controls.Add(this.lblPrt);
            this.Controls.Add(this.lblServer);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "LoginForm";
            this.Text = "Login";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LoginForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Label lblPrt;
        private System.Windows.Forms.ComboBox cmbxServer;
        private System.Windows.Forms.ComboBox cmbxPort;
        private System.Windows.Forms.Label lblLogin;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.ComboBox cmbxLogin;
        private System.Windows.Forms.TextBox txbxPassword;
        private System.Windows.Forms.CheckBox chbxUseNextTime;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar prbar;
        private System.Windows.Forms.Label lblResult;
        private System.Windows.Forms.Label lblLanguage;
        private System.Windows.Forms.ComboBox cmbxLanguage;
    }
}
