/*
 * Supports a TCP server's client sessions: a probe for whether an endpoint accepts connections,
 * console output routing, a per-connection user record with a login deadline, credential and
 * rights checks against an SQLite database, and a heartbeat countdown over the shared user list. A
 * login starts with SetUpLoginRequest, which builds the request in the static doclog with a fresh
 * check string. CheckUserLogin or SimplifiedCheckLogin then verifies the reply, and both look the
 * user up through CheckLoginPsw, leaving its name, rights row and admin flag on the checker
 * instance. HeartBeat works on RegUserList.registeredUserList, which must be assigned first:
 * Revival resets one user's counter, and StepToDeath decrements every counter and reports users
 * below zero through EvtUserDead.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Generic;
using System.Threading;

using System.Data.SQLite;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Management;
using System.Security.Cryptography;
using NpgsqlTypes;
using Npgsql;
using Microsoft.Win32;
using System.Xml;

using BradaTro.ExtendedTypes;
using BradaTro.Settings;
using BradaTro.XmlUtils;
using BradaTro.Utilits;
using BradaTro.Log;
using System.Windows.Forms.VisualStyles;
using System.Timers;
using BradaTro.UDP;

namespace BradaTro.TCP
{
    public class TcpChecker
    {
        /// <summary>
        /// Starts an asynchronous connect and waits at most timeout milliseconds (400 by default)
        /// for it to finish; the using block disposes the socket whether or not the connect
        /// completed. Any exception, such as an unparsable address, yields false.
        /// </summary>
        public static bool CheckIsServerListening(string ipAddress, int port, int timeout = 400)
        {
            bool isSuccess = false;
            try
            {
                using (Socket testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    IAsyncResult asyncresult = testSocket.BeginConnect(ipAddress, port, null, null);
                    isSuccess = asyncresult.AsyncWaitHandle.WaitOne(timeout, true);
                    if (isSuccess) testSocket.EndConnect(asyncresult); // a refused connection signals too; EndConnect throws it
                    testSocket.Close();
                }
                return isSuccess;
            }
            catch
            { return false; }
        }
    }

    public class ConsOut
    {
        public static void SendOut(string str2out, bool isService, AsyncServer consoleServer = null)
        {
            // In console mode the text goes to standard output; in service mode it goes through
            // consoleServer, and when that is null the text is dropped.
            if (!isService)
                System.Console.WriteLine(str2out);
            else if (consoleServer != null)
                consoleServer.Send(null, str2out, false, true, false);
        }
    }

    public class RegisteredUser : IDisposable
    {
        public System.Timers.Timer loginTimer;
        public string login = null;
        public string psw = null;
        public ConnectionInfo Connection;
        /// <summary>
        /// Heartbeat counter: it starts at 0, so a user not revived before the next StepToDeath
        /// reaches -1 and is reported dead.
        /// </summary>
        public int isAlive = 0;
        public string chkString;
        public bool admin = false;
        public string SocketID;
        public string ipAdr;
        public long dbId;
        public long rightTableID;
        public string clientType;
        public string clientNick;
        public mUDPClient udpClient = null;
        public IPEndPoint udpEndpoint = null;

        /// <summary>
        /// The login deadline starts as soon as the object is built: after 1500 ms, once (AutoReset
        /// is false), the static EvtLoginTimerExpired is raised on a thread-pool thread with
        /// whatever Connection holds then. Close or Dispose before that stops it.
        /// </summary>
        public RegisteredUser()
        {
            loginTimer = new System.Timers.Timer(1500);
            loginTimer.AutoReset = false;
            loginTimer.Elapsed += new ElapsedEventHandler(loginTimer_Elapsed);
            loginTimer.Start();
        }

        void loginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            On_EvtLoginTimerExpired(Connection);
        }

        public static event cbLoginTimerExpired EvtLoginTimerExpired;
        protected virtual void On_EvtLoginTimerExpired(ConnectionInfo Connection)
        {
            if (EvtLoginTimerExpired != null)
                EvtLoginTimerExpired(Connection);
        }

        /// <summary>
        /// Connection must be set, since its socket is closed here; Dispose then stops the login
        /// timer.
        /// </summary>
        public void Close()
        {
            if (udpClient != null)
                udpClient.Close();
            udpEndpoint = null;
            Connection.socket.Close();
            Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Removing a freshly built delegate works because delegates to the same method on the same
        /// instance compare equal; the finalizer also ends up here.
        /// </summary>
        public void Dispose()
        {
            if (loginTimer != null)
            {
                loginTimer.Elapsed -= new ElapsedEventHandler(loginTimer_Elapsed);
                loginTimer.Enabled = false;
                loginTimer.Stop();
                loginTimer.Close();
            }
        }

        ~RegisteredUser()
        {
            Dispose();
        }

        #endregion
    }

    public class RegUserList
    {
        public static BlockingList<RegisteredUser> registeredUserList;
        public static BlockingList<RegisteredUser> localRegisteredUserList;
    }

    /// <summary>
    /// The table and column names given to the constructor are spliced into the SQL text, while
    /// login and password are passed as parameters.
    /// </summary>
    public class UniversalLoginCheck : IDisposable
    {
        string userTableName;
        string rightsTableName;
        string idColumnName;
        string rightToCheckName1;
        string rightToCheckName2;

        public long dbId = -1;
        /// <summary>
        /// doclog and checkString are static, so every instance sees the request built by the
        /// latest SetUpLoginRequest or SetupLogOutRequest call.
        /// </summary>
        public static XmlDocument doclog;
        public static string checkString;
        public string userName;
        public string login;
        public string clientType;
        public bool admin = false;
        public long rightTableID;
        public int user_idx = -1;

        public UniversalLoginCheck(string userTableName, string rightsTableName, string idColumnName, string rightToCheckName1, string rightToCheckName2)
        {
            this.userTableName = userTableName;
            this.rightsTableName = rightsTableName;
            this.idColumnName = idColumnName;
            this.rightToCheckName1 = rightToCheckName1;
            this.rightToCheckName2 = rightToCheckName2;
        }

        /// <summary>
        /// Four random bytes are read as an unsigned 32-bit value and reduced modulo 10,000,000, so
        /// checkString is 0 to 9999999 with no leading zeros; 4,000,000,123, for example, gives
        /// 123.
        /// </summary>
        public static void SetUpLoginRequest()
        {
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(randomBytes);
            checkString = (BitConverter.ToUInt32(randomBytes, 0) % 10000000).ToString();
            doclog = xmlBuilder.SetupBaseDoc("SETUP");
            xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "COMMAND", null, null, "PLSLOGIN");
            xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "CHECK", null, null, checkString);
        }

        public static void SetupLogOutRequest(string cause)
        {
            doclog = xmlBuilder.SetupBaseDoc("SETUP");
            xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "COMMAND", null, null, "SERVERCLOSED");
            xmlBuilder.AddNode(doclog, "SERVERCLOSED", null, null, null, "CAUSE", null, null, cause);
        }

        /// <summary>
        /// With noLogin set it returns true without checking credentials or touching dbId.
        /// Otherwise a blank login or password, or a lookup result of -1 or -2, returns false with
        /// a matching message in cause, and any other result is accepted.
        /// </summary>
        public bool CheckUserLogin(string dbFileName, ConnectionInfo connection, XmlDocument doc, bool strictCheck, bool noLogin, ref string cause, ref long dbId)
        {
            login = xmlParser.FindNode(doc, "LOGIN_NAME", null, null, null, null, null);
            string password = xmlParser.FindNode(doc, "LOGIN_PSW", null, null, null, null, null);
            clientType = xmlParser.FindNode(doc, "CLIENT_TYPE", null, null, null, null, null);
            string check = xmlParser.FindNode(doc, "CHECK", null, null, null, null, null);
            if (!noLogin)
            {
                if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                {
                    cause = "Incomplete authentication data received";
                    return false;
                }

                dbId = CheckLoginPsw(dbFileName, login, password, userTableName, rightsTableName, idColumnName, rightToCheckName1, rightToCheckName2);
                if (dbId == -1)
                {
                    cause = "Wrong login-password combination";
                    return false;
                }
                else if (dbId == -2)
                {
                    cause = "Some user with high privilegues already logged-in";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The received text must equal EnrMD5.Result of the negated check value; for chkString
        /// "1234567" the input is "-1234567". A non-numeric chkString makes Convert.ToInt64 throw
        /// to the caller.
        /// </summary>
        public static bool CheckString(string chkString, string rcvdString)
        {
            if (rcvdString == EnrMD5.Result((Convert.ToInt64(chkString) * -1).ToString()))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the id of the first user row whose Login and Password match, or -1 when there is
        /// none. It also sets userName (empty for NULL), rightTableID and admin.
        /// </summary>
        private long CheckLoginPsw(string dbFileName, string login, string psw, string userTableName, string rightsTableName, string idColumnName, string rightToCheckName1, string rightToCheckName2)
        {
            string strCon;

            long uid = -1;
            strCon = @"Data Source = " + dbFileName + ";Version = 3;Password=";
            using (SQLiteConnection cn = new SQLiteConnection(strCon))
            {
                cn.Open();
                SQLiteCommand cm = new SQLiteCommand(cn);

                cm.CommandText = "SELECT " + idColumnName + ", UserName, RigthsTableID FROM " + userTableName + " WHERE Login = @login AND Password = @psw;";
                cm.Parameters.AddWithValue("@login", login);
                cm.Parameters.AddWithValue("@psw", psw);
                SQLiteDataReader dr = cm.ExecuteReader();
                if (dr.HasRows)
                {
                    dr.Read();
                    uid = dr.GetInt64(0);
                    userName = dr.GetValue(1) == DBNull.Value ? "" : dr.GetString(1);
                    rightTableID = dr.GetInt64(2);
                }
                dr.Close();

                cm.Dispose();

                // This query runs even when no user matched, with rightTableID as it stood before,
                // which is 0 on a fresh instance.
                SQLiteCommand cm1 = new SQLiteCommand(cn);
                cm1.CommandText = "SELECT " + rightToCheckName1 + ", " + rightToCheckName2 + " FROM " + rightsTableName + " WHERE id = " + rightTableID.ToString();
                SQLiteDataReader dr1 = cm1.ExecuteReader();

                admin = false;
                if (dr1.HasRows)
                {
                    dr1.Read();
                    // admin becomes true only when the rights row exists and both named columns
                    // are non-NULL and convert to true.
                    bool b1 = dr1.GetValue(0) != DBNull.Value && Convert.ToBoolean(dr1.GetValue(0));
                    bool b2 = dr1.GetValue(1) != DBNull.Value && Convert.ToBoolean(dr1.GetValue(1));

                    if (b1 & b2)
                    {
                        admin = true;
                    }
                }
                dr1.Close();

                cm1.Dispose();

                return uid;
            }
        }

        /// <summary>
        /// Succeeds only if CHECK answers generatedScheck, the credentials match a user row and
        /// CLIENT_TYPE is exactly "sli_manager". CheckString runs first, so a wrong check value
        /// never reaches the database.
        /// </summary>
        public bool SimplifiedCheckLogin(string dbFileName, ConnectionInfo connection, XmlDocument doc, string generatedScheck)
        {
            string login = xmlParser.FindNode(doc, "LOGIN_NAME", null, null, null, null, null);
            string password = xmlParser.FindNode(doc, "LOGIN_PSW", null, null, null, null, null);
            string ct = xmlParser.FindNode(doc, "CLIENT_TYPE", null, null, null, null, null);
            string check = xmlParser.FindNode(doc, "CHECK", null, null, null, null, null);

            if (CheckString(generatedScheck, check)
                && CheckLoginPsw(dbFileName, login, password, userTableName, rightsTableName, idColumnName, rightToCheckName1, rightToCheckName2) != -1)
            {
                if (!string.IsNullOrEmpty(ct) && ct == "sli_manager")
                {
                    return true;
                }
            }

            return false;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        ~UniversalLoginCheck()
        {
            Dispose();
        }

        #endregion
    }

    public class HeartBeat
    {
        public static event UserDeadHandler EvtUserDead;
        private static void On_EvtUserDead(RegisteredUser deadUser)
        {
            if (EvtUserDead != null)
                EvtUserDead(deadUser);
        }

        /// <summary>
        /// Dead users are collected first and reported after the loop, so EvtUserDead handlers run
        /// outside the enumeration of the shared list. A user revived to 300 is reported on the
        /// 301st call unless revived again.
        /// </summary>
        public static void StepToDeath()
        {
            List<RegisteredUser> users2Stop = new List<RegisteredUser>();
            foreach (RegisteredUser item in RegUserList.registeredUserList)
            {
                item.isAlive--;
                if (item.isAlive < 0)
                    users2Stop.Add(item);
            }

            foreach (RegisteredUser item in users2Stop)
                On_EvtUserDead(item);
        }

        /// <summary>
        /// Resets to 300 the counter of the first user whose Connection compares equal; a
        /// connection with no registered user is ignored.
        /// </summary>
        public static void Revival(ConnectionInfo userConnection)
        {
            foreach (RegisteredUser item in RegUserList.registeredUserList)
            {
                if (item.Connection == userConnection)
                {
                    item.isAlive = 300;
                    break;
                }
            }
        }
    }
}
