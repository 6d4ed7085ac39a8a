/*
 * Runs the users tab's toolbar and grid actions. SetUpMenu builds the top toolbar with Save,
 * Apply-to-server and Close buttons. Grid edits change only proxyUserList, a list of cloned users,
 * until Save copies those clones into mf.settings.usersMailList and serializes the settings.
 * Apply-to-server sends the whole serialized mf.settings. SetHeadersAndFormatGrid is shared by
 * every rebind: it localizes and hides columns, then restores widths from the ".cws" file that the
 * width-change handler writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using BradaTro.Utilits;
using SIP_Recorder;
using BradaTro.Serialization;


namespace RecIt
{
	public sealed partial class UsersUI : System.IDisposable
	{
		#region Private
		private void SetUpMenu()
		{
			// A new strip and buttons are created on each call and stored in the fields, so this
			// runs once per tab.
			toolStripSettings = new ToolStrip();
			saveToolStripButton = new ToolStripButton();
			applyToServerStripButton = new ToolStripButton();
			closeStripButton = new ToolStripButton();
			toolStripSeparator = new ToolStripSeparator();

			toolStripSettings.Items.AddRange(new ToolStripItem[] { saveToolStripButton, applyToServerStripButton, closeStripButton });
			// Icons
			saveToolStripButton.Image = Properties.Resources.save32;
			applyToServerStripButton.Image = Properties.Resources.server_in;
			closeStripButton.Image = Properties.Resources.close32;
			// Icons size
			saveToolStripButton.Size = new Size(34, 32);
			applyToServerStripButton.Size = new Size(34, 32);
			closeStripButton.Size = new Size(34, 32);
			// Text
			saveToolStripButton.Text = BradaTro.Utilits.UseDic.GetText("btnSave", dic.c_dic);
			applyToServerStripButton.Text = BradaTro.Utilits.UseDic.GetText("applyToServer", dic.c_dic);
			closeStripButton.Text = BradaTro.Utilits.UseDic.GetText("Close", dic.c_dic);
			// Adjust
			toolStripSettings.Size = new Size(990, 34);
			toolStripSettings.Location = new System.Drawing.Point(8, 24);
			btPage.Controls.Add(toolStripSettings);

			// Events
			closeStripButton.Click += new System.EventHandler(tsmiClose_Click);
			// Close has two handlers that run in subscription order, tsmiClose_Click and then
			// BtnClose_Click.
			saveToolStripButton.Click += new System.EventHandler(BtnApply_Click);
			applyToServerStripButton.Click += new System.EventHandler(ApplyToServerStripButton_Click);
			closeStripButton.Click += new System.EventHandler(BtnClose_Click);
			// Enable
			if (mf.recRun == null || mf.recRun.tcpClient == null)
			{
				applyToServerStripButton.Enabled = false;
			}
			else
			{
				applyToServerStripButton.Enabled = true;
			}
		}
		#endregion

		#region Events
		void tsmiClose_Click(object sender, EventArgs e)
		{
			BtnClose_Click(null, null);
			usersUiControls.Dispose();
		}

		void ApplyToServerStripButton_Click(object sender, EventArgs e)
		{
			// Without the add-user right, a message is shown and nothing is serialized or sent.
			if (!mf.userRights._AddUser) { MessageBox.Show(UseDictionary.TextFromDic("rigthsNotAllow", (mf.dic.current_dic)), UseDictionary.TextFromDic("checkRights", (mf.dic.current_dic))); return; }
			
			// Only mf.settings is serialized, so user edits made in the grid go out only after
			// Save has copied them in. The SMTP and checkbox fields go out directly, because they
			// are bound to mf.settings.
			string answer = BradaTro.Serialization.BinaryObjectSerialization.Serialization(mf.settings);
			// send them to our server monitor
			SettingsRecordersUI.SendMess(
				mf, true, null,
				new string[] { "USERS_SETTINGS", "B64VALUE" },
				new string[] { System.DateTime.Now.ToString(), answer }, null, null);
		}

		/// <summary>
		/// ValidateChildren first commits pending bound values into mf.settings, because the
		/// bindings update on validation.
		/// </summary>
		void BtnApply_Click(object sender, EventArgs e)
		{
			// Validate before settings applying
			mf.ValidateChildren();

			// apply proxy list
			if (usersUiControls.proxyUserList != null)
			{
				// Stored users are replaced with clones, so later grid edits don't change what was
				// saved. If the proxy list was disposed (null), the stored users are left as they
				// are.
				mf.settings.usersMailList.Clear();
				foreach (User usr in usersUiControls.proxyUserList)
				{
					mf.settings.usersMailList.Add((User)usr.Clone());
				}
			}

			mf.cfgMr.SerializeSettings(mf.settings);
		}

		public void BtnClose_Click(object sender, EventArgs e)
		{
			// Dispose settings controls
			usersUiControls.Dispose();

			mf.TopTabControl.Controls.Remove(btPage);
		}
		#endregion

		#region Monitor settings
		/// <summary>
		/// Monitor settings
		/// </summary>
		public void UpdateWithNewSettings()
		{
			// Reset current user bindings
			usersUiControls.ResetBindings();
			// Bindings are cleared before being added again: WinForms rejects a second binding to
			// the same property.
			usersUiControls.SetupBindings();
			// apply users changes
			usersUiControls.dgvUsers.DataSource = null;
			usersUiControls.SetupProxyList();
			usersUiControls.dgvUsers.DataSource = usersUiControls.proxyUserList;
			SetHeadersAndFormatGrid(usersUiControls.dgvUsers, mf);
		}

		public static void SetHeadersAndFormatGrid(System.Windows.Forms.DataGridView dgv, RecIt.MainForm mf)
		{
			// Set headers
			foreach (DataGridViewColumn dgvc in dgv.Columns)
			{
				// Columns are hidden if their names start with "_" or equal "password" in any
				// case. Header text is looked up in the dictionary by column name.
				if (dgvc.Name.StartsWith("_")|| dgvc.Name.ToLower()=="password")dgvc.Visible = false;
				dgvc.HeaderText = UseDictionary.TextFromDic(dgvc.Name, (mf.dic.current_dic));
				dgvc.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dgvc.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
			}
			dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

			// Fit grid with its column's width
			if (System.IO.File.Exists(dgv.Name + ".cws"))
			{
				using (System.IO.StreamReader sr = new System.IO.StreamReader(dgv.Name + ".cws"))
				{
					while (!sr.EndOfStream)
					{
						string s = sr.ReadLine();
						foreach (DataGridViewColumn dgvR in dgv.Columns)
						{
							if (dgvR.Name == s.Split(':')[0])
								dgvR.Width = System.Convert.ToInt16(s.Split(':')[1]);
						}
					}
				}
			}
		}
		#endregion
	}

	public partial class UsersUI_Controls : System.IDisposable
	{
		#region Events
		/// <summary>
		/// Subscribing even an empty DataError handler stops the grid's default error dialog.
		/// </summary>
		void DgvUsers_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
		}

		void DgvUsers_SelectionChanged(object sender, EventArgs e)
		{
		}

		void TsmiAddUser_Click(object sender, EventArgs e)
		{
			// A null user with the proxy list opens the form for adding. The grid is rebound
			// whatever the dialog result.
			using (UserForm userForm = new UserForm(mf, null, proxyUserList))
			{
				userForm.ShowDialog();
			}
			dgvUsers.DataSource = null;
			dgvUsers.DataSource = proxyUserList;
			RecIt.UsersUI.SetHeadersAndFormatGrid(dgvUsers, mf);
		}

		void TsmiEditUser_Click(object sender, EventArgs e)
		{
			try
			{
				// The selected row index is used directly as a proxyUserList index, which holds
				// because the grid is bound to that list. With no selection, the exception is
				// swallowed and nothing opens.
				using (UserForm userForm = new UserForm(mf, proxyUserList[dgvUsers.SelectedCells[0].RowIndex], proxyUserList))
				{
					userForm.ShowDialog();
				}
				dgvUsers.DataSource = null;
				dgvUsers.DataSource = proxyUserList;
				UsersUI.SetHeadersAndFormatGrid(dgvUsers, mf);
			}
			catch { }
		}

		void TsmiDeleteUser_Click(object sender, EventArgs e)
		{
			// Only whole selected rows count, so a selection of cells alone deletes nothing.
			if (dgvUsers.SelectedRows.Count > 0)
			{
				if (MessageBox.Show(UseDictionary.TextFromDic("confirmUserRemove", (mf.dic.current_dic)), UseDictionary.TextFromDic("REMOVEUSER", (mf.dic.current_dic)), MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					// Remove from the highest index down so that earlier removals don't shift later ones
					List<int> indexes = new List<int>();
					for (int i = 0; i < dgvUsers.SelectedRows.Count; i++)
					{
						indexes.Add(dgvUsers.SelectedRows[i].Index);
					}
					indexes.Sort();
					indexes.Reverse();
					foreach (int index in indexes)
					{
						try { (dgvUsers.DataSource as List<User>).RemoveAt(index); }
						catch { }
					}
					// The list raises no change events: its position is brought within the shorter
					// list, or Mono's grid moves to a row that is gone when bound again.
					((CurrencyManager)dgvUsers.BindingContext[proxyUserList]).Refresh();
					dgvUsers.DataSource = null;
					dgvUsers.DataSource = proxyUserList;
					UsersUI.SetHeadersAndFormatGrid(dgvUsers, mf);
				}
			}
		}
		#endregion

		#region Properties

		#region IDisposable Members
		/// <summary>
		/// Nulling the list makes repeated calls harmless, and later code treats a null
		/// proxyUserList as closed.
		/// </summary>
		public void Dispose()
		{
			if (proxyUserList != null)
			{
				proxyUserList.Clear();
				proxyUserList = null;
			}
		}
		#endregion
		~UsersUI_Controls()
		{
			Dispose();
		}
		#endregion
	}
}
