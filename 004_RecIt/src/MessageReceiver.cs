/*
 * Reads XML messages that arrive on a TCP socket, decides what each one is by the elements it
 * contains, and updates the main form and the RecRunining state to match. ProcessMessage is the
 * entry point. It first reacts to a SERVERCLOSED text and answers any PLSLOGIN challenge. It then
 * parses the message and checks for status, information, error, event, licence, activation,
 * settings, bindings and restart elements in a fixed order, and many of these checks end
 * processing. Messages that pass all the checks are read as call details and forwarded to
 * recRun.Recorder_EvtNewCallDetails. FindNode does most element lookups, SetOptions saves server
 * settings to currentserversettings.xml, UpdateBindings rewrites binding files, and results reach
 * other screens through the events at the end.
 */
using BradaTro.Serialization;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using BradaTro.TCP;
using BradaTro.TCP.TcpConsole;
using System.Xml;
using BradaTro.Utilits;
using ControlsDic;
using SIP_Recorder;
using RecIt.Properties;


namespace RecIt
{
    /// <summary>
    /// Class for receive message. Process and complete appropriate actions.
    /// </summary>
    public class MessageReceiver
    {
        /// <summary>
        /// The main form whose controls, settings and sub-screens (recSettUI, usersUI) this
        /// receiver updates. Changes to its controls are made inside mf.Invoke or after an
        /// InvokeRequired check.
        /// </summary>
        MainForm mf;
        /// <summary>
        /// Shared connection state that this receiver writes to: log text through InvokeRTBX,
        /// licensedChannels, the connection name, and the parsed call details.
        /// </summary>
        RecRunining recRun;
        public MessageReceiver(MainForm mf, RecRunining recRun)
        {
            this.mf = mf;
            this.recRun = recRun;
        }
        /// <summary>
        /// Function process received messages.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="rvdMess"></param>
        /// <param name="errorMess"></param>
        /// <param name="error"></param>
        public void ProcessMessage(Socket socket, string rvdMess, string errorMess, bool error)
        {
            // A null message is ignored. An empty or non-XML one fails LoadXml below;
            // CheckLoginRequest shows the error text and the catch at the end logs it.
            if (rvdMess == null)
                return;

            #region check if message contains SERVERCLOSED

            // This is a plain substring test on the raw text, run before any XML parsing, so it
            // also works on text that is not well-formed. Processing does not stop here; the same
            // text still goes through every step below.
            if (rvdMess.Contains("SERVERCLOSED"))
            {
                mf.Invoke((Action)(() =>
                {
                    recRun.TcpCancellation(rvdMess);
                }));
            }

            #endregion

            // Parses the message separately and, if it is a PLSLOGIN challenge, sends the reply at
            // once. The parse below does not depend on it.
            CheckLoginRequest(socket, rvdMess);

            string stateOrError = "";
            XmlDocument Doc = new XmlDocument();
            try
            {
                Doc.LoadXml(rvdMess);

                // Each lookup returns the inner text of the first matching element anywhere in the
                // document, or null. ConnectionState, Information, RecorderError and Event are
                // written to the log box and end processing, so a message carrying several of them
                // is handled only for the first in this order.
                stateOrError = FindNode(Doc, "ConnectionState", null, null, null, null, null);
                if (stateOrError != null) { recRun.InvokeRTBX(stateOrError); return; }

                stateOrError = FindNode(Doc, "Information", null, null, null, null, null);
                if (stateOrError != null)
                {
                    recRun.InvokeRTBX(stateOrError);

                    // Information text with this prefix triggers a reload. The bindings files next
                    // to currentserversettings.xml are set up, each settings panel shows its
                    // values again, and the title and connection icon switch to the online state
                    // with the server ip in the tooltip.
                    if (stateOrError.StartsWith("MNT Mirrored = "))
                    {
                        if (mf.recSettUI != null)
                        {
                            mf.recSettUI.SetupBindingsFiles(AppDomain.CurrentDomain.BaseDirectory + "\\currentserversettings.xml");

                            mf.Invoke((Action)(() =>
                            {
                                mf.recSettUI.voipRecorderUI.ReflectSettingsToScreen();
                                mf.recSettUI.voipRecorderUI.mgcpControl.ReflectSettingsToScreen();
                                mf.recSettUI.voipRecorderUI.trunkControl.ReflectSettingsToScreen();
                                if (mf.usersUI != null)
                                {
                                    mf.usersUI.UpdateWithNewSettings();
                                }
                            }));
                        }

                        mf.Invoke((Action)(() =>
                        {
                            mf.Text = "RecIt CURRENT SERVER SETTINGS(currentserversettings.xml)";
                            
                            mf.pboxConnection.Image = Resources.network_status_icon;
                            mf.pboxToolTip.SetToolTip(mf.pboxConnection, UseDic.GetText("serverOnLine", mf.laDic.c_dic) + ": " + recRun.ip);
                        }));
                    }
                    return; 
                }

                stateOrError = FindNode(Doc, "RecorderError", null, null, null, null, null);
                if (stateOrError != null) { recRun.InvokeRTBX(stateOrError); return; }

                stateOrError = FindNode(Doc, "Event", null, null, null, null, null);
                if (stateOrError != null) { recRun.InvokeRTBX(stateOrError); return; }

                stateOrError = FindNode(Doc, "LICENSE_CHANGED", null, null, null, null, null);
                // The element's text is logged as the date and time. Processing continues, so the
                // same message may still carry an activation ack or settings.
                if (stateOrError != null) recRun.InvokeRTBX("\r\nLICENSE HAS BEEN CHANGED!!! DateTime: " + stateOrError + "\r\n");

                #region try processing activation state ack

                // The ack value is a '?'-separated string. Its start selects one of the licence
                // branches below.
                stateOrError = FindNode(Doc, "ACTIVATION_STATE_ACK", null, null, null, null, null);

                if (stateOrError != null)
                {
                    string activationResult = string.Empty;

                    // Any ack re-enables activation and the apply/get server buttons. Both paths
                    // do the same work; InvokeRequired only decides whether that work must be
                    // marshalled to the UI thread.
                    if (mf.InvokeRequired)
                    {
                        mf.Invoke((Action)(() =>
                        {
                            mf.helpStripMenuActivationItem.Enabled = true;

                            if (mf.recSettUI != null)
                            {
                                mf.recSettUI.applyToServerStripButton.Enabled = true;
                                mf.recSettUI.getFromServerToolStripButton.Enabled = true;
                            }

                            if (mf.usersUI != null)
                            {
                                mf.usersUI.applyToServerStripButton.Enabled = true;
                            }
                        }));
                    }
                    else
                    {
                        mf.helpStripMenuActivationItem.Enabled = true;

                        if (mf.recSettUI != null)
                        {
                            mf.recSettUI.applyToServerStripButton.Enabled = true;
                            mf.recSettUI.getFromServerToolStripButton.Enabled = true;
                        }

                        if (mf.usersUI != null)
                        {
                            mf.usersUI.applyToServerStripButton.Enabled = true;
                        }
                    }

                    #region return result

                    // A three-part value is first tried as a direct result. Example: 'X?Y?true'
                    // parses the third part as a boolean, raises the activation event with
                    // ('X','Y',true) and returns. 'X?Y?42' fails as a boolean but succeeds as a
                    // number, so activationResult becomes '42', the event is raised with true, and
                    // control falls through to the prefix branches. A third part that is neither
                    // ends processing silently.
                    if (stateOrError.Split('?').Length == 3)
                    {
                        try
                        {
                            // This call is only a test: a non-boolean third part throws here and
                            // moves control to the numeric attempt.
                            Convert.ToBoolean(stateOrError.Split('?')[2]);
                            On_EvtUpdateActivationForm(
                                stateOrError.Split('?')[0],
                                stateOrError.Split('?')[1],
                                Convert.ToBoolean(stateOrError.Split('?')[2]));
                            return;
                        }
                        catch
                        {
                            try
                            {
                                // activationResult is filled only on this path, so for other value
                                // shapes the prefix branches print an empty records count.
                                activationResult = Convert.ToInt64(stateOrError.Split('?')[2]).ToString();
                                On_EvtUpdateActivationForm(
                                    stateOrError.Split('?')[0],
                                    stateOrError.Split('?')[1],
                                    true);
                            }
                            catch
                            {
                                return;
                            }
                        }
                    }

                    

                    // For an unlicensed ack the channel grid is cut to 4 rows, matching the logged
                    // text. This branch reads the second '?' part, so a value without '?' throws,
                    // and the outer catch only logs it.
                    if (stateOrError.StartsWith("NOT"))
                    {
                        recRun.InvokeRTBX("Not Licensed!" + "\r\n" + "Only 30-ty seconds record available." + "\r\n" + "Number of channels = 4.");

                        if (mf.InvokeRequired)
                        {
                            mf.Invoke((Action)(() =>
                            {
                                recRun.RemoveDgvRows(4);
                            }));
                        }
                        else recRun.RemoveDgvRows(4);

                        On_EvtUpdateActivationForm(
                            stateOrError.Split('?')[0],
                            stateOrError.Split('?')[1],
                            false);

                        return;
                    }

                    // USB, UNLIMITED and TRIAL trim the grid to the channel count read from the
                    // Recorder-Channels element. Only this branch checks whether that element is
                    // missing, and when it is, it does nothing beyond the button re-enable above.
                    if (stateOrError.StartsWith("USB"))
                    {
                        LicenseParser parser = new LicenseParser(Doc, mf);
                        XmlNode channelsNode = Doc.DocumentElement.SelectSingleNode("//Recorder-Channels");

                        if (channelsNode != null)
                        {
                            // Convert.ToInt16 throws on a count that is not numeric or is above
                            // 32767, and the outer catch then abandons the message.
                            recRun.licensedChannels = Convert.ToInt16(channelsNode.InnerText);

                            recRun.InvokeRTBX(
                                "Licensed! USB HASP USED." + "\r\n" +
                                "Number of channels: " + channelsNode.InnerText + "\r\n" +
                                "Records in DB: " + activationResult);

                            // Here the activation event is raised inside the UI-thread call,
                            // together with the row trim.
                            if (mf.InvokeRequired)
                            {
                                mf.Invoke((Action)(() =>
                                {
                                    On_EvtUpdateActivationForm(
                                        stateOrError.Split('?')[0],
                                        "",
                                        true);
                                    recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));
                                }));
                            }
                            else
                            {
                                On_EvtUpdateActivationForm(
                                    stateOrError.Split('?')[0],
                                    "",
                                    true);
                                recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));
                            }
                        }
                        return;
                    }

