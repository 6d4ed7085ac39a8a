/*
 * Shows a login dialog that loads or creates connection settings in logsettings.xml, translates
 * its control texts between language dictionaries and logs in to a server over TCP. Apply saves
 * the entered values, starts a progress timer and opens the connection on a background thread. The
 * server's PLSLOGIN challenge is answered in CheckLoginRequest, and its LOGINRESULT reply decides
 * the outcome. Client callbacks touch controls only through Invoke. Approval, the console-mode
 * login, cancel and closing all raise EventConnectionCompleted, with ConnectionResult holding the
 * outcome for the caller.
 */
using ControlsDic;
using BradaTro.Serialization;
using BradaTro.Settings;
using BradaTro.TCP;
using RecIt;
using SIP_Recorder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;

namespace RecIt.LoginForm
{
    public partial class LoginForm : Form
    {
        public CfgManager cfgMr;
        /// <summary>
        /// Dictionary that control texts are translated into; old_dic holds the one they are
        /// currently written in, used to look up each text's key.
        /// </summary>
        ControlsDic.ControlsDic dic;
        ControlsDic.ControlsDic old_dic;
        LoginSettings settings;
        /// <summary>
        /// Stays "NG" unless an approved login stores the RIGHTS text or the console-mode login
        /// sets "consolemode".
        /// </summary>
        public string ConnectionResult { get; set; } = "NG";
        public BralerioAppsSyncClient tcpClient;
        /// <summary>
        /// Created on each Apply click; advances the progress bar until a reply or an error stops
        /// it.
        /// </summary>
        System.Timers.Timer pgTimer;
        string locale = "en";

        /// <summary>
        /// Raised without a null check, so a subscriber must be attached before Apply, Cancel or
        /// closing can run.
        /// </summary>
        public event ConnectionCompleted EventConnectionCompleted;
        public LoginForm()
        {
            InitializeComponent();

            this.StartPosition = FormStartPosition.CenterScreen;

            #region settings

            // A null result means no usable file; defaults are then built and written back so the
            // next start finds them.
            settings = ObjectToXmlSerialization.DeserializeObjSettings("logsettings.xml", typeof(LoginSettings)) as LoginSettings;

            if (settings == null)
            {
                settings = new LoginSettings();

                settings.Languages.AddRange(new[] { "English", "Русский" });
                settings.ServerAddresses.AddRange(new[] { "127.0.0.1" });
                settings.ServerPorts.AddRange(new[] { "12002" });

                settings.ServerIP = "127.0.0.1";
                settings.Port = "12002";
                settings.Logins.Add("Admin");
                settings.Login = "Admin";
                settings.Password = "Admin";

                ObjectToXmlSerialization.SerializeObjSettings("logsettings.xml", settings);
            }

            #endregion settings

            // The designer texts are English, so the first translation pass reads its keys from
            // the "en" dictionary.
            old_dic = new ControlsDic.ControlsDic("en", AppDomain.CurrentDomain.BaseDirectory);

            dic = new ControlsDic.ControlsDic(settings.Locale, AppDomain.CurrentDomain.BaseDirectory);

            // Runs before SetupBindings, whose language handler treats the current dic as the
            // language the controls are already in.
            SetUpLanguageRecursive(Controls, old_dic);

            SetupBindings();

            // The stored login starts once the dialog is shown: the replies are shown through its
            // window, and the caller subscribes EventConnectionCompleted after this constructor.
            if (settings.UseNextTime)
            {
                this.Shown += (s, e) =>
                {
                    // Commits the bound control values into settings, which the login reads.
                    this.ValidateChildren();
                    System.Threading.Thread.Sleep(550);
                    btnApply_Click(null, null);
                };
            }
        }

        #region language
        private void SetupBindings()
        {
            // Assigning DataSource and SelectedIndex would raise the handler on their own;
            // detaching it lets the translation and settings write run once, explicitly, for the
            // stored index.
            cmbxLanguage.SelectedIndexChanged -= cmbxLanguage_SelectedIndexChanged;

            cmbxLanguage.DataSource = settings.Languages;
            cmbxLanguage.SelectedIndex = settings.intLocale;

            cmbxLanguage_SelectedIndexChanged(cmbxLanguage, null);

            cmbxLanguage.SelectedIndexChanged += cmbxLanguage_SelectedIndexChanged;

            cmbxServer.DataSource = settings.ServerAddresses;
            // Two-way bindings: edits in these controls are written into settings when the control
            // validates, and StartTcpClient and CheckLoginRequest read settings rather than the
            // controls.
            cmbxServer.DataBindings.Add("text", settings, "ServerIP");

            cmbxPort.DataSource = settings.ServerPorts;
            cmbxPort.DataBindings.Add("text", settings, "Port");

            cmbxLogin.DataSource = settings.Logins;
            cmbxLogin.DataBindings.Add("text", settings, "Login");

            txbxPassword.DataBindings.Add("text", settings, "Password");

            chbxUseNextTime.DataBindings.Add("checked", settings, "UseNextTime");
        }
        private void cmbxLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cmb = (ComboBox)sender;

