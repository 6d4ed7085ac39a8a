namespace RecIt
{
	public sealed partial class UsersUI : System.IDisposable
	{
		/// <summary>
		/// Our mainform
		/// </summary>
		MainForm mf;
		static BradaTro.Utilits.LaDic dic;

		/// <summary>
		/// ButtonPage for our users tabPage
		/// </summary>
		public ButTabPage btPage;

		/// <summary>
		/// All controls
		/// </summary>
		public UsersUI_Controls usersUiControls;

		/// <summary>
		/// Settings ToolStrip
		/// </summary>
		System.Windows.Forms.ToolStrip toolStripSettings;

		/// <summary>
		/// Save settings to file
		/// </summary>
		System.Windows.Forms.ToolStripButton saveToolStripButton;

		/// <summary>
		/// Apply current settings to server
		/// </summary>
		public System.Windows.Forms.ToolStripButton applyToServerStripButton;

		/// <summary>
		/// Close tab page
		/// </summary>
		System.Windows.Forms.ToolStripButton closeStripButton;

		/// <summary>
		/// Separator of the settings ToolStrip
		/// </summary>
		System.Windows.Forms.ToolStripSeparator toolStripSeparator;

		/// <summary>
		/// fake text box
		/// </summary>
		public System.Windows.Forms.TextBox fakeTextBox;

		#region properties
		#region IDisposable Members
		public void Dispose()
		{
		}
		#endregion

		~UsersUI()
		{
			Dispose();
		}
		#endregion
	}

	public partial class UsersUI_Controls : System.IDisposable
	{
		/// <summary>
		/// Our mainform
		/// </summary>
		public MainForm mf;

		public System.Collections.Generic.List<SIP_Recorder.User> proxyUserList;
		LoginForm.LoginSettings lSettings;

		System.Windows.Forms.MenuItem
			miAdd = new System.Windows.Forms.MenuItem(),
			miEdit = new System.Windows.Forms.MenuItem(),
			miDelete = new System.Windows.Forms.MenuItem();

		public System.Windows.Forms.GroupBox grpUsers;
		System.Windows.Forms.ToolStrip tsUsersActions;
		System.Windows.Forms.ToolStripMenuItem tsmiAddUser, tsmiEditUser, tsmiDeleteUser;
		public System.Windows.Forms.DataGridView dgvUsers;
		public System.Windows.Forms.TextBox fakeTextBox;

		public System.Windows.Forms.GroupBox grpSMTPsettings;
		public System.Windows.Forms.GroupBox grpGeneralSettings;
		public System.Windows.Forms.GroupBox grpCurrentUser;

		public System.Windows.Forms.CheckBox chbxSendRecords;
		public System.Windows.Forms.CheckBox chbxSendNotifications;
		public System.Windows.Forms.CheckBox chbxSendTelemetry;
		public System.Windows.Forms.CheckBox chbxUseNextTime;

		public System.Windows.Forms.Label lblMinimumCallDuration;
		public System.Windows.Forms.NumericUpDown nudMinimumDuration;

		public System.Windows.Forms.Label lblCurrentUserName;
		public System.Windows.Forms.Label lblCurrentUserNameValue;

		public System.Windows.Forms.Label lblSmtpHost;
		public System.Windows.Forms.Label lblSmtpPort;
		public System.Windows.Forms.Label lblSmtpLogin;
		public System.Windows.Forms.Label lblSmtpPsw;
		public System.Windows.Forms.TextBox txbxSmtpHost;
		public System.Windows.Forms.TextBox txbxSmtpPort;
		public System.Windows.Forms.TextBox txbxSmtpLogin;
		public System.Windows.Forms.TextBox txbxSmtpPsw;
	}
}
