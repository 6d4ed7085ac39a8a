/*
 * Builds the users tab. The UsersUI constructor creates the tab page, strips its own close and
 * apply buttons, and adds it to the main form. SetUpControls must then run: it creates
 * UsersUI_Controls, builds its controls, binds them, and places them in the page's split panels.
 * The settings controls are bound two-way to mf.settings, while the grid shows cloned users taken
 * from it. Column widths are written to "<grid name>.cws" on every resize, and the login checkbox
 * persists its own flag to logsettings.xml.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

using SIP_Recorder;
using BradaTro.Utilits;

namespace RecIt
{
	public sealed partial class UsersUI : System.IDisposable
	{
		#region Design
		/// <summary>
		/// Constructor
		/// </summary>
		public UsersUI(MainForm mf)
		{
			// dic is static, so each new UsersUI overwrites it for every instance.
			this.mf = mf; dic = mf.laDic;
			// Create new tabpage
			btPage = new ButTabPage(mf, Orientation.Horizontal);
			btPage.Text = UseDictionary.TextFromDic("usersTapPageHeader", (mf.dic.current_dic));
			btPage.bName = "Users";
			// Remove close/apply buttons
			btPage.Controls.Remove(btPage.btnClose);
			btPage.Controls.Remove(btPage.btnApply);
			btPage.btnClose.Click -= new System.EventHandler(btPage.btnClose_Click);
			btPage.btnApply.Click -= new System.EventHandler(btPage.btnApply_Click);
			// Add to MainForms tabcontrol
			mf.TopTabControl.Controls.Add(btPage);
		}

		/// <summary>
		/// Add controls to the tab page
		/// </summary>
		public void SetUpControls()
		{
			// Invisible text control
			TextBox fakeTextBox = new TextBox();
			// A zero-sized text box is added to the main form on each call.
			fakeTextBox.Size = new System.Drawing.Size(0, 0);
			fakeTextBox.Location = new System.Drawing.Point(0, 0);
			mf.Controls.Add(fakeTextBox);
			// All controls
			usersUiControls = new UsersUI_Controls(mf);
			usersUiControls.SetUpControls();
			// Bindings must come after SetUpControls, which creates the controls they attach to.
			usersUiControls.SetupBindings();
			// Setup controls in splitter
			btPage.splitCntr.Panel1.Controls.Add(usersUiControls.grpUsers);
			btPage.splitCntr.Panel2.Controls.Add(usersUiControls.grpGeneralSettings);
			btPage.splitCntr.Panel2.Controls.Add(usersUiControls.grpSMTPsettings);
			btPage.splitCntr.Panel2.Controls.Add(usersUiControls.grpCurrentUser);
			// Set datasource
			usersUiControls.dgvUsers.DataSource = usersUiControls.proxyUserList;
			SetHeadersAndFormatGrid(usersUiControls.dgvUsers, mf);
			// The resize handler is attached only after the first format, so restoring widths from
			// the file doesn't rewrite it at once.
			usersUiControls.dgvUsers.ColumnWidthChanged += new DataGridViewColumnEventHandler(DgvUsers_ColumnWidthChanged);

			SetUpMenu();

			// Language ajusting
			ControlsDic.ControlsDic en = new ControlsDic.ControlsDic("en", System.AppDomain.CurrentDomain.BaseDirectory);
			mf.laDic.SetCurrentDic("en");
			mf.SetUpLanguageRecursive(btPage.Controls, en);
			mf.laDic.SetCurrentDic(mf.locale);
			mf.SetUpLanguageRecursive(btPage.Controls, en);
		}

		/// <summary>
		/// Every column width is rewritten on any single change. Errors such as file access
		/// failures are swallowed, so resizing goes on.
		/// </summary>
		private void DgvUsers_ColumnWidthChanged(object sender, System.Windows.Forms.DataGridViewColumnEventArgs e)
		{
			try
			{
				System.Windows.Forms.DataGridView dgv = (System.Windows.Forms.DataGridView)sender;
				using (System.IO.StreamWriter sw = new System.IO.StreamWriter(dgv.Name + ".cws"))
				{
					usersUiControls.dgvUsers.ColumnWidthChanged -= new System.Windows.Forms.DataGridViewColumnEventHandler(DgvUsers_ColumnWidthChanged);
					foreach (System.Windows.Forms.DataGridViewColumn dgvC in dgv.Columns)
					{
						// Each line is written as "Name:Width", e.g. "Name:120", which
						// SetHeadersAndFormatGrid splits on ':' to read back.
						sw.WriteLine(dgvC.Name + ":" + dgvC.Width.ToString());
					}
					usersUiControls.dgvUsers.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(DgvUsers_ColumnWidthChanged);
				}
			}
			catch { }
		}
		#endregion
	}

	public partial class UsersUI_Controls : System.IDisposable
	{
		#region Design
		/// <summary>
		/// Constructor
		/// </summary>
		public UsersUI_Controls(MainForm mf)
		{
			this.mf = mf;
			// The path is relative, so logsettings.xml is read from the working directory.
			lSettings = (LoginForm.LoginSettings)BradaTro.Serialization.ObjectToXmlSerialization.DeserializeObjSettings("logsettings.xml", typeof(LoginForm.LoginSettings));
			SetupProxyList();
		}

		/// <summary>
		/// We don't use changing in all users's list
		/// </summary>
		public void SetupProxyList()
		{
			// A fresh list is made on each call, so a grid still bound to the old one must be
			// rebound, as UpdateWithNewSettings does. Cloning keeps edits away from mf.settings
			// until Save.
			proxyUserList = new System.Collections.Generic.List<User>();
			foreach (User usr in mf.settings.usersMailList)
			{
				proxyUserList.Add((User)usr.Clone());
			}
		}

		/// <summary>
		/// Apply all controls
		/// </summary>
		public void SetUpControls()
		{
			#region Settings
			fakeTextBox = new TextBox();
			// GroupBox
			grpUsers = new GroupBox();
			// MenuStrip
			tsUsersActions = new ToolStrip();
			tsmiAddUser = new ToolStripMenuItem();
			tsmiEditUser = new ToolStripMenuItem();
			tsmiDeleteUser = new ToolStripMenuItem();
			// Set up MenuItems for Usersform
			tsUsersActions.Items.AddRange(new ToolStripItem[] { tsmiAddUser, tsmiEditUser, tsmiDeleteUser });
			tsUsersActions.Location = new Point(0, 180);
			tsmiAddUser.Image = Properties.Resources.edit_add;
			tsmiEditUser.Image = Properties.Resources.edit_edit;
			tsmiDeleteUser.Image = Properties.Resources.edit_del;
			// The chained assignment gives the toolbar item and its MenuItem the same localized
			// text.
			tsmiAddUser.Text = miAdd.Text = UseDictionary.TextFromDic("btnAdd", mf.dic.current_dic);
			tsmiEditUser.Text = miEdit.Text = UseDictionary.TextFromDic("btnEdit", mf.dic.current_dic);
			tsmiDeleteUser.Text = miDelete.Text = UseDictionary.TextFromDic("btnDelete", mf.dic.current_dic);
			// GroupBox params
			grpUsers.Size = new Size(mf.Size.Width - 40, 320);
			grpUsers.Location = new System.Drawing.Point(10, 10);
			grpUsers.BackColor = Color.LightGray;
			grpUsers.Text = UseDictionary.TextFromDic("users", mf.dic.current_dic);
			grpUsers.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			//dgvUsers
			#region dgvUsers
			dgvUsers = new DataGridView();
			// This name also names the width file, "dgvusers.cws".
			dgvUsers.Name = "dgvusers";
			dgvUsers.ContextMenuStrip = new ContextMenuStrip();
			// The context items are wired later by index 0 to 2 to add, edit and delete, so their
			// order must match.
			dgvUsers.ContextMenuStrip.Items.AddRange(new ToolStripItem[]{
				new ToolStripMenuItem(){Text = tsmiAddUser.Text},
				new ToolStripMenuItem(){Text = tsmiEditUser.Text},
				new ToolStripMenuItem(){Text = tsmiDeleteUser.Text}});
			dgvUsers.Size = new Size(grpUsers.Width - 10, 70);
			dgvUsers.Location = new Point(5, 40);
			dgvUsers.MinimumSize = new System.Drawing.Size(200, 50);
			dgvUsers.AutoSize = true;
			dgvUsers.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
			grpUsers.Controls.Add(tsUsersActions);
			grpUsers.Controls.Add(dgvUsers);
			#endregion
			// grpGeneralSettings
			#region grpGeneralSettings
			grpGeneralSettings = new GroupBox();
			grpSMTPsettings = new GroupBox();
			grpCurrentUser = new GroupBox();
			// GrorupBoxes
			chbxSendRecords = new CheckBox();
			chbxSendNotifications = new CheckBox();
			chbxSendTelemetry = new CheckBox();
			lblMinimumCallDuration = new Label();
			nudMinimumDuration = new NumericUpDown();
			grpGeneralSettings.Controls.AddRange(new Control[] { chbxSendRecords, chbxSendNotifications, chbxSendTelemetry, lblMinimumCallDuration, nudMinimumDuration });
			// SMTP settings
			lblSmtpHost = new Label();
			lblSmtpPort = new Label();
			lblSmtpLogin = new Label();
			lblSmtpPsw = new Label();
			// Current User
			lblCurrentUserName = new Label();
			lblCurrentUserNameValue = new Label();
			chbxUseNextTime = new CheckBox();
			// 
			txbxSmtpHost = new TextBox();
			txbxSmtpPort = new TextBox();
			txbxSmtpLogin = new TextBox();
			txbxSmtpPsw = new TextBox();
			grpSMTPsettings.Controls.AddRange(new Control[] { lblSmtpHost, lblSmtpPort, lblSmtpLogin, lblSmtpPsw, txbxSmtpHost, txbxSmtpLogin, txbxSmtpPort, txbxSmtpPsw });
			grpCurrentUser.Controls.AddRange(new Control[] { lblCurrentUserName, lblCurrentUserNameValue, chbxUseNextTime });
			// GrorupBox settings
			grpGeneralSettings.Size = new Size(grpUsers.Width / 5 * 2, 140);
			grpGeneralSettings.Location = new System.Drawing.Point(10, 10);
			grpGeneralSettings.BackColor = Color.Gainsboro;
			// SMTP
			grpSMTPsettings.Size = new Size(grpUsers.Width / 5 * 3 - 10, 140);
			grpSMTPsettings.Location = new System.Drawing.Point(grpUsers.Width / 5 * 2 + 20, 10);
			grpSMTPsettings.BackColor = Color.Gainsboro;
			// Current user
			grpCurrentUser.Size = new Size(grpUsers.Width - 10, 55);
			// Y works out to 10 + 140 + 10 = 160, just below the general group.
			grpCurrentUser.Location = new System.Drawing.Point(10, grpGeneralSettings.Location.X + grpGeneralSettings.Height + 10);
			grpCurrentUser.BackColor = System.Drawing.Color.LightBlue;
			grpCurrentUser.Text = "Current User";
			// Controls
			// GeneralSettings
			chbxSendRecords.Location = new Point(15, 15);
			chbxSendRecords.AutoSize = true;
			chbxSendRecords.Text = UseDictionary.TextFromDic("chbxSendRecords", mf.dic.current_dic);
			chbxSendRecords.ThreeState = false;
			lblMinimumCallDuration.Size = new Size(230, 20);
			lblMinimumCallDuration.Location = new Point(25, 47);
			lblMinimumCallDuration.Text = UseDictionary.TextFromDic("lblMinimumCallDuration", mf.dic.current_dic);
			nudMinimumDuration.Size = new Size(50, 25);
			nudMinimumDuration.Location = new Point(280, 45);
			// Minimum and Maximum are not set, so the NumericUpDown default range of 0 to 100
			// applies to the bound duration.
			nudMinimumDuration.Increment = 5;
			chbxSendNotifications.Location = new Point(15, 75);
			chbxSendNotifications.AutoSize = true;
			chbxSendNotifications.Text = UseDictionary.TextFromDic("chbxSendNotifications", mf.dic.current_dic);
			chbxSendNotifications.ThreeState = false;
			chbxSendTelemetry.Location = new Point(15, 105);
			chbxSendTelemetry.AutoSize = true;
			chbxSendTelemetry.Text = UseDictionary.TextFromDic("chbxSendTelemetry", mf.dic.current_dic);
			chbxSendTelemetry.ThreeState = false;
			// SMTP
			lblSmtpHost.Location = new Point(17, 15);
			lblSmtpHost.Size = new System.Drawing.Size(100, 20);
			lblSmtpHost.Text = UseDictionary.TextFromDic("lblSmtpHost", mf.dic.current_dic);
			lblSmtpPort.Location = new Point(335, 17);
			lblSmtpPort.AutoSize = true;
			lblSmtpPort.Text = UseDictionary.TextFromDic("serverPort", mf.dic.current_dic);
			lblSmtpLogin.Location = new Point(15, 47);
			lblSmtpLogin.Size = new System.Drawing.Size(100, 20);
			lblSmtpLogin.Text = UseDictionary.TextFromDic("Login", mf.dic.current_dic);
			lblSmtpPsw.Location = new Point(335, 47);
			lblSmtpPsw.AutoSize = true;
			lblSmtpPsw.Text = UseDictionary.TextFromDic("makePassword", mf.dic.current_dic);
			//
			txbxSmtpHost.Size = new Size(200, 20);
			txbxSmtpHost.Location = new Point(120, 15);
			txbxSmtpPort.Size = new Size(120, 20);
			txbxSmtpPort.Location = new Point(400, 15);
			txbxSmtpLogin.Size = new Size(200, 20);
			txbxSmtpLogin.Location = new Point(120, 47);
			txbxSmtpPsw.Size = new Size(120, 20);
			txbxSmtpPsw.Location = new Point(400, 47);
			// Current User
			lblCurrentUserName.Size = new System.Drawing.Size(50, 20);
			lblCurrentUserName.Location = new System.Drawing.Point(10, 15);
			lblCurrentUserName.Text = "Name";
			lblCurrentUserNameValue.AutoSize = true;
			lblCurrentUserNameValue.Location = new System.Drawing.Point(75, 15);
			lblCurrentUserNameValue.Text = "Some name";
			chbxUseNextTime.Size = new System.Drawing.Size(380, 20);
			chbxUseNextTime.Location = new System.Drawing.Point(15, 33);
			chbxUseNextTime.Text = "Use stored login parameters at next login";
			#endregion
			#endregion

			// Handlers are attached only here, so calling SetUpControls twice on one instance
			// would stack them.
			tsmiAddUser.Click += new System.EventHandler(TsmiAddUser_Click);
			tsmiEditUser.Click += new System.EventHandler(TsmiEditUser_Click);
			tsmiDeleteUser.Click += new System.EventHandler(TsmiDeleteUser_Click);
			dgvUsers.ContextMenuStrip.Items[0].Click += new System.EventHandler(TsmiAddUser_Click);
			dgvUsers.ContextMenuStrip.Items[1].Click += new System.EventHandler(TsmiEditUser_Click);
			dgvUsers.ContextMenuStrip.Items[2].Click += new System.EventHandler(TsmiDeleteUser_Click);
			dgvUsers.SelectionChanged += new System.EventHandler(DgvUsers_SelectionChanged);
			dgvUsers.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(DgvUsers_DataError);
			chbxUseNextTime.CheckedChanged += new System.EventHandler(ChbxUseNextTime_CheckedChanged);
		}

		/// <summary>
		/// Setup all data bindings
		/// </summary>
		public void SetupBindings()
		{
			// These bind by property name to mf.settings and write back on validation, which
			// BtnApply_Click triggers before saving.
			txbxSmtpHost.DataBindings.Add("text", mf.settings, "smtpServer");
			txbxSmtpPort.DataBindings.Add("text", mf.settings, "smtpPort");
			txbxSmtpLogin.DataBindings.Add("text", mf.settings, "smtpFrom");
			txbxSmtpPsw.DataBindings.Add("text", mf.settings, "smtpPassword");
			chbxSendRecords.DataBindings.Add("Checked", mf.settings, "sendEmailRecordNotifications");
			nudMinimumDuration.DataBindings.Add("value", mf.settings, "minimumCallDuration");
			// This binding is control to control: the duration box is enabled only while Send
			// records is checked.
			nudMinimumDuration.DataBindings.Add("enabled", chbxSendRecords, "checked");
			chbxSendNotifications.DataBindings.Add("Checked", mf.settings, "sendEmailErrorNotifications");
			chbxSendTelemetry.DataBindings.Add("Checked", mf.settings, "enableTelemetry");
			// current user
			lblCurrentUserNameValue.DataBindings.Add("text", mf.currentUser, "Name");

			// Set directly rather than bound, so ResetBindings leaves it alone. If the stored flag
			// is true, the box goes from unchecked to checked, and the handler rewrites
			// logsettings.xml with the same value.
			chbxUseNextTime.Checked = lSettings.UseNextTime;
		}

		/// <summary>
		/// Each control bound in SetupBindings is cleared, so SetupBindings can bind again without
		/// duplicates.
		/// </summary>
		public void ResetBindings()
		{
			txbxSmtpHost.DataBindings.Clear();
			txbxSmtpPort.DataBindings.Clear();
			txbxSmtpLogin.DataBindings.Clear();
			txbxSmtpPsw.DataBindings.Clear();
			chbxSendRecords.DataBindings.Clear();
			nudMinimumDuration.DataBindings.Clear();
			chbxSendNotifications.DataBindings.Clear();
			chbxSendTelemetry.DataBindings.Clear();
			lblCurrentUserNameValue.DataBindings.Clear();
		}
		#endregion

        private void ChbxUseNextTime_CheckedChanged(object sender, EventArgs e)
        {
			// The handler is detached while the flag is saved and attached again afterwards. Every
			// toggle rewrites the whole of logsettings.xml.
			chbxUseNextTime.CheckedChanged -= ChbxUseNextTime_CheckedChanged;
            lSettings.UseNextTime= chbxUseNextTime.Checked;
            BradaTro.Serialization.ObjectToXmlSerialization.SerializeObjSettings("logsettings.xml", lSettings);
			chbxUseNextTime.CheckedChanged += ChbxUseNextTime_CheckedChanged;
		}
    }
}
