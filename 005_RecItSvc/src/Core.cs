/*
 * Runs a call-recording service around a Recorder, using settings handed over by the owning
 * RecItSvc. The constructor brings up a TCP console, a firewall rule, a share check, filter files,
 * a TCP server and its message router, and then the Recorder. Only if the recorder reports it has
 * started does it create the listened-channel list and arm two repeating timers. The five-second
 * timer pushes status to clients and runs planned actions. The minute timer rereads settings.xml,
 * compares licences, deletes expired recordings and sends inactivity mail. While setup runs,
 * settings.rec_log_level is forced to 2, and originLogLevel is put back whenever settings are
 * saved and when setup ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Timers;
using SIP_Recorder;
using BradaTro.UDP;
using BradaTro.Log;
using BradaTro.TCP;
using CommonDataAndTypes;
using BradaTro.TCP.TcpConsole;
using BradaTro.Settings;
using VRL;
using SharpPcap;
using SharpPcap.LibPcap;
using SharpPcap.LibPcap;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RecItSvc
{
    /// <summary>
    /// Holds the recorder, server, router and client-facing state as public members.
    /// MessAndEventRouter and Commander are both constructed with this instance, so they can reach
    /// that state directly.
    /// </summary>
    public class Core : IDisposable
    {
        #region Fields and Properties
        
            #region mEngene
            /// <summary>
            /// Created as the constructor's last step, whether or not the recorder started, and
            /// closed by both Stop and Dispose.
            /// </summary>
            private Commander commander;
            /// <summary>
            /// Not assigned anywhere in this class. SetUpServer resolves it with Dns.GetHostEntry
            /// to get the candidate local addresses.
            /// </summary>
            private string host = string.Empty;
            /// <summary>
            /// Set to true only when SetUpRecorder reports a started recorder during construction,
            /// and false otherwise.
            /// </summary>
            public bool coreInitialized { get; set; }
            public bool newSettingsCorrect { get; set; }
            #endregion
            #region externalTools
            public TcpConsole tcpConsole = null;
            public static string ipPhponesFileName = "ipphones.bns";
            public static string trunksFileName = "trunks.bns";
            #endregion
            #region usefulObjects
            /// <summary>
            /// Minute timer driving timer_Elapsed. It exists only when the recorder started.
            /// </summary>
            System.Timers.Timer timer = null;
            /// <summary>
            /// Five-second timer driving fiveSecond_Elapsed. Like the minute timer, it is created
            /// only after a successful recorder start.
            /// </summary>
            System.Timers.Timer fiveSecond = null;
            public IPAddress ip;
            public AsyncServer server;
            public MessAndEventRouter mRouter;
            public mUDPClient udpClient;
            public CfgManager cfgMnr = null;
            public RecSettings settings;
            public Recorder recorder = null;
            public RecItSvc recItSvc;
            /// <summary>
            /// Channel indexes that at least one registered user listens to, each index held once.
            /// It is created only on a successful recorder start and passed whole to the recorder
            /// on every change.
            /// </summary>
            public List<int> listenedChannelsList;
            public List<string> filters = null;
            public IPEndPoint remoteUdpEndPoint = null;
            /// <summary>
            /// The configured recorder log level, saved before setup forces level 2. It is restored
            /// around each settings save and at the end of the constructor, so settings.xml never
            /// stores the temporary value.
            /// </summary>
            public int originLogLevel = 0;
            /// <summary>
            /// Set by RestartNow before it stops the recorder.
            /// </summary>
            public bool stopMode = false;
            /// <summary>
            /// This and the next two counters are NIC statistics captured at recorder start and
            /// again each time an inactivity notice is built. SetupMailBody reports them as the
            /// values from inactivityPeriod minutes ago.
            /// </summary>
            public uint LastRecievedPackets=0;
            public uint LastDroppedPackets = 0;
            public uint LastInterfaceDroppeddPackets = 0;
            /// <summary>
            /// Thread count of the whole process, refreshed every five seconds.
            /// </summary>
            public static int threadsNumber=0;

            #endregion

        #endregion

        #region Inicialization
            /// <summary>
            /// Setup order matters here. The server must exist before the router that wraps it, the
            /// router gets the recorder only after SetUpRecorder has created it, and the commander
            /// is built last so it sees the finished state.
            /// </summary>
            public Core(RecItSvc recItSvc)
            {
                // Cleared first so that an unshared records folder leaves no earlier share name
                // behind.
                Data.ShareName = string.Empty;
                this.recItSvc = recItSvc;
                settings = new RecSettings();
                settings=recItSvc.mSettings;
                // Captures the configured level before the setup phase overrides it.
                originLogLevel = settings.rec_log_level;
                #region TCP Console
                Ltypes ltypes = new Ltypes();
                // The console uses two ports derived from the numeric server type registered for
                // "RecIt Server": 15000 plus that number, and the next port up. For a type of 3
                // that would be 15003 and 15004.
                tcpConsole = new TcpConsole(settings.SrvIP, 15000 + Ltypes.serverTypes["RecIt Server"], 15000 + Ltypes.serverTypes["RecIt Server"] + 1, String.Empty, string.Empty, settings.logLevel, Ltypes.serverTypes["RecIt Server"], RegistrationData.OutToTcp, RegistrationData.IsService);
                #endregion
                #region Firewall Updates
                // Requests a TCP firewall rule for SrvPort. The object is only kept in a local
                // variable.
                UpdateFirewall upFw = new UpdateFirewall("RecIt Service Remote Connections", "Rule for RecIt Service remote connections", "", settings.SrvPort, TransportType.Tcp);

                #endregion
                #region Check Sharing
                // The share is looked up for the parent folder of records_path, not the path
                // itself. For a records_path of D:\Rec\calls the folder checked is D:\Rec.
                AllSharing share = AllSharing.GetShareByPath(Path.GetDirectoryName(settings.records_path));
                if (share != null)
                {
                    Data.ShareName = share.Name;
                    Data.ThisPC_Name = Dns.GetHostName();
                    TcpConsole.WriteLine("Folder " + Path.GetDirectoryName(settings.records_path) + " is shared as " + Data.ShareName + " at machine " + Data.ThisPC_Name);
                }
                else
                {
                    TcpConsole.WriteLine("Folder " + Path.GetDirectoryName(settings.records_path) + share == null ? " is NOT shared." : "Folder " + Path.GetDirectoryName(settings.records_path) + " is NOT shared.");
                }

                #endregion
                #region Filters

                // Setup logging runs at level 2 from here until the end of the constructor, where
                // originLogLevel is put back.
                settings.rec_log_level = 2;
                SetUpFilters();
                LogUtils.WriteLog("\n" + new string('o', 30) + "\nSTART\n", "Filter, white and black lists files checked.\n", settings);
                // When a share exists, its AccessMask is reported as "Everyone" if it equals the
                // one constant compared here, and printed as a raw number otherwise. The share is
                // dereferenced only on the non-null branch of the conditional.
                LogUtils.WriteLog("Check Sharing: ", "Folder " + Path.GetDirectoryName(settings.records_path) + (share == null ? " is NOT shared." : " is shared as " + Data.ShareName + " at machine " + Data.ThisPC_Name + "\r\nfor accounts " + (share.AccessMask == 2032127 ? "Everyone" : share.AccessMask.ToString())), settings);


                #endregion
                #region Server and Server Router
                // The server is built first because SetUpMessRouter wraps the server instance.
                SetUpServer();
                SetUpMessRouter(server);
                #endregion
                #region Recorder
                // SetUpRecorder returns recorder.Started, so a recorder that was constructed but
                // failed to start leads to the else branch.
                if (SetUpRecorder())
                {
                    LogUtils.WriteLog("Recorder Action: ", "Recorder started.", settings);
                    // The router is handed the recorder only now, because before SetUpRecorder
                    // there is no instance to give it.
                    mRouter.SetUpInstances(recorder, settings);
                    // The minute timer compares vrl.license before and after a fresh read; this
                    // first read gives it the same form (an unactivated licence is kept, not null).
                    recorder.vrl.GetChannelCount();

                    listenedChannelsList = new List<int>();
                    #region Timers
                    LogUtils.WriteLog("Recorder Action: ", "Log Level:" + recorder.vrl.GetLogLevel().ToString(), settings);
                    TcpConsole.WriteLine(DateTime.Now.ToString() + "\r\nRecorder Action: Log Level:" + recorder.vrl.GetLogLevel().ToString());
                    // AutoReset makes both timers repeat. System.Timers.Timer raises Elapsed on
                    // thread-pool threads, so a slow handler can overlap its next run.
                    timer = new System.Timers.Timer(60000);
                    timer.AutoReset = true;
                    timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                    timer.Start();
                    fiveSecond = new System.Timers.Timer(5000);
                    fiveSecond.AutoReset = true;
                    fiveSecond.Elapsed += new ElapsedEventHandler(fiveSecond_Elapsed);
                    fiveSecond.Start();

                    // Baseline NIC counters for the first inactivity report.
                    LastRecievedPackets = recorder.vrl.nic0.Statistics.ReceivedPackets;
                    LastDroppedPackets = recorder.vrl.nic0.Statistics.DroppedPackets;
                    LastInterfaceDroppeddPackets = recorder.vrl.nic0.Statistics.InterfaceDroppedPackets;
                    #endregion
                    coreInitialized = true;
                }
                else
                {
                    LogUtils.WriteLog("Recorder Action: ", "Recorder couldn't start.", settings);
                    System.Threading.Thread.Sleep(200);
                    coreInitialized = false;
                    
                }
                #endregion
                settings.rec_log_level = originLogLevel;
                // Built even when the recorder failed, so the commander is available in either
                // case.
                commander = new Commander(this);
            }


            /// <summary>
            /// The recorder is used here without a null check. That holds because this timer is
            /// only started after the recorder reported it had started.
            /// </summary>
            void fiveSecond_Elapsed(object sender, ElapsedEventArgs e)
            {
                threadsNumber = System.Diagnostics.Process.GetCurrentProcess().Threads.Count;

                // The warning limit is 20 threads plus 10 per SIP channel. With 8 channels the
                // limit is 100, so 101 threads triggers the console warning; it only logs and
                // takes no action.
                if (threadsNumber > 20 + (settings.sip_channels_qty * 10))
                {
                    TcpConsole.WriteLine(DateTime.Now.ToString() + "\r\nThread Number Is Critical : " + threadsNumber.ToString() + "\r\n");
                }
                
                // Pushes three name/value pairs to connected clients every five seconds: record
                // count, locale, and server IP together with the selected NIC.
                mRouter.messSender.SendFromTcpClient(new string[] { "recordsQty", "locale", "IP_Address" }, new string[] { AudioConvertion.GetRecordsQty(settings).ToString(), settings.locale, settings.SrvIP + "\r\nNIC: " + recorder.vrl.selectedNic.ToString() });
                Recorder.planedActions.MakePlannedActions();


                // The window covers seconds 31 to 35 of minutes 20 and 50, five seconds wide,
                // which matches the timer period. The mirroring probe therefore usually runs once
                // per window, about twice an hour.
                if ((DateTime.Now.Minute == 20 || DateTime.Now.Minute == 50) && DateTime.Now.Second > 30 && DateTime.Now.Second < 36)
                {
                    TcpConsole.WriteLine("Probe MNT Mirroring.");
                    recorder.ProbeMNT(settings.pbx, true);
                }

            }
            /// <summary>
            /// Settings are reread from settings.xml in the application base directory on every
            /// tick. Only max_days, inactivityPeriod and sendEmailErrorNotifications come from the
            /// fresh copy; everything else still uses the in-memory settings.
            /// </summary>
            private void timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                #region refresh Settings

                RecSettings onLineSettings;
                using (CfgManager configManager = new CfgManager(AppDomain.CurrentDomain.BaseDirectory + "settings.xml"))
                {
                    configManager.DeserializeSettings();
                    if (configManager.settings != null)
                        onLineSettings = configManager.settings;
                    else
                    {
                        // Falls back to the in-memory settings when deserialization yields
                        // nothing, so the checks below still run.
                        onLineSettings = settings;
                    }
                }
                #endregion
                Ltypes license = new Ltypes();
                #region check license


                // The licence held before the refresh. Comparing it with the licence read
                // afterwards detects activation changes made outside the service.
                Tuple<string, int[], Options[]> currentLicense = recorder.vrl.license;
                // GetChannelCount answers null when not activated but keeps the licence it read in
                // vrl.license, so the fresh licence is read from there, as the stored one is.
                recorder.vrl.GetChannelCount();
                Tuple<string, int[], Options[]> license1 = recorder.vrl.license;

                // On a change, clients get a LICENSE_CHANGED message and a fresh activation state,
                // and both licences are written to the log as text.
                if (!CheckLicsensesEquality(license1, currentLicense))
                {
                    LogUtils.WriteLog("Activation: ", "License has been changed!", settings);
                    if (mRouter != null)
                    {
                        mRouter.messSender.SendMess(true, null, new string[] { "LICENSE_CHANGED" }, new string[] { DateTime.Now.ToString() });
                        mRouter.SendActivationState(null, "?" + AudioConvertion.GetRecordsQty(settings).ToString());
                    }
                    StringBuilder licenseBuild = LicenseToText(currentLicense);
                    LogUtils.WriteLog("Current license:", licenseBuild.ToString(), settings);

                    StringBuilder licenseBuild1 = LicenseToText(license1);
                    LogUtils.WriteLog("Checked license:", licenseBuild1.ToString(), settings);

                }
                #endregion

                #region expired files

                // Runs only during minute 5 of each hour, and a max_days of 0 disables it. Because
                // the timer fires once a minute, this is normally once per hour. With max_days 30,
                // files created before now minus 30 days are removed.
                if (DateTime.Now.Minute == 5 && recorder != null && onLineSettings.max_days != 0)
                {
                    // Deletion runs on its own thread so the timer tick returns at once. Its
                    // exceptions are caught inside the thread, because an unhandled exception on a
                    // plain thread ends the process.
                    Thread thRemovingFiles = new Thread(delegate()
                    {
                        try
                        {

                            int fls = AudioConvertion.RemoveExpiredSoundFiles(DateTime.Now.AddDays(-onLineSettings.max_days), settings);
                            if (fls != 0)
                            {
                                LogUtils.WriteLog("Delete Expired Files created earlier than " + DateTime.Now.AddDays(-onLineSettings.max_days).ToString(), "\r\nNumber of deleted files: " + fls.ToString(), settings);
                                if (mRouter != null)
                                    mRouter.messSender.SendMess(true, null, new string[] { "Information" }, new string[] { "Deleting Expired Files created earlier than " + DateTime.Now.AddDays(-onLineSettings.max_days).ToString() + "\r\nNumber of deleted files: " + fls.ToString() });
                            }
                            TcpConsole.WriteLine(DateTime.Now.ToString() + "\r\nDelete Expired Files created earlier than " + DateTime.Now.AddDays(-onLineSettings.max_days).ToString() + "\r\nNumber of deleted files: " + fls.ToString());
                        }
                        catch (Exception ex)
                        {
                            LogUtils.WriteErrLog(ex, "Removing expired files error: ", settings);
                            TcpConsole.WriteLine(DateTime.Now.ToString() + "\r\nRemoving expired files error: " + ex.Message + "\r\n" + ex.StackTrace);
                        }

                    });
                    thRemovingFiles.Start();
                }

                #endregion

                #region InactivityNotification
                // Fires when no call has been seen for inactivityPeriod minutes. With a value of
                // 60, the first notice goes out after an hour without calls.
                if (DateTime.Now - Recorder.LastCallTimestamp > new TimeSpan(0, onLineSettings.inactivityPeriod, 0))
                {

                    string[] emailAddresses = PopulateEmailAddresses(settings).ToArray();
                    // With no eligible recipients the timestamp is not reset, so this check
                    // repeats on every following tick.
                    if (emailAddresses.Length == 0)
                        return;
                    // The body is composed here, before the counters below are refreshed, so it
                    // compares the previous snapshot with the current statistics.
                    MailArguments mailArg = new MailArguments
                    {

                        emailDestinations = emailAddresses,
                        fromDisplayName = "recit.telemetry@telemetry.example",
                        subj = "RecIt Notification. DateTime: " + DateTime.Now.ToString(),
                        body = "You are subscribed for Recit(VoIP Recorder Software) telemetry notifications.\r\nIn order to unsubscribe refer to support@telemetry.example.\r\n\r\nNOTIFICATION:\r\n" + SetupMailBody(onLineSettings),
                        smtp_local = true
                    };
                    // Resetting the timestamp restarts the inactivity period, so without calls a
                    // notice is built at most once per period.
                    Recorder.LastCallTimestamp = DateTime.Now;

                    // New counter baseline for the next report, taken after the body has already
                    // used the old one.
                    LastRecievedPackets = recorder.vrl.nic0.Statistics.ReceivedPackets;
                    LastDroppedPackets = recorder.vrl.nic0.Statistics.DroppedPackets;
                    LastInterfaceDroppeddPackets = recorder.vrl.nic0.Statistics.InterfaceDroppedPackets;
                    // The timestamp and counters are reset even when sending is switched off, so
                    // only the mail itself is skipped.
                    if (onLineSettings.sendEmailErrorNotifications)
                    {
                        // Constructing the Mailer with the prepared arguments is the whole sending
                        // step here, and it runs on its own thread.
                        Thread thMailSending = new Thread(delegate()
                        {
                            TcpConsole.WriteLine(DateTime.Now.ToString() + "\r\nStart e-mail notifications...");

                            Mailer mailer = new Mailer(mailArg);
                        });
                        thMailSending.Start();
                    }

                }
                #endregion


            }
            /// <summary>
            /// The server type is found by reverse lookup of licence Item2[2] in
            /// Ltypes.serverTypes. After packet counters, duplicates and channel state counts,
            /// every connection slot is listed through GetIndexesArray.
            /// </summary>
            private string SetupMailBody(RecSettings onLineSettings)
            {
                return "Suspicious calls inactivity detected." +
       "\r\nSource: " + settings.serverGuid + "\r\n" + settings.serverNetName + "\r\n" + VRL.VoipRecLib.mCode
      + "\r\n\r\nServer Type: " + Ltypes.serverTypes.FirstOrDefault(x => x.Value == Convert.ToInt16(recorder.vrl.license.Item2[2])).Key
      + "\r\nActivation State: " + recorder.vrl.license.Item1
      + "\r\n\r\nReceived packets at " + onLineSettings.inactivityPeriod.ToString() + " minutes ago:" + LastRecievedPackets.ToString() + "\r\nReceived packets now: " + recorder.vrl.nic0.Statistics.ReceivedPackets.ToString() +
      "\r\nDropped packets at " + onLineSettings.inactivityPeriod.ToString() + " minutes ago:" + LastDroppedPackets.ToString() + "\r\nDropped packets now: " + recorder.vrl.nic0.Statistics.DroppedPackets.ToString() +
      "\r\nInterface Dropped packets at " + onLineSettings.inactivityPeriod.ToString() + " minutes ago:" + LastInterfaceDroppeddPackets.ToString() + "\r\nInterface Dropped packets now: " + recorder.vrl.nic0.Statistics.InterfaceDroppedPackets.ToString() +
      "\r\nDuplicated packets summary: " + VRL.VoipRecLib.duplicatedPackets.ToString() +
            "\r\n\r\nChannels:" +
        "\r\nIdle state: " + GetChannelStates((int)VR2Channel.ChanStatuses.Idle).ToString() +
        "\r\nReset state: " + GetChannelStates((int)VR2Channel.ChanStatuses.Reset).ToString() +
        "\r\nCall Offered state: " + GetChannelStates((int)VR2Channel.ChanStatuses.CallOffered).ToString() +
        "\r\nConnected state: " + GetChannelStates((int)VR2Channel.ChanStatuses.Connected).ToString() +
        "\r\nRecord Started state: " + GetChannelStates((int)VR2Channel.ChanStatuses.RecordStarted).ToString() +
        "\r\nSIP Connections: " + VRL.VoipRecLib.sipConnections.Count.ToString() +
        "\r\nMGCP Connections: " + VRL.VoipRecLib.mgcpConnections.Count.ToString() +
        "\r\n\r\nConections:\r\n" + GetIndexesArray();
            }
            /// <summary>
            /// Collects addresses from users who have notifications on and whose time conditions
            /// accept the current moment. Each such user adds up to three non-empty addresses, and
            /// duplicates are kept: a user with only Email1 and Email3 set contributes two entries.
            /// </summary>
            public static List<string> PopulateEmailAddresses(RecSettings settings)
            {
                List<string> emailAddressList = new List<string>();
                foreach (User user in settings.usersMailList)
                    if (user.GetEmailNotifications)
                    {
                        if (user.CheckTimeConditions(DateTime.Now))
                        {
                            if (!string.IsNullOrEmpty(user.Email1))
                                emailAddressList.Add(user.Email1);
                            if (!string.IsNullOrEmpty(user.Email2))
                                emailAddressList.Add(user.Email2);
                            if (!string.IsNullOrEmpty(user.Email3))
                                emailAddressList.Add(user.Email3);
                        }
                    }
                return emailAddressList;
            }
            /// <summary>
            /// Counts the recorder channels whose ChanStatus equals the given status value.
            /// </summary>
            private int GetChannelStates(int state)
            {
                int count = 0;
                foreach (VR2Channel channel in Recorder.Channels)
                {
                    if (channel.ChanStatus == state)
                        count++;
                }
                return count;
            }
            /// <summary>
            /// Produces one line per slot of connectionsArray, numbered from 0, with the slot's
            /// content as the connection id.
            /// </summary>
            public string GetIndexesArray()
            {
                string result = string.Empty;
                for (int i = 0; i < VRL.VoipRecLib.connectionsArray.connections.Length; i++)
                {
                    result += "Nr: " + i.ToString() + "  connection id: " + VRL.VoipRecLib.connectionsArray.connections[i] + "\r\n";
                }
                return result;
            }
            /// <summary>
            /// Two null licences count as equal, and exactly one null counts as different.
            /// Otherwise the activation strings must match, the int arrays must match element by
            /// element, and the options must match by Equals. The loops walk the lengths of
            /// currentLicense's arrays. Example: "ACT", {10,0,3} against "ACT", {10,0,2} stops at
            /// index 2 and returns false.
            /// </summary>
            private static bool CheckLicsensesEquality(Tuple<string, int[], Options[]> checkedLicense, Tuple<string, int[], Options[]> currentLicense)
            {
                bool isEqual = false;
                if (currentLicense != null && checkedLicense == null || (currentLicense == null && checkedLicense != null))
                {
                    return false;
                }
                else if (currentLicense == null && checkedLicense == null)
                {
                    return true;
                }

                if (currentLicense.Item1 == checkedLicense.Item1)
                {
                    {
                        isEqual = true;
                        for (int i = 0; i < currentLicense.Item2.Length; i++)
                        {
                            if (!(currentLicense.Item2[i] == checkedLicense.Item2[i]))
                            {
                                isEqual=false;
                                break;
                            }
                        }
                        if (isEqual)
                        {
                            for (int i = 0; i < currentLicense.Item3.Length; i++)
                            {
                                if (!(currentLicense.Item3[i].Equals(checkedLicense.Item3[i])))
                                {
                                    isEqual = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                    return isEqual;
            }
            /// <summary>
            /// Item2 is read by position: [0] is the maximum number of clients, [1] is looked up in
            /// Ltypes.trialPeriods and [2] in Ltypes.serverTypes. A value with no match gives a
            /// default pair, so its name prints empty. A null Item2 yields only the wrong-key line.
            /// </summary>
            public StringBuilder LicenseToText(Tuple<string, int[], Options[]> license)
            {
                int[] values = license.Item2;
                StringBuilder result = new StringBuilder("License Main Options:\r\n");
                if (values == null)
                    result.AppendLine("Wrong Registration Key!");
                else
                {
                    result.AppendLine("Activation State: " + license.Item1);
                    result.AppendLine("Server Type: " + Ltypes.serverTypes.FirstOrDefault(x => x.Value == Convert.ToInt16(values[2])).Key).AppendLine("Trial period: " + Ltypes.trialPeriods.FirstOrDefault(x => x.Value == Convert.ToInt16(values[1])).Key).AppendLine("Maximum Clients: " + values[0].ToString());
                    for (int i = 0; i < license.Item3.Length; i++)
                        result.AppendLine(license.Item3[i].name + ": " + license.Item3[i].value.ToString() + (license.Item3[i].trial ? "\tTrial" : null));
                }

                return result;

            }
            /// <summary>
            /// Picks the first IPv4 address of the resolved host that equals SrvIP. If SrvIP is
            /// empty, it takes the first IPv4 address and writes it back into settings. On a match
            /// the settings are saved with the original log level briefly restored, and with no
            /// match it falls back to 127.0.0.1.
            /// </summary>
            private void SetUpServer()
            {
                ip = null;

                try
                {
                    foreach (IPAddress ipAddress in System.Net.Dns.GetHostEntry(host).AddressList)
                    {
                        if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (string.IsNullOrEmpty(settings.SrvIP))
                            {
                                IPHostEntry e = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                                settings.serverNetName = e.HostName;
                                settings.SrvIP = ipAddress.ToString();
                                using (CfgManager manager = new CfgManager("settings.xml"))
                                {
                                    settings.rec_log_level = originLogLevel;
                                    manager.SerializeSettings(settings);
                                    settings.rec_log_level = 2;
                                }
                                ip = ipAddress;
                                break;
                            }
                            else
                                if (settings.SrvIP == ipAddress.ToString())
                                {
                                    IPHostEntry e = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                                    settings.serverNetName = e.HostName;
                                    using (CfgManager manager = new CfgManager("settings.xml"))
                                    {
                                        settings.rec_log_level = originLogLevel;
                                        manager.SerializeSettings(settings);
                                        settings.rec_log_level = 2;
                                    }
                                    ip = ipAddress;
                                    break;
                                }
                        }
                    }
                }
                catch(Exception ex)
                {
                    LogUtils.WriteErrLog(ex, "Server Setup Error: ", settings);
                }
                if (ip == null)
                {
                    Exception ex = new Exception("No macthing to configuration IP addresses.");
                    BradaTro.Log.LogUtils.WriteLog("TCP Server Setup Error", new string('!', 30) + "\r\nNo macthing to any of configurated IP addresses. Set to localhost IP.\r\n" + new string('!', 30), true, settings.appLogFile);
                    ip = IPAddress.Parse("127.0.0.1");
                }
                // The port comes from SrvPort. The third argument, 20, is passed to AsyncServer as
                // it stands.
                server = new AsyncServer(ip.ToString(), Convert.ToInt32(settings.SrvPort), 20);

            }
            public void SetUpUdpClient(string remoteEndPoint, int chanIdx, RecSettings settings, ConnectionInfo connection, int i)
            {
                try
                {
                    if (chanIdx != -1)
                    {
                        IPAddress iPAddress = IPAddress.Parse(remoteEndPoint.Split(':')[0]);
                        int port = Convert.ToInt32(remoteEndPoint.Split(':')[1]);
                        IPEndPoint ipep = new IPEndPoint(iPAddress, port);
                        if (RegUserList.registeredUserList[i].udpClient == null)
                        {
                            RegUserList.registeredUserList[i].udpClient = new mUDPClient();
                            RegUserList.registeredUserList[i].udpEndpoint = ipep;
                            RegUserList.registeredUserList[i].udpClient.listenedChannelIdx = chanIdx;

                            if (!listenedChannelsList.Contains(chanIdx))
                                listenedChannelsList.Add(chanIdx);
                            PublishListenedChnsList(settings);

                            if (RegUserList.registeredUserList[i].udpClient.sender != null)
                                LogUtils.WriteLog("UDP Client Setup: ", "UDP Socket has been set up for client: " + connection.Name, settings);
                        }
                    }
                    else
                    {
                        if (RegUserList.registeredUserList[i].udpClient != null)
                        {
                            int idx = RegUserList.registeredUserList[i].udpClient.listenedChannelIdx;
                            RegUserList.registeredUserList[i].udpClient.Close();
                            RegUserList.registeredUserList[i].udpEndpoint = null;
                            RegUserList.registeredUserList[i].udpClient = null;
                            // A channel leaves the listened list only when no other registered
                            // user's UDP client still listens to it. Two users on channel 4 keep
                            // it listed after one of them leaves.
                            bool hasOtherSubscribers = false;
                            for (int j = 0; j < RegUserList.registeredUserList.Count; j++)
                            {
                                if (RegUserList.registeredUserList[j].udpClient != null && RegUserList.registeredUserList[j].udpClient.listenedChannelIdx == idx)
                                {
                                    hasOtherSubscribers = true;
                                    break;
                                }
                            }
                            if(!hasOtherSubscribers)
                                listenedChannelsList.Remove(idx);
                            PublishListenedChnsList(settings);

                            LogUtils.WriteLog("UDP Client Setup: ", "UDP Socket has been closed for client: " + connection.Name, settings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a malformed endpoint or a bad user index, is logged
                    // rather than thrown to the caller.
                    LogUtils.WriteErrLog(ex, "UDP Socket set up failed.\r\nExeption message:\r\n" + ex.Message, settings);
                }
            }
            /// <summary>
            /// Builds a space-separated list, so channels 2 and 5 give "2 5 "; an empty list gives
            /// empty text. It then hands the whole list to the recorder and announces it to clients
            /// without requiring delivery.
            /// </summary>
            private void PublishListenedChnsList(RecSettings settings)
            {
                string retstr = null;
                foreach (int chNum in listenedChannelsList)
                    retstr += chNum.ToString() + " ";
                LogUtils.WriteLog("Publishing Channels For Listetning: ", "Channels are set to: " + retstr, settings);
                recorder.SetChannelForListening(listenedChannelsList);
                mRouter.messSender.SendMess(false, null, new string[] { "ConnectionState" }, new string[] { "Channels are set to listen: " + retstr });
            }

            /// <summary>
            /// Fills slots starting at index 1 and leaves index 0 to the caller. The 27 entries
            /// occupy indexes 1 to 27, so both arrays need a length of at least 28. The filter
            /// value comes from the library's current NIC filter, not from settings.
            /// </summary>
            public void ReflectSettingsToStringArray(ref string[] settingName, ref string[] settingValue)
            {
                int j = 1;
                settingName[j] = "chanNum";
                settingValue[j] = settings.chanNum.ToString();
                j++;
                settingName[j] = "sip";
                settingValue[j] = settings.sip.ToString();
                j++;
                settingName[j] = "h323";
                settingValue[j] = settings.h323.ToString();
                j++;
                settingName[j] = "mgcp";
                settingValue[j] = settings.mgcp.ToString();
                j++;
                settingName[j] = "noaudio";
                settingValue[j] = settings.noaudio.ToString();
                j++;
                settingName[j] = "sip_channels_qty";
                settingValue[j] = settings.sip_channels_qty.ToString();
                j++;
                settingName[j] = "nicIndex";
                settingValue[j] = settings.nicIndex.ToString();
                j++;
                settingName[j] = "useMntAsMirror";
                settingValue[j] = settings.useMntAsMirror.ToString();
                j++;
                settingName[j] = "pausekey";
                settingValue[j] = settings.pausekey;
                j++;
                settingName[j] = "voiplicense";
                settingValue[j] = settings.voiplicense.ToString();
                j++;
                settingName[j] = "rec_log";
                settingValue[j] = settings.rec_log.ToString();
                j++;
                settingName[j] = "rec_log_path";
                settingValue[j] = settings.rec_log_path.ToString();
                j++;
                settingName[j] = "rec_log_level";
                settingValue[j] = settings.rec_log_level.ToString();
                j++;
                settingName[j] = "audioformat";
                settingValue[j] = settings.audioformat.ToString();
                j++;
                settingName[j] = "records_path";
                settingValue[j] = settings.records_path.ToString();
                j++;
                settingName[j] = "encrypt";
                settingValue[j] = settings.encrypt.ToString();
                j++;
                settingName[j] = "max_days";
                settingValue[j] = settings.max_days.ToString();
                j++;
                settingName[j] = "locale";
                settingValue[j] = settings.locale;
                j++;
                settingName[j] = "PBX_IP";
                settingValue[j] = settings.PBX_IP.ToString();
                j++;
                settingName[j] = "PBX_Port";
                settingValue[j] = settings.PBX_Port.ToString();
                j++;
                settingName[j] = "PBX_DSP_IP";
                settingValue[j] = settings.PBX_DSP_IP;
                j++;
                settingName[j] = "pbx";
                settingValue[j] = settings.pbx;
                j++;
                settingName[j] = "natSubstituitionIP";
                settingValue[j] = settings.natSubstituitionIP.ToString();
                j++;
                settingName[j] = "serverNetName";
                settingValue[j] = settings.serverNetName.ToUpper();
                j++;
                settingName[j] = "filter";
                settingValue[j] = VRL.VoipRecLib.nicFilter;
                j++;
                settingName[j] = "usePBX";
                settingValue[j] = settings.usePBX.ToString();
                j++;
                settingName[j] = "useNAT";
                settingValue[j] = settings.useNAT.ToString();
                j++;
            }

            private void SetUpMessRouter(AsyncServer server)
            {
                mRouter = new MessAndEventRouter(this, server);
                mRouter.SetUpMessRouter();
            }
            /// <summary>
            /// Creates only missing files: flt.txt with a single "udp" line, and empty bl.txt and
            /// wl.txt. Existing files are never overwritten.
            /// </summary>
            private void SetUpFilters()
            {
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flt.txt")))
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flt.txt")))
                    {
                        sw.WriteLine("udp");
                    }
                }
                    
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bl.txt")))
                    File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bl.txt")).Close();
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wl.txt")))
                    File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wl.txt")).Close();
            }
            /// <summary>
            /// Creates the recorder only once; later calls just report the existing instance's
            /// Started flag. The configured log level is restored while the recorder is built and
            /// run, and 2 is set again afterwards. If there is a mirror, its telnet session starts
            /// before the recorder runs.
            /// </summary>
            public bool SetUpRecorder()
            {
                if (recorder == null)
                {
                    
                    settings.rec_log_level = originLogLevel;
                    LogUtils.WriteLog("Recorder: New One Instantiated.", " Method [Run] started.", settings);
                    settings.demo = false;
                    recorder = new Recorder(settings, settings.pbx);
                    if (recorder.mnt_mirror != null)
                        recorder.mnt_mirror.RunTelnet();
                    recorder.RunRecorder();
                    settings.rec_log_level = 2;

                    if (recorder.mnt_mirror != null)
                        LogUtils.WriteLog("Recorder: Runs.", " Mirroring = " + recorder.mnt_mirror.mirrored.ToString(), settings);
                    else
                        LogUtils.WriteLog("Recorder: Runs.", " Mirroring = False", settings);
                }
                return recorder.Started;
            }

            /// <summary>
            /// Forwards each listened payload to every registered user whose UDP client is bound to
            /// that channel index, sending it to the endpoint stored for that user.
            /// </summary>
            public void Recorder_EvtListenedPacketReceived(int chanIndex, int direction, byte[] payload)
            {
                foreach (RegisteredUser us in RegUserList.registeredUserList)
                {
                    if (us.udpClient != null && us.udpClient.listenedChannelIdx == chanIndex)
                        us.udpClient.Send(payload, us.udpEndpoint);
                }

            }


        #endregion

        #region Online work

            #region RecStop
            /// <summary>
            /// Stops the recorder and closes the commander. The server and the console stay open.
            /// </summary>
            public void Stop()
            {
                
                    LogUtils.WriteLog("Recorder Action: ", "Recorder stops...", settings);
                    if (recorder != null)
                        recorder.rStop();
                    if (commander != null)
                    {
                        TcpConsole.WriteLine("RecIt Server has finished the work on User Service Stop Request.");
                        commander.Close();
                    }

            }
            #endregion
            #region RestartNow
            /// <summary>
            /// Stops recording, tells clients the server is closing and who asked, then disposes
            /// the server, the recorder and the console. The process then exits with code 1 whether
            /// or not the teardown succeeded or a server existed.
            /// </summary>
            public void RestartNow(ConnectionInfo connection)
            {
                #region Stop

                stopMode = true;

                Stop();


                #endregion

                #region restart

                if (server != null)
                {
                    mRouter.messSender.SendMess(true, null, new string[] { "ConnectionState", "Cause" }, new string[] { "Message: SERVERCLOSED", "Restart requested from: " + connection.rEndPoint.ToString() });
                    // The send is asynchronous: the server is disposed once it has gone.
                    Thread.Sleep(200);

                    try
                    {
                        server.Dispose();
                        if (recorder != null)
                            recorder.Close();
                        LogUtils.WriteLog("Recorder Action: ", "RecItSvc restarts...", settings);
                        Close();
                       
                    }

                    catch (Exception ex)
                    {
                        LogUtils.WriteLog("Recorder Action: ", "Core: RecItSvc restarted incorrectly.", settings);
                        LogUtils.WriteErrLog(ex, "Recorder restart error: ", settings);

                    }

                }
                Environment.Exit(1);
                #endregion

            }
            #endregion
            #endregion
        #region Dispose and Close
        /// <summary>
        /// The console and the server are closed here before Dispose closes the recorder, commander
        /// and configuration manager.
        /// </summary>
        public void Close()
        {
            if (tcpConsole!=null)
                tcpConsole.Close();
            // Closed here, not by its finalizer, which would reach client sockets already finalized.
            if (server != null)
                server.Dispose();
            Dispose();
        }
        /// <summary>
        /// Every member is null-checked, so this is safe to call when construction stopped partway.
        /// </summary>
        public void Dispose()
        {
            if (recorder != null)
                recorder.Close();
            if (commander != null)
                commander.Close();
            if (cfgMnr != null)
                cfgMnr.Dispose();
        }
        /// <summary>
        /// Runs Dispose from the finalizer as well, in case Close or Dispose was never called.
        /// </summary>
        ~Core()
        {
            Dispose();
        }
        #endregion


        
    }
}