                    if (stateOrError.StartsWith("UNLIMITED"))
                    {
                        LicenseParser parser = new LicenseParser(Doc, mf);
                        XmlNode channelsNode = Doc.DocumentElement.SelectSingleNode("//Recorder-Channels");
                        recRun.licensedChannels = Convert.ToInt16(channelsNode.InnerText);

                        recRun.InvokeRTBX(
                                "Licensed! " + stateOrError.Split('?')[0] + "\r\n" +
                                "Number of channels: " + channelsNode.InnerText + "\r\n" +
                                "Records in DB: " + activationResult);

                        if (mf.InvokeRequired)
                        {
                            mf.Invoke((Action)(() =>
                            {
                                recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));
                            }));
                        }
                        else recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));

                        On_EvtUpdateActivationForm(
                                stateOrError.Split('?')[0],
                                "",
                                true);

                        return;
                    }

                    // This test must come before the TRIAL test below, because 'TRIAL EX' also
                    // starts with 'TRIAL' and would otherwise be treated as an active trial.
                    if (stateOrError.StartsWith("TRIAL EX"))
                    {
                        LicenseParser parser = new LicenseParser(Doc, mf);
                        XmlNode channelsNode = Doc.DocumentElement.SelectSingleNode("//Recorder-Channels");
                        recRun.licensedChannels = Convert.ToInt16(channelsNode.InnerText);


                        recRun.InvokeRTBX(
                                "License Expired. " + stateOrError.Split('?')[0] + "\r\n" +
                                "Number of channels: " + channelsNode.InnerText + "\r\n" +
                                "Records in DB: " + activationResult);

                        if (mf.InvokeRequired)
                        {
                            mf.Invoke((Action)(() =>
                            {
                                // An expired trial falls back to 4 rows, like the unlicensed case,
                                // while licensedChannels still takes the count from the message.
                                recRun.RemoveDgvRows(4);
                            }));
                        }
                        else recRun.RemoveDgvRows(4);

                        On_EvtUpdateActivationForm(
                                stateOrError.Split('?')[0],
                                "",
                                false);

                        return;
                    }

                    // Unlike the USB, UNLIMITED and expired-trial branches, this one leaves
                    // licensedChannels unchanged and only trims the grid to the message's count.
                    if (stateOrError.StartsWith("TRIAL"))
                    {
                        LicenseParser parser = new LicenseParser(Doc, mf);
                        XmlNode channelsNode = Doc.DocumentElement.SelectSingleNode("//Recorder-Channels");

                        recRun.InvokeRTBX(
                                "Licensed! " + stateOrError.Split('?')[0] + "\r\n" +
                                "Number of channels: " + channelsNode.InnerText + "\r\n" +
                                "Records in DB: " + activationResult);

                        if (mf.InvokeRequired)
                        {
                            mf.Invoke((Action)(() =>
                            {
                                recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));
                            }));
                        }
                        else recRun.RemoveDgvRows(Convert.ToInt16(channelsNode.InnerText));

                        On_EvtUpdateActivationForm(
                                stateOrError.Split('?')[0],
                                "",
                                true);

                        return;
                    }

                    #endregion
                }
                #endregion

                string svrSettName = null;
                // SERVER_SETTINGS holds the name the server gives this connection. It is stored,
                // and the settings in the same message are saved as correct. Processing continues
                // afterwards.
                svrSettName = FindNode(Doc, "SERVER_SETTINGS", null, null, null, null, null);
                if (svrSettName != null)
                {
                    recRun.myConnectionNameAtServer = svrSettName;

                    SetOptions(mf.settings, Doc, true);
                }

                //Wrong settings have been sent.
                string wrongSettings = null;
                // For rejected settings, the server's actual settings are saved and the error is
                // raised to the settings screen. Its handler is attached only while the event has
                // no subscriber, so repeated errors do not attach it again.
                wrongSettings = FindNode(Doc, "NEW_SERVER_SETTINGS_INCORRECT", null, null, null, null, null);
                if (wrongSettings != null)
                {
                    //Actual settings from the Server
                    SetOptions(mf.settings, Doc, false);

                    if (mf.recSettUI != null)
                    {
                        if (EvtErrorNotification == null)
                            EvtErrorNotification += new ErrorNotification(mf.recSettUI.EvtErrorNotificationReceived);
                    }

                    On_EvtErrorNotification(mf, wrongSettings);
                }

                string ipPhones = null;
                // Phone and trunk binding lists each replace their whole file through
                // UpdateBindings. The file names come from static fields on MainForm.
                ipPhones = FindNode(Doc, "SERVER_IPPHONES", null, null, null, null, null);
                if (ipPhones != null)
                {
                    UpdateBindings(Doc, MainForm.ipPhponesFileName);
                }

                string trunks = null;
                trunks = FindNode(Doc, "SERVER_TRUNKS", null, null, null, null, null);
                if (trunks != null)
                {
                    UpdateBindings(Doc, MainForm.trunksFileName);
                }

                //server is ready to restart
                string isReadyToRestart = null;
                // The restart handler is attached to mf.recRun.messReceiver only when this
                // receiver's event has no subscriber. After logging, the notification is raised
                // and processing stops.
                isReadyToRestart = FindNode(Doc, "READY_TO_RESTART", null, null, null, null, null);
                if (isReadyToRestart != null)
                {
                    if (mf.recSettUI != null)
                    {
                        if (EvtRestartReadyNotification == null)
                            mf.recRun.messReceiver.EvtRestartReadyNotification += new RestartReadyNotification(mf.recSettUI.RestartReadyNotyficationReceived);
                    }

                    recRun.InvokeRTBX("New settings are correct. Server is ready to restart.");
                    On_EvtRestartReadyNotification(isReadyToRestart);
                    return;
                }

                // Defaults for any element the message lacks: idle state, channel -1, direction
                // -1, record count -1 and the current local time.
                SipStates state = SipStates.OnCallIdle;
                int chanNo = -1;
                string CallerIP = "";
                string CallerID = "";
                string CalleeIP = "";
                string CalleeID = "";
                string UniqueID = "";
                string AudioFile = "";
                string AudioFileValue = string.Empty;
                int CallDir = -1;
                string DTMFstr = "";
                long recordsQty = -1;
                DateTime ConnectTime = DateTime.Now;

                // Only direct children of the root are read, and a later element with the same
                // name overwrites an earlier one. Every element name, known or not, is echoed to
                // TcpConsole.
                foreach (XmlNode nd in Doc.DocumentElement.ChildNodes)
                {
                    if (nd.NodeType == XmlNodeType.Element)
                    {
                        switch (nd.Name)
                        {
                            case "State":
                                // The service sends the name of any SipStates value.
                                if (Enum.IsDefined(typeof(SipStates), nd.InnerText)) state = (SipStates)Enum.Parse(typeof(SipStates), nd.InnerText);
                                break;
                            case "ChanIndex":
                                // Numeric conversions throw on bad text. That abandons the whole
                                // message, so no call details are forwarded for it.
                                chanNo = Convert.ToInt32(nd.InnerText);
                                break;
                            case "CallerIP":
                                CallerIP = nd.InnerText;
                                break;
                            case "CallerID":
                                CallerID = nd.InnerText;
                                break;
                            case "CalleeIP":
                                CalleeIP = nd.InnerText;
                                break;
                            case "CalleeID":
                                CalleeID = nd.InnerText;
                                break;
                            case "UniqueID":
                                UniqueID = nd.InnerText;
                                break;
                            case "AudioFile":
                                AudioFile = nd.InnerText;
                                break;
                            case "AudioFileValue":
                                AudioFileValue = nd.InnerText;
                                break;
                            case "CallDir":
                                CallDir = Convert.ToInt16(nd.InnerText);
                                break;
                            case "DTMFstr":
                                DTMFstr = nd.InnerText;
                                break;
                            case "recordsQty":
                                recordsQty = Convert.ToInt64(nd.InnerText);
                                break;
                            case "ConnectTime":
                                // The text is taken as a tick count. Example: '0' gives
                                // DateTime.MinValue, and a negative value throws.
                                ConnectTime = new DateTime(Convert.ToInt64(nd.InnerText));
                                break;
                        }
                        TcpConsole.WriteLine("RecIt Message Receiver got message : " + nd.Name);
                    }
                }

                // Every message not stopped above reaches this call, including settings, bindings
                // and ack messages that fell through. So those also produce a call-details update,
                // with default values for any missing elements.
                recRun.Recorder_EvtNewCallDetails(state, chanNo, null,
                               CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, AudioFileValue, CallDir, DTMFstr, recordsQty, ConnectTime);
            }
            catch (Exception e)
            {
                // Any exception from parsing, conversion or a handler ends the message here. Only
                // the stack trace is logged, not the exception text.
                TcpConsole.WriteLine("Error in RecIt Message Receiver." + "\r\n" + e.StackTrace);
            }
        }

        public string FindNode(XmlDocument doc, string NodeName, string NodeAttr, string NodeAttrVal, string SubNodeName, string SubNodeAttr, string SubNodeAttrVal)
        {
            string output = null;
            string find_node = null;
            string find_subnode = null;

            if (NodeAttr != null)
            {
                find_node = "//" + NodeName + "[@" + NodeAttr + " = '" + NodeAttrVal + "']";
            }
            else
            {
                find_node = "//" + NodeName;
            }

            XmlNode nm = doc.DocumentElement.SelectSingleNode(find_node);
            if (nm != null)
            {
                if (SubNodeName != null)
                {
                    if (SubNodeAttr != null)
                    {
                        find_subnode = find_node + "/" + SubNodeName + "[@" + SubNodeAttr + " = '" + SubNodeAttrVal + "']";
                    }
                    else
                    {
                        find_subnode = find_node + "/" + SubNodeName;
                    }

                    XmlNode sn = nm.SelectSingleNode(find_subnode);

                    if (sn != null)
                    {
                        return sn.InnerText;
                    }
                }
                else
                {
                    return nm.InnerText;
                }
            }
            return output;
        }

        /// <summary>
        /// Function for cheking some login request from PLS and correct response writing.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="rvdMess"></param>
        private void CheckLoginRequest(Socket socket, string rvdMess)
        {
            if (rvdMess != null)
            {
                XmlDocument Doc = new XmlDocument();
                try
                {
                    Doc.LoadXml(rvdMess);
                    // Only a message that has both a PLSLOGIN and a Check element gets an answer.
                    // Any other message leaves without sending anything.
                    string plslogin = FindNode(Doc, "PLSLOGIN", null, null, null, null, null);
                    if (plslogin != null)
                    {
                        string check = FindNode(Doc, "Check", null, null, null, null, null);
                        if (check != null)
                        {
                            // The received document is reused: reloading it with an empty root
                            // discards the request before the reply is built.
                            Doc.LoadXml("<message></message>");
                            XmlElement root = Doc.DocumentElement;
                            Doc.AppendChild(root);

                            XmlElement lgn = Doc.CreateElement("LOGIN");
                            lgn.InnerText = "LOGIN";
                            XmlElement check_ans = Doc.CreateElement("Check");
                            XmlElement lgnv = Doc.CreateElement("LOGINVALUE");
                            lgnv.InnerText = "NOTREQUIRED";
                            // The reply check is EnrMD5.Result applied to the received value
                            // negated. Example: Check '15' passes '-15'. A non-integer value
                            // throws, its message goes to the log box, and no reply is sent.
                            check_ans.InnerText = EnrMD5.Result((Convert.ToInt64(check) * -1).ToString());

                            XmlElement clientType = Doc.CreateElement("ClientType"); //201208171448 RecIt Application
                            clientType.InnerText = "RecIt Application";

                            Doc.DocumentElement.AppendChild(lgn);
                            Doc.DocumentElement.AppendChild(check_ans);
                            Doc.DocumentElement.AppendChild(lgnv);
                            Doc.DocumentElement.AppendChild(clientType);

                            // The reply is sent only while a TCP client exists, with its elements
                            // in the order LOGIN, Check, LOGINVALUE, ClientType.
                            if (recRun.tcpClient != null) recRun.tcpClient.Send(Doc.OuterXml, false, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Non-XML messages also end here, so their parse error is shown in the log box
                    // even though ProcessMessage parses them again.
                    recRun.InvokeRTBX(e.Message);
                    return;
                }

            }
        }

        /// <summary>
        /// Function sets all options stored in bound ApplicationSettings to that in settings object.
        /// </summary>
        /// <param name="settings">Settings to which bindings are connected.</param>
        /// <param name="settingsCorrect">Settings are all correct... When passed as "true" functions updates settings, passed as "false" actual settings are the reported ones.</param>
        public void SetOptions(SIP_Recorder.RecSettings settings, XmlDocument doc, bool settingsCorrect)
        {
            // When a B64VALUE element is present, it is deserialized and cast to RecSettings,
            // replacing the object passed in. Without it, the passed settings are saved. A payload
            // of another type makes the cast throw, and the caller's catch logs it.
            RecSettings rSet = new RecSettings();

            string blobSettings = FindNode(doc, "B64VALUE", null, null, null, null, null);
            if (!String.IsNullOrEmpty(blobSettings))
            {
                object o = new object();
                BradaTro.Serialization.BinaryObjectSerialization.Deserialization(blobSettings, ref o);
                rSet = (RecSettings)o;

                settings = rSet;
            }


            // The flag only selects the log text; the settings are saved the same way in both
            // cases.
            recRun.InvokeRTBX(settingsCorrect ? "Actual settings received from server!" : "SETTINGS YOU SENT ARE INCORRECT!");


            // A new CfgManager for currentserversettings.xml replaces mf.cfgMr. The settings
            // record that file's name before being serialized to it, then become the form's
            // current settings, and the connected ip becomes lastServerIP.
            mf.cfgMr = new CfgManager("currentserversettings.xml");
            settings.CurrentSettingsFileName = mf.cfgMr.settings_file;
            mf.cfgMr.SerializeSettings(settings);

            mf.settings = settings;
            mf.lastServerIP = recRun.ip.ToString();

            // The server's phone and trunk bindings that follow belong beside its settings file.
            if (mf.recSettUI != null)
                mf.recSettUI.SetupBindingsFiles(AppDomain.CurrentDomain.BaseDirectory + "\\currentserversettings.xml");
        }

        /// <summary>
        /// update file with bindings from received xml message
        /// </summary>
        /// <param name="doc"></param>
        public void UpdateBindings(XmlDocument doc, string fileName)
        {
            //make new file
            try
            {
                // Opens the file for overwrite, not append, so the old bindings are lost even if
                // writing stops partway. Any error is swallowed below, leaving only the lines
                // already written.
                using (StreamWriter sw = new StreamWriter(fileName, false))
                {
                    foreach (XmlNode nd in doc.DocumentElement.ChildNodes)
                    {
                        // Children whose text is NEWFILE are skipped. Every other child becomes
                        // one line: its text, then recRun.separator, then the text of its first
                        // attribute.
                        if (nd.InnerText != "NEWFILE")
                        {
                            //201104181220 added XmlAttribute
                            sw.WriteLine(nd.InnerText + recRun.separator + nd.Attributes[0].InnerText);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region public events

        /// <summary>
        /// Raised by the activation branches with the ack's first part, its second part or empty
        /// text, and whether the recorder counts as activated.
        /// </summary>
        public event UpdateActivationForm EvtUpdateActivationForm;
        protected virtual void On_EvtUpdateActivationForm(string actState, string activationResult, bool activated)
        {
            if (EvtUpdateActivationForm != null)
                EvtUpdateActivationForm(actState, activationResult, activated);
        }

        /// <summary>
        /// Raised with the READY_TO_RESTART element's text once the server accepts new settings.
        /// </summary>
        public event RestartReadyNotification EvtRestartReadyNotification;
        public void On_EvtRestartReadyNotification(string cause)
        {
            if (EvtRestartReadyNotification != null)
                EvtRestartReadyNotification(cause);
        }

        public event RestartNotification EvtRestartNotification;
        public void On_EvtRestartNotification(MainForm mf, string restartNotification)
        {
            if (EvtRestartNotification != null)
                EvtRestartNotification(mf, restartNotification);
        }

        /// <summary>
        /// Raised with the NEW_SERVER_SETTINGS_INCORRECT text. Each raiser checks for null first,
        /// so raising with no subscribers does nothing.
        /// </summary>
        public event ErrorNotification EvtErrorNotification;
        protected virtual void On_EvtErrorNotification(MainForm mf, string errorNotification)
        {
            if (EvtErrorNotification != null)
                EvtErrorNotification(mf, errorNotification);
        }
        #endregion
    }
}
