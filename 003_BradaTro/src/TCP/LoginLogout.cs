/*
 * Builds the login-request and logout XML documents for clients, and checks a client's login reply
 * against a user table in SQLite or PostgreSQL and against the registered user list.
 * SetUpLoginRequest stores a random check number in checkString and a PLSLOGIN document in doclog.
 * CheckUserLogin parses the reply and looks up the credentials through CheckLoginPsw. It finds the
 * connection by name in RegUserList.registeredUserList, optionally verifies the check value, and
 * writes the result into that entry through ApproveUserInList. The static fields userName,
 * rightTableID and admin carry the database results to ApproveUserInList, so login checks for
 * different connections must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.Xml;
using System.Net.Mail;
using BradaTro.XmlUtils;
using BradaTro.Mail;
using BradaTro.Utilits;
using Npgsql;

namespace BradaTro.TCP
{
    /// <summary>
    /// Performs creation of login/logout XML according protocol requirements
    /// </summary>
    public class LoginLogout
    {
        /// <summary>
        /// Holds the document built by the last call to either setup method; each call replaces it.
        /// </summary>
        public static System.Xml.XmlDocument doclog;
        /// <summary>
        /// The decimal text of the last random check number, in the range 0 to 9,999,999.
        /// </summary>
        public static string checkString;
        /// <summary>
        /// Filled by the database lookup and copied into the registered user entry as its nick.
        /// </summary>
        private static string userName;
        // Pointer to user rights table in the db
        private static long rightTableID;
        /// <summary>
        /// Set true by the lookup only when the rights row has both add_user and add_stage;
        /// ApproveUserInList copies it to the user entry.
        /// </summary>
        private static bool admin;
        /// <summary>
        /// Login request
        /// </summary>
        public static void SetUpLoginRequest()
        {
            // Generation of random sequence for MD5 check
            byte[] randomBytes = new byte[4];
            // Four bytes from the cryptographic generator give one unsigned 32-bit number.
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                rng.GetBytes(randomBytes);
            // The modulo keeps at most seven digits with no leading zeros; for example,
            // 4,294,967,295 % 10,000,000 = 4,967,295, giving "4967295".
            checkString = (BitConverter.ToUInt32(randomBytes, 0) % 10000000).ToString();

            // The document carries a PLSLOGIN command and the check value under SETUP.
            doclog = XmlUtils.xmlBuilder.SetupBaseDoc("SETUP");
            XmlUtils.xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "COMMAND", null, null, "PLSLOGIN");
            XmlUtils.xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "CHECK", null, null, checkString);
        }

        /// <summary>
        /// Builds a SERVERCLOSED command whose CAUSE node carries the caller's reason text,
        /// replacing doclog.
        /// </summary>
        public static void SetupLogOutRequest(string cause)
        {
            doclog = XmlUtils.xmlBuilder.SetupBaseDoc("SETUP");
            XmlUtils.xmlBuilder.AddNode(doclog, "SETUP", null, null, null, "COMMAND", null, null, "SERVERCLOSED");
            XmlUtils.xmlBuilder.AddNode(doclog, "SERVERCLOSED", null, null, null, "CAUSE", null, null, cause);
        }
        /// <summary>
        /// Check if received rvdMess contains
        /// </summary>
        /// <param name="_userList">The UsersList.txt</param>
        /// <param name="connection">Connection candidate</param>
        /// <param name="rvdMess">Looking for login command</param>
        /// <param name="strictCheck">Whether MD5 array check required</param>
        /// <returns></returns>
        public static bool CheckUserLogin(List<object> _userList, string dbFileName, ConnectionInfo connection, string rvdMess,
                                          bool strictCheck, bool noLogin, ref string cause, ref long dbId)
        {
            // This overload returns false on every call and leaves cause and dbId unchanged.
            return false;
        }

        /// <summary>
        /// Returns true only after the reply parses, has PLSLOGIN_ACK, passes the credential and
        /// check rules, and matches a registered connection by name. Every return sets cause. dbId
        /// ends as the user id, or as -1 when noLogin skips the lookup.
        /// </summary>
        public static bool CheckUserLogin(string dbFileName, ConnectionInfo connection, string rvdMess, bool strictCheck,
                                          bool noLogin, ref string cause, ref long dbId, NpgsqlConnection dbConnection = null)
        {
            // Negative dbId indicates that login dds not exist
            dbId = -1;

            // A null reply skips all checks and falls to the generic failure at the end.
            if (rvdMess != null)
            {
                string login_name;
                string login_password;
                string client_type;

                XmlDocument doc = new XmlDocument();
                // Malformed text makes LoadXml throw, which is reported as a non-XML message.
                try { doc.LoadXml(rvdMess); }
                catch (XmlException) { cause = "Not XML document in Received Message"; return false; }
                // A null result from FindNode means the reply carries some other command.
                string temp = XmlUtils.xmlParser.FindNode(doc, "PLSLOGIN_ACK");
                if (temp == null)
                {
                    cause = "other command";
                    return false;
                }
                login_name = XmlUtils.xmlParser.FindNode(doc, "LOGIN_NAME");
                login_password = XmlUtils.xmlParser.FindNode(doc, "LOGIN_PSW");
                client_type = XmlUtils.xmlParser.FindNode(doc, "CLIENT_TYPE");
                string checkStringIn = XmlUtils.xmlParser.FindNode(doc, "CHECK");

                // The name and rights of an earlier login must not pass to this one
                userName = "";
                // Reset so that a failed lookup cannot leave a previous user's rights in place.
                rightTableID = 0;
                admin = false;
                // Get Id in the User's State Table if login-rightTable exist
                if (!noLogin)
                {
                    // With noLogin set, credentials are not checked at all, and dbId stays -1 when
                    // it reaches ApproveUserInList.
                    if (string.IsNullOrWhiteSpace(login_name) || string.IsNullOrWhiteSpace(login_password))
                    {
                        cause = "Incomplete authentication data received";
                        return false;
                    }
                    // The lookup returns the user's id, -1 for no matching login and password, or
                    // -2 when an admin is already registered.
                    dbId = CheckLoginPsw(dbFileName, login_name, login_password, dbConnection);
                    if (dbId == -1)
                    {
                        cause = "Wrong login-password combination";
                        return false;
                    }
                    if (dbId == -2)
                    {
                        cause = "Some user with high privilegues already logged-in";
                        return false;
                    }
                }
                // If no entry has this connection's Name, the loop ends and the generic failure is
                // returned.
                for (int i = 0; i < RegUserList.registeredUserList.Count; i++)
                {
                    if (RegUserList.registeredUserList[i].Connection.Name == connection.Name)
                    {
                        // In strict mode, the CHECK value from the reply must match the value
                        // derived from the entry's stored chkString.
                        if (strictCheck)
                        {
                            if (CheckString(RegUserList.registeredUserList[i].chkString, checkStringIn))
                            {
                                if (!noLogin)
                                {
                                    // Rejects a second login of the same database user while one
                                    // is already registered; this check applies only in strict
                                    // mode and only when noLogin is false.
                                    foreach (RegisteredUser regUser in RegUserList.registeredUserList)
                                    {
                                        if (regUser.dbId == dbId)
                                        {
                                            cause = "Such User: " + login_name + " already Logged-in";
                                            return false; // if exists interrupts the search
                                        }
                                    }
                                }
                                // if success go to INCREMENT_ALIVE timer
                                ApproveUserInList(i, dbId, login_name, client_type);
                                cause = "Client " + RegUserList.registeredUserList[i].Connection.Name + " successfully  logged-in as '" + login_name + "'";
                                return true;
                            }
                            else
                            {
                                cause = "Wrong check sequence";
                                return false;
                            }
                        }
                        else
                        {
                            // Without strict mode, the first entry whose name matches is approved
                            // without checking the CHECK value.
                            ApproveUserInList(i, dbId, login_name, client_type);
                            cause = "Client " + RegUserList.registeredUserList[i].Connection.Name + " successfully  logged-in as '" + login_name + "'";
                            return true;
                        }
                    }
                }
            }
            cause = "Not XML document in Received Message or Users List is empty";
            return false;
        }

        /// <summary>
        /// Check MD5 code string including locally stored random sequence.
        /// </summary>
        /// <param name="chkString">Examined MD5 code string</param>
        /// <param name="rcvdString">Reference MD% code string</param>
        /// <returns>True if code is correct</returns>
        public static bool CheckString(string chkString, string rcvdString)
        {
            // The stored number is negated before EnrMD5.Result is applied; for example, chkString
            // "4967295" gives the input "-4967295". Non-numeric text makes Convert.ToInt64 throw.
            if (rcvdString == EnrMD5.Result((Convert.ToInt64(chkString) * -1).ToString()))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Looks for login name in Login/users rights table and checks if the login password is correct.
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <param name="login"></param>
        /// <param name="psw"></param>
        /// <returns></returns>
        private static long CheckLoginPsw(string dbFileName, string login, string psw, NpgsqlConnection connection=null)
        {
            // Id in the login rightTable Users
            Int64 userId = -1;
            
            // When a PostgreSQL connection is given, dbFileName is ignored and that database is
            // used instead.
            if (connection != null)
            {
                // it is now PostgreSQL database
                return CheckPswInPGDB(connection, login, psw);
            }
            
            
            

            // The SQLite database is opened per call from the given file name and closed when the
            // using block ends.
            string connString = "Data Source = " + dbFileName + ";Version = 3;Password=";
            using (SQLiteConnection connection1 = new SQLiteConnection(connString))
            {
                connection1.Open();
                // getting Id-pointer to users rights table
                string sqlCommand = "SELECT id, UserName, RigthsTableID " +
                                    "FROM Users WHERE Login = @login AND " +
                                    "Password = @psw;";

                // The login and password are bound as parameters, not written into the SQL text.
                SQLiteCommand sql_cmd = new SQLiteCommand(sqlCommand, connection1);
                sql_cmd.Parameters.AddWithValue("@login", login);
                sql_cmd.Parameters.AddWithValue("@psw", psw);
                SQLiteDataReader sqlite_datareader1 = sql_cmd.ExecuteReader();
                // Only the first matching row is read; a null UserName becomes an empty string.
                if (sqlite_datareader1.HasRows)
                {
                    sqlite_datareader1.Read();
                    userId = sqlite_datareader1.GetInt64(0);
                    userName = sqlite_datareader1.GetValue(1) == System.DBNull.Value ? "" : sqlite_datareader1.GetString(1);
                    rightTableID = sqlite_datareader1.GetInt64(2);
                }

                sqlite_datareader1.Close();
                sql_cmd.Dispose();

                // getting user rights
                sqlCommand = "SELECT add_user, add_stage " +
                             "FROM u_rights WHERE id = " + rightTableID.ToString();

                // The rights query uses rightTableID, which stays 0 from the caller's reset when
                // no user row matched.
                SQLiteCommand cmd = new SQLiteCommand(sqlCommand, connection1);
                SQLiteDataReader sqlite_datareader2 = cmd.ExecuteReader();
                admin = false;
                if (sqlite_datareader2.HasRows)
                {
                    sqlite_datareader2.Read();
                    bool add_user = sqlite_datareader2.GetValue(0) == System.DBNull.Value ? false : Convert.ToBoolean(sqlite_datareader2.GetValue(0));
                    bool add_stage = sqlite_datareader2.GetValue(1) == System.DBNull.Value ? false : Convert.ToBoolean(sqlite_datareader2.GetValue(1));
                    // The -2 result replaces whatever id the first query returned whenever the
                    // rights are full and any registered user is already admin.
                    if (add_user && add_stage)
                    {
                        admin = true;
                        foreach (RegisteredUser regUser in RegUserList.registeredUserList)
                        {
                            if (regUser.admin)
                            {
                                userId = -2;
                                break;
                            }
                        }
                    }
                }

                sqlite_datareader2.Close();
                cmd.Dispose();

                // The id returned is -1 when no row matched, -2 for a blocked second admin,
                // otherwise the user's id.
                return userId;
            }
        }
        /// <summary>
        /// Chacks passwords in Postgresql database. Naming conventions are slightly differ.
        /// </summary>
        /// <param name="login"></param>
        /// <param name="psw"></param>
        /// <returns></returns>
        private static long CheckPswInPGDB(NpgsqlConnection connection, string login, string psw)
        {
            // User Id in the login rightTable Users
            Int64 userId = -1;
            // check login-passwords
            string sqlCommand = "SELECT id, UserName, RigthsTableID " +
                                    "FROM Users WHERE login = @login AND " +
                                    "password = @psw";
            // Npgsql parameter names here omit the @ prefix used in the SQL text.
            using (NpgsqlCommand command = new NpgsqlCommand(sqlCommand, connection))
            {
                command.Parameters.AddWithValue("login", login);
                command.Parameters.AddWithValue("psw", psw);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // As in the SQLite path, only the first matching row sets the id, name and
                        // rights pointer.
                        reader.Read();
                        userId = reader.GetInt64(0);
                        userName = reader.GetValue(1) == System.DBNull.Value ? "" : reader.GetString(1);
                        rightTableID = reader.GetInt64(2);
                    }
                }
            }
            // check user privelegue              
            sqlCommand = "SELECT add_user, add_stage " +
                             "FROM u_rights WHERE id = " + rightTableID.ToString();
            // The caller owns the PostgreSQL connection, which is left open for it after the
            // check.
            using (NpgsqlCommand cmd = new NpgsqlCommand(sqlCommand, connection))
            {
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    admin = false;
                    if (reader.HasRows)
                    {
                        reader.Read();
                        bool add_user = reader.GetValue(0) == System.DBNull.Value ? false : Convert.ToBoolean(reader.GetValue(0));
                        bool add_stage = reader.GetValue(1) == System.DBNull.Value ? false : Convert.ToBoolean(reader.GetValue(1));
                        // Same admin rule as the SQLite path: both flags give admin, and an
                        // existing admin turns the result into -2.
                        if (add_user && add_stage)
                        {
                            admin = true;
                            foreach (RegisteredUser regUser in RegUserList.registeredUserList)
                            {
                                if (regUser.admin)
                                {
                                    userId = -2;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return userId;
        }

        /// <summary>
        /// Stops the entry's login timer and copies the outcome into the entry at index i. The dbId
        /// goes to both the entry and its connection, and isAlive starts at 30. Empty login or
        /// client type becomes "Anonymous", and nick, rights pointer and admin flag come from the
        /// static fields set by the last lookup.
        /// </summary>
        private static void ApproveUserInList(int i, long dbId, string login, string clientType)
        {
            RegUserList.registeredUserList[i].loginTimer.Stop();
            RegUserList.registeredUserList[i].loginTimer.Enabled = false;
            RegUserList.registeredUserList[i].dbId = RegUserList.registeredUserList[i].Connection.dbId = dbId;
            RegUserList.registeredUserList[i].isAlive = 30;
            RegUserList.registeredUserList[i].clientType = string.IsNullOrEmpty(clientType) ? "Anonymous" : clientType;
            RegUserList.registeredUserList[i].login = string.IsNullOrEmpty(login) ? "Anonymous" : login;
            RegUserList.registeredUserList[i].clientNick = userName;
            RegUserList.registeredUserList[i].rightTableID = rightTableID;
            RegUserList.registeredUserList[i].admin = admin;
        }

        public LoginLogout() { }

    }
}
