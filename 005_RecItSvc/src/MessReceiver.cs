/*
 * Handles XML control messages from connected clients and turns each recognized tag into an action
 * on the shared router and its core. The XmlDocument overload of ReceiveMess asks
 * MessAndEventRouter.FindNode for a series of tags. Each tag that is present runs its step in a
 * fixed order: UDP setup or close, key activation, license state, full or partial settings update,
 * bindings and filter file rewrites, restart, settings request, then call synchronization or an
 * audio request. The settings steps write to disk and set core.newSettingsCorrect, which the trunk
 * and restart steps read before acting. Replies go out through the router's messSender, including
 * the S64 reply that arrives later through a callback.
 */
using System;
using System.IO;
using System.Xml;
using BradaTro.TCP;
using BradaTro.TCP.TcpConsole;
using SIP_Recorder;
using System.Net;
using BradaTro.Serialization;
using BradaTro.Call;
using System.Net.Sockets;
using BradaTro.Log;
using VRL;

namespace RecItSvc
{
    class MessReceiver
    {
        /// <summary>
        /// Every handler reaches the rest of the service through this router: core for settings,
        /// server, recorder and restart, and messSender for replies.
        /// </summary>
        private MessAndEventRouter mRouter;
        /// <summary>
        /// Goes between a child's text and its first attribute value on each line that
        /// UpdateBindings writes.
        /// </summary>
        private char separator = ';';

        public MessReceiver(MessAndEventRouter mRouter)
        {
            this.mRouter = mRouter;
        }

        public void ReceiveMess(string rvdMess)
        {

        }

