using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BradaTro.Serialization;
using BradaTro.Utilits;
using SIP_Recorder;

namespace RecIt
{
    /// <summary>
    /// The main window. Its menu opens the Recorder Run, Recorder Settings and Users pages in
    /// TopTabControl, each once, and the Activation dialog; the picture at the right of the menu
    /// shows the connection to the service. args[0] is the login's result: the RIGHTS string (a
    /// Base64 BinaryFormatter of SIP_Recorder.User), "" or "consolemode".
    /// </summary>
    public class MainForm : Form
    {
        public static event MainFormLoaded EventMainFormLoaded;
        // Paths of the phone and trunk bindings files; SettingsRecordersUI.SetupBindingsFiles
        // derives them from the current settings file.
        public static string ipPhponesFileName;
        public static string trunksFileName;
        public static char separator = ';';

        public TabControl TopTabControl;
        public ControlsDic.ControlsDic dic;
        public LaDic laDic;
        public string locale = "en";
        public RecSettings settings;
        public CfgManager cfgMr;
        /// <summary>
        /// Recent settings files, the current one first; never empty.
        /// </summary>
        public List<string> lastSettingsFiles = new List<string>();
        public Preferences preferenses;
        public string lastServerIP;
        public bool nfCancel;
        public List<string> pcList = new List<string>();
        public User currentUser;
        public UserRights userRights;

        public RecRunining recRun;
        public SettingsRecordersUI recSettUI;
        public UsersUI usersUI;

        MenuStrip mainMenu;
        ToolStripMenuItem fileMenuItem, exitMenuItem, viewMenuItem, recRunMenuItem, recSettingsMenuItem, usersMenuItem, helpMenuItem;
        public ToolStripMenuItem helpStripMenuActivationItem;
        public PictureBox pboxConnection;
        public ToolTip pboxToolTip;

        public MainForm(string[] args)
        {
            // A user who is not in the RIGHTS string (consolemode, or nothing matched) has no rights.
            object user = null;
            BinaryObjectSerialization.Deserialization(args[0], ref user);
            currentUser = user as User ?? new User { Name = args[0] };
            userRights = currentUser;

            // The language chosen in the login dialog.
            LoginForm.LoginSettings loginSettings = ObjectToXmlSerialization.DeserializeObjSettings("logsettings.xml", typeof(LoginForm.LoginSettings)) as LoginForm.LoginSettings;
            if (loginSettings != null)
                locale = loginSettings.Locale;
            dic = new ControlsDic.ControlsDic(locale, AppDomain.CurrentDomain.BaseDirectory);
            laDic = new LaDic(locale, AppDomain.CurrentDomain.BaseDirectory);

            if (File.Exists("recent.txt"))
                lastSettingsFiles.AddRange(File.ReadAllLines("recent.txt").Where(s => !string.IsNullOrWhiteSpace(s)));
            if (lastSettingsFiles.Count == 0)
                lastSettingsFiles.Add(AppDomain.CurrentDomain.BaseDirectory + "settings.xml");
            cfgMr = new CfgManager(lastSettingsFiles[0]);
            cfgMr.DeserializeSettings();
            settings = cfgMr.settings;

            preferenses = ObjectToXmlSerialization.DeserializeObjSettings("preferences.pfs", typeof(Preferences)) as Preferences
                ?? new Preferences { lastServerPort = settings.SrvPort };

            SetUpControls();
        }

