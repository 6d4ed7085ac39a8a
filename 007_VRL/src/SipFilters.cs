using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumiSoft.Net;
using LumiSoft.Net.SIP.Message;

namespace VRL
{
    /// <summary>
    /// The answer of SipFilters.IsRecordRequired: whether to record, the SIP user that decided it
    /// and the list it was (or was not) found in.
    /// </summary>
    public class FilterResult
    {
        public bool IsRequired;
        public string FoundSipUser;
        public FilterLists InList;
    }

    /// <summary>
    /// Black and white lists of SIP users (bl.txt and wl.txt in the program folder, one user per
    /// line). A call is recorded unless its caller or callee is on the black list; when the white
    /// list has users, only calls with a listed party are recorded.
    /// </summary>
    public class SipFilters
    {
        private static List<string> blackList, whiteList;
        private static readonly object sync = new object();

        /// <summary>Reads bl.txt and wl.txt again.</summary>
        public static void ReloadLists()
        {
            lock (sync)
            {
                blackList = ReadList("bl.txt");
                whiteList = ReadList("wl.txt");
            }
        }

        private static List<string> ReadList(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
        }

        /// <summary>The users of the black (BL) or white (WL) list, one a line.</summary>
        public static string GetListAsString(FilterLists list)
        {
            lock (sync)
            {
                if (blackList == null) ReloadLists();
                List<string> users = list == FilterLists.BL ? blackList : (list == FilterLists.WL ? whiteList : new List<string>());
                return string.Join("\r\n", users);
            }
        }

        /// <summary>Judges a request by the users of its From and To (and request URI).</summary>
        public static FilterResult IsRecordRequired(SIP_Message message)
        {
            List<string> users = new List<string>();
            foreach (AbsoluteUri uri in new[] { message.From?.Address.Uri, message.To?.Address.Uri, (message as SIP_Request)?.RequestUri })
                if (uri is SIP_Uri && !string.IsNullOrEmpty(((SIP_Uri)uri).User) && !users.Contains(((SIP_Uri)uri).User))
                    users.Add(((SIP_Uri)uri).User);

            lock (sync)
            {
                if (blackList == null) ReloadLists();
                string found = users.FirstOrDefault(u => blackList.Contains(u));
                if (found != null)
                    return new FilterResult { IsRequired = false, FoundSipUser = found, InList = FilterLists.BL };
                if (whiteList.Count == 0)
                    return new FilterResult { IsRequired = true, FoundSipUser = string.Empty, InList = FilterLists.NONE };
                found = users.FirstOrDefault(u => whiteList.Contains(u));
                return new FilterResult { IsRequired = found != null, FoundSipUser = found ?? string.Join(", ", users), InList = FilterLists.WL };
            }
        }
    }

    /// <summary>
    /// Builds SIP requests that were not captured, for checking the filters by hand.
    /// </summary>
    public static class SipRequestMaker
    {
        /// <summary>An INVITE from caller to callee, addressed to the PBX (127.0.0.1 when none is set).</summary>
        public static SIP_Request MakeTestRequest(string caller, string callee)
        {
            string host = string.IsNullOrEmpty(VoipRecLib.pbxIP) ? "127.0.0.1" : VoipRecLib.pbxIP;
            SIP_Request request = new SIP_Request("INVITE", new SIP_Uri(callee, host));
            request.From = new SIP_t_From(new SIP_t_NameAddress("", new SIP_Uri(caller, host)), Guid.NewGuid().ToString("N").Substring(0, 8));
            request.To = new SIP_t_To(new SIP_t_NameAddress("", new SIP_Uri(callee, host)));
            return request;
        }
    }
}
