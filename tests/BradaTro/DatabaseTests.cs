using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using BradaTro.DB;
using BradaTro.ExtendedTypes;
using BradaTro.TCP;
using BradaTro.Utilits;
using Xunit;

namespace Tests.BradaTro {
    /// <summary>
    /// The fixture gives one server to every test of this class, so tables stay between tests. That
    /// is why each test uses its own table names.
    /// </summary>
    public class DatabaseTests : IClassFixture<PostgresServer> {
        private readonly string sqliteFile = Path.Combine(TestSupport.NewFolder(), "users.db");
        /// <summary>
        /// The empty password works only because the fixture's cluster uses trust login.
        /// </summary>
        private readonly PG_Driver driver = new PG_Driver("127.0.0.1", PostgresServer.Port, "postgres", "postgres", "");

        // The users' tables the login checks read, in SQLite and in PostgreSQL.
        private const string UsersTables = "CREATE TABLE Users (id bigint, UserName text, RigthsTableID bigint, Login text, Password text);" +
            "CREATE TABLE u_rights (id bigint, add_user boolean, add_stage boolean);";

        private static void Execute(System.Data.Common.DbConnection connection, string sql, params object[] values) {
            using (var command = connection.CreateCommand()) {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++) {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        private static void FillUsers(System.Data.Common.DbConnection connection) {
            Execute(connection, UsersTables);
            Execute(connection, "INSERT INTO Users VALUES (@p0, @p1, @p2, @p3, @p4)", 7L, "Ann Lee", 1L, "ann", "secret");
            Execute(connection, "INSERT INTO u_rights VALUES (@p0, @p1, @p2)", 1L, false, true);
        }

        private SQLiteConnection OpenSqlite() {
            var connection = new SQLiteConnection("Data Source = " + sqliteFile + ";Version = 3;Password=");
            connection.Open();
            return connection;
        }

        private static DB_Action Action(Required_db_action what, DataTable table) {
            return new DB_Action("SELECT * FROM items ORDER BY id", table) { db_action = what };
        }

        [Fact]
        public void PgDriverAndDbJobSelectInsertUpdateAndDeleteRows() {
            Assert.NotNull(driver.connection);
            Assert.Equal(-1, driver.NonExecuteQuery("CREATE TABLE items (id serial PRIMARY KEY, name text, qty int)"));
            var table = new DataTable("items");
            // The select fills the table's columns, so the Rows.Add below matches them by
            // position.
            Assert.True(DB_Job.MakeAction(Action(Required_db_action.select_query, table), driver));
            Assert.Equal(0, table.Rows.Count);

            // DBNull for id lets the serial column give the key. Lines below show the new id 1
            // written back to both the action and the row.
            table.Rows.Add(DBNull.Value, "pen", 3);
            DB_Action insert = Action(Required_db_action.insert_db, table);
            Assert.True(DB_Job.MakeAction(insert, driver.connection));
            Assert.Equal(1L, insert.added_row_ObjID);
            Assert.Equal(1, table.Rows[0]["id"]);

            table.Rows[0]["qty"] = 5;
            Assert.True(DB_Job.MakeAction(Action(Required_db_action.update_db, table), driver.connection));
            using (var reader = driver.Query("SELECT name, qty FROM items")) {
                Assert.True(reader.Read());
                Assert.Equal("pen", reader.GetString(0));
                Assert.Equal(5, reader.GetInt32(1));
            }

            table.Rows[0].Delete();
            // The deleted row is sent as a delete, leaving the table empty.
            Assert.True(DB_Job.MakeAction(Action(Required_db_action.update_accept_dt, table), driver.connection));
            using (var reader = driver.Query("SELECT count(*) FROM items")) {
                reader.Read();
                Assert.Equal(0L, reader.GetInt64(0));
            }
            driver.Close();
        }

        private int Qty() {
            using (var reader = driver.Query("SELECT qty FROM parts")) {
                reader.Read();
                return reader.GetInt32(0);
            }
        }

        [Fact]
        public void ExternalInsertsAndReplacingUpdatesAreSaved() {
            driver.NonExecuteQuery("CREATE TABLE parts (id serial PRIMARY KEY, name text, qty int)");
            driver.NonExecuteQuery("INSERT INTO parts (name, qty) VALUES ('nut', 1)");
            var table = new DataTable("parts");
            Assert.True(DB_Job.MakeAction(new DB_Action("SELECT * FROM parts", table) { db_action = Required_db_action.select_query }, driver));
            // update_if_fails replaces a row that another session has changed meanwhile.
            driver.NonExecuteQuery("UPDATE parts SET qty = 9");
            table.Rows[0]["qty"] = 2;
            // These actions take only the table, so an empty query text is enough.
            Assert.True(DB_Job.MakeAction(new DB_Action("", table) { db_action = Required_db_action.update_if_fails }, driver.connection));
            Assert.Equal(2, Qty());
            table.Rows[0]["qty"] = 3;
            // added_row_ObjID names the row with id 1 as the one to write.
            Assert.True(DB_Job.MakeAction(new DB_Action("", table) { db_action = Required_db_action.insert_db_external, added_row_ObjID = 1 }, driver.connection));
            Assert.Equal(3, Qty());

            // insert_db_external and update_db do not overwrite such a change: they report and log the failure.
            driver.NonExecuteQuery("UPDATE parts SET qty = 9");
            table.Rows[0]["qty"] = 4;
            string cwd = Environment.CurrentDirectory;
            // The error log goes to errorLog.txt in the current directory, so a fresh folder keeps
            // it apart. The directory is process-wide, so it is restored in finally.
            Environment.CurrentDirectory = TestSupport.NewFolder();
            try {
                Assert.False(DB_Job.MakeAction(new DB_Action("", table) { db_action = Required_db_action.insert_db_external, added_row_ObjID = 1 }, driver));
                Assert.False(DB_Job.MakeAction(new DB_Action("", table) { db_action = Required_db_action.update_db }, driver.connection));
                // The log is written in the background, so the test polls for up to 60 × 50 ms = 3
                // s.
                for (int i = 0; i < 60 && !File.Exists("errorLog.txt"); i++) Thread.Sleep(50);
                Assert.True(File.Exists("errorLog.txt"));
            } finally {
                Environment.CurrentDirectory = cwd;
            }
            // The value from the other session, 9, survives both refused writes.
            Assert.Equal(9, Qty());
            driver.Close();
        }

        [Fact]
        public void LastArchivationDateIsReadFromSqlite() {
            using (SQLiteConnection connection = OpenSqlite()) {
                new SQLiteCommand("CREATE TABLE archive (date text)", connection).ExecuteNonQuery();
                // With no rows, max gives NULL, read as DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, DB_Job.GetLastArchivationDate("SELECT max(date) FROM archive", connection));
                // The dates are text in year-month-day order, so max over text picks the latest.
                Execute(connection, "INSERT INTO archive VALUES (@p0), (@p1)", "2024-03-01 10:00:00", "2024-05-02 23:15:00");
                Assert.Equal(new DateTime(2024, 5, 2, 23, 15, 0), DB_Job.GetLastArchivationDate("SELECT max(date) FROM archive", connection));
            }
        }

        // A login reply as the client of this dialect sends it, answering the PLSLOGIN check.
        private static string LoginReply(string password) {
            // CHECK carries the MD5 result of "-" plus the check string set by SetUpLoginRequest,
            // so the reply only matches after that call.
            return "<SETUP><PLSLOGIN_ACK>PLSLOGIN_ACK</PLSLOGIN_ACK><LOGIN_NAME>ann</LOGIN_NAME><LOGIN_PSW>" + password +
                "</LOGIN_PSW><CLIENT_TYPE>RecIt</CLIENT_TYPE><CHECK>" + EnrMD5.Result("-" + LoginLogout.checkString) + "</CHECK></SETUP>";
        }

        private static RegisteredUser Connected() {
            LoginLogout.SetUpLoginRequest();
            // A new registry keeps users of other tests out of the login's lookup by connection.
            RegUserList.registeredUserList = new BlockingList<RegisteredUser>();
            var user = new RegisteredUser { Connection = new ConnectionInfo { Name = "42" }, chkString = LoginLogout.checkString };
            RegUserList.registeredUserList.Add(user);
            return user;
        }

        private static void LoginChecks(string dbFile, Npgsql.NpgsqlConnection pg) {
            string cause = null;
            long dbId = 0;
            RegisteredUser user = Connected();
            Assert.False(LoginLogout.CheckUserLogin(dbFile, user.Connection, LoginReply("guess"), true, false, ref cause, ref dbId, pg));
            Assert.Equal("Wrong login-password combination", cause);
            Assert.True(LoginLogout.CheckUserLogin(dbFile, user.Connection, LoginReply("secret"), true, false, ref cause, ref dbId, pg));
            // 7 is the id FillUsers inserted for this login.
            Assert.Equal(7, dbId);
            Assert.Equal(new object[] { "ann", "Ann Lee", "RecIt", 1L, false }, new object[] { user.login, user.clientNick, user.clientType, user.rightTableID, user.admin });

            // A client let in without a login gets nothing of the login before it.
            var anonymous = new RegisteredUser { Connection = new ConnectionInfo { Name = "43" }, chkString = LoginLogout.checkString };
            RegUserList.registeredUserList.Add(anonymous);
            Assert.True(LoginLogout.CheckUserLogin(dbFile, anonymous.Connection, LoginReply(""), true, true, ref cause, ref dbId, pg));
            Assert.Equal(new object[] { "", 0L, false }, new object[] { anonymous.clientNick, anonymous.rightTableID, anonymous.admin });
        }

        [Fact]
        public void LoginsAreCheckedAgainstSqlite() {
            using (SQLiteConnection connection = OpenSqlite())
                FillUsers(connection);
            // The connection is closed first, so the login check opens the SQLite file itself.
            // With no PostgreSQL connection given, it reads that file.
            LoginChecks(sqliteFile, null);

            // The names must match the tables and columns in UsersTables.
            var check = new UniversalLoginCheck("Users", "u_rights", "id", "add_user", "add_stage");
            string cause = null;
            long dbId = 0;
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(LoginReply("guess"));
            Assert.False(check.CheckUserLogin(sqliteFile, null, doc, true, false, ref cause, ref dbId));
            Assert.Equal("Wrong login-password combination", cause);
            doc.LoadXml(LoginReply("secret"));
            Assert.True(check.CheckUserLogin(sqliteFile, null, doc, true, false, ref cause, ref dbId));
            Assert.Equal(new object[] { 7L, "Ann Lee", false }, new object[] { dbId, check.userName, check.admin });

            // The manager's check takes the password too.
            doc.LoadXml(LoginReply("guess").Replace("RecIt", "sli_manager"));
            Assert.False(check.SimplifiedCheckLogin(sqliteFile, null, doc, LoginLogout.checkString));
            doc.LoadXml(LoginReply("secret").Replace("RecIt", "sli_manager"));
            Assert.True(check.SimplifiedCheckLogin(sqliteFile, null, doc, LoginLogout.checkString));
        }

        [Fact]
        public void LoginsAreCheckedAgainstPostgres() {
            FillUsers(driver.connection);
            // Here the file is null and the PostgreSQL connection is given instead.
            LoginChecks(null, driver.connection);
            driver.Close();
        }
    }
}