        /// <summary>
        /// The checks are independent ifs, so a document carrying several tags triggers several
        /// actions in the order below. Apart from the synchronization data, a tag counts as present
        /// whenever FindNode returns non-null.
        /// </summary>
        public void ReceiveMess(XmlDocument doc, ConnectionInfo connection)
        {
            // The whole incoming XML is logged to settingsUpdate.txt before any step runs, so the
            // request is recorded even when a later step returns early.
            BradaTro.Log.LogUtils.WriteLog("Got new xmlDocument!", "\r\n" + doc.OuterXml, true, "settingsUpdate.txt");

            // Any value other than exactly CLOSE is passed on and logged as the remote endpoint
            // text. CLOSE takes the else branch, which passes channel -1.
            string setupUdpConnectionState = MessAndEventRouter.FindNode(doc, "SETUP_UDP_CONNECTION");
            if (setupUdpConnectionState != null)
            {
                if (setupUdpConnectionState != "CLOSE")
                {
                    // If REQUIRED_CHN is missing, no UDP setup happens at all, because the whole
                    // setup sits inside its null check.
                    int reqCh = -1;
                    string reqChannel = MessAndEventRouter.FindNode(doc, "REQUIRED_CHN");
                    if (reqChannel != null)
                    {
                        try
                        {
                            // Convert.ToInt16 accepts only -32768 to 32767, so "abc" or "40000"
                            // throws. The error is logged and the method returns, which also skips
                            // every later tag in the same document.
                            reqCh = Convert.ToInt16(reqChannel);
                        }
                        catch (Exception ex)
                        {
                            LogUtils.WriteErrLog(ex, "Incorrect requested channel!!! : " + reqChannel, mRouter.core.settings);
                            return;
                        }
                      
                        // Finds the registered user whose connection name matches the sender and
                        // passes its position i in registeredUserList. Only the first match is
                        // used; with no match nothing is set up or logged.
                        for (int i = 0; i < RegUserList.registeredUserList.Count; i++)
                        {
                            if (RegUserList.registeredUserList[i].Connection.Name == connection.Name)
                            {
                                mRouter.core.SetUpUdpClient(setupUdpConnectionState, reqCh, mRouter.core.settings, connection, i);
                                LogUtils.WriteLog("UDP Connection: ", "Client " + connection.Name + " requested UDP connection. Remote EndPoint: " + setupUdpConnectionState + "\r\nRequested Channel: " + reqChannel, mRouter.core.settings);
                                TcpConsole.WriteLine("\r\n" + new string('!', 60) + "Client " + connection.Name + " requested UDP connection. Remote EndPoint: " + setupUdpConnectionState + "\r\nRequested Channel: " + reqChannel + "\r\n" + new string('!', 60));
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Closing uses the same lookup by connection name, and SetUpUdpClient receives
                    // the state text CLOSE itself.
                    for (int i = 0; i < RegUserList.registeredUserList.Count; i++)
                    {
                        if (RegUserList.registeredUserList[i].Connection.Name == connection.Name)
                        {
                            mRouter.core.SetUpUdpClient(setupUdpConnectionState, -1, mRouter.core.settings, connection, i);
                            break;
                        }
                    }
                }
            }

            // ACTIVATE_KEY only has to be present. The key text comes from REGISTRATION_KEY and is
            // passed unchanged, null if that tag is absent.
            string activateState = MessAndEventRouter.FindNode(doc, "ACTIVATE_KEY");
            if (activateState != null)
            {
                string key = MessAndEventRouter.FindNode(doc, "REGISTRATION_KEY");
                LogUtils.WriteLog("Activation: ", "Client " + connection.Name + " requested Key Activation. Remote EndPoint: " + connection.rEndPoint.ToString() + "\r\nRegistration Key: " + key, mRouter.core.settings);
                mRouter.ActivateKey(key, connection);
            }

            // A status request first sends an Information message with a null connection, which
            // MessSender sends without a receiver name. It then asks the router for the caller's
            // license state.
            string requestState = MessAndEventRouter.FindNode(doc, "ACTIVATE_KEY_STATE_REQUEST");
            if (requestState != null)
            {
                LogUtils.WriteLog("Activation: ", "Client " + connection.Name + " requested Key Activation Status. Remote EndPoint: " + connection.rEndPoint.ToString(), mRouter.core.settings);
                mRouter.messSender.SendMess(true, null, new string[] { "Information" },
                     new string[] { "License Check Requested From: " + connection.rEndPoint.ToString() + " at " + DateTime.Now.ToString() }, null, null);
                mRouter.GetLicenseState(connection);

            }


            // NEW_SETTINGS replaces the full settings, while USERS_SETTINGS below copies only
            // fields that need no restart. Both read their payload from B64VALUE.
            string setOptionsState = MessAndEventRouter.FindNode(doc, "NEW_SETTINGS");
            if (setOptionsState != null)
                SetOptions(mRouter.core.settings, doc, connection);


            string hasUserOptions = MessAndEventRouter.FindNode(doc, "USERS_SETTINGS");
            if (hasUserOptions != null)
                SetNonRestartOptions(mRouter.core.settings, doc, connection);

            // IPPHONES and TRUNKS each rewrite a bindings file from the document's top-level
            // children.
            string updBindingsIPPhonesState = MessAndEventRouter.FindNode(doc, "IPPHONES");
            if (updBindingsIPPhonesState != null)
            {
                UpdateBindings(doc, Core.ipPhponesFileName);
            }

            string updBindingsTrunksState = MessAndEventRouter.FindNode(doc, "TRUNKS");
            if (updBindingsTrunksState != null)
            {
                UpdateBindings(doc, Core.trunksFileName);
                // newSettingsCorrect holds the result of the last SetOptions or
                // SetNonRestartOptions run, from this message or an earlier one. A failed
                // SetOptions therefore blocks this ready-to-restart notice.
                if (mRouter.core.newSettingsCorrect)
                    mRouter.SendReadyToRestart(connection);
            }


            string updReloadLists = MessAndEventRouter.FindNode(doc, "RELOAD_LISTS");
            if (updReloadLists != null)
            {
                // Runs before the FILTER, BL and WL steps below when several of these tags arrive
                // in one message.
                SipFilters.ReloadLists();
            }

            // The name passed here also decides which value tag UpdateFilter reads.
            string updFilterState = MessAndEventRouter.FindNode(doc, "FILTER");
            if (updFilterState != null)
            {
                UpdateFilter(doc, "flt.txt");
            }

            string updBLState = MessAndEventRouter.FindNode(doc, "BL");
            if (updBLState != null)
            {
                UpdateFilter(doc, "bl.txt");
            }

            string updWLState = MessAndEventRouter.FindNode(doc, "WL");
            if (updWLState != null)
            {
                UpdateFilter(doc, "wl.txt");
            }
       

            string restartNowState = MessAndEventRouter.FindNode(doc, "RESTARTNOW");
            // A restart needs the exact value compared here, not just the tag's presence, and the
            // last settings update must have succeeded.
            if (restartNowState == "WONTRATSER")
            {
                if (mRouter.core.newSettingsCorrect)
                    mRouter.core.RestartNow(connection);
            }
            

            // Send failures are caught and only printed to the TCP console, so the remaining steps
            // of this message still run.
            string needSettings = MessAndEventRouter.FindNode(doc, "NEED_SETTINGS");
            if (needSettings != null)
            {
                TcpConsole.WriteLine("Settings request received.");
                try
                {
                    mRouter.SendSettings(connection, true, null);
                }
                catch (Exception ex)
                {
                    TcpConsole.WriteLine("Settings send error.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                }
            }

            // An absent or empty CALL_SYNCHRO_DATA sends the message to the else branch, which
            // treats it as a command request.
            string syncDataMess = MessAndEventRouter.FindNode(doc, "CALL_SYNCHRO_DATA");
            if (!String.IsNullOrEmpty(syncDataMess))
            {

                // The placeholder is replaced through the ref parameter. The cast below throws if
                // the result is not a RecitSynchroData, and nothing in this method catches it.
                object tempSynchroData = new object();
                BinaryObjectSerialization.Deserialization(syncDataMess, ref tempSynchroData);
                RecitSynchroData synchroData = (RecitSynchroData)tempSynchroData;
                TcpConsole.WriteLine("\r\nSynchroData Parent Call Nr " + synchroData.ParentCallNr.ToString() + "\r\nProtocol: "+synchroData.Protocol+"\r\n");

                // syncDataMess is reused to hold the LOCAL_CALLS_DISABLED text. Missing or empty
                // means false; otherwise Convert.ToBoolean accepts only true or false in any
                // letter case, so "True" gives true and "yes" throws.
                syncDataMess = MessAndEventRouter.FindNode(doc, "LOCAL_CALLS_DISABLED");
                string toCommand = MessAndEventRouter.FindNode(doc, "TO_COMMAND");
                TcpConsole.WriteLine("\r\nSynchroData Local Calls Disabled = " + syncDataMess+"\r\n");
                

                // With no recorder, the synchronization data is only printed and not applied.
                if (mRouter.core.recorder != null)
                {
                    mRouter.core.recorder.SynchronizeCallWithBralerio(synchroData, !String.IsNullOrEmpty(syncDataMess) ? Convert.ToBoolean(syncDataMess) : false, toCommand);
                }
                    
            }
            else
            {
                // TO_COMMAND is printed, but only S64Request is acted on, and only when AudioFile
                // is non-empty.
                string toCommand = MessAndEventRouter.FindNode(doc, "TO_COMMAND");
                TcpConsole.WriteLine("Received request: " + toCommand);

                if (!String.IsNullOrEmpty(toCommand) && toCommand == "S64Request")
                {
                    string audioFile = MessAndEventRouter.FindNode(doc, "AudioFile");
                    if (!String.IsNullOrEmpty(audioFile))
                    {
                        // The path is the folder part of records_path plus the name and .wav; for
                        // example, records_path C:\Rec\x with AudioFile a1 gives C:\Rec\a1.wav.
                        // The reply arrives later through the handler passed here.
                        S64Factory s64Factory = new S64Factory(Path.GetDirectoryName(mRouter.core.settings.records_path)+"\\"+audioFile+".wav", connection, new S64IsReadyHandler(S64Factory_EventS64IsReady));
                    }
                }
            }
        }

        /// <summary>
        /// Removes itself from the factory's event first, so it is not called again for that
        /// factory. An empty result sends nothing; otherwise the reply goes only to the requesting
        /// connection, with its name, the file name and the encoded data as the three element
        /// values.
        /// </summary>
        void S64Factory_EventS64IsReady(string fileName, string s64, ConnectionInfo connection, S64Factory s64Factory)
        {
            s64Factory.EventS64IsReady -= S64Factory_EventS64IsReady;
            if (!String.IsNullOrEmpty(s64))
                mRouter.messSender.SendMess(true, connection, new string[] { "S64Reply", "AudioFile", "AudioFileValue" }, new string[] { connection.Name, fileName, s64 }, null, null);
            else
                return;
        }

        /// <summary>
        /// Applies a complete new settings object. If records_path is not an existing file or
        /// rec_log_path is not an existing folder, it sets newSettingsCorrect to false, reports
        /// through SendSettings with an error text and returns without changing the running
        /// settings. On success it saves receivedSettings.xml, installs the object in core and
        /// Recorder, derives the log paths, saves settings.xml and sets the flag to true.
        /// </summary>
        public void SetOptions(RecSettings settings, XmlDocument doc, ConnectionInfo connection)
        {
            BradaTro.Log.LogUtils.WriteLog("Got new settings!", "start settings update...", true, "settingsUpdate.txt");

            // Starts from a default RecSettings, so a missing or empty B64VALUE means default
            // values are checked and, if they pass, applied.
            RecSettings newSettings = new RecSettings();
            string settings64 = MessAndEventRouter.FindNode(doc, "B64VALUE");
            if (!string.IsNullOrEmpty(settings64))
            {
                object newSett = new object();
                BinaryObjectSerialization.Deserialization(settings64, ref newSett);
                newSettings = (RecSettings)newSett;
            }

            if (!File.Exists(newSettings.records_path))
            {
                BradaTro.Log.LogUtils.WriteLog("New settings are incorrect!", "File " + newSettings.records_path + " doesn't exist.", true, "settingsUpdate.txt");
                mRouter.core.newSettingsCorrect = false;
                mRouter.SendSettings(connection, false, "File " + newSettings.records_path + " doesn't exist at server " + mRouter.core.settings.serverNetName.ToUpper());
                return;
            }
            if (!Directory.Exists(newSettings.rec_log_path))
            {
                BradaTro.Log.LogUtils.WriteLog("New settings are incorrect!", "Folder " + newSettings.rec_log_path + " doesn't exist.", true, "settingsUpdate.txt");
                mRouter.core.newSettingsCorrect = false;
                mRouter.SendSettings(connection, false, "Folder " + newSettings.rec_log_path + " doesn't exist at server " + mRouter.core.settings.serverNetName.ToUpper());
                return;
            }

            // receivedSettings.xml keeps the values as received, before the log paths are derived;
            // settings.xml below holds the applied result.
            using (CfgManager cMan = new CfgManager("receivedSettings.xml"))
            {
                cMan.SerializeSettings(newSettings, "receivedSettings.xml");
            }
            mRouter.core.settings = Recorder.settings = newSettings;
            // Both log paths are rebuilt from rec_log_path, replacing whatever the received object
            // carried; D:\Logs gives D:\Logs\log.txt and D:\Logs\errors.txt.
            mRouter.core.settings.appLogFile = mRouter.core.settings.rec_log_path + "\\log.txt";
            mRouter.core.settings.errorLogFile = mRouter.core.settings.rec_log_path + "\\errors.txt";

            using (CfgManager cMan = new CfgManager("settings.xml"))
            {
                cMan.SerializeSettings(mRouter.core.settings, "settings.xml");
            }
            mRouter.core.newSettingsCorrect = true;

            BradaTro.Log.LogUtils.WriteLog("Got new settings!", "finished settings update.", true, "settingsUpdate.txt");
        }

        /// <summary>
        /// Setting users options, that dont require restart.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="doc"></param>
        /// <param name="connection"></param>
        public void SetNonRestartOptions(RecSettings settings, XmlDocument doc, ConnectionInfo connection)
        {
            // As in SetOptions, a missing B64VALUE leaves default values, and those defaults then
            // overwrite the fields below.
            RecSettings newSettings = new RecSettings();
            string settings64 = MessAndEventRouter.FindNode(doc, "B64VALUE");
            if (!string.IsNullOrEmpty(settings64))
            {
                object newSett = new object();
                BinaryObjectSerialization.Deserialization(settings64, ref newSett);
                newSettings = (RecSettings)newSett;
            }

            // Only the mail, telemetry and minimum call duration fields are copied into the
            // running settings; every other field keeps its current value.
            mRouter.core.settings.smtpFrom = newSettings.smtpFrom;
            mRouter.core.settings.smtpPassword = newSettings.smtpPassword;
            mRouter.core.settings.smtpPort = newSettings.smtpPort;
            mRouter.core.settings.smtpServer = newSettings.smtpServer;
            mRouter.core.settings.sendEmailErrorNotifications = newSettings.sendEmailErrorNotifications;
            mRouter.core.settings.sendEmailRecordNotifications = newSettings.sendEmailRecordNotifications;
            mRouter.core.settings.enableTelemetry = newSettings.enableTelemetry;
            mRouter.core.settings.minimumCallDuration = newSettings.minimumCallDuration;

            // The list is emptied and refilled from the received one, so users absent from the new
            // list are dropped and the order follows the received list.
            mRouter.core.settings.usersMailList.Clear();
            foreach (User user in newSettings.usersMailList)
            {
                mRouter.core.settings.usersMailList.Add(user);
            }

            using (CfgManager cMan = new CfgManager("settings.xml"))
            {
                cMan.SerializeSettings(mRouter.core.settings, "settings.xml");
            }
            // Set to true without any checks, which also replaces a false left by an earlier
            // failed SetOptions.
            mRouter.core.newSettingsCorrect = true;
        }

        /// <summary>
        /// Обновляет файл! По тегу файла, который нужно изменить.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="fileName"></param>
        public void UpdateBindings(XmlDocument doc, string fileName)
        {
            // Any failure, such as a child with no attributes, is caught and only logged, which
            // can leave the file partly written.
            try
            {
                BradaTro.Log.LogUtils.WriteLog("Got new bindings!", fileName + " file update starts...", true, "settingsUpdate.txt");
                // append false overwrites the file. The name is relative, so it resolves against
                // the process's current directory.
                using (StreamWriter sw = new StreamWriter(fileName, false))
                {
                    foreach (XmlNode ipPhoneNode in doc.DocumentElement.ChildNodes)
                    { 
                        // Children whose text is NEWFILE are skipped. Every other child becomes
                        // one line; a child with text 101 and first attribute value 200 writes
                        // 101;200.
                        if(ipPhoneNode.InnerText != "NEWFILE")
                        {
                            sw.WriteLine(ipPhoneNode.InnerText + separator.ToString() + ipPhoneNode.Attributes[0].InnerText);
                        }
                    }
                }

                BradaTro.Log.LogUtils.WriteLog("Got new  bindings!", fileName + " file update finished.", true, "settingsUpdate.txt");
            }
            catch (Exception)
            {
                BradaTro.Log.LogUtils.WriteLog("Got new  bindings!", fileName + " file update failed.", true, "settingsUpdate.txt");
            }

        }

        /// <summary>
        /// fileName both selects the value tag and names the file in the application base folder.
        /// An unknown name does nothing, and a missing value tag leaves the existing file
        /// untouched; otherwise the file is overwritten with the value as a single line.
        /// </summary>
        public void UpdateFilter(XmlDocument doc, string fileName)
        {
            string filterTernStr = string.Empty;
            switch (fileName)
            {
                case "flt.txt":
                    filterTernStr = MessAndEventRouter.FindNode(doc, "FILTER_VALUE");
                    if (filterTernStr == null) break;
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flt.txt")))
                    {
                        sw.WriteLine(filterTernStr);
                    }
                    break;
                case "bl.txt":
                    filterTernStr = MessAndEventRouter.FindNode(doc, "BL_VALUE");
                    if (filterTernStr == null) break;
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bl.txt")))
                    {
                        sw.WriteLine(filterTernStr);
                    }
                    break;
                case "wl.txt":
                    filterTernStr = MessAndEventRouter.FindNode(doc, "WL_VALUE");
                    if (filterTernStr == null) break;
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wl.txt")))
                    {
                        sw.WriteLine(filterTernStr);
                    }
                    break;

            }
        }

    }
}
