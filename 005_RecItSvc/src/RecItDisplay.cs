/*
 * Console listings for diagnostics: constructing either class prints its list to TcpConsole at
 * once, so creating an instance acts as the print command.
 */
using System;
using System.Collections.Generic;


using BradaTro.TCP;
using VRL;
using BradaTro.TCP.TcpConsole;
using System.Xml.Serialization;
using SIP_Recorder;

namespace RecItSvc
{
    class PrintUsers
    {
        public PrintUsers()
        {
            foreach (RegisteredUser _user in RegUserList.registeredUserList)
            {
                // Labels are padded to 30 characters so the values line up in one column.
                TcpConsole.WriteLine("\r\n"
                    + "User login".PadRight(30, ' ') + _user.login + "\r\n"
                    + "User IP".PadRight(30, ' ') + _user.Connection.rEndPoint.ToString() + "\r\n"
                    + "User Nic".PadRight(30, ' ') + _user.clientNick + "\r\n"
                    + "User IsAlive".PadRight(30, ' ') + _user.isAlive.ToString() + "\r\n"
                    + "User Type".PadRight(30, ' ') + _user.clientType + "\r\n"
                    );
            }
        }
    }

    class PrintIpPhones
    {
        public PrintIpPhones()
        {
            foreach (KeyValuePair<string, string> _pair in VoipRecLib.mgcpPhonesNumbers)
            {
                // The value is padded to 20 characters and printed before the key, keeping the
                // keys aligned.
                TcpConsole.WriteLine("\r\n" +
                    "IP Phone".PadRight(30, ' ') + _pair.Value.PadRight(20, ' ') + _pair.Key
                    );
            }
        }
    }
}
