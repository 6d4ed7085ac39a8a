/*
 * Runs the recorder's text command console. Commander reads one line at a time through TcpConsole,
 * matches it against a fixed set of command strings and writes each answer back through
 * TcpConsole. The constructor sets the static RegistrationData flags for console or service mode,
 * then runs the read loop in Start, either on the calling thread or on a background thread.
 * Commands read state held by the Core passed in, or static state in the recorder library such as
 * channels, connections, filter lists and endpoint states. PrintChannel, PrintConnections and
 * PrintFilter do all their printing in their constructors, so creating one of them is the whole
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonDataAndTypes;
using SIP_Recorder;
using VRL;
using System.Diagnostics;
using BradaTro.Settings;
using BradaTro.Log;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using System.Threading;
using BradaTro.TCP.TcpConsole;
using VRL.Utilities;

namespace RecItSvc
{
    /// <summary>
    /// Holds the Core and the command currently being handled. Start stores each line read in
    /// currentCmd, and CheckAndRunCommand reads it from there rather than from a parameter, so the
    /// two must run in that order on the same instance.
    /// </summary>
    class Commander
    {
        /// <summary>
        /// Source of settings, the recorder, license data and statistics for nearly every command.
        /// </summary>
        private Core core;
        private string settingsFileName = String.Empty;
        /// <summary>
        /// Last line read from the console; it is null when ReadLine returns null, which ends the
        /// loop in Start.
        /// </summary>
        private string currentCmd = String.Empty;
        private string arg = String.Empty;
        /// <summary>
        /// Set from core.tcpConsole by the constructor, then replaced by the new instance created
        /// in Start; Close shuts down whichever instance is stored at that moment.
        /// </summary>
        TcpConsole tcpConsole;

        /// <summary>
        /// Console 
        /// </summary>
        /// <param name="core">core</param>
        public Commander(Core core)
        {
            // In console mode Start runs on the calling thread, so the constructor does not return
            // until the command loop ends.
            if (core.recItSvc.isConsoleMode)
            {
                // These static flags must be set before Start runs, because Start passes them to
                // the TcpConsole constructor.
                RegistrationData.IsService = false;
                RegistrationData.OutToTcp = false;
                tcpConsole = core.tcpConsole;
                // core must be assigned before Start, which reads core.settings right away.
                this.core = core;
                Start();
            }
            else
            {
                // In service mode the output flags are set for TCP, and the loop runs on its own
                // thread so the constructor returns at once.
                RegistrationData.IsService = true;
                RegistrationData.OutToTcp = true;
                tcpConsole = core.tcpConsole;
                this.core = core;

                // The thread is marked as background, so it does not keep the process alive when
                // the service stops.
                Thread tcpConsThr = new Thread(() => Start());
                tcpConsThr.Name = "Remote Console Thread";
                tcpConsThr.IsBackground = true;
                tcpConsThr.Start();
            }
        }

        /// <summary>
        ///  Start.
        /// </summary>
        public void Start()
        {
            // Both ports are derived from the server type number. For example, a type value of 3
            // would give 15003 and 15004.
            tcpConsole = new TcpConsole(core.settings.SrvIP,
            15000 + Ltypes.serverTypes["RecIt Server"],
            15000 + Ltypes.serverTypes["RecIt Server"] + 1,
            "", "",
            core.settings.logLevel,
            Ltypes.serverTypes["RecIt Server"],
            RegistrationData.OutToTcp, RegistrationData.IsService);

            TcpConsole.WriteLine("CLI. Method [Start] entry.");

            // Passed to CheckAndRunCommand, which returns it unchanged when a command completes
            // without an exception.
            bool IsCommand = false;

            currentCmd = string.Empty;

            // Startup details are logged only when logLevel is above 2.
            if (core.settings.logLevel > 2)
                BradaTro.Log.LogUtils.WriteLog("CLI.Start Entry:", "\r\nIsService=" + RegistrationData.IsService.ToString() +
                    "\r\nOut To Tcp=" + RegistrationData.OutToTcp.ToString() +
                    "\r\nTcp Console Instantiated=" + (tcpConsole != null).ToString(),
                    true, core.settings.appLogFile);
            // Pauses 100 ms after creating the console and before printing the two log levels.
            System.Threading.Thread.Sleep(100);

            TcpConsole.WriteLine("Recorder Log Level = " + core.settings.rec_log_level.ToString());
            TcpConsole.WriteLine("Debug Log Level = " + core.settings.logLevel.ToString());

            do
            {
                // Blocks until the next line arrives.
                currentCmd = TcpConsole.ReadLine();

                // Gated by rec_log_level rather than logLevel, and written to the fixed file
                // appLog.txt instead of core.settings.appLogFile.
                if (core.settings.rec_log_level > 2)
                {
                    BradaTro.Log.LogUtils.WriteLog("Service:", "Requested command: " + currentCmd, true, "appLog.txt");
                }

                CheckAndRunCommand(IsCommand, arg);

                // The prompt goes through Console.WriteLine, not TcpConsole.
                Console.WriteLine("->");
            }
            while (currentCmd != null && currentCmd.ToLower() != "exit");

            // The closing entry is written only when the last line was exactly lowercase exit. A
            // null read also ends the loop, but without this entry.
            if (currentCmd != null && currentCmd == "exit")
            {
                BradaTro.Log.LogUtils.WriteLog("Service:", "Closing all...", true, core.settings.appLogFile);
            }
        }

        /// <summary>
        /// CheckStringCommand.
        /// </summary>
        /// <param name="IsCommand"></param>
        /// <param name="arg"></param>
        private bool CheckAndRunCommand(bool IsCommand, string arg)
        {
            // Any exception thrown by a command handler is logged to errorLog.txt, and the method
            // returns false, so the console loop keeps running.
            try
            {
                // A null line is logged and skipped before any ToLower call could be made on it.
                if (currentCmd == null)
                {
                    BradaTro.Log.LogUtils.WriteLog("Service: [CheckStringCommand]", "command is null.", true, core.settings.appLogFile);

                    return false;
                }

                // The two remote status lines are logged here and then reach the switch, where
                // their cases do nothing.
                if (currentCmd.ToLower() == "remoteclosed")
                {
                    BradaTro.Log.LogUtils.WriteLog("Service:",
                        "Remote console disconnected by it's command.",
                        true, core.settings.appLogFile);
                }
                if (currentCmd.ToLower() == "remoteerror")
                {
                    BradaTro.Log.LogUtils.WriteLog("Service:",
                        "Remote console disconnected with error.",
                        true, core.settings.appLogFile);
                }

                // A line starting with "cnct " gets this acknowledgement. No switch case matches
                // such a line, so the default branch then also prints Unknown command.
                if (currentCmd.ToLower().StartsWith("cnct "))
                {
                    TcpConsole.WriteLine("Connection command done.");
                }

                // Matching ignores letter case but requires the whole line to match exactly. For
                // example, "Get BL" matches "get bl", but "get bl " with a trailing space falls to
                // the default branch.
                switch (currentCmd.ToLower())
                {
                    case "-?":
                        PrintHelp();
                        break;

                    case "help":
                        PrintHelp();
                        break;

                    case "exit":
                        break;
                    case "print settings":
                        PrintSettings();
                        break;

                    case "remoteclosed":
                        break;

                    case "remoteerror":
                        break;

                    case "get actions":
                        string s = string.Empty;
                        // Builds one string holding three lines per planned action (name, id,
                        // in-progress flag) and writes it in a single call.
                        foreach (P_Action act in PlanedActions.ActionList)
                        {
                            s += "\r\nName: " + act.ActionName + "\r\nID: " + act.id.ToString() +
                            "\r\nIn Progress: " + act.InProgress.ToString();
                        }
                        TcpConsole.WriteLine("\r\nActions:" + s);
                        break;

                    case "get bl":
                        TcpConsole.WriteLine(SipFilters.GetListAsString(FilterLists.BL));
                        break;

                    case "get wl":
                        TcpConsole.WriteLine(SipFilters.GetListAsString(FilterLists.WL));
                        break;

                    case "get channels":
                        // Prints one block per recorder channel.
                        foreach (VR2Channel ch in Recorder.Channels)
                        {
                            PrintChannel prt = new PrintChannel(ch);
                        }
                        break;

                    case "get filters":
                        PrintFilter prtF = new PrintFilter(core);
                        break;

                    case "get ip phones":
                        PrintIpPhones prtIp = new PrintIpPhones();
                        break;

                    case "get indexes":
                        TcpConsole.WriteLine(core.GetIndexesArray());

                        break;

                    case "get lic":
                        // A null license prints a not-found message instead of the license text.
                        if (core.recorder.license != null)
                        {
                            TcpConsole.WriteLine(core.LicenseToText(core.recorder.license).ToString());
                        }
                        else
                        {
                            TcpConsole.WriteLine("\r\nLicense not found.\r\n");
                        }

                        break;
                    case "get mail server":
                        // The mail server lookup runs on its own thread, so the command loop does
                        // not wait for it. Its output may appear after the next prompt.
                        Thread mailThread = new Thread(() =>
                        {
                            MailIPEndPoint mep = Mailer.GetLicenseServerIP();

                            TcpConsole.WriteLine("E-mail server ip: " + mep.ip
                                + "\r\nE-mail server port: " + mep.port.ToString());
                        });
                        mailThread.Start();
                        break;

                    case "get memory":
                        // Private memory of this process, printed in bytes.
                        long mem = Process.GetCurrentProcess().PrivateMemorySize64;
                        TcpConsole.WriteLine("Private process memory: " + mem.ToString());
                        break;

                    case "get share":
                        // The share is looked up for the parent folder of records_path. For
                        // example, a records_path of D:\Rec\calls checks D:\Rec.
                        AllSharing ss = AllSharing.GetShareByPath(
                        Path.GetDirectoryName(core.settings.records_path));

                        // The share name and machine name shown here come from Data, which the
                        // share command sets. When AccessMask equals 2032127 the text reads
                        // Everyone; any other mask is printed as its number.
                        string st = "Check Sharing: Folder "
                        + Path.GetDirectoryName(core.settings.records_path)
                        + (ss != null
                        ? " is shared as " + Data.ShareName + " at machine " + Data.ThisPC_Name +
                        "\r\nfor accounts " + (ss.AccessMask != 2032127 ? ss.AccessMask.ToString() : "Everyone")
                        : " is NOT shared.");
                        TcpConsole.WriteLine(st);

                        break;

                    case "get stat":
                        // The age of the last received packets is the current local time minus
                        // Recorder.LastCallTimestamp, printed as a TimeSpan. The remaining
                        // counters come from the statistics of the first capture interface.
                        TcpConsole.WriteLine("\r\nLast Received packets("
                            + (DateTime.Now - Recorder.LastCallTimestamp).ToString()
                            + " ago): " + core.LastRecievedPackets.ToString()
                            + "\r\nReceived packets: " + core.recorder.vrl.nic0.Statistics.ReceivedPackets.ToString()
                            + "\r\nDropped packets: " + core.recorder.vrl.nic0.Statistics.DroppedPackets.ToString()
                            + "\r\nInterface Dropped packets: " + core.recorder.vrl.nic0.Statistics.InterfaceDroppedPackets.ToString()
                            + "\r\nDuplicated packets: " + VoipRecLib.duplicatedPackets.ToString());
                        break;


                    case "get threads":
                        string st1 = string.Empty;
                        // Lists each operating system thread of the process with its state, after
                        // the count held in Core.threadsNumber.
                        foreach (ProcessThread th in Process.GetCurrentProcess().Threads)
                        {
                            st1 += "\r\nManaged Thread ID: " + th.Id.ToString() + " Thread State:" + th.ThreadState.ToString();
                        }
                        TcpConsole.WriteLine("Started Threads Number: " + Core.threadsNumber.ToString() + "\r\n" + st1);
                        break;

                    case "get users":
                        PrintUsers pu = new PrintUsers();
                        break;

                    case "get mgcp connections":
                        PrintConnections pmgcpC = new PrintConnections("mgcp");
                        break;

                    case "get sip connections":
                        PrintConnections psipC = new PrintConnections("sip");
                        break;

                    case "parse lcdp":
                        TcpConsole.WriteLine("Enter parameter('lcdp(2...)'");
                        // A second ReadLine reads the parameter, and the loop waits on it before
                        // parsing. Only the Phone part of the parse result is printed.
                        string lcdp = TcpConsole.ReadLine();
                        string parsedFromLcdp = MgcpParametersLogger.ParseLCDP(lcdp).Phone;
                        TcpConsole.WriteLine("Parsed from lcdp Phone: " + parsedFromLcdp);
                        break;

                    case "reload lists":
                        SipFilters.ReloadLists();
                        break;

                    case "send mail":
                        List<string> tos = new List<string>();
                        TcpConsole.WriteLine("Enter addresses, separated by comma:\r\n");
                        string s1 = TcpConsole.ReadLine();
                        // Addresses are split on commas without trimming. For example, "a@x, b@y"
                        // yields "a@x" and " b@y" with a leading space.
                        string[] ss1 = s1.Split(',');

                        for (int i = 0; i < ss1.Length; i++)
                        {
                            string se = ss1[i];
                            tos.Add(se);
                        }

                        TcpConsole.WriteLine("Enter subj:\r\n");
                        string subj = TcpConsole.ReadLine();

                        TcpConsole.WriteLine("Enter message body:");
                        string body = TcpConsole.ReadLine();
                        // The Mailer is constructed with the collected recipients, subject and
                        // body; no other member is called on it here.
                        Mailer m = new Mailer(
                            new MailArguments()
                            {
                                emailDestinations = tos.ToArray(),
                                subj = subj,
                                body = body,
                                fromDisplayName = "recorder.test@mail.example"
                            }
                        );
                        break;

                    case "set firewall":
                        // Creates a firewall rule for SrvPort over TCP and prints the exit code of
                        // the process that applied it.
                        UpdateFirewall fw = new UpdateFirewall(
                        "RecIt Service Remote Connections",
                        "Rule for RecIt Service remote connections",
                        "", core.settings.SrvPort, System.Net.TransportType.Tcp);

                        TcpConsole.WriteLine("Process exite code: " + fw.exiteCode.ToString());
                        break;

                    case "set lic":
                        TcpConsole.WriteLine("Deprecated.\r\n");
                        break;

                    case "test lists":
                        //get caller

                        TcpConsole.WriteLine("Enter calleR phone:");
                        string caller = TcpConsole.ReadLine();
                        //get calleE
                        TcpConsole.WriteLine("Enter calleE phone:");
                        string callee = TcpConsole.ReadLine();
                        //make SIP_Message                      
                        LumiSoft.Net.SIP.Message.SIP_Message m1 = SipRequestMaker.MakeTestRequest(caller, callee);
                        //test it
                        FilterResult result = SipFilters.IsRecordRequired(m1);
                        // Builds a test SIP request from the two numbers entered and runs it
                        // through the same filter that decides recording. The two separate if
                        // blocks cover both outcomes.
                        if (result.IsRequired)
                        {
                            TcpConsole.WriteLine("Call should be recorded. " +
                            result.FoundSipUser + " found in White list.");
                        }
                        // When the deciding list is the white list, the user was missing from it;
                        // otherwise the user was found in the black list.
                        if (!result.IsRequired)
                        {
                            TcpConsole.WriteLine("Call should NOT be recorded.\n" +
    ((result.InList == FilterLists.WL) ? result.FoundSipUser + " not found in White list." :
                            result.FoundSipUser + " found in Black list"));
                        }
                        break;

                    case "get conf":
                        //I do not to do anything, just test response
                        break;

                    case "get device state -a":
                        // Prints the extension and the device mode for every known MGCP endpoint
                        // state.
                        foreach (KeyValuePair<string, MgcpEndPointState> pair in VoipRecLib.endPointStates)
                        {
                            // The first three characters of the key are dropped before the MAC
                            // lookup. For example, a key "abc0011AABBCC" is looked up as
                            // "0011AABBCC".
                            TcpConsole.WriteLine("Phone: " + VoipRecLib.GetExtByMac(pair.Key.Remove(0, 3)));
                            TcpConsole.WriteLine("\n\tDevice state: " + pair.Value.deviceMode.ToString());
                        }

                        break;

                    case "set debug level":
                        // The prompt shows the current level read from the recorder library.
                        TcpConsole.WriteLine(string.Format("Enter debug log level (0 - 4, current {0}):",
                            core.recorder.vrl.GetDebugLogLevel()));
                        string level = TcpConsole.ReadLine();
                        int levelI = -1;
                        // Any integer is passed to SetDebugLogLevel as entered, with no range
                        // check here. Text that does not parse prints Wrong entry and leaves the
                        // level unchanged.
                        if (int.TryParse(level, out levelI))
                        {
                            core.recorder.vrl.SetDebugLogLevel(levelI);
                            TcpConsole.WriteLine("Debug log level: " + levelI.ToString());
                        }
                        else
                            TcpConsole.WriteLine("Wrong entry!");
                        break;

                    case "setservice":
                        // Changes only the static IsService flag and prints OutToTcp, which stays
                        // as it was. The TcpConsole already created keeps the values it was given.
                        RegistrationData.IsService = true;

                        Console.WriteLine("OutToTcp = " + RegistrationData.OutToTcp.ToString());

                        break;

                    case "resetservice":
                        RegistrationData.IsService = false;

                        Console.WriteLine("OutToTcp = " + RegistrationData.OutToTcp.ToString());

                        break;
                    case "demo":
                        // The demo reads raw keys from the local console, so it is refused
                        // whenever output goes over TCP.
                        if (RegistrationData.OutToTcp)
                        {
                            TcpConsole.WriteLine("Demo is avalable in Console Mode only.");
                            break;
                        }

                        TcpConsole.WriteLine("Enter demo code:");
                        string Password = string.Empty;
                        ConsoleKeyInfo key;
                        // Collects keys until Enter is pressed, echoing an asterisk for each key.
                        // The Enter key's own carriage return is added to Password before the loop
                        // stops.
                        do
                        {
                            key = System.Console.ReadKey(true);
                            if (key.Key != ConsoleKey.Backspace)
                            {
                                Password += key.KeyChar;
                                System.Console.Write("*");
                            }
                            else
                            {
                                // "\b \b" erases the last asterisk on screen, and Password is then
                                // rebuilt without its last character. When Password is empty, the
                                // copy loop runs zero times and Password stays empty.
                                System.Console.Write("\b \b");
                                char[] PasswordCH = Password.ToCharArray();
                                string PasswordTmp = "";
                                for (int i = 0; i < Password.Length - 1; i++)
                                {
                                    PasswordTmp += PasswordCH[i];
                                }
                                Password = PasswordTmp;
                            }
                        } while (
                        !(key.Key == System.ConsoleKey.Enter));

                        // The expected code is built from the current local hour and minute and
                        // ends with a carriage return, matching the Enter key captured by the loop
                        // above.
                        if (Password != "rasp" + DateTime.Now.Hour + "berry" + DateTime.Now.Minute + "\r")
                        {
                            System.Console.WriteLine();
                            System.Console.WriteLine("The Password you entered is incorrect.");
                        }
                        else
                        {
                            System.Console.WriteLine();
                            System.Console.WriteLine("You are connecting to Asterisk now...");
                        }

                        break;

                    case "share":
                        uint shareResult = ShareDbFolder.Share(
                        Path.GetDirectoryName(core.settings.records_path),
                        "RecItRecords", "RecIt Call Records Shared Folder");
                        // A result of 0 or 22 counts as shared; any other value reports failure.
                        bool IsShared = shareResult == 0
                        ? true : (shareResult == 22);
                        if (IsShared)
                        {
                            // These values are stored so that get share can report them later.
                            Data.ShareName = "RecItRecords";
                            Data.ThisPC_Name = System.Net.Dns.GetHostName();
                            TcpConsole.WriteLine("Folder "
                                + Path.GetDirectoryName(core.settings.records_path)
                            + " has been shared as " + Data.ShareName + " at machine " + Data.ThisPC_Name);
                        }
                        else
                        {
                            TcpConsole.WriteLine("Folder " + Path.GetDirectoryName(core.settings.records_path) +
                                " has not been shared.");
                        }
                        break;

                    default:
                        // Any line matching no case, including unsupported text, gets this reply.
                        TcpConsole.WriteLine("Unknown command.\n");

                        break;
                }

                return IsCommand;
            }

            catch (Exception x)
            {
                // Both the exception and its stack trace are written to errorLog.txt.
                BradaTro.Log.LogUtils.WriteErrLog(x, "CheckCommandString\r\n" + x.StackTrace, true, "errorLog.txt");
            }

            return false;
        }

        /// <summary>
        /// PrintHelp.
        /// </summary>
        private void PrintHelp()
        {
            // Each command name is padded to 50 columns, so the descriptions line up in one
            // column.
            TcpConsole.WriteLine("\r\n" + "-? or help".PadRight(50, ' ') + "Show this help\r\n" +
                "UpArrow".PadRight(50, ' ') + "List previous commands down\r\n" +

                "DownArrow".PadRight(50, ' ') + "List previous commands up\r\n\r\n" +

            "get actions".PadRight(50, ' ') + "Get planned actions list\r\n" +
            "get bl".PadRight(50, ' ') + "Show black list\r\n" +
            "get wl".PadRight(50, ' ') + "Show white list\r\n" +
            "get channels".PadRight(50, ' ') + "Get channels states\r\n" +
            "get device state - a".PadRight(50, ' ') + "Get all devices states\r\n" +
            "get filters".PadRight(50, ' ') + "Get applied filters\r\n" +
            "get ip phones".PadRight(50, ' ') + "Get IP Phones Ext/MAC\r\n" +
            "get indexes".PadRight(50, ' ') + "Get idexes-connections array\r\n" +
            "get lic".PadRight(50, ' ') + "Get License Data\r\n" +
            "get mail server".PadRight(50, ' ') + "Get SMTP host\r\n" +
            "get memory".PadRight(50, ' ') + "Get memory usage\r\n" +
            "get stat".PadRight(50, ' ') + "Get packet statistics\r\n" +
            "get mgcp connections".PadRight(50, ' ') + "Get current MGCP connections\r\n" +
            "get sip connections".PadRight(50, ' ') + "Get current SIP connections\r\n" +
            "get threads".PadRight(50, ' ') + "Get Threads info\r\n" +
            "set firewall".PadRight(50, ' ') + "Set Firewall rules\r\n" +
            "print settings".PadRight(50, ' ') + "Show current settings\r\n" +
            "reload lists".PadRight(50, ' ') + "Reload black and white lists\r\n" +
            "test lists".PadRight(50, ' ') + "Test whether phone should be recorded, " +
            "passing through white and black lists\r\n" +
            "asterisk version".PadRight(50, ' ') + "Show connected Asterisk version\r\n" +
            "exit".PadRight(50, ' ') + "Exit remote console\r\n"

            );
        }

        /// <summary>
        /// Reads settings.xml from the current working directory, parses it and prints the
        /// reformatted XML. A missing or malformed file throws, and the handler in
        /// CheckAndRunCommand logs it.
        /// </summary>
        private void PrintSettings()
        {
            string xmlStr = File.ReadAllText("settings.xml");
            XDocument doc = XDocument.Parse(xmlStr);
            TcpConsole.WriteLine(doc.ToString());
        }

        /// <summary>
        /// Close.
        /// </summary>
        public void Close()
        {
            // Closes the stored TcpConsole, if there is one.
            if (tcpConsole != null)
            {
                tcpConsole.Close();
            }
        }
    }

    /// <summary>
    /// Writes one channel's status, times, caller and callee details, audio file and direction as a
    /// single padded block.
    /// </summary>
    class PrintChannel
    {
        public PrintChannel(VR2Channel channel)
        {
            // Labels are padded to 50 columns, and each value is printed through its ToString or
            // as the string itself.
            TcpConsole.WriteLine("\r\nChannel " + channel.ChanIndex.ToString() + "\r\n" +
                "Channel Status".PadRight(50, ' ') + channel.ChanStatus.ToString() + "\r\n" +

                "Initialization Time".PadRight(50, ' ') + channel.InitTime.ToString() + "\r\n" +

            "Connection Time".PadRight(50, ' ') + channel.ConnectTime.ToString() + "\r\n" +
            "End Time".PadRight(50, ' ') + channel.EndTime.ToString() + "\r\n" +
            "Unique ID".PadRight(50, ' ') + channel.UniqueID + "\r\n" +
            "Caller ID".PadRight(50, ' ') + channel.CallerID + "\r\n" +
            "Caller IP".PadRight(50, ' ') + channel.CallerIP + "\r\n" +
            "Callee ID".PadRight(50, ' ') + channel.CalleeID + "\r\n" +
            "Callee IP".PadRight(50, ' ') + channel.CalleeIP + "\r\n" +
            "Audio File".PadRight(50, ' ') + channel.AudioFile + "\r\n" +
            "CALL DIRECTION".PadRight(50, ' ') + channel.DIRECTION.ToString() + "\r\n"
            );
        }
    }


    /// <summary>
    /// Prints current connections from the recorder library's static dictionaries. type is compared
    /// without regard to case, and any value other than mgcp or sip prints nothing.
    /// </summary>
    class PrintConnections
    {
        public PrintConnections(string type)
        {
            if (type.ToUpper() == "MGCP")
            {
                foreach (KeyValuePair<string, MgcpConnection> connMgcp in VoipRecLib.mgcpConnections)
                {
                    // Each connection gets a header line with its channel index, followed by a
                    // block of padded fields keyed by its connection ID.
                    TcpConsole.WriteLine("MGCP CONNECTION Channel Index " + connMgcp.Value.chnIndex + "\r\n");

                    // MGCP entries add the dialed number, owner number, owner name and phone state
                    // to the fields shared with SIP.
                    TcpConsole.WriteLine("Connection ID".PadRight(50, ' ') +
                        connMgcp.Key + "\r\n" +
                        "Direction".PadRight(50, ' ') +
                        connMgcp.Value.callDir.ToString() + "\r\n" +
                        "Callee ID".PadRight(50, ' ') +
                        connMgcp.Value.CalleeID + "\r\n" +
                        "Caller ID".PadRight(50, ' ') +
                        connMgcp.Value.CallerID + "\r\n" +
                        "Connection Time".PadRight(50, ' ') +
                        connMgcp.Value.ConnectTime.ToString() + "\r\n" +
                        "Dialed Nr".PadRight(50, ' ') +
                        connMgcp.Value.dialed + "\r\n" +
                        "Owner DN".PadRight(50, ' ') +
                        connMgcp.Value.ownerDN + "\r\n" +
                        "Owner Name".PadRight(50, ' ') +
                        connMgcp.Value.ownerName + "\r\n" +
                        "Connection state".PadRight(50, ' ') +
                        connMgcp.Value.phoneState.ToString()
                    );
                }
            }

            if (type.ToUpper() == "SIP")
            {
                foreach (KeyValuePair<string, SipConnection> sipConn in VoipRecLib.sipConnections)
                {

                    // SIP entries print only the ID, direction, callee, caller and connection
                    // time.
                    TcpConsole.WriteLine("SIP CONNECTION Channel Index " + sipConn.Value.chnIndex + "\r\n");
                    TcpConsole.WriteLine("Connection ID".PadRight(50, ' ') +
                        sipConn.Key + "\r\n" +
                        "Direction".PadRight(50, ' ') +
                        sipConn.Value.callDir.ToString() + "\r\n" +
                        "Callee ID".PadRight(50, ' ') +
                        sipConn.Value.CalleeID + "\r\n" +
                        "Caller ID".PadRight(50, ' ') +
                        sipConn.Value.CallerID + "\r\n" +
                        "Connection Time".PadRight(50, ' ') +
                        sipConn.Value.ConnectTime.ToString()
                        );
                }

            }
        }
    }

    /// <summary>
    /// Prints the name and MAC address of the first capture interface, then the filter text applied
    /// to it.
    /// </summary>
    class PrintFilter
    {
        public PrintFilter(Core core)
        {                            
                TcpConsole.WriteLine("\r\nFilters defined at network interface: " + core.recorder.vrl.nic0.Name +
                    " MAC: " + core.recorder.vrl.nic0.MacAddress.ToString());
                // This label is padded to 15 columns rather than the 50 used elsewhere.
                TcpConsole.WriteLine("filter:".PadRight(15, ' ') +  core.recorder.vrl.nic0.Filter + "\r\n");
            
        }
    }
}
