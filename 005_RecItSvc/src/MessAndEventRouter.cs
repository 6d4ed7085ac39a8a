/*
 * Routes traffic between a TCP server, the SIP recorder and connected clients. SetUpMessRouter
 * creates the shared registered-user list, attaches handlers to the server and to the recorder's
 * static events, then starts the server; SetUpInstances later supplies the recorder. Each accepted
 * connection becomes a RegisteredUser and is sent a login challenge. The reply is checked against
 * a random number and the configured users, after which the client gets its login result, or the
 * server settings, phone and trunk bindings and license state. Other XML messages go to
 * MessReceiver, and recorder events are forwarded to clients through MessSender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using BradaTro.TCP;
using BradaTro.ExtendedTypes;
using BradaTro.TCP.TcpConsole;
using BradaTro.Serialization;
using BradaTro.Log;
using CommonDataAndTypes;


namespace RecItSvc
{

    /// <summary>
    /// Holds the server, the recorder and the two message helpers, and builds the static login
    /// challenge (doclog, checkString) that each newly accepted connection is sent.
    /// </summary>
    public class MessAndEventRouter
    {
        /// <summary>
        /// Supplies the settings read through the settings property and the packet handler
        /// subscribed in SetUpInstances.
        /// </summary>
        public Core core;
        /// <summary>
        /// Text form of the records count carried by the most recent new-call event; empty until
        /// the first such event arrives.
        /// </summary>
        public string recordsAtStart = "";        
        AsyncServer server;
        

        /// <summary>
        /// Last document built by SetDocument; each call replaces it.
        /// </summary>
        System.Xml.XmlDocument doc;
        /// <summary>
        /// Last document built by SetLhDocument, filled by the localhost accept handler.
        /// </summary>
        System.Xml.XmlDocument lhdoc;
        /// <summary>
        /// Login challenge rebuilt by SetUpLogin on every accept; static, so all instances share
        /// one.
        /// </summary>
        public static System.Xml.XmlDocument doclog;
       
        /// <summary>
        /// Null until SetUpInstances runs, while the login, license and settings paths dereference
        /// it.
        /// </summary>
        SIP_Recorder.Recorder recorder;
        /// <summary>
        /// Splits each trunks file line into its from and to numbers.
        /// </summary>
        private char separator = ';';
        
        /// <summary>
        /// Reads through to core on each access, so a replaced core.settings is seen at once.
        /// </summary>
        SIP_Recorder.RecSettings settings { get { return core.settings; } }
        
        MessReceiver messReceiver;
        public  MessSender messSender;

        /// <summary>
        /// Challenge number from the latest SetUpLogin, 0 to 9999999 as text; copied onto each user
        /// as it is accepted.
        /// </summary>
        public static string checkString;

        
        /// <summary>
        /// Only stores the collaborators and builds the helpers, both given this router; nothing is
        /// subscribed or started until SetUpMessRouter.
        /// </summary>
        public MessAndEventRouter(Core core, AsyncServer server)
        {
            
            this.core = core; 
            this.server = server;            
            messReceiver = new MessReceiver(this);
            messSender = new MessSender(this);
        }

        /// <summary>
        /// Meant to run once: the recorder events are static, so a second call would add their
        /// handlers again and replace the user list with an empty one.
        /// </summary>
        public void SetUpMessRouter()
        {
            RegUserList.registeredUserList = new BlockingList<RegisteredUser>();
            // A server bound to 127.0.0.1 sends to the local list (AsyncServer.Send); its clients are these same users.
            RegUserList.localRegisteredUserList = RegUserList.registeredUserList;

            //Server Event Subscription
            server.ClientAcceptedEvent += new ServerClientAcceptedHandler(server_ClientAcceptedEvent);
            server.RvdMessEvent += new ServerMessReceivedHandler(server_RvdMessEvent);
            server.ExceptionEvent += new ServerExceptionHandler(server_ExceptionEvent);
            server.ClientClosedEvt += new ServerConnectioClosedHandler(server_ClientClosedEvt);
            server.EvtServerNotification += new ServerNotificationHandler(server_EvtServerNotification);
            LogUtils.WriteLog("Message Router Setup: ", "Server events are handled from now.", settings);

            //Recorder Event Subscription
            SIP_Recorder.Recorder.EvtNewCallDetails += new SIP_Recorder.CallDetailsHandler(Recorder_EvtNewCallDetails);
            SIP_Recorder.Recorder.EventCallSynchronized += new SIP_Recorder.CallSynchronized(Recorder_EventCallSynchronized);
            SIP_Recorder.Recorder.ErrorEvent += new SIP_Recorder.ErrorsHandler(Recorder_ErrorEvent);
            SIP_Recorder.MNTasMirror.EvtLogMess += new SIP_Recorder.LogMessage(MNTasMirror_EvtLogMess);
            RegisteredUser.EvtLoginTimerExpired += new cbLoginTimerExpired(RegisteredUser_EvtLoginTimerExpired);
            LogUtils.WriteLog("Message Router Setup: ", "Recorder events are handled from now.", settings);
            // Handlers are attached before the socket is set up and started, so the first accepted
            // client already reaches server_ClientAcceptedEvent.
            server.SetupServerSocket();            
            server.Start();  
            LogUtils.WriteLog("Message Router Setup: ", "Server at " + server.myEndPoint.ToString() + " started", settings);

        }
       
       
        #region Event Handlers
         /// <summary>
         /// Logs a server notification; a null connection logs an empty client name, and the error
         /// flag is not used.
         /// </summary>
         private void server_EvtServerNotification(ConnectionInfo connection, string notificaton, string errorMess, bool error)
         {
             LogUtils.WriteLog("Server Notification: ", "Client: " + (connection == null ? null : connection.Name) +
                      "\r\nNotifiction: " + notificaton +
                       "\r\nError Message: " + errorMess, settings);
         }

        /// <summary>
        /// Second setup step: supplies the recorder used by the license and settings paths, hooks
        /// core to listened-packet events, then announces the service with a UDP broadcast.
        /// </summary>
        public void SetUpInstances(SIP_Recorder.Recorder recorder, SIP_Recorder.RecSettings settings)
        {
            this.recorder = recorder;
            SIP_Recorder.Recorder.EvtListenedPacketReceived += new SIP_Recorder.ListenedUdpPacketReceived(core.Recorder_EvtListenedPacketReceived);
            LogUtils.WriteLog("Message Router Instances Setup: ", "Subscribed for Recorder Event: Listenning Packet Received.", settings);
            //UDP Broadcast
            server.SendBroadcastUDP("RECITSVC BACK TO SERVICE");
        }


        /// <summary>
        /// Logs a mirror message and forwards it to clients as an Event entry prefixed with "From
        /// server: ".
        /// </summary>
        void MNTasMirror_EvtLogMess(string mess)
        {
            LogUtils.WriteLog("MNT Event: ", mess, settings);
            if (server != null) messSender.SendMess(false, null, new string[] { "Event" }, new string[] { ("From server: " + mess) }, null, null);
        }

        /// <summary>
        /// Forwards text to clients unchanged under the key Event; used after login for NIC, filter
        /// and log details.
        /// </summary>
        public void SendSignificientEvent(string mess)
        {
            if (server != null) messSender.SendMess(false, null, new string[] { "Event" }, new string[] { mess }, null, null);
        }
        
        
        void Recorder_ErrorEvent(string errorDescription)
        {
            // Forces rec_log_level to 2 for this one write and restores the saved level
            // afterwards, because settings is the object shared with core and every other logger.
            int temp = settings.rec_log_level;
            settings.rec_log_level = 2;
            LogUtils.WriteLog("Recorder Action: ", "Recorder Error: " + errorDescription, settings);
            settings.rec_log_level = temp;
            if (server != null)
            {
                messSender.SendMess(false, null, new string[] { "RecorderError" }, new string[] { ("From server: " + errorDescription) }, null, null);
            }
        }

         /// <summary>
         /// Sends fifteen keys and fifteen values in matching order, e.g. index 11 pairs recordsQty
         /// with records. Both times go as DateTime.Ticks, counts of 100 nanoseconds, so the client
         /// can set the connect time against the server time at sending.
         /// </summary>
         void Recorder_EvtNewCallDetails(SIP_Recorder.SipStates state, int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, string s64, int CallDir, string DTMFstr, long records, DateTime connectTime)
        {
            recordsAtStart = records.ToString();
            messSender.SendMess(true, null, new string[] {"State","ChanIndex","protocol","CallerIP","CallerID","CalleeIP","CalleeID","UniqueID", "AudioFile", "AudioFileValue","CallDir","recordsQty","DTMFstr","ConnectTime","CurrentRecitTime"},
                                                    new string[] {state.ToString(), ChanIndex.ToString(), protocol, CallerIP , CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, s64, CallDir.ToString(),records.ToString(),DTMFstr, connectTime.Ticks.ToString(), DateTime.Now.Ticks.ToString() } ,null, null); 
            TcpConsole.WriteLine("RECORDER sent new call details event " + state.ToString());
        }

        void Recorder_EventCallSynchronized(long parentCallNr, string audioFile, string uniqueID)
        {
            // The fifth key tells whether a share is configured: with ShareName empty it is
            // NotUsed with an empty value, otherwise SharedRecordsFolder with a path such as
            // PC1\Rec built from ThisPC_Name and ShareName. The first key only marks the event and
            // carries an empty value.
            if (server != null) messSender.SendMess(false, null, new string[] { "CallSynchronizedEvent", "ParentCall", "AudioFile", "UniqueID", string.IsNullOrEmpty(Data.ShareName) ? "NotUsed" : "SharedRecordsFolder" }, 
                                                                 new string[] { "" ,parentCallNr.ToString(),audioFile, uniqueID, string.IsNullOrEmpty(Data.ShareName) ? "" : Data.ThisPC_Name + "\\" + Data.ShareName }, null, null);
            
        }

        /// <summary>
        /// A closed socket removes its user; when the close started in CloseRemoveClient the user
        /// is already gone and the search finds nothing.
        /// </summary>
        void server_ClientClosedEvt(ConnectionInfo connection, string cause)
        {
            CloseRemoveClient(connection);
        }

        /// <summary>
        /// Acts only on a connection reset or on socket exhaustion; every other code is just
        /// logged.
        /// </summary>
        void server_ExceptionEvent(ConnectionInfo connection, string errorMess, object _errCode)
        {
            System.Net.Sockets.SocketError errCode = System.Net.Sockets.SocketError.Success;
            try
            {
                // When the object cannot be unboxed as SocketError, null for instance, the empty
                // catch leaves Success, so only errorMess can make the event count.
                errCode = (System.Net.Sockets.SocketError)_errCode;
            }
            catch 
            {
            }
            
            // With no message and Success nothing happens; with a message and Success the default
            // branch logs "Success".
            if (errorMess != null || errCode != System.Net.Sockets.SocketError.Success)
            {
                switch (errCode)
                {
                    case System.Net.Sockets.SocketError.ConnectionReset:
                        LogUtils.WriteLog("Connection State: ", "Client: " + connection.Name + " reset connection abnormally.", settings);
                        CloseRemoveClient(connection);
                        break;
                    case System.Net.Sockets.SocketError.TooManyOpenSockets:
                        LogUtils.WriteLog("Connection State: ", "Sockets qty excided.", settings);
                        // Tells that one client the error name, as both key and value, before
                        // dropping it.
                        messSender.SendMess(false, connection, new string[] { errCode.ToString() }, new string[] { (errCode.ToString()) }, null, null);
                        CloseRemoveClient(connection);
                        break;
                    default:
                        LogUtils.WriteLog("Server Exception: ", errCode.ToString(), settings);
                        break;

                }
            }
        }

        /// <summary>
        /// Registers the user before it has logged in. CheckLogin stops its loginTimer on success;
        /// if the timer expires instead, RegisteredUser_EvtLoginTimerExpired closes the connection.
        /// </summary>
        void server_ClientAcceptedEvent(ConnectionInfo connection, string rvdMess, string errorMess, bool error)
        {
            RegisteredUser user = new RegisteredUser();
            user.Connection = connection;
            RegUserList.registeredUserList.Add(user);
            LogUtils.WriteLog("Connection State: ", "Client " + connection.Name + " from " + connection.rEndPoint.ToString() + ": connection accepted.", settings);
            TcpConsole.WriteLine("\r\nClient " + connection.Name + " from " + connection.rEndPoint.ToString() + ": connection accepted.");

            // Builds a new challenge with a fresh random check number for this client.
            SetUpLogin();
            
            // Copied at once, since the next accept overwrites the static checkString; CheckLogin
            // later compares the reply with this stored value.
            user.chkString = checkString;
            Thread.Sleep(200);
            
            try
            {
                // Sends the whole challenge as XML text to this client by name; a failure is only
                // logged and the user stays registered.
                server.Send(user.Connection.Name, MessAndEventRouter.doclog.OuterXml, false, false, false);

                LogUtils.WriteLog("Connection State: ", "Login request sent to client: " + connection.Name, settings);
            }
            catch (Exception e)
            {
                LogUtils.WriteErrLog(e, "Connection State Error: ", settings);
            }
        }

        /// <summary>
        /// A null message is ignored, any text containing CLIENTCLOSED anywhere ends the session,
        /// and everything else goes to MessProcessor with the error arguments dropped.
        /// </summary>
        void server_RvdMessEvent(ConnectionInfo connection, string rvdMess, string errorMess, bool error)
        {
            if (rvdMess == null)
            {
            }
            else if (rvdMess.Contains("CLIENTCLOSED"))
            {
                TcpConsole.WriteLine("Client: " + connection.Name + " from " + connection.rEndPoint.ToString() + " sent Closing Notification.");
                CloseRemoveClient(connection);
            }
            else
            {
                MessProcessor(connection, rvdMess, null, false);
            }
        }

        /// <summary>
        /// Parses the text once to look for a LOGIN node. Login replies go through CheckLogin,
        /// whose code picks the answer: 1 sends APPROVED with the user's rights, 5 marks the user
        /// CSTA_SERVER and sends APPROVED, 0 sends the settings, license state and recorder
        /// details. Any other XML is logged and handed to MessReceiver.
        /// </summary>
        void MessProcessor(ConnectionInfo connection, string rvdMess, string errorMess, bool error)
        {
            // Empty text is dropped, and unparsable XML is logged with its text and dropped.
            if (String.IsNullOrEmpty(rvdMess)) return;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {
                doc.LoadXml(rvdMess);
            }
            catch (XmlException e)
            {
                LogUtils.WriteErrLog(e, "Message Processing Error:\r\n" + rvdMess, settings);
                return;
            }
            string loginKey = FindNode(doc, "LOGIN", null, null, null, null, null);
            if (!String.IsNullOrEmpty(loginKey))
            {
                string loginValue = String.Empty;
                // CheckLogin fills loginValue even when it rejects; a negative result means the
                // user was rejected and closed, or was not found.
                int checkAnswer = CheckLogin(connection, rvdMess, ref loginValue);
                if (checkAnswer >= 0)
                {
                    LogUtils.WriteLog("Connection State: ", "Client " + connection.Name + " successfully logged-in.", settings);
                    Thread.Sleep(200);
                    try
                    {
                        if (checkAnswer == 1 && !String.IsNullOrEmpty(loginValue))
                        {
                            SendLoginResult(connection, "APPROVED", loginValue);
                        }
                        else if (checkAnswer == 5 && !String.IsNullOrEmpty(loginValue))// CSTA_SERVER
                        {
                            foreach (RegisteredUser user in RegUserList.registeredUserList)
                            {
                                // Only the first user whose connection name matches is marked.
                                if (user.Connection.Name == connection.Name)
                                {
                                    user.clientType = "CSTA_SERVER";
                                    break;
                                }
                            }
                            SendLoginResult(connection, "APPROVED", loginValue);
                        }
                        else
                        {
                            // Reached for NOTREQUIRED logins (code 0) and for codes 1 or 5 whose
                            // loginValue came back empty.
                            SendSettings(connection, true, null);
                            // The leading "?" leaves the activation result part empty, giving e.g.
                            // "?120" for 120 records.
                            SendActivationState(connection, "?" + SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString());
                            LogUtils.WriteLog("Activation State: ", "Server sent status to client " + connection.Name + "\n" + (recorder.licensed ? " RecIt Licensed." : " RecIt Not Licensed. \nOnly record first 30 seconds of each call!\n") + "records qty = " + SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString(), settings);
                            if (recorder != null)
                            {
                                // Each detail goes to clients as a separate Event message.
                                SendSignificientEvent("Started at NIC: " + recorder.vrl.selectedNic.ToString());
                                SendSignificientEvent("Capture Filter: " + VRL.VoipRecLib.nicFilter);
                                SendSignificientEvent("Log Level: " + recorder.vrl.GetLogLevel().ToString());
                                SendSignificientEvent("Log Path: " + recorder.vrl.GetLogPath());   
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtils.WriteErrLog(e, "Settings send Error:", settings);
                    }
                    
                }
                else
                {
                }
            }
            else
            {
                // Non-login messages are appended to settingsUpdate.txt before they are processed.
                BradaTro.Log.LogUtils.WriteLog("Got new xmlDocument!", "\r\nMess String: " + rvdMess, true, "settingsUpdate.txt");
                
                if (rvdMess == null) return;
                // Parsed again into a new document; exceptions thrown inside MessReceiver are
                // caught and logged here too.
                doc = new XmlDocument();
                try
                {
                    doc.LoadXml(rvdMess);
                    messReceiver.ReceiveMess(doc, connection);
                }
                catch (System.Exception e)
                {
                    LogUtils.WriteErrLog(e, "Message Processing Error:\r\n" + rvdMess, settings);
                }
            }
        }
        
        /// <summary>
        /// The channel count result is discarded; the reply carries "?" plus the records count as
        /// its activation result.
        /// </summary>
        public void GetLicenseState(ConnectionInfo connection)
        {
            recorder.vrl.GetChannelCount();
            SendActivationState(connection, "?" + SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString());
        }

        /// <summary>
        /// Applies a registration key and reports the outcome. When SetLicenseKey yields no
        /// license, RenewLicense is tried and the reply is NOT_ACTIVATED?&lt;result&gt;?True if
        /// recorder.license is then set, or ?False if not. Otherwise the license is renewed and the
        /// full state goes out with the new activation result and records count, e.g.
        /// "&lt;result&gt;?120".
        /// </summary>
        public void ActivateKey(string regKey, ConnectionInfo connection)
        {
            recorder.license = recorder.vrl.SetLicenseKey(regKey, settings.rec_log_path, "tempErroroLog.txt");
            string outstr = recorder.vrl.activationResult;
            if (recorder.license == null)
            {
                recorder.RenewLicense();
                if(recorder.license != null)
                    messSender.SendMess (false, connection, new string[] { "ACTIVATION_STATE_ACK" }, 
                                            new string[] { ("NOT_ACTIVATED?" + outstr + "?" + true.ToString()) }, null, null);
                else messSender.SendMess (false, connection, new string[] { "ACTIVATION_STATE_ACK" },
                                            new string[] { ("NOT_ACTIVATED?" + outstr + "?" + false.ToString()) }, null, null);
            }
            else
            {
                recorder.RenewLicense();
                SendActivationState(connection, recorder.vrl.activationResult + "?" + SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString());
            }
        }       
            

        /// <summary>
        /// Without a license a single NOT_ACTIVATED?&lt;result&gt; entry is sent. With one, 21
        /// parallel entries go out: index 0 carries license.Item1 and the result, 1 to 4 are
        /// MainParameter0 to MainParameter3 from Item2, and 5 to 20 are the 16 Item3 features, each
        /// with option Trial and its trial flag as tip.
        /// </summary>
        public void SendActivationState(ConnectionInfo connection, string activationResult)
        {
            if (recorder.vrl.license == null)
            {
                messSender.SendMess(true, connection, new string[] { "ACTIVATION_STATE_ACK" },
                                    new string[] { ("NOT_ACTIVATED?" + activationResult) }, null, null);
            }
                    
            else
            {
                // Item2 must hold at least 4 values and Item3 at least 16, or the loops below
                // throw.
                string[] keys = new string[5 + 16];
                string[] values = new string[5 + 16];
                string[] options = new string[5 + 16];
                string[] tips = new string[5 + 16];
                //Get License Key
                keys[0] = "ACTIVATION_STATE_ACK";
                values[0] = (recorder.vrl.license.Item1 + "?" + activationResult);
                options[0] = null;
                tips[0] = null;
                for (int i = 0; i < 4; i++)
                {
                    keys[i + 1] = "MainParameter" + i.ToString();
                    values[i + 1] = recorder.vrl.license.Item2[i].ToString();
                    options[i + 1] = null;
                    tips[i + 1] = null;
                }
                for (int i = 0; i < 16; i++)
                {
                    keys[i + 5] = recorder.vrl.license.Item3[i].name;
                    values[i + 5] = recorder.vrl.license.Item3[i].value.ToString();
                    options[i + 5] = "Trial";
                    tips[i + 5] = (recorder.vrl.license.Item3[i].trial).ToString();

                }
            

                messSender.SendMess(true, connection, keys, values, options, tips);
            }
        }
       

        /// <summary>
        /// Rights are the matching user serialized as text, or empty when none matches, as in a
        /// rejection.
        /// </summary>
        public void SendLoginResult(ConnectionInfo connection, string result, string loginValue)
        {
            messSender.SendMess(false, connection, new string[] { "LOGINRESULT", "RIGHTS" }, new string[] {result , GetUserRights(loginValue) } , null, null);
        }

       /// <summary>
       /// Sends, in this order and with 100 ms pauses, the serialized settings (or the name of the
       /// incorrect parameter), the IP phone bindings, the trunk bindings and the mirror state.
       /// Only the first goes to this connection; the later ones pass a null connection.
       /// </summary>
       public void SendSettings(ConnectionInfo connection, bool settingsCorrect, string incorrectParameter)
        {
            if (settingsCorrect)
            {
                // The whole settings object is serialized and sent under B64VALUE, with the
                // connection name as the SERVER_SETTINGS value.
                string xmlB64 = BinaryObjectSerialization.Serialization(this.settings);
                messSender.SendMess (true, connection, new string[]{ "SERVER_SETTINGS", "B64VALUE" }, new string[]{ (connection.Name), xmlB64 } , null, null);
                TcpConsole.WriteLine("Settings sent. Base64String Length:\r\n" + xmlB64.Length);
            }
            else
            {
                messSender.SendMess(true, connection, new string[] { "NEW_SERVER_SETTINGS_INCORRECT" }, new string[]{ (incorrectParameter) } , null, null);
            }
            Thread.Sleep(100);
            BradaTro.Log.LogUtils.WriteLog("Settings sent!", "", true, "settingsUpdate.txt");
            //NumberToExt
            string[] keys = new string[VRL.VoipRecLib.mgcpPhonesNumbers.Count + 1];
            string[] values = new string[VRL.VoipRecLib.mgcpPhonesNumbers.Count + 1];
            string[] options = new string[VRL.VoipRecLib.mgcpPhonesNumbers.Count + 1];
            string[] tips = new string[VRL.VoipRecLib.mgcpPhonesNumbers.Count + 1];
            keys[0] = "SERVER_IPPHONES";
            values[0] = "NEWFILE";
            int i = 0;
            foreach (var item in VRL.VoipRecLib.mgcpPhonesNumbers)
            {
                keys[i + 1] = "EXT";
                values[i + 1] = item.Value;
                options[i + 1] = "Nr" + i;
                tips[i + 1] = item.Key;
                i++;
            }
            messSender.SendMess(false, null, keys, values, options, tips);
             Thread.Sleep(100);
             BradaTro.Log.LogUtils.WriteLog("IP Phones Bindings sent!", "", true, "settingsUpdate.txt");
            //NumberTrunk
            List<string> fromNumber = new List<string>();
            List<string> toNumber = new List<string>();
            // A missing trunks file yields only the SERVER_TRUNKS header. Each line must contain
            // the separator: "100;200" gives from 100 and to 200, while a line without it makes
            // index 1 throw.
            if (File.Exists(Core.trunksFileName))
            {
                using (StreamReader tr_reader = new StreamReader(Core.trunksFileName))
                {
                    while (!tr_reader.EndOfStream)
                    {
                        string read = tr_reader.ReadLine();
                        fromNumber.Add(read.Split(separator)[0]);
                        toNumber.Add(read.Split(separator)[1]);
                    }
                }
            }
            keys = new string[fromNumber.Count + 1];
            values = new string[fromNumber.Count + 1];
            options = new string[fromNumber.Count + 1];
            tips = new string[fromNumber.Count + 1];
            keys[0] = "SERVER_TRUNKS";
            values[0] = "NEWFILE";

            // Same layout as the phone list: TRUNK entries with the from number as value and the
            // to number as tip.
            for (int x = 0; x < fromNumber.Count; x++)
            {
                keys[x + 1] = "TRUNK";
                values[x + 1] = fromNumber[x];
                options[x + 1] = "Nr" + x;
                tips[x + 1] = toNumber[x];
            }
            messSender.SendMess(true, null, keys, values, options, tips);
            Thread.Sleep(100);
            //info
            messSender.SendMess(true, null, new string[] { "Information" }, new string[] { "MNT Mirrored = " + (recorder.mnt_mirror == null ? "False" : recorder.mnt_mirror.mirrored.ToString()) }, null, null);
            BradaTro.Log.LogUtils.WriteLog("Trunks Bindings sent! File: " + Path.GetFullPath(Core.trunksFileName), "", true, "settingsUpdate.txt");
        }

        /// <summary>
        /// Confirms restart readiness under READY_TO_RESTART, naming the requesting connection.
        /// </summary>
        public void SendReadyToRestart(ConnectionInfo connection)
        {
            BradaTro.Log.LogUtils.WriteLog("Settings checked. Ready To Restart command sent.", "", true, "settingsUpdate.txt");
            messSender.SendMess(false, null, new string[] { "READY_TO_RESTART" }, new string[] { (connection.Name) }, null, null);
        }

        /// <summary>
        /// Drops a client that did not log in before its timer ran out.
        /// </summary>
        public void RegisteredUser_EvtLoginTimerExpired(ConnectionInfo connection)
        {
            TcpConsole.WriteLine("Client: " + connection.rEndPoint + " NOT logged-in in time.");
            CloseRemoveClient(connection);
        }
        #endregion

        #region Localhost Server Event Handlers
        /// <summary>
        /// Registers a localhost client with no login step, stopping its login timer at once, then
        /// builds a status in lhdoc with licence text and records count and writes that status to
        /// the log.
        /// </summary>
        void locHostServer_ClientAcceptedEvent(ConnectionInfo connection, string rvdMess, string errorMess, bool error)
        {
            //Reg localhost connection
            RegisteredUser locHostclientUser = new RegisteredUser();
            locHostclientUser.Connection = connection;
            RegUserList.localRegisteredUserList.Add(locHostclientUser);
            locHostclientUser.loginTimer.Stop();
            locHostclientUser.loginTimer.Enabled = false;
             LogUtils.WriteLog("Connection State: ", "Connection accepted at Localhost Server for Client: " + connection.Name +
                              " from " + connection.rEndPoint.ToString(), settings);
            
            SetLhDocument();
            XmlElement connElem = lhdoc.CreateElement("ConnectionState");
            connElem.InnerText = ("From server: Client " + connection.Name + ": connection accepted.\n" + (recorder.licensed ? "RecIt Licenced. " : "RecIt Not Licenced. \nOnly record first 30 seconds of each call!\n"));
            XmlElement quantity = lhdoc.CreateElement("recordsQty");
            quantity.InnerText = (SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString());
            lhdoc.DocumentElement.AppendChild(connElem);
            lhdoc.DocumentElement.AppendChild(quantity);
            Thread.Sleep(200);
            try
            {
                LogUtils.WriteLog("Connection State: ", "Localhost Server sent status to client " + connection.Name + "\n" + (recorder.licensed ? "RecIt Licensed. " : "RecIt Not Licensed. \nOnly record first 30 seconds of each call!\n") + "Records in DB = " + SIP_Recorder.AudioConvertion.GetRecordsQty(settings).ToString(), settings);
            }
            catch (Exception e)
            {
                LogUtils.WriteErrLog(e, "Localhost Connection Error: ", settings);
            }
        }

        /// <summary>
        /// Closes and removes the first entry of the local list, whatever connection raised the
        /// event; SetUpMessRouter makes that list the same object as registeredUserList, so the
        /// main list changes too.
        /// </summary>
        void locHostServer_ExceptionEvent(ConnectionInfo connection, string errorMess, Object errCode)
        {
            RegUserList.localRegisteredUserList[0].Close();
            RegUserList.localRegisteredUserList.RemoveAt(0);
            LogUtils.WriteLog("Connection State: ", "LocalHostClient: " + connection.Name +
                              " removed from Registered Users List", settings);
        }
        #endregion

        /// <summary>
        /// Matches users by connection name; only the first match is handled, and an unknown name
        /// changes nothing.
        /// </summary>
        void CloseRemoveClient(ConnectionInfo connection)
        {
            // One snapshot: other threads (login timer, socket closes, the server's Dispose) change the list meanwhile.
            RegisteredUser[] users = RegUserList.registeredUserList.ToArray();
            for (int i = 0; i < users.Length; i++)
            {
                if (users[i].Connection.Name == connection.Name)
                {
                    LogUtils.WriteLog("Connection State: ", "Client: " + connection.Name + " removed from Registered Users List", settings);
                     TcpConsole.WriteLine("\r\nClient: " + users[i].clientType + " EndPoint: " + connection.rEndPoint.ToString() + 
                         " removed from Registered Users List");
                    // Removed before it is closed: the close comes back here through ClientClosedEvt.
                    RegUserList.registeredUserList.Remove(users[i]);
                    users[i].Close();
                    
                    break;
                }
            }
        }
        /// <summary>
        /// Replaces doc with a fresh document whose root is an empty message element, and returns
        /// it.
        /// </summary>
        public System.Xml.XmlDocument SetDocument()
        {
            doc = new System.Xml.XmlDocument();
            doc.LoadXml("<message></message>");
            XmlElement root = doc.DocumentElement;
            doc.AppendChild(root);
            return doc;
        }

        /// <summary>
        /// Same as SetDocument, but for lhdoc.
        /// </summary>
        public System.Xml.XmlDocument SetLhDocument()
        {
            lhdoc = new System.Xml.XmlDocument();
            lhdoc.LoadXml("<message></message>");
            XmlElement root = lhdoc.DocumentElement;
            lhdoc.AppendChild(root);
            return lhdoc;
        }

        /// <summary>
        /// Rebuilds the shared doclog challenge: a PLSLOGIN element and a Check element holding a
        /// new random number.
        /// </summary>
        public static void SetUpLogin()
        {
            doclog = new System.Xml.XmlDocument();
            doclog.LoadXml("<message></message>");
            XmlElement root = doclog.DocumentElement;
            doclog.AppendChild(root);
            XmlElement key = doclog.CreateElement("PLSLOGIN");
            key.InnerText = ("PLSLOGIN");
            XmlElement check = doclog.CreateElement("Check");
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // Four random bytes read as an unsigned int and reduced modulo 10000000, so 123456789
            // becomes 3456789 and the check always lies between 0 and 9999999; the same text is
            // kept in checkString.
            check.InnerText = checkString = (BitConverter.ToUInt32(randomBytes, 0) % 10000000).ToString();
            doclog.DocumentElement.AppendChild(key);
            doclog.DocumentElement.AppendChild(check); 
        }

        
        /// <summary>
        /// Returns -1 for null or unparsable text, a missing LOGIN node, an unknown connection, a
        /// failed check or any exception; otherwise the CheckUser code (0, 1 or 5). On success the
        /// client type is set, defaulting to unknown.
        /// </summary>
        private int CheckLogin(ConnectionInfo connection, string rvdMess, ref string loginvalue)
        {
            if (rvdMess == null) return -1;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(rvdMess);
                string loginKey = FindNode(doc, "LOGIN", null, null, null, null, null);
                loginvalue = FindNode(doc, "LOGINVALUE", null, null, null, null, null);
                string check;
                string clientType = FindNode(doc, "ClientType", null, null, null, null, null);
                if (loginKey != null)
                {
                    check = FindNode(doc, "Check", null, null, null, null, null);
                    for (int i = 0; i < RegUserList.registeredUserList.Count; i++)
                    {
                        if (RegUserList.registeredUserList[i].Connection.Name == connection.Name)
                        {
                            // The user lookup runs before the check string is compared, so
                            // CheckUser is reached even when the check then fails.
                            int resultCheck = CheckUser(loginvalue);
                            if (CheckString(RegUserList.registeredUserList[i].chkString, check) && resultCheck >= 0)
                            {
                                // Stopped, disabled and disposed so the expiry handler can no
                                // longer close this logged-in client.
                                RegUserList.registeredUserList[i].loginTimer.Stop();
                                RegUserList.registeredUserList[i].loginTimer.Enabled = false;
                                RegUserList.registeredUserList[i].loginTimer.Dispose();
                                RegUserList.registeredUserList[i].clientType = String.IsNullOrEmpty(clientType) ? "unknown" : clientType;
                                 TcpConsole.WriteLine("\r\nClient " + RegUserList.registeredUserList[i].Connection.Name + " succesfully logged-in.");
                                LogUtils.WriteLog("Connection State: ", "Client " + connection.Name + " login timer stopped.", settings);
                                return resultCheck;
                            }
                            else
                            {
                                SendLoginResult(connection, "REJECTED", "");
                                // The send is asynchronous: the socket is closed once it has gone.
                                Thread.Sleep(200);
                                RegisteredUser rejected = RegUserList.registeredUserList[i];
                                // Removed before it is closed: the close comes back through ClientClosedEvt.
                                RegUserList.registeredUserList.RemoveAt(i);
                                rejected.Close();
                                return -1;
                            }
                        }
                    }

                    return -1;// not found!!!
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// The reply must equal EnrMD5.Result of the negated challenge: for "3456789" that is the
        /// result for "-3456789". A challenge that is not a number throws FormatException, which
        /// CheckLogin turns into -1.
        /// </summary>
        public static bool CheckString(string chkString, string rcvdString)
        {
            if (rcvdString == EnrMD5.Result(((Convert.ToInt64(chkString)) * -1).ToString())) return true;
            else return false;
        }

        /// <summary>
        /// Two fixed values bypass the list: NOTREQUIRED gives 0 and CSTASERVER gives 5. Otherwise
        /// the value is read as login!password, e.g. "user1!pw1" gives login user1 and password
        /// pw1, and 1 is returned on an exact match in usersMailList, -1 otherwise.
        /// </summary>
        public int CheckUser(string loginValue)
        {
             TcpConsole.WriteLine("\r\nStart user search...");
            if (loginValue == "NOTREQUIRED") return 0;//not required
            else if (loginValue == "CSTASERVER") return 5;//cstaserver
            else
            {
                foreach (SIP_Recorder.User user in settings.usersMailList)
                {
                    if (user.Login == loginValue.Split('!')[0] && user.Password == loginValue.Split('!')[1])
                    {
                         TcpConsole.WriteLine("\r\nClient " + loginValue.Split('!')[0] + " found in list.");
                        return 1;
                    }
                }
                TcpConsole.WriteLine("\r\nClient " + loginValue.Split('!')[0] + " NOT found in list.");
                return -1;
            }
        }

        /// <summary>
        /// Uses the same login!password match as CheckUser; returns the first matching user
        /// serialized as text, or an empty string.
        /// </summary>
        string GetUserRights(string loginValue)
        {
            string rights = string.Empty;
            foreach (SIP_Recorder.User user in settings.usersMailList)
            {
                if (user.Login == loginValue.Split('!')[0] && user.Password == loginValue.Split('!')[1])
                {
                    rights = BinaryObjectSerialization.Serialization(user);
                    break;
                }
            }
            return rights;
        }


        /// <summary>
        /// Passes all arguments to the shared XmlUtils parser; the optional attribute and sub-node
        /// filters default to null.
        /// </summary>
        public static string FindNode(XmlDocument doc, string NodeName, string NodeAttr = null, string NodeAttrVal = null,
            string SubNodeName = null, string SubNodeAttr = null, string SubNodeAttrVal = null)
        {
            return BradaTro.XmlUtils.xmlParser.FindNode(doc, NodeName, NodeAttr, NodeAttrVal, SubNodeName, SubNodeAttr, SubNodeAttrVal);
        }

    }
}
