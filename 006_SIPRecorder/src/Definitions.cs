/*
 * Holds per-user alert configuration and the checks that decide whether a call and a moment in
 * time match a user. CheckCallConditions splits the extension, caller ID and dialed strings into
 * number and name. It matches them against the user's lists through CheckNumbers, CheckName and
 * CheckIsExclusion, then filters by call direction. CheckTimeConditions separately tests days off
 * and a start/end time window that may wrap past midnight. The *AsString properties edit each list
 * as CRLF-joined text, and rights flags come from UserRights.
 */
namespace SIP_Recorder
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Runtime.InteropServices;
    using System.Linq;

    /// <summary>
    /// Definition of associated actions within User
    /// </summary>
    public enum ActionTypes {
        none,
        sendRecordByEmail,
        sendAlarmByEmail
    }


    /// <summary>
    /// Application Users with rights and associated actions
    /// </summary>
    [Serializable]

    public class User : UserRights, ICloneable
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Mobile1 { get; set; }
        public string Mobile2 { get; set; }
        public string Email1 { get; set; }
        public string Email2 { get; set; }
        public string Email3 { get; set; }
        /// <summary>
        /// Each list entry is an exact value, a lone "*" that matches any non-empty value, a prefix
        /// mask ending in "*", or a "!" exclusion that is consulted only after a mask matches.
        /// </summary>
        public List<string> Exts { get; set; }
        public List<string> ExtNames { get; set; }
        public List<string> CID { get; set; }
        public List<string> Dialed { get; set; }
        /// <summary>
        /// Compared with the int value of a Directions member; Udefined (0) accepts calls in any
        /// direction.
        /// </summary>
        public int _Direction { get; set; }
        public bool _CheckDirection { get; set; }
        public DateTime _startTime { get; set; }
        /// <summary>
        /// Only the time of day is used by the checks, so the date stored in _startTime and
        /// _endTime has no effect.
        /// </summary>
        public TimeSpan startTime { get { return _startTime.TimeOfDay; } }
        public DateTime _endTime { get; set; }
        public TimeSpan endTime { get { return _endTime.TimeOfDay; } }
        public bool DoNotSendAtDaysOff { get; set; }
        /// <summary>
        /// Days off are DayOfWeek numbers (Sunday is 0, Saturday is 6) and are tested only when
        /// DoNotSendAtDaysOff is set.
        /// </summary>
        public int _dayOff1 { get; set; } = (int)DayOfWeek.Saturday;
        public int _dayOff2 { get; set; } = (int)DayOfWeek.Sunday;
        public Guid _userID { get; set; }


        [System.Xml.Serialization.XmlIgnore]
        public string _ExtAsString {
            // Each entry is followed by CRLF, so ["100","200"] reads as "100\r\n200\r\n", and an
            // empty list reads as an empty string.
            get {
                var str = string.Empty;
                foreach (var number in Exts)
                    str += number + "\r\n";
                return str;
            }
            set {
                Exts.Clear();
                // Splitting on "\n" and then stripping "\r" accepts both LF and CRLF text;
                // "100\r\n200\r\n" gives ["100","200",""], and the empty trailing entry can never
                // match a number.
                foreach (var numStr in value.ToString().Split(new string[] { "\n" }, StringSplitOptions.None))
                    Exts.Add(numStr.Replace("\r", ""));
            }
        }
        /// <summary>
        /// Same join and split as _ExtAsString, applied to ExtNames.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string _ExtNamesAsString {
            get {
                var str = string.Empty;
                foreach (var number in ExtNames)
                    str += number + "\r\n";
                return str;
            }
            set {
                ExtNames.Clear();
                foreach (var numStr in value.ToString().Split(new string[] { "\n" }, StringSplitOptions.None))
                    ExtNames.Add(numStr.Replace("\r", ""));
            }
        }
        /// <summary>
        /// Same join and split as _ExtAsString, applied to CID.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string _CidAsString {
            get {
                var str = string.Empty;
                foreach (var number in CID)
                    str += number + "\r\n";
                return str;
            }
            set {
                CID.Clear();
                foreach (var numStr in value.ToString().Split(new string[] { "\n" }, StringSplitOptions.None))
                    CID.Add(numStr.Replace("\r", ""));
            }
        }
        /// <summary>
        /// Same join and split as _ExtAsString, applied to Dialed.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string _DialedAsString {
            get {
                var str = string.Empty;
                foreach (var number in Dialed)
                    str += number + "\r\n";
                return str;
            }
            set {
                Dialed.Clear();
                foreach (var numStr in value.ToString().Split(new string[] { "\n" }, StringSplitOptions.None))
                    Dialed.Add(numStr.Replace("\r", ""));
            }
        }

        /// <summary>
        /// Init empty user by creating
        /// </summary>
        public User()
        {
            // The lists are created here because the string properties and the check methods read
            // them without null tests.
            Exts = new List<string>();
            ExtNames = new List<string>();
            CID = new List<string>();
            Dialed = new List<string>();
            _startTime = new DateTime(2017, 1, 1, 8, 0, 0);
            // Default window is 08:00 to 18:00; only the time of day matters.
            _endTime = new DateTime(2017, 1, 1, 18, 0, 0);
        }

        /// <summary>
        /// Check calling numbers and call direction for correspondence to user data
        /// </summary>
        /// <param name="ext"></param>
        /// <param name="cid"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public bool CheckCallConditions(string ext, string cid, string dialed, int direction, DateTime currentTime)
        {
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "Start Call Conditions Check fore USER " + Name + "\r\n"
                + "EXT: " + ext + "\r\n" + "CACLLER ID : " + cid + "\r\n" + "DIALED: " + dialed);

            bool result = false;

            // Null input becomes empty, which CheckNumbers and CheckName reject, so a missing
            // field never matches.
            string extNumber = string.IsNullOrEmpty(ext) ? string.Empty : ext;
            string extName = string.Empty;

            string CidNumber = string.IsNullOrEmpty(cid) ? string.Empty : cid;
            string CidName = string.Empty;

            string dialedNumber = string.IsNullOrEmpty(dialed) ? string.Empty : dialed;
            string dialedName = string.Empty;

            

            if (!string.IsNullOrEmpty(ext))
            {
                // "100<Bob>" gives number "100" and name "Bob"; the ":" test runs afterwards, so
                // when a value holds both separators the ":" split wins.
                if (ext.Contains("<"))
                {
                    extNumber = ext.Split('<')[0];
                    extName = ext.Split('<')[1].TrimEnd('>');
                }
                //for Yeastar in form 100:Name, where 100 is an extension
                if (ext.Contains(":"))
                {
                    extNumber = ext.Split(':')[0];
                    // Only the part between the first and second ":" is kept as the name, so
                    // "100:Bob:x" yields name "Bob".
                    extName = ext.Split(':')[1];
                }

            }

            // Caller ID is split the same way as the extension.
            if (!string.IsNullOrEmpty(cid))
            {
                if (cid.Contains("<"))
                {
                    CidNumber = cid.Split('<')[0];
                    CidName = cid.Split('<')[1].TrimEnd('>');
                }
                //for Yeastar in form 100:Name, where 100 is an extension
                if (cid.Contains(":"))
                {
                    CidNumber = cid.Split(':')[0];
                    CidName = cid.Split(':')[1];
                }
            }

            // The dialed number is split the same way as the extension.
            if (!string.IsNullOrEmpty(dialed))
            {
                if (dialed.Contains("<"))
                {
                    dialedNumber = dialed.Split('<')[0];
                    dialedName = dialed.Split('<')[1].TrimEnd('>');
                }
                //for Yeastar in form 100:Name, where 100 is an extension
                if (dialed.Contains(":"))
                {
                    dialedNumber = dialed.Split(':')[0];
                    dialedName = dialed.Split(':')[1];
                }
            }

            // Match succeeds if any one of the three numbers matches its own list or the extension
            // name appears in ExtNames; evaluation stops at the first true check.
            result = (CheckNumbers(extNumber, Exts) || CheckNumbers(CidNumber, CID) || CheckNumbers(dialedNumber, Dialed)) || CheckName(extName, ExtNames);
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "USER EMAIL CHECK" + "\r\n" + Name + "\r\n" + "Exts and CID check: " + result);
            // A matching user still fails unless its direction equals the call's or is Udefined.
            return (result && (this._Direction == direction || this._Direction == (int)Directions.Udefined));
        }


        /// <summary>
        /// Check string for correspondence to user numbers list
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        bool CheckNumbers(string number, List<string> categories)
        {
            // An empty number never matches, not even a "*" entry.
            if (string.IsNullOrEmpty(number)) return false;
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "Start CHECK NUMBERS FOR " + number + "\r\n");

            foreach (var user in categories)
            {

                // A lone "*" anywhere in the list matches on the first iteration, ahead of exact
                // and mask entries and without checking exclusions.
                if (categories.Contains("*"))
                {
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "CHECK NUMBERS FOR " + number + "    ANY" + " - Found pure * in list.");
                    return true;
                }
                // An exact match returns immediately and skips the exclusion check.
                if (user == number)
                {
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "CHECK NUMBERS FOR " + number + "    Exact" + " - Found exactly in list.");

                    return true;
                }
                // Every "*" is removed, so "12*" is the prefix "12". With ["12*","!1234"], number
                // 1234 hits the mask, then "!1234" excludes it and the result is false. The first
                // matching mask decides, so later entries are never reached.
                if(user.EndsWith("*") && number.StartsWith(user.Replace("*", "")))
                {
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "CHECK NUMBERS FOR " + number + "    Mask" + " - Found mask " + user + " in list.");

                    return !CheckIsExclusion(number, categories);
                }
            }
            return false;
        }

        /// <summary>
        /// Names are compared with ordinal, case-sensitive equality, and masks are not supported
        /// here.
        /// </summary>
        bool CheckName(string name, List<string> categories)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var user in categories)
            {
                if (user == name)
                {
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "CHECK NAMES FOR " + name + "    Found Name" + user + " in list.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An exclusion has every "!" removed and is compared exactly, so "!12*" only excludes the
        /// literal "12*".
        /// </summary>
        bool CheckIsExclusion(string number, List<string> categories)
        {
            foreach (var user in categories)
            {
                if(user.StartsWith("!") && number == user.Replace("!", ""))
                {
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "CHECK EXCLISIONS FOR "+ number +"   Found exclusion " + user + " in list.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check incoming date time to assotiated user interval
        /// </summary>
        /// <param name="currentTime"></param>
        /// <returns></returns>
        public bool CheckTimeConditions(DateTime currentTime)
        {
            // Starts as true so that each following check can only narrow the result.
            bool result = true;

            if (this.DoNotSendAtDaysOff)
            {
                // With the defaults, a call on Saturday (6) or Sunday (0) fails here.
                result = result && (int)currentTime.DayOfWeek != _dayOff1 
                    && (int)currentTime.DayOfWeek != _dayOff2;
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "USER EMAIL CHECK" + "\r\n" + Name 
                    + "\r\n" + "DayOFF 1: " + _dayOff1 + "   current day: " + (int)currentTime.DayOfWeek 
                    + "\r\n" + "DayOFF 2: " + _dayOff2 + "   current day: " + (int)currentTime.DayOfWeek 
                    +"\r\n" + "DaysOff check: " + (result ? "Send" : "Do not send"));
                // Returns early on a day off, so the time window is neither logged nor tested.
                if (!result) return result;
            }
            //if start time is lesser than end time, message is sended within this day
            if (this._startTime.TimeOfDay < this._endTime.TimeOfDay)
            {
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "USER EMAIL CHECK" + "\r\n" + Name 
                    + "\r\n" + "Start Time: " + _startTime.ToString() + "   current time: " + currentTime.TimeOfDay 
                    + "\r\n" + "End time: " + _endTime.ToString() + "   current time: " + currentTime.TimeOfDay 
                    + "\r\n" + "Time check: " + (currentTime.TimeOfDay > _startTime.TimeOfDay && currentTime.TimeOfDay < _endTime.TimeOfDay ? "Send" : "Do not send"));
                result = result && (currentTime.TimeOfDay > _startTime.TimeOfDay && currentTime.TimeOfDay < _endTime.TimeOfDay);
            }
            //if start time is greater than end time, message is sended between day end and next day
            else
            {
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + "USER EMAIL CHECK" + "\r\n" + Name 
                    + "\r\n" + "Start Time: " + _startTime.ToString() + "   current time: " + currentTime.TimeOfDay 
                    + "\r\n" + "End time: " + _endTime.ToString() + "   current time: " + currentTime.TimeOfDay 
                    + "\r\n" + "Time check: " + (currentTime.TimeOfDay > _startTime.TimeOfDay || currentTime.TimeOfDay < _endTime.TimeOfDay  ? "Send" : "Do not send"));
                // Wrapping window: for 22:00 to 06:00, 23:00 and 03:00 pass and 12:00 fails. Equal
                // start and end times also land here, and then every moment except that exact time
                // passes.
                result = result && (currentTime.TimeOfDay > _startTime.TimeOfDay || currentTime.TimeOfDay < _endTime.TimeOfDay);
            }
            return result;
        }

        /// <summary>
        /// Clone current user
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the Exts, ExtNames, CID and Dialed
            // lists, and the *AsString setters on the clone change the original's lists.
            return (User)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Packaged rights
    /// </summary>
    [Serializable]
    public class UserRights
    {
        /// <summary>
        /// Plain flags with no logic in this code; User inherits them, so they serialize with each
        /// user.
        /// </summary>
        public bool GetEmailRecords { get; set; }
        public bool GetEmailNotifications { get; set; }
        public bool _ListenOnLine { get; set; }
        public bool _BrowseRecords { get; set; }
        public bool _AddUser { get; set; }
        public bool _EditConfig { get; set; }
        public bool _StopRunService { get; set; }
        public bool _GetSMS { get; set; }
    }

    /// <summary>
    /// Byte values of the Telnet negotiation commands: IAC introduces a command, and
    /// WILL/WONT/DO/DONT negotiate an option.
    /// </summary>
    internal enum Verbs
    {
        WILL = 251,
        WONT = 252,
        DO = 253,
        DONT = 254,
        IAC = 255
    }

    internal enum Options
    {
        /// <summary>
        /// Telnet option Suppress Go Ahead.
        /// </summary>
        SGA = 3
    }
    public delegate void LogMessage(string mess);

    public delegate void ErrorsHandler(string errorDescription);

    /// <summary>
    /// Carries the Guid that identifies the mail job that finished.
    /// </summary>
    public delegate void MailerSendCompleted(Guid id);
}