        private void SetUpControls()
        {
            Text = "   RecIt   " + lastSettingsFiles[0];
            Icon = Properties.Resources.Devices_media_tape_icon;
            Size = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;

            TopTabControl = new TabControl();
            TopTabControl.Dock = DockStyle.Fill;

            exitMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("menuExit", dic.current_dic), Properties.Resources.Apps_session_quit_icon, exitMenuItem_Click);
            fileMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("menuFile", dic.current_dic), null, exitMenuItem);
            recRunMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("textRecorderRunPage", dic.current_dic), Properties.Resources.onLine32, recRunMenuItem_Click);
            recSettingsMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("textRecordesSettingsPage", dic.current_dic), Properties.Resources.gear_in_icon, recSettingsMenuItem_Click);
            usersMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("usersTapPageHeader", dic.current_dic), Properties.Resources.users, usersMenuItem_Click);
            viewMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("menuView", dic.current_dic), null, recRunMenuItem, recSettingsMenuItem, usersMenuItem);
            // Enabled once the service has reported the activation state (MessageReceiver).
            helpStripMenuActivationItem = new ToolStripMenuItem(UseDictionary.TextFromDic("menuActivation", dic.current_dic), Properties.Resources.key__arrow.ToBitmap(), helpStripMenuActivationItem_Click);
            helpStripMenuActivationItem.Enabled = false;
            helpMenuItem = new ToolStripMenuItem(UseDictionary.TextFromDic("menuHelp", dic.current_dic), Properties.Resources.question, helpStripMenuActivationItem);

            mainMenu = new MenuStrip();
            mainMenu.Items.AddRange(new ToolStripItem[] { fileMenuItem, viewMenuItem, helpMenuItem });
            MainMenuStrip = mainMenu;

            pboxConnection = new PictureBox();
            pboxConnection.Size = new Size(20, 20);
            pboxConnection.SizeMode = PictureBoxSizeMode.Zoom;
            pboxConnection.Location = new Point(ClientSize.Width - pboxConnection.Width - 6, 2);
            pboxConnection.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pboxConnection.Image = Properties.Resources.network_status_offline_icon;
            pboxToolTip = new ToolTip();
            pboxToolTip.SetToolTip(pboxConnection, UseDic.GetText("serverOffLine", laDic.c_dic));

            Controls.Add(TopTabControl);
            Controls.Add(mainMenu);
            Controls.Add(pboxConnection);
            pboxConnection.BringToFront();

            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Re-labels the controls: a control whose Text is the caption of a key in fromDic gets
        /// that key's caption from laDic's current dictionary.
        /// </summary>
        public void SetUpLanguageRecursive(Control.ControlCollection controls, ControlsDic.ControlsDic fromDic)
        {
            foreach (Control control in controls)
            {
                string key = fromDic.current_dic.FirstOrDefault(x => x.Value == control.Text).Key;

                if (!string.IsNullOrWhiteSpace(key))
                    control.Text = UseDic.GetText(key, laDic.c_dic);

                if (control.Controls != null)
                    SetUpLanguageRecursive(control.Controls, fromDic);
            }
        }

        /// <summary>
        /// Brings forward the page named bName if TopTabControl holds it; false if it does not.
        /// </summary>
        private bool SelectPage(string bName)
        {
            ButTabPage page = TopTabControl.TabPages.OfType<ButTabPage>().FirstOrDefault(p => p.bName == bName);
            if (page != null)
                TopTabControl.SelectedTab = page;
            return page != null;
        }

        // A page closed by its Close button is built anew, after the old one is disposed.
        private void recRunMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectPage("RecorderRun"))
                return;
            if (recRun != null)
                recRun.Dispose();
            recRun = new RecRunining(this);
            recRun.SetUpControls();
            TopTabControl.SelectedTab = recRun.btPage;
        }

        private void recSettingsMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectPage("SettingsRecorders"))
                return;
            if (recSettUI != null)
                recSettUI.Dispose();
            recSettUI = new SettingsRecordersUI(this);
            recSettUI.SetUpControls();
            recSettUI.SetupBindingsFiles(lastSettingsFiles[0]);
            recSettUI.voipRecorderUI.ReflectSettingsToScreen();
            recSettUI.voipRecorderUI.mgcpControl.ReflectSettingsToScreen();
            recSettUI.voipRecorderUI.trunkControl.ReflectSettingsToScreen();
            TopTabControl.SelectedTab = recSettUI.btPage;
        }

        private void usersMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectPage("Users"))
                return;
            if (usersUI != null)
                usersUI.Dispose();
            usersUI = new UsersUI(this);
            usersUI.SetUpControls();
            TopTabControl.SelectedTab = usersUI.btPage;
        }

        private void helpStripMenuActivationItem_Click(object sender, EventArgs e)
        {
            using (ActivationFORM activationForm = new ActivationFORM(laDic, this, recRun.recorder, recRun.tcpClient,
                DesktopLocation.X + Width / 2, DesktopLocation.Y + Height / 2))
            {
                activationForm.ShowDialog();
            }
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Program closes the login dialog then.
        private void MainForm_Load(object sender, EventArgs e)
        {
            if (EventMainFormLoaded != null)
                EventMainFormLoaded();
        }

        // The pages release their listened channel, say CLIENTCLOSED and stop the local recorder.
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (recRun != null)
                recRun.Dispose();
            if (recSettUI != null)
                recSettUI.Dispose();
            if (usersUI != null)
                usersUI.Dispose();
        }
    }
}