            // Only indices 0 and 1 map to a locale; any other index keeps the previous locale,
            // though intLocale still records the index.
            switch (cmb.SelectedIndex)
            {
                case 0:
                    settings.Locale = locale = "en";
                    break;
                case 1:
                    settings.Locale = locale = "ru";
                    break;
            }

            settings.intLocale = cmb.SelectedIndex;

            // The outgoing dictionary becomes the lookup source, so texts written in the old
            // language can be matched to their keys.
            old_dic = dic;

            dic = new ControlsDic.ControlsDic(locale, AppDomain.CurrentDomain.BaseDirectory);

            SetUpLanguageRecursive(Controls, null);

            ObjectToXmlSerialization.SerializeObjSettings("logsettings.xml", settings);
        }

        /// <summary>
        /// For each control, finds the key whose value in the source dictionary equals the
        /// control's current text and replaces the text with dic's entry for that key; texts with
        /// no match keep their value. A null fakeDic means old_dic is the source, and the chosen
        /// source is passed down to child controls.
        /// </summary>
        public void SetUpLanguageRecursive(Control.ControlCollection controls, ControlsDic.ControlsDic fakeDic)
        {
            ControlsDic.ControlsDic dicToTranslateFrom = fakeDic == null ? old_dic : fakeDic;


            string key = string.Empty;

            //update controls language
            foreach (Control control in controls)
            {
                // FirstOrDefault on no match yields a pair with a null key, which the next test
                // skips.
                key = dicToTranslateFrom.current_dic.FirstOrDefault(x => x.Value == control.Text).Key;

                if (!string.IsNullOrWhiteSpace(key))
                    control.Text = UseDictionary.TextFromDic(key, dic.current_dic);

                if (control.Controls != null)
                    SetUpLanguageRecursive(control.Controls, dicToTranslateFrom);

            }
        }
        #endregion language

        public void StartTcpClient()
        {
            // get correct IP if server IP is domain name or 'localhost'
            long num;
            // A text that parses as a whole number, or as an IP literal, is used unchanged; only
            // other text is resolved through DNS.
            if (!long.TryParse(settings.ServerIP, out num))
            {
                IPAddress ipaddress;
                if (!IPAddress.TryParse(settings.ServerIP, out ipaddress))
                {
                    try
                    {
                        IPAddress[] addressList = Dns.GetHostEntry(settings.ServerIP).AddressList;
                        for (int i = 0; i < addressList.Length; ++i)
                        {
                            // Takes the first IPv4 address whose port answers within 400 ms and
                            // stores it in settings; if none answers, or DNS throws a
                            // SocketException, ServerIP keeps the name.
                            if (addressList[i].AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (TcpChecker.CheckIsServerListening(addressList[i].ToString(), Convert.ToInt32(settings.Port), 400))
                                {
                                    settings.ServerIP = addressList[i].ToString();
                                    break;
                                }
                                else
                                    continue;
                            }
                        }
                    }

                    catch (SocketException) { }
                }
            }

            tcpClient = new BralerioAppsSyncClient(settings.ServerIP, Convert.ToInt32(settings.Port));

            // Handlers are attached before connecting so replies that arrive during Connect reach
            // them.
            tcpClient.RvdMessEvent += tcpClient_RvdMessEvent;
            tcpClient.ExceptionEvent += tcpClient_ExceptionEvent;
            tcpClient.ServerActionEvt += tcpClient_ActionEvt;

            tcpClient.SetupClient();
            tcpClient.Connect(settings.ServerIP, Convert.ToInt32(settings.Port));
        }

        private void tcpClient_ActionEvt(int hSocket, string mess) { }

        void tcpClient_ExceptionEvent(Socket socket, string errorMess, SocketError errCode)
        {
            // The handler is not on the form's thread, so control updates go through Invoke.
            this.Invoke((Action)(() =>
            {
                pgTimer.Stop();

                pgTimer.Dispose();

                try
                {
                    prbar.Value = 0;

                    this.ValidateChildren();
                }
                catch { }

                lblResult.ForeColor = Color.Red;
                lblResult.Text = "CONNECTION ERROR";

                // False: the link is torn down without sending CLIENTCLOSED.
                SayBy(false);
            }));
        }

