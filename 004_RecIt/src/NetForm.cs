/*
 * Lets the user choose between running locally and connecting to a server host, and reports that
 * choice through the MainForm passed in. Picking the server option with no known hosts starts a
 * background network scan for the port in the box, while a one-second timer advances a progress
 * bar. When the scan finishes, its completion event moves onto the UI thread, fills the host list
 * and stops the timer. OK refuses local mode while the service reports Running; otherwise it saves
 * host, port and store flag to the preferences file and closes. The MainForm's nfCancel tells the
 * caller whether the dialog was confirmed (false) or dismissed (true).
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BradaTro.Settings;
using ControlsDic;
using RecIt.NetworkBrowser;
using SIP_Recorder;

namespace RecIt
{
    public class NetForm : Form
    {
        /// <summary>
        /// Owner form shared with the caller: its pcList, nfCancel, preferenses, settings and
        /// dictionary are read and written here.
        /// </summary>
        private MainForm mf;
        private NetworkBrowser.NetworkBrowser nwb;
        /// <summary>
        /// Fires once a second on a thread-pool thread, so its handler has to marshal to the UI
        /// thread.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(1000);
        private Button btnOK;
        private Button btnCancel;
        public ComboBox cmbPC;
        public RadioButton rbtLocal;
        public RadioButton rbtService;
        private ProgressBar pbScan;
        private Label lblScan;
        private CheckBox chbStoreLastEntrance;
        private string serverLocation;
        private bool serviceRun = false;
        private TextBox txbxPort;
        private Label label1;
        private System.ComponentModel.IContainer components = null;

        public NetForm(MainForm mf)
        {
            this.mf = mf;
            InitializeComponent();
            this.Icon = Properties.Resources.Connecting;
            this.Text = UseDictionary.TextFromDic("connectto", mf.dic.current_dic);
            this.rbtLocal.Text = UseDictionary.TextFromDic("runLocal", mf.dic.current_dic);
            this.lblScan.Text = UseDictionary.TextFromDic("scanning", mf.dic.current_dic);
            // Centres the scan label horizontally on the form; its Text is assigned just above so
            // that its width is already known.
            this.lblScan.Location = new System.Drawing.Point(Size.Width / 2 - lblScan.Size.Width / 2, lblScan.Location.Y);
            this.rbtService.Text = UseDictionary.TextFromDic("connectToServer", mf.dic.current_dic);
            this.btnOK.Text = UseDictionary.TextFromDic("Apply", mf.dic.current_dic);
            this.btnCancel.Text = UseDictionary.TextFromDic("Cancel", mf.dic.current_dic);
            // The port box is editable only while the server option is checked, and its text is
            // bound to the stored lastServerPort.
            this.txbxPort.DataBindings.Add("enabled", rbtService, "Checked");
            this.txbxPort.DataBindings.Add("text", mf.preferenses, "lastServerPort");
            // This copies the stored port into SrvPort, which the connection uses.
            if (!String.IsNullOrEmpty(mf.preferenses.lastServerPort) && mf.preferenses.lastServerPort != mf.settings.SrvPort)
            {
                mf.settings.SrvPort = mf.preferenses.lastServerPort;
            }
        }

        private void NetForm_Load(object sender, EventArgs e)
        {
            // Centres the dialog over the owner form.
            this.Location = new System.Drawing.Point(mf.DesktopLocation.X + mf.Size.Width / 2 - Size.Width / 2
                , mf.DesktopLocation.Y + mf.Size.Height / 2 - Size.Height / 2);
            // Each load starts with an empty host list and no cancel flag, so the first choice of
            // the server option triggers a scan.
            mf.pcList = new List<string>();
            mf.nfCancel = false;
            rbtLocal.Checked = true;
            rbtService.Checked = !rbtLocal.Checked;
            cmbPC.Enabled = rbtService.Checked;
            this.FormClosing += new FormClosingEventHandler(NetForm_FormClosing);
            cmbPC.TextChanged += new EventHandler(cmbPC_TextChanged);
            chbStoreLastEntrance.Text = UseDictionary.TextFromDic("storeLastEntrance", mf.dic.current_dic);
            serverLocation = AppDomain.CurrentDomain.BaseDirectory + @"\RecItSvc.exe";
            // The stored host is offered as the first, selected entry only when the user chose to
            // store it.
            if (mf.preferenses.lastServerIP != null && mf.preferenses.storeLastServerIp)
            {
                cmbPC.Items.Add(mf.preferenses.lastServerIP);
                cmbPC.SelectedIndex = 0;
            }
            chbStoreLastEntrance.Checked = mf.preferenses.storeLastServerIp;
        }

        /// <summary>
        /// OK is enabled only while a host name is entered or selected.
        /// </summary>
        private void cmbPC_TextChanged(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(cmbPC.Text))
                btnOK.Enabled = false;
            else
                btnOK.Enabled = true;
        }

        public void SetUpPClist()
        {
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.AutoReset = true;
            timer.Start();
            pbScan.Visible = true;
            lblScan.Visible = true;
            this.Text = UseDictionary.TextFromDic("scanning", mf.dic.current_dic);
            this.UseWaitCursor = true;
            // Lets the progress bar, label and wait cursor repaint before the scan thread starts.
            Application.DoEvents();
            // The scan looks for the port shown in the box, as OK connects to it (SrvPort when
            // the box is empty); a port that is not a number finds no host.
            int port;
            // If parsing fails, port is left at 0.
            int.TryParse(String.IsNullOrEmpty(txbxPort.Text) ? mf.settings.SrvPort : txbxPort.Text, out port);
            System.Threading.Thread setUpPClist = new System.Threading.Thread(() =>
                {
                    nwb = new NetworkBrowser.NetworkBrowser();
                    nwb.ListCompletedEvt += new NetworkBrowser.LinkCompletedHandler(nwb_ListCompletedEvt);
                    nwb.NetworkPClist(port);
                });
            setUpPClist.Start();
            setUpPClist.IsBackground = true;
        }

        /// <summary>
        /// Acts only when raised from a non-UI thread, as the scan thread is; the work is then run
        /// on the UI thread with Invoke. The new host list replaces mf.pcList and the combo
        /// contents. Removing handlers with newly built delegates works because delegates for the
        /// same target and method compare equal.
        /// </summary>
        private void nwb_ListCompletedEvt()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() =>
                {
                    cmbPC.Items.Clear();
                    mf.pcList = nwb.pcList;
                    foreach (string s in mf.pcList)
                    {
                        cmbPC.Items.Add(s);
                    }
                    this.UseWaitCursor = false;
                    Application.DoEvents();
                    this.Text = UseDictionary.TextFromDic("connectto", mf.dic.current_dic);
                    cmbPC.DroppedDown = true;
                    pbScan.Visible = false;
                    lblScan.Visible = false;
                    timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Elapsed);
                    nwb.ListCompletedEvt -= new LinkCompletedHandler(nwb_ListCompletedEvt);
                    // Stopped, not closed: an empty list lets the server option scan again.
                    timer.Stop();
                    // OK is enabled even when the scan found no host.
                    btnOK.Enabled = true;
                }
                    ));
            }
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(
            new Action(() =>
                        {
                            // Adds 5 per tick and stops once the value is above 95, so it peaks at
                            // 100: from 0, twenty one-second ticks fill it.
                            if (pbScan != null)
                                if (!(pbScan.Value > 95))
                                {
                                    pbScan.Value += 5;
                                }
                        }
                ));
            }
            else
            {
                if (!(pbScan.Value > 95))
                {
                    pbScan.Value += 5;

                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            serviceRun = false;
            // serviceRun is set only when the status check returns an object whose Status text is
            // "Running".
            using (Service s = new Service(serverLocation))
            {
                if (CheckRunService.Check_Service(s) != null && CheckRunService.Check_Service(s).Status.ToString() == "Running")
                {
                    this.serviceRun = true;
                }
            }
            if (rbtLocal.Checked && serviceRun)
            {
                MessageBox.Show(UseDictionary.TextFromDic("serviceAlreadyRun", mf.dic.current_dic));
            }
            else
            {
                // Unhooked so that Close below, which reports UserClosing, does not set nfCancel
                // to true.
                this.FormClosing -= new FormClosingEventHandler(NetForm_FormClosing);
                if (chbStoreLastEntrance.Checked && !String.IsNullOrEmpty(cmbPC.Text))
                {
                    mf.preferenses.storeLastServerIp = true;
                    mf.preferenses.lastServerIP = cmbPC.Text;
                }
                else
                    mf.preferenses.storeLastServerIp = false;
                // The connection confirmed here uses the port shown in the box.
                if (!String.IsNullOrEmpty(txbxPort.Text))
                    mf.settings.SrvPort = mf.preferenses.lastServerPort = txbxPort.Text;
                // Writes the updated preferences, including host, store flag and port, to
                // preferences.pfs.
                CfgManager cfgm = new CfgManager("preferences.pfs", mf.preferenses);
                cfgm.SerializeObjSettings((Object)mf.preferenses);
                mf.nfCancel = false;
                this.Close();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Marks the dialog as dismissed, so the caller does not act on the choice.
            mf.nfCancel = true;
            this.Close();
        }

        /// <summary>
        /// Local mode needs no host, so the host list and the store option are disabled.
        /// </summary>
        private void rbtLocal_Click(object sender, EventArgs e)
        {
            rbtService.Checked = false;
            cmbPC.Enabled = rbtService.Checked;
            chbStoreLastEntrance.Enabled = false;
        }
        private void rbtService_Click(object sender, EventArgs e)
        {
            rbtService.Checked = true;
            cmbPC.Enabled = rbtService.Checked;
            chbStoreLastEntrance.Enabled = rbtService.Checked;
            // A host list kept from an earlier scan is reused; only an empty list starts a new
            // scan.
            if (mf.pcList.Count > 0)
                return;
            // OK stays disabled during the scan unless a host is already entered.
            if (string.IsNullOrEmpty(cmbPC.Text)) btnOK.Enabled = false;
            this.SetUpPClist();
        }

        private void NetForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user (title bar or Close from Cancel) counts as a cancel; OK unhooks
            // this handler before it closes.
            if (e.CloseReason == CloseReason.UserClosing)
                mf.nfCancel = true;
        }

        private void btnOK_MouseHover(object sender, EventArgs e)
        {
            // Clears the wait cursor over OK once a host is chosen, since the scan may have left
            // it set.
            if (!string.IsNullOrEmpty(cmbPC.Text))
            {
                this.UseWaitCursor = false;
                this.Refresh();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The timer is not in components, so it is disposed here.
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and positions the controls; the port box text set here is replaced by the
        /// preference binding added in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.rbtLocal = new System.Windows.Forms.RadioButton();
            this.rbtService = new System.Windows.Forms.RadioButton();
            this.cmbPC = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pbScan = new System.Windows.Forms.ProgressBar();
            this.lblScan = new System.Windows.Forms.Label();
            this.chbStoreLastEntrance = new System.Windows.Forms.CheckBox();
            this.txbxPort = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // rbtLocal
            // 
            this.rbtLocal.AutoSize = true;
            this.rbtLocal.Location = new System.Drawing.Point(12, 12);
            this.rbtLocal.Name = "rbtLocal";
            this.rbtLocal.Size = new System.Drawing.Size(85, 17);
            this.rbtLocal.TabIndex = 0;
            this.rbtLocal.TabStop = true;
            this.rbtLocal.Text = "radioButton1";
            this.rbtLocal.UseVisualStyleBackColor = true;
            this.rbtLocal.Click += new System.EventHandler(this.rbtLocal_Click);
            // 
            // rbtService
            // 
            this.rbtService.AutoSize = true;
            this.rbtService.Location = new System.Drawing.Point(12, 42);
            this.rbtService.Name = "rbtService";
            this.rbtService.Size = new System.Drawing.Size(85, 17);
            this.rbtService.TabIndex = 1;
            this.rbtService.TabStop = true;
            this.rbtService.Text = "radioButton2";
            this.rbtService.UseVisualStyleBackColor = true;
            this.rbtService.Click += new System.EventHandler(this.rbtService_Click);
            // 
            // cmbPC
            // 
            this.cmbPC.FormattingEnabled = true;
            this.cmbPC.Location = new System.Drawing.Point(32, 64);
            this.cmbPC.Name = "cmbPC";
            this.cmbPC.Size = new System.Drawing.Size(232, 21);
            this.cmbPC.TabIndex = 2;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(48, 176);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "button1";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(168, 176);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "button2";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // pbScan
            // 
            this.pbScan.Location = new System.Drawing.Point(32, 120);
            this.pbScan.Name = "pbScan";
            this.pbScan.Size = new System.Drawing.Size(224, 8);
            this.pbScan.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbScan.TabIndex = 5;
            this.pbScan.UseWaitCursor = true;
            this.pbScan.Visible = false;
            // 
            // lblScan
            // 
            this.lblScan.AutoSize = true;
            this.lblScan.Location = new System.Drawing.Point(128, 96);
            this.lblScan.Name = "lblScan";
            this.lblScan.Size = new System.Drawing.Size(35, 13);
            this.lblScan.TabIndex = 6;
            this.lblScan.Text = "label1";
            this.lblScan.Visible = false;
            // 
            // chbStoreLastEntrance
            // 
            this.chbStoreLastEntrance.AutoSize = true;
            this.chbStoreLastEntrance.Location = new System.Drawing.Point(8, 144);
            this.chbStoreLastEntrance.Name = "chbStoreLastEntrance";
            this.chbStoreLastEntrance.Size = new System.Drawing.Size(137, 17);
            this.chbStoreLastEntrance.TabIndex = 7;
            this.chbStoreLastEntrance.Text = "Store and use next time";
            this.chbStoreLastEntrance.UseVisualStyleBackColor = true;
            // 
            // txbxPort
            // 
            this.txbxPort.Location = new System.Drawing.Point(221, 38);
            this.txbxPort.Name = "txbxPort";
            this.txbxPort.Size = new System.Drawing.Size(43, 20);
            this.txbxPort.TabIndex = 8;
            this.txbxPort.Text = "88888";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(180, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(26, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "Port";
            // 
            // NetForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 213);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txbxPort);
            this.Controls.Add(this.chbStoreLastEntrance);
            this.Controls.Add(this.lblScan);
            this.Controls.Add(this.pbScan);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.cmbPC);
            this.Controls.Add(this.rbtService);
            this.Controls.Add(this.rbtLocal);
            this.Name = "NetForm";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.NetForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
