namespace RecIt
{
    partial class UserForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.BindingSource userFormBindingSource;
        private System.Windows.Forms.Label lblByDialed;
        private System.Windows.Forms.Label lblByCallerID;
        private System.Windows.Forms.Label lblByName;
        private System.Windows.Forms.Label lblByExt;
        private System.Windows.Forms.CheckBox chbxUserDontSendAdDaysOff;
        private System.Windows.Forms.ComboBox cmbxDayOff2;
        private System.Windows.Forms.ComboBox cmbxDayOff1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserForm));
            this.lblUserFrom = new System.Windows.Forms.Label();
            this.lblUserLogin = new System.Windows.Forms.Label();
            this.txbxUserLogin = new System.Windows.Forms.TextBox();
            this.lblUserPsw = new System.Windows.Forms.Label();
            this.txbxUserPsw = new System.Windows.Forms.TextBox();
            this.lblUserMobile1 = new System.Windows.Forms.Label();
            this.txbxUserMobile1 = new System.Windows.Forms.TextBox();
            this.lblUserMobile2 = new System.Windows.Forms.Label();
            this.txbxUserMobile2 = new System.Windows.Forms.TextBox();
            this.grpUserSendMail = new System.Windows.Forms.GroupBox();
            this.cmbxDayOff2 = new System.Windows.Forms.ComboBox();
            this.cmbxDayOff1 = new System.Windows.Forms.ComboBox();
            this.chbxUserDontSendAdDaysOff = new System.Windows.Forms.CheckBox();
            this.dtpUserTo = new System.Windows.Forms.DateTimePicker();
            this.dtpUserFrom = new System.Windows.Forms.DateTimePicker();
            this.grpUserByCidOrDialed = new System.Windows.Forms.GroupBox();
            this.lblByDialed = new System.Windows.Forms.Label();
            this.lblByCallerID = new System.Windows.Forms.Label();
            this.rtbxUserDialed = new System.Windows.Forms.RichTextBox();
            this.rtbxUserCallerID = new System.Windows.Forms.RichTextBox();
            this.grpUserByExt = new System.Windows.Forms.GroupBox();
            this.lblByName = new System.Windows.Forms.Label();
            this.lblByExt = new System.Windows.Forms.Label();
            this.rtbxUserExtNames = new System.Windows.Forms.RichTextBox();
            this.rtbxUserExts = new System.Windows.Forms.RichTextBox();
            this.lblUserTo = new System.Windows.Forms.Label();
            this.lblUserEmail1 = new System.Windows.Forms.Label();
            this.txbxUserEmail1 = new System.Windows.Forms.TextBox();
            this.lblUserEmail2 = new System.Windows.Forms.Label();
            this.txbxUserEmail2 = new System.Windows.Forms.TextBox();
            this.lblUserEmail3 = new System.Windows.Forms.Label();
            this.txbxUserEmail3 = new System.Windows.Forms.TextBox();
            this.chbxUserGetRecord = new System.Windows.Forms.CheckBox();
            this.grpUserPermissions = new System.Windows.Forms.GroupBox();
            this.chbxUserGetAnythingElse = new System.Windows.Forms.CheckBox();
            this.chbxUserGetSms = new System.Windows.Forms.CheckBox();
            this.chbxUserGetNotificaions = new System.Windows.Forms.CheckBox();
            this.checkBox6 = new System.Windows.Forms.CheckBox();
            this.chbxUserEditConfig = new System.Windows.Forms.CheckBox();
            this.chbxUserEditUsers = new System.Windows.Forms.CheckBox();
            this.chbxUserBrowseRecords = new System.Windows.Forms.CheckBox();
            this.chbxUserListenChannels = new System.Windows.Forms.CheckBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txbxUserName = new System.Windows.Forms.TextBox();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.userFormBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.grpUserSendMail.SuspendLayout();
            this.grpUserByCidOrDialed.SuspendLayout();
            this.grpUserByExt.SuspendLayout();
            this.grpUserPermissions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userFormBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // lblUserFrom
            // 
            this.lblUserFrom.AutoSize = true;
            this.lblUserFrom.Location = new System.Drawing.Point(37, 265);
            this.lblUserFrom.Name = "lblUserFrom";
            this.lblUserFrom.Size = new System.Drawing.Size(30, 13);
            this.lblUserFrom.TabIndex = 0;
            this.lblUserFrom.Text = "From";
            // 
            // lblUserLogin
            // 
            this.lblUserLogin.AutoSize = true;
            this.lblUserLogin.Location = new System.Drawing.Point(167, 13);
            this.lblUserLogin.Name = "lblUserLogin";
            this.lblUserLogin.Size = new System.Drawing.Size(33, 13);
            this.lblUserLogin.TabIndex = 0;
            this.lblUserLogin.Text = "Login";
            // 
            // txbxUserLogin
            // 
            this.txbxUserLogin.Location = new System.Drawing.Point(167, 30);
            this.txbxUserLogin.Name = "txbxUserLogin";
            this.txbxUserLogin.Size = new System.Drawing.Size(141, 20);
            this.txbxUserLogin.TabIndex = 2;
            // 
            // lblUserPsw
            // 
            this.lblUserPsw.AutoSize = true;
            this.lblUserPsw.Location = new System.Drawing.Point(337, 13);
            this.lblUserPsw.Name = "lblUserPsw";
            this.lblUserPsw.Size = new System.Drawing.Size(53, 13);
            this.lblUserPsw.TabIndex = 0;
            this.lblUserPsw.Text = "Password";
            // 
            // txbxUserPsw
            // 
            this.txbxUserPsw.Location = new System.Drawing.Point(337, 30);
            this.txbxUserPsw.Name = "txbxUserPsw";
            this.txbxUserPsw.Size = new System.Drawing.Size(147, 20);
            this.txbxUserPsw.TabIndex = 3;
            // 
            // lblUserMobile1
            // 
            this.lblUserMobile1.AutoSize = true;
            this.lblUserMobile1.Location = new System.Drawing.Point(521, 13);
            this.lblUserMobile1.Name = "lblUserMobile1";
            this.lblUserMobile1.Size = new System.Drawing.Size(47, 13);
            this.lblUserMobile1.TabIndex = 0;
            this.lblUserMobile1.Text = "Mobile 1";
            // 
            // txbxUserMobile1
            // 
            this.txbxUserMobile1.Location = new System.Drawing.Point(521, 30);
            this.txbxUserMobile1.Name = "txbxUserMobile1";
            this.txbxUserMobile1.Size = new System.Drawing.Size(100, 20);
            this.txbxUserMobile1.TabIndex = 4;
            // 
            // lblUserMobile2
            // 
            this.lblUserMobile2.AutoSize = true;
            this.lblUserMobile2.Location = new System.Drawing.Point(647, 13);
            this.lblUserMobile2.Name = "lblUserMobile2";
            this.lblUserMobile2.Size = new System.Drawing.Size(47, 13);
            this.lblUserMobile2.TabIndex = 0;
            this.lblUserMobile2.Text = "Mobile 2";
            // 
            // txbxUserMobile2
            // 
            this.txbxUserMobile2.Location = new System.Drawing.Point(647, 30);
            this.txbxUserMobile2.Name = "txbxUserMobile2";
            this.txbxUserMobile2.Size = new System.Drawing.Size(100, 20);
            this.txbxUserMobile2.TabIndex = 5;
            // 
            // grpUserSendMail
            // 
            this.grpUserSendMail.BackColor = System.Drawing.Color.Gainsboro;
            this.grpUserSendMail.Controls.Add(this.cmbxDayOff2);
            this.grpUserSendMail.Controls.Add(this.cmbxDayOff1);
            this.grpUserSendMail.Controls.Add(this.chbxUserDontSendAdDaysOff);
            this.grpUserSendMail.Controls.Add(this.dtpUserTo);
            this.grpUserSendMail.Controls.Add(this.dtpUserFrom);
            this.grpUserSendMail.Controls.Add(this.grpUserByCidOrDialed);
            this.grpUserSendMail.Controls.Add(this.grpUserByExt);
            this.grpUserSendMail.Controls.Add(this.lblUserTo);
            this.grpUserSendMail.Controls.Add(this.lblUserFrom);
            this.grpUserSendMail.Location = new System.Drawing.Point(321, 130);
            this.grpUserSendMail.Name = "grpUserSendMail";
            this.grpUserSendMail.Size = new System.Drawing.Size(426, 338);
            this.grpUserSendMail.TabIndex = 18;
            this.grpUserSendMail.TabStop = false;
            this.grpUserSendMail.Text = "Filter";
            // 
            // cmbxDayOff2
            // 
            this.cmbxDayOff2.FormattingEnabled = true;
            this.cmbxDayOff2.Location = new System.Drawing.Point(303, 294);
            this.cmbxDayOff2.Name = "cmbxDayOff2";
            this.cmbxDayOff2.Size = new System.Drawing.Size(96, 21);
            this.cmbxDayOff2.TabIndex = 26;
            // 
            // cmbxDayOff1
            // 
            this.cmbxDayOff1.FormattingEnabled = true;
            this.cmbxDayOff1.Location = new System.Drawing.Point(182, 294);
            this.cmbxDayOff1.Name = "cmbxDayOff1";
            this.cmbxDayOff1.Size = new System.Drawing.Size(96, 21);
            this.cmbxDayOff1.TabIndex = 25;
            // 
            // chbxUserDontSendAdDaysOff
            // 
            this.chbxUserDontSendAdDaysOff.AutoSize = true;
            this.chbxUserDontSendAdDaysOff.Checked = true;
            this.chbxUserDontSendAdDaysOff.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbxUserDontSendAdDaysOff.Location = new System.Drawing.Point(16, 298);
            this.chbxUserDontSendAdDaysOff.Name = "chbxUserDontSendAdDaysOff";
            this.chbxUserDontSendAdDaysOff.Size = new System.Drawing.Size(136, 17);
            this.chbxUserDontSendAdDaysOff.TabIndex = 24;
            this.chbxUserDontSendAdDaysOff.Text = "Do not send at days off";
            this.chbxUserDontSendAdDaysOff.UseVisualStyleBackColor = true;
            // 
            // dtpUserTo
            // 
            this.dtpUserTo.CustomFormat = "HH:mm";
            this.dtpUserTo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpUserTo.Location = new System.Drawing.Point(254, 261);
            this.dtpUserTo.Name = "dtpUserTo";
            this.dtpUserTo.ShowUpDown = true;
            this.dtpUserTo.Size = new System.Drawing.Size(72, 20);
            this.dtpUserTo.TabIndex = 23;
            this.dtpUserTo.Value = new System.DateTime(2017, 6, 10, 17, 0, 0, 0);
            // 
            // dtpUserFrom
            // 
            this.dtpUserFrom.CustomFormat = "HH:mm";
            this.dtpUserFrom.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpUserFrom.Location = new System.Drawing.Point(73, 261);
            this.dtpUserFrom.Name = "dtpUserFrom";
            this.dtpUserFrom.ShowUpDown = true;
            this.dtpUserFrom.Size = new System.Drawing.Size(70, 20);
            this.dtpUserFrom.TabIndex = 22;
            this.dtpUserFrom.Value = new System.DateTime(2017, 6, 10, 8, 0, 0, 0);
            // 
            // grpUserByCidOrDialed
            // 
            this.grpUserByCidOrDialed.BackColor = System.Drawing.SystemColors.ControlLight;
            this.grpUserByCidOrDialed.Controls.Add(this.lblByDialed);
            this.grpUserByCidOrDialed.Controls.Add(this.lblByCallerID);
            this.grpUserByCidOrDialed.Controls.Add(this.rtbxUserDialed);
            this.grpUserByCidOrDialed.Controls.Add(this.rtbxUserCallerID);
            this.grpUserByCidOrDialed.Location = new System.Drawing.Point(5, 136);
            this.grpUserByCidOrDialed.Name = "grpUserByCidOrDialed";
            this.grpUserByCidOrDialed.Size = new System.Drawing.Size(409, 118);
            this.grpUserByCidOrDialed.TabIndex = 1;
            this.grpUserByCidOrDialed.TabStop = false;
            this.grpUserByCidOrDialed.Text = "By CallerID or Dialed Number";
            // 
            // lblByDialed
            // 
            this.lblByDialed.AutoSize = true;
            this.lblByDialed.Location = new System.Drawing.Point(264, 20);
            this.lblByDialed.Name = "lblByDialed";
            this.lblByDialed.Size = new System.Drawing.Size(77, 13);
            this.lblByDialed.TabIndex = 3;
            this.lblByDialed.Text = "Dialed Number";
            // 
            // lblByCallerID
            // 
            this.lblByCallerID.AutoSize = true;
            this.lblByCallerID.Location = new System.Drawing.Point(80, 20);
            this.lblByCallerID.Name = "lblByCallerID";
            this.lblByCallerID.Size = new System.Drawing.Size(44, 13);
            this.lblByCallerID.TabIndex = 2;
            this.lblByCallerID.Text = "CallerID";
            // 
            // rtbxUserDialed
            // 
            this.rtbxUserDialed.Location = new System.Drawing.Point(212, 36);
            this.rtbxUserDialed.Name = "rtbxUserDialed";
            this.rtbxUserDialed.Size = new System.Drawing.Size(182, 76);
            this.rtbxUserDialed.TabIndex = 21;
            this.rtbxUserDialed.Text = "";
            // 
            // rtbxUserCallerID
            // 
            this.rtbxUserCallerID.Location = new System.Drawing.Point(37, 36);
            this.rtbxUserCallerID.Name = "rtbxUserCallerID";
            this.rtbxUserCallerID.Size = new System.Drawing.Size(142, 76);
            this.rtbxUserCallerID.TabIndex = 20;
            this.rtbxUserCallerID.Text = "";
            // 
            // grpUserByExt
            // 
            this.grpUserByExt.BackColor = System.Drawing.SystemColors.ControlLight;
            this.grpUserByExt.Controls.Add(this.lblByName);
            this.grpUserByExt.Controls.Add(this.lblByExt);
            this.grpUserByExt.Controls.Add(this.rtbxUserExtNames);
            this.grpUserByExt.Controls.Add(this.rtbxUserExts);
            this.grpUserByExt.Location = new System.Drawing.Point(6, 16);
            this.grpUserByExt.Name = "grpUserByExt";
            this.grpUserByExt.Size = new System.Drawing.Size(409, 114);
            this.grpUserByExt.TabIndex = 0;
            this.grpUserByExt.TabStop = false;
            this.grpUserByExt.Text = "By Extentions";
            // 
            // lblByName
            // 
            this.lblByName.AutoSize = true;
            this.lblByName.Location = new System.Drawing.Point(285, 14);
            this.lblByName.Name = "lblByName";
            this.lblByName.Size = new System.Drawing.Size(35, 13);
            this.lblByName.TabIndex = 3;
            this.lblByName.Text = "Name";
            // 
            // lblByExt
            // 
            this.lblByExt.AutoSize = true;
            this.lblByExt.Location = new System.Drawing.Point(78, 16);
            this.lblByExt.Name = "lblByExt";
            this.lblByExt.Size = new System.Drawing.Size(66, 13);
            this.lblByExt.TabIndex = 2;
            this.lblByExt.Text = "Number(DN)";
            // 
            // rtbxUserExtNames
            // 
            this.rtbxUserExtNames.Location = new System.Drawing.Point(211, 30);
            this.rtbxUserExtNames.Name = "rtbxUserExtNames";
            this.rtbxUserExtNames.Size = new System.Drawing.Size(182, 78);
            this.rtbxUserExtNames.TabIndex = 19;
            this.rtbxUserExtNames.Text = "";
            // 
            // rtbxUserExts
            // 
            this.rtbxUserExts.Location = new System.Drawing.Point(36, 32);
            this.rtbxUserExts.Name = "rtbxUserExts";
            this.rtbxUserExts.Size = new System.Drawing.Size(142, 76);
            this.rtbxUserExts.TabIndex = 18;
            this.rtbxUserExts.Text = "";
            // 
            // lblUserTo
            // 
            this.lblUserTo.AutoSize = true;
            this.lblUserTo.Location = new System.Drawing.Point(214, 265);
            this.lblUserTo.Name = "lblUserTo";
            this.lblUserTo.Size = new System.Drawing.Size(20, 13);
            this.lblUserTo.TabIndex = 0;
            this.lblUserTo.Text = "To";
            // 
            // lblUserEmail1
            // 
            this.lblUserEmail1.AutoSize = true;
            this.lblUserEmail1.Location = new System.Drawing.Point(12, 59);
            this.lblUserEmail1.Name = "lblUserEmail1";
            this.lblUserEmail1.Size = new System.Drawing.Size(41, 13);
            this.lblUserEmail1.TabIndex = 0;
            this.lblUserEmail1.Text = "Email 1";
            // 
            // txbxUserEmail1
            // 
            this.txbxUserEmail1.Location = new System.Drawing.Point(15, 75);
            this.txbxUserEmail1.Name = "txbxUserEmail1";
            this.txbxUserEmail1.Size = new System.Drawing.Size(232, 20);
            this.txbxUserEmail1.TabIndex = 6;
            // 
            // lblUserEmail2
            // 
            this.lblUserEmail2.AutoSize = true;
            this.lblUserEmail2.Location = new System.Drawing.Point(257, 59);
            this.lblUserEmail2.Name = "lblUserEmail2";
            this.lblUserEmail2.Size = new System.Drawing.Size(41, 13);
            this.lblUserEmail2.TabIndex = 0;
            this.lblUserEmail2.Text = "Email 2";
            // 
            // txbxUserEmail2
            // 
            this.txbxUserEmail2.Location = new System.Drawing.Point(260, 75);
            this.txbxUserEmail2.Name = "txbxUserEmail2";
            this.txbxUserEmail2.Size = new System.Drawing.Size(232, 20);
            this.txbxUserEmail2.TabIndex = 7;
            // 
            // lblUserEmail3
            // 
            this.lblUserEmail3.AutoSize = true;
            this.lblUserEmail3.Location = new System.Drawing.Point(500, 59);
            this.lblUserEmail3.Name = "lblUserEmail3";
            this.lblUserEmail3.Size = new System.Drawing.Size(41, 13);
            this.lblUserEmail3.TabIndex = 0;
            this.lblUserEmail3.Text = "Email 3";
            // 
            // txbxUserEmail3
            // 
            this.txbxUserEmail3.Location = new System.Drawing.Point(503, 75);
            this.txbxUserEmail3.Name = "txbxUserEmail3";
            this.txbxUserEmail3.Size = new System.Drawing.Size(232, 20);
            this.txbxUserEmail3.TabIndex = 8;
            // 
            // chbxUserGetRecord
            // 
            this.chbxUserGetRecord.Location = new System.Drawing.Point(22, 29);
            this.chbxUserGetRecord.Name = "chbxUserGetRecord";
            this.chbxUserGetRecord.Size = new System.Drawing.Size(241, 17);
            this.chbxUserGetRecord.TabIndex = 9;
            this.chbxUserGetRecord.Text = "Enable Get Audio Files by Email";
            this.chbxUserGetRecord.UseVisualStyleBackColor = true;
            this.chbxUserGetRecord.CheckedChanged += new System.EventHandler(this.chbxUserGetRecord_CheckedChanged);
            // 
            // grpUserPermissions
            // 
            this.grpUserPermissions.BackColor = System.Drawing.Color.Gainsboro;
            this.grpUserPermissions.Controls.Add(this.chbxUserGetAnythingElse);
            this.grpUserPermissions.Controls.Add(this.chbxUserGetSms);
            this.grpUserPermissions.Controls.Add(this.chbxUserGetNotificaions);
            this.grpUserPermissions.Controls.Add(this.chbxUserGetRecord);
            this.grpUserPermissions.Controls.Add(this.checkBox6);
            this.grpUserPermissions.Controls.Add(this.chbxUserEditConfig);
            this.grpUserPermissions.Controls.Add(this.chbxUserEditUsers);
            this.grpUserPermissions.Controls.Add(this.chbxUserBrowseRecords);
            this.grpUserPermissions.Controls.Add(this.chbxUserListenChannels);
            this.grpUserPermissions.Location = new System.Drawing.Point(12, 130);
            this.grpUserPermissions.Name = "grpUserPermissions";
            this.grpUserPermissions.Size = new System.Drawing.Size(282, 338);
            this.grpUserPermissions.TabIndex = 9;
            this.grpUserPermissions.TabStop = false;
            this.grpUserPermissions.Text = "Permissions";
            // 
            // chbxUserGetAnythingElse
            // 
            this.chbxUserGetAnythingElse.AutoSize = true;
            this.chbxUserGetAnythingElse.Enabled = false;
            this.chbxUserGetAnythingElse.Location = new System.Drawing.Point(21, 191);
            this.chbxUserGetAnythingElse.Name = "chbxUserGetAnythingElse";
            this.chbxUserGetAnythingElse.Size = new System.Drawing.Size(72, 17);
            this.chbxUserGetAnythingElse.TabIndex = 16;
            this.chbxUserGetAnythingElse.Text = "Reserved";
            this.chbxUserGetAnythingElse.UseVisualStyleBackColor = true;
            // 
            // chbxUserGetSms
            // 
            this.chbxUserGetSms.AutoSize = true;
            this.chbxUserGetSms.Location = new System.Drawing.Point(21, 168);
            this.chbxUserGetSms.Name = "chbxUserGetSms";
            this.chbxUserGetSms.Size = new System.Drawing.Size(166, 17);
            this.chbxUserGetSms.TabIndex = 15;
            this.chbxUserGetSms.Text = "Enable Get SMS Notifications";
            this.chbxUserGetSms.UseVisualStyleBackColor = true;
            // 
            // chbxUserGetNotificaions
            // 
            this.chbxUserGetNotificaions.AutoSize = true;
            this.chbxUserGetNotificaions.Location = new System.Drawing.Point(22, 145);
            this.chbxUserGetNotificaions.Name = "chbxUserGetNotificaions";
            this.chbxUserGetNotificaions.Size = new System.Drawing.Size(182, 17);
            this.chbxUserGetNotificaions.TabIndex = 14;
            this.chbxUserGetNotificaions.Text = "Enable Get Notifications by Email";
            this.chbxUserGetNotificaions.UseVisualStyleBackColor = true;
            // 
            // checkBox6
            // 
            this.checkBox6.AutoSize = true;
            this.checkBox6.Enabled = false;
            this.checkBox6.Location = new System.Drawing.Point(21, 214);
            this.checkBox6.Name = "checkBox6";
            this.checkBox6.Size = new System.Drawing.Size(72, 17);
            this.checkBox6.TabIndex = 17;
            this.checkBox6.Text = "Reserved";
            this.checkBox6.UseVisualStyleBackColor = true;
            // 
            // chbxUserEditConfig
            // 
            this.chbxUserEditConfig.AutoSize = true;
            this.chbxUserEditConfig.Location = new System.Drawing.Point(22, 121);
            this.chbxUserEditConfig.Name = "chbxUserEditConfig";
            this.chbxUserEditConfig.Size = new System.Drawing.Size(121, 17);
            this.chbxUserEditConfig.TabIndex = 13;
            this.chbxUserEditConfig.Text = "Enable Edit Settings";
            this.chbxUserEditConfig.UseVisualStyleBackColor = true;
            // 
            // chbxUserEditUsers
            // 
            this.chbxUserEditUsers.AutoSize = true;
            this.chbxUserEditUsers.Location = new System.Drawing.Point(22, 98);
            this.chbxUserEditUsers.Name = "chbxUserEditUsers";
            this.chbxUserEditUsers.Size = new System.Drawing.Size(144, 17);
            this.chbxUserEditUsers.TabIndex = 12;
            this.chbxUserEditUsers.Text = "Enable Add or Edit Users";
            this.chbxUserEditUsers.UseVisualStyleBackColor = true;
            // 
            // chbxUserBrowseRecords
            // 
            this.chbxUserBrowseRecords.AutoSize = true;
            this.chbxUserBrowseRecords.Location = new System.Drawing.Point(22, 75);
            this.chbxUserBrowseRecords.Name = "chbxUserBrowseRecords";
            this.chbxUserBrowseRecords.Size = new System.Drawing.Size(140, 17);
            this.chbxUserBrowseRecords.TabIndex = 11;
            this.chbxUserBrowseRecords.Text = "Enable Browse Records";
            this.chbxUserBrowseRecords.UseVisualStyleBackColor = true;
            // 
            // chbxUserListenChannels
            // 
            this.chbxUserListenChannels.AutoSize = true;
            this.chbxUserListenChannels.Location = new System.Drawing.Point(22, 52);
            this.chbxUserListenChannels.Name = "chbxUserListenChannels";
            this.chbxUserListenChannels.Size = new System.Drawing.Size(137, 17);
            this.chbxUserListenChannels.TabIndex = 10;
            this.chbxUserListenChannels.Text = "Enable Listen Channels";
            this.chbxUserListenChannels.UseVisualStyleBackColor = true;
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(12, 13);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(35, 13);
            this.lblUserName.TabIndex = 0;
            this.lblUserName.Text = "Name";
            // 
            // txbxUserName
            // 
            this.txbxUserName.Location = new System.Drawing.Point(12, 30);
            this.txbxUserName.Name = "txbxUserName";
            this.txbxUserName.Size = new System.Drawing.Size(124, 20);
            this.txbxUserName.TabIndex = 1;
            // 
            // btnApply
            // 
            this.btnApply.Location = new System.Drawing.Point(244, 494);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 27;
            this.btnApply.Text = "Apply";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(430, 494);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 28;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // UserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(767, 529);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.grpUserPermissions);
            this.Controls.Add(this.grpUserSendMail);
            this.Controls.Add(this.txbxUserMobile2);
            this.Controls.Add(this.lblUserMobile2);
            this.Controls.Add(this.txbxUserMobile1);
            this.Controls.Add(this.lblUserMobile1);
            this.Controls.Add(this.txbxUserPsw);
            this.Controls.Add(this.lblUserPsw);
            this.Controls.Add(this.txbxUserName);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.txbxUserLogin);
            this.Controls.Add(this.lblUserLogin);
            this.Controls.Add(this.txbxUserEmail3);
            this.Controls.Add(this.lblUserEmail3);
            this.Controls.Add(this.txbxUserEmail2);
            this.Controls.Add(this.lblUserEmail2);
            this.Controls.Add(this.txbxUserEmail1);
            this.Controls.Add(this.lblUserEmail1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(783, 568);
            this.Name = "UserForm";
            this.Text = "User";
            this.grpUserSendMail.ResumeLayout(false);
            this.grpUserSendMail.PerformLayout();
            this.grpUserByCidOrDialed.ResumeLayout(false);
            this.grpUserByCidOrDialed.PerformLayout();
            this.grpUserByExt.ResumeLayout(false);
            this.grpUserByExt.PerformLayout();
            this.grpUserPermissions.ResumeLayout(false);
            this.grpUserPermissions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userFormBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion
    }
}