        void tcpClient_RvdMessEvent(Socket socket, string rvdMess, string errorMess, bool error)
        {
            if (rvdMess == null)
                return;

            // Answers a PLSLOGIN challenge first; the same message is then checked for a
            // LOGINRESULT, and a message with neither matches no case below.
            CheckLoginRequest(socket, rvdMess);



            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.LoadXml(rvdMess);

            string login_result = FindNode(doc, "LOGINRESULT", null, null, null, null, null);
            switch (login_result)
            {
                case "APPROVED":
                    {
                        // Null when the approval carries no RIGHTS node.
                        ConnectionResult = FindNode(doc, "RIGHTS", null, null, null, null, null);

                        this.Invoke((Action)(() =>
                        {
                            var x = lblResult.Location.X;
                            // Moved 50 pixels left to leave room for the longer approval text.
                            lblResult.Location = new Point(x - 50, lblResult.Location.Y);
                            lblResult.ForeColor = Color.Black;
                            lblResult.Text = "LOGIN APPROVED. OPENING RecIt...";

                            System.Threading.Thread.Sleep(600);

                            // Sends CLIENTCLOSED and closes this login connection before the
                            // caller is told to open the application.
                            SayBy(true);
                            // app can be opened
                            EventConnectionCompleted();

                        }));

                        break;
                    }
                case "REJECTED":
                    {
                        this.Invoke((Action)(() =>
                        {
                            pgTimer.Stop();

                            pgTimer.Dispose();

                            lblResult.ForeColor = Color.Red;
                            lblResult.Text = "LOGIN REJECTED";

                            SayBy(true);
                        }));

                        break;
                    }
            }
        }

        /// <summary>
        /// Replies only when the message holds both a PLSLOGIN and a Check node. The reply carries
        /// LOGIN, Check, LOGINVALUE and ClientType, in that order. For a Check text of "12345" the
        /// Check element gets EnrMD5.Result("-12345"); for login "user" and password "pw",
        /// LOGINVALUE is "user!pw".
        /// </summary>
        void CheckLoginRequest(Socket socket, string rvdMess)
        {
            if (rvdMess != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                try
                {
                    doc.LoadXml(rvdMess);

                    string resSub2 = FindNode(doc, "PLSLOGIN", null, null, null, null, null);
                    if (resSub2 != null)
                    {
                        string attr = FindNode(doc, "Check", null, null, null, null, null);
                        if (attr != null)
                        {
                            //USER
                            doc.LoadXml("<message></message>");

                            XmlElement root = doc.DocumentElement;
                            doc.AppendChild(root);
                            //LOGIN - LOGINVALUE
                            XmlElement elLog = doc.CreateElement("LOGIN");
                            elLog.InnerText = "LOGIN";

                            XmlElement elLogVal = doc.CreateElement("LOGINVALUE");
                            elLogVal.InnerText = settings.Login + "!" + settings.Password;
                            XmlElement elRd = doc.CreateElement("Check");

                            XmlElement elClientType = doc.CreateElement("ClientType");
                            elClientType.InnerText = "RecIt Application";

                            elRd.InnerText = BradaTro.Utilits.EnrMD5.Result((Convert.ToInt64(attr) * -1).ToString());

                            doc.DocumentElement.AppendChild(elLog);
                            doc.DocumentElement.AppendChild(elRd);
                            doc.DocumentElement.AppendChild(elLogVal);
                            doc.DocumentElement.AppendChild(elClientType);

                            if (tcpClient != null)
                                tcpClient.Send(doc.OuterXml, false, false);
                        }
                    }
                }
                catch (Exception)
                {
                    // The login cannot be answered: shown as the connection's failure.
                    tcpClient_ExceptionEvent(socket, null, SocketError.SocketError);
                }
            }

        }
        /// <summary>
        /// Builds an XPath that matches NodeName anywhere in the document, optionally filtered by
        /// an attribute value, and returns the first match's InnerText, or that of its SubNodeName
        /// child when one is given. For example, "LOGINRESULT" gives "//LOGINRESULT", returning
        /// "APPROVED" from
        /// &lt;message&gt;&lt;LOGINRESULT&gt;APPROVED&lt;/LOGINRESULT&gt;&lt;/message&gt;. Returns
        /// null when a node is not found.
        /// </summary>
        public String FindNode(XmlDocument doc, String NodeName, String NodeAttr, String NodeAttrVal,
            String SubNodeName, String SubNodeAttr, String SubNodeAttrVal)
        {
            String childValue = null;
            String parentPath = null;
            String childPath = null;
            if (NodeAttr != null)
            {
                parentPath = "//" + NodeName
                    + "[@" + NodeAttr + " = '" + NodeAttrVal + "']";
            }
            else
            {
                parentPath = "//" + NodeName;
            }
            XmlNode parent = doc.DocumentElement.SelectSingleNode(parentPath);
            if (parent != null)
            {
                if (null != SubNodeName)
                {
                    if (null != SubNodeAttr)
                    {
                        childPath = parentPath + "/" + SubNodeName
                             + "[@" + SubNodeAttr + " = '" + SubNodeAttrVal + "']";

                    }
                    else
                    {
                        childPath = parentPath + "/" + SubNodeName;
                    }
                    XmlNode child = parent.SelectSingleNode(childPath);
                    if (child != null)
                    {
                        return child.InnerText;
                    }
                }
                else
                {
                    return parent.InnerText;
                }
            }
            return childValue;
        }
        /// <summary>
        /// If tcpClient is already null, the first unsubscribe throws and the empty catch ends the
        /// method, so a repeated call does nothing.
        /// </summary>
        void SayBy(bool send)
        {
            XmlDocument doc = Messages.SetDocument();
            XmlElement closingEl = doc.CreateElement("CLIENTCLOSED");

            doc.DocumentElement.AppendChild(closingEl);

            try
            {
                if (send)
                    if (tcpClient != null)
                        tcpClient.Send(doc.OuterXml, false, false);

                tcpClient.RvdMessEvent -= tcpClient_RvdMessEvent;
                tcpClient.ExceptionEvent -= tcpClient_ExceptionEvent;
                tcpClient.ServerActionEvt -= tcpClient_ActionEvt;

                tcpClient.Disconnect();
                tcpClient.Dispose();
                tcpClient = null;
            }
            catch { }
        }


        #region controls_events        
        private void btnApply_Click(object sender, EventArgs e)
        {
            // This login skips the connection entirely and reports "consolemode" to the caller at
            // once.
            if (cmbxLogin.Text == "consolemode")
            {
                ConnectionResult = "consolemode";
                EventConnectionCompleted();
                return;
            }

            // New entries go to the front of their lists so the saved dropdowns show the latest
            // values first.
            if (!settings.Logins.Contains(cmbxLogin.Text))
            {
                settings.Logins.Insert(0, cmbxLogin.Text);
            }

            if (!settings.ServerAddresses.Contains(cmbxServer.Text))
            {
                settings.ServerAddresses.Insert(0, cmbxServer.Text);
            }

            if (!settings.ServerPorts.Contains(cmbxPort.Text))
            {
                settings.ServerPorts.Insert(0, cmbxPort.Text);
            }

            ObjectToXmlSerialization.SerializeObjSettings("logsettings.xml", settings);

            lblResult.ForeColor = Color.Blue;
            lblResult.Text = "CONNECTING...";

            //progress bar            
            pgTimer = new System.Timers.Timer(600);
            pgTimer.AutoReset = true;
            pgTimer.Elapsed += PgTimer_Elapsed;
            pgTimer.Start();

            // The connection, DNS lookup and port checks run off the UI thread so the dialog keeps
            // repainting.
            Thread tTCPclient = new Thread(() =>
            {
                StartTcpClient();
            });

            tTCPclient.IsBackground = true;
            tTCPclient.Start();
        }

        /// <summary>
        /// System.Timers.Timer fires on a thread-pool thread, hence the Invoke; the empty catch
        /// absorbs failures such as Invoke after the window is gone.
        /// </summary>
        void PgTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                this.Invoke((Action)(() =>
                    {
                        if (prbar.Value != prbar.Maximum)
                        {
                            prbar.Value += 10;
                        }
                    }));
            }
            catch
            {
            }

        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // ConnectionResult is left as it is, "NG" unless a login was approved.
            EventConnectionCompleted();
        }

        private void LoginForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detached first so that if a subscriber closes the form again, the event is not
            // raised a second time from here.
            FormClosing -= LoginForm_FormClosing;
            if (pgTimer != null)
            {
                pgTimer.Stop();
                pgTimer.Dispose();
            }
            EventConnectionCompleted();
        }
        #endregion controls_events
    }
}
