/*
 * Runs PostgreSQL requests through ADO.NET DataTables and DataSets. A caller fills a DB_Action
 * with a table or dataset, an optional query and a Required_db_action value, then passes it to
 * DB_Job.MakeAction with either a PG_Driver or a raw NpgsqlConnection. Resolve opens a closed
 * connection, and MakeRequest sends the request to one helper that loads, reloads, saves or
 * selects. DB_Job is entirely static: MakeAction stores the request in mydb_action, and the
 * PostgreSQL helpers read their table, name and connection from that field rather than from
 * parameters, so it must be set before Resolve runs. Results such as a new row id are written back
 * into the same DB_Action.
 */
using System;
using Npgsql;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using BradaTro.TCP.TcpConsole;
using System.Collections.Generic;
using BradaTro.Log;


namespace BradaTro.DB
{
   
    /// <summary>
    /// Request and result in one object. Callers set the table, query and action; Insert_Record
    /// writes added_row_ObjID back, and Update_Record reads it to choose which row to reload.
    /// </summary>
    public class DB_Action
    {
        
        public DataSet dataset { set; get; }
        public DataTable datatable { set; get; }
        public string tableNameForLastIdrequest { get; set; }
        public string query { set; get; }
        public bool row_added { set; get; }
        public bool row_inserted { set; get; }
        public Int64 added_row_idx { set; get; }
        public Int64 added_row_ObjID { set; get; }
        public Int64 updated_row_ID { get; set; }
        public Int64 updated_row_idx { set; get; }
        public bool update_dgv { set; get; }
        public string from_method { set; get; }
        public AnnounceObject announce_obj { set; get; }
        public Required_db_action db_action { set; get; }
        public string dbFile { set; get; }

        /// <summary>
        /// db_connection is the SQLite connection used only by the lastDate action. pgConnection is
        /// overwritten by MakeRequest with the connection given to Resolve; when it is null the
        /// helpers fall back to DB_Job's static connection.
        /// </summary>
        public SQLiteConnection db_connection { set; get; }
        public NpgsqlConnection pgConnection { set; get; }

        public DB_Action(string squery, DataTable found_dt)
        {
            datatable = found_dt;
            query = squery;
            // Only this constructor sets the id fields to -1; the others leave them at 0.
            // Update_Record builds its WHERE clause from added_row_ObjID, so a request built here
            // without an earlier insert reloads id = -1.
            added_row_ObjID = added_row_idx = updated_row_ID = updated_row_idx = -1;
        }

        public DB_Action(DataSet ds)
        {
            dataset = ds;
        }

        public DB_Action(DataTable dt)
        {
            datatable = dt;
        }
        public DB_Action(DataTable dt, bool row_added)
        {
            datatable = dt;
        }

        public DB_Action(string tableNameForLastID)
        {
            this.tableNameForLastIdrequest = tableNameForLastID;
        }
       
    }

    public class PG_Driver
    {
        public NpgsqlConnection connection;
        public string my_sq_ex { set; get; }
        public string dbName;
        
        public PG_Driver(string server, int port, string dbName, string user, string password)
        {
            this.dbName = dbName;
            // A failed open is only printed. If Open throws, the field still holds the
            // NpgsqlConnection that OpenConnection created before the throw, still closed, and
            // Resolve tries to open it again on the next request.
            try
            {
                connection = this.OpenConnection(server, port, dbName, user, password);
            }
            catch (Exception e)
            {
                TcpConsole.WriteLine(e.Message);
            }
        }
       
        public NpgsqlConnection OpenConnection(string server, int port, string dbName, string user, string password)
        {
            // The builder turns the separate parts into a connection string, so the values need no
            // manual quoting.
            NpgsqlConnectionStringBuilder cs = new NpgsqlConnectionStringBuilder();
            cs.Host = server;
            cs.Port = port;
            cs.Username = user;
            cs.Password = password;
            cs.Database = dbName;
            connection = new NpgsqlConnection(cs.ConnectionString);
            connection.Open();

            // The connection is also stored in the field, so later commands and MakeAction use it.
            // The method returns null only if Open returns without reaching the Open state.
            if (connection.State == ConnectionState.Open)
            {
                return connection;
            }
            return null;
        }

        /// <summary>
        /// Returns the affected row count from ExecuteNonQuery, or -5 on any failure, which keeps
        /// failures apart from real counts and from -1. The error text goes to the console.
        /// </summary>
        public int  NonExecuteQuery(string query)
        {
            using (NpgsqlCommand cmnd = new NpgsqlCommand(query, connection))
            {
                try
                {
                   return cmnd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return -5;
                }
            }
        }
        
        /// <summary>
        /// The command is disposed on return but the reader is not. The caller owns the reader and
        /// must close it before running another command on this connection.
        /// </summary>
        public NpgsqlDataReader Query(string query)
        {
            using (NpgsqlCommand cmnd = new NpgsqlCommand(query, connection))
            {
                NpgsqlDataReader reader = cmnd.ExecuteReader();
                return reader;
            }
        }

        /// <summary>
        /// currval returns the value that nextval last gave in this session for the sequence behind
        /// tableName.id. It must therefore run on the same connection as the INSERT and after it;
        /// otherwise PostgreSQL raises an error. The table name can be a parameter because
        /// pg_get_serial_sequence takes it as text, not as an identifier.
        /// </summary>
        public Int64 GetLastRowInsertedID(string tableName)
        {
            Int64 result = -1;
            string squery = "SELECT currval(pg_get_serial_sequence(@table,'id'))";

            using (NpgsqlCommand command = new NpgsqlCommand(squery, connection))
            {               
                    command.Parameters.AddWithValue("table", tableName);
                    result = (Int64)command.ExecuteScalar();
                    return result;               
            }
        }

        /// <summary>
        /// Errors are kept as text in my_sq_ex instead of being thrown.
        /// </summary>
        public void  Close()
        {
            
                try
                {
                connection.Close();
                }
                catch (Exception my_sq_e)
                {
                    my_sq_ex = my_sq_e.ToString();

                }
        }
    }

    /// <summary>
    /// Static executor for DB_Action requests. The fields below are shared by every call, so one
    /// request's values stay in place until the next MakeAction replaces them.
    /// </summary>
    public class DB_Job
    {
        private static DB_Action mydb_action;
        private static string connectionString;
        /// <summary>
        /// Fallback connection for the helpers when the request's pgConnection is null.
        /// </summary>
        private static NpgsqlConnection connection;
        /// <summary>
        /// Copy of the request's query, read by SelectWithQuery.
        /// </summary>
        private static string sel_query;
        private static Int64 added_obj_id = -1;
        private static byte[] empty = new byte[] { 0, 255, 0, 255, 0 };
        public static Int64 lastID = -1;


        /// <summary>
        /// Any exception becomes false, as does a false from Resolve.
        /// </summary>
        public static bool MakeAction(DB_Action db_action, PG_Driver dbDriver)
        {

            try
            {
                // Must be set before Resolve, because the helpers read the request from this
                // static field and not from the argument passed down.
                mydb_action = db_action;
                // A null dbDriver throws here and is caught as false.
                return Resolve(db_action,dbDriver.connection);
            }
            catch
            {
                return false;
            }
        }

        public static bool MakeAction(DB_Action db_action, NpgsqlConnection connection)
        {

            try
            {
                mydb_action = db_action;
                return Resolve(db_action, connection);

            }
            catch
            {
                return false;
            }
        }

       
        /// <summary>
        /// A closed connection is opened here and left open afterwards. The updates log their
        /// failures; all but SelectWithQuery let exceptions reach this method.
        /// </summary>
        public static bool Resolve(DB_Action db_action, NpgsqlConnection connection)
        {
            try
            {
                if (connection != null)
                {
                    // A connection in any state other than Closed is passed on unchanged. A null
                    // one is not rejected: MakeRequest still runs and the helpers use the static
                    // fallback.
                    if(connection.State == ConnectionState.Closed) 
                    {
                        connection.Open();
                    }
                
                }
                // Returns true whenever MakeRequest returns. That includes action values that do
                // no work and selects whose errors SelectWithQuery has already logged.
                MakeRequest(db_action, connection);
                return true;
            }
            catch (Exception)
            {
                return false; 
            }
        }

        private static void MakeRequest(DB_Action db_action, NpgsqlConnection connection)
        {

            sel_query = db_action.query;
            // Stored on the request so each helper picks it up through mydb_action, which
            // MakeAction set to this same object.
            mydb_action.pgConnection = connection;


            // Each action value maps to one helper. update_db and update_db_no_grid share
            // Update_AllRecords, and insert_db_external runs Update_Record, which reloads only the
            // row named by added_row_ObjID.
            switch (db_action.db_action)
            {
                case Required_db_action.init_ds:
                    {
                        Init_DS();
                        break;
                    }

                case Required_db_action.init_dt:
                    {
                        Init_DT(mydb_action.datatable);
                        break;
                    }

                case Required_db_action.insert_db:
                    {
                        Insert_Record();
                        break;
                    }

                case Required_db_action.insert_db_external:
                    {
                        Update_Record();
                        break;
                    }


                case Required_db_action.refresh_ds:
                    {
                        Refresh_DS();
                        break;
                    }
                case Required_db_action.refresh_dt:
                    {
                        Refresh_DT();
                        break;
                    }

                case Required_db_action.update_db:
                    {
                        Update_AllRecords();
                        break;
                    }

                case Required_db_action.update_accept_dt:
                    {
                        UpdateAcceptDT();
                        break;
                    }

                case Required_db_action.update_if_fails:
                    {
                        Update_IfFails();
                        break;
                    } 
                case Required_db_action.update_db_no_grid:
                    {
                        Update_AllRecords();
                        break;
                    }

                // Does nothing, and Resolve still reports true.
                case Required_db_action.delete_rec_from_db:
                    {
                        break;
                    }

                case Required_db_action.select_query:
                    {
                        SelectWithQuery();
                        break;
                    }

                case Required_db_action.lastDate:
                    {
                        // Uses the SQLite connection in db_connection, not the PostgreSQL one; the
                        // returned date is not kept here.
                        GetLastArchivationDate(db_action.query, mydb_action.db_connection);
                        break;
                    }



                default:
                    break;

            }
        }


        /// <summary>
        /// Same dispatch, but it does not set pgConnection and has no lastDate case. The helpers
        /// use whatever pgConnection the request already holds.
        /// </summary>
        private static void MakeRequest(DB_Action db_action)
        {

            sel_query = db_action.query;

            switch (db_action.db_action)
            {
                case Required_db_action.init_ds:
                    {
                        Init_DS();
                        break;
                    }

                case Required_db_action.init_dt:
                    {
                        Init_DT(mydb_action.datatable);
                        break;
                    }

                case Required_db_action.insert_db:
                    {
                        Insert_Record();
                        break;
                    }

                case Required_db_action.insert_db_external:
                    {
                        Update_Record();
                        break;
                    }


                case Required_db_action.refresh_ds:
                    {
                        Refresh_DS();
                        break;
                    }
                case Required_db_action.refresh_dt:
                    {
                        Refresh_DT();
                        break;
                    }

                case Required_db_action.update_db:
                    {
                        Update_AllRecords();
                        break;
                    }

                case Required_db_action.update_accept_dt:
                    {
                        UpdateAcceptDT();
                        break;
                    }

                case Required_db_action.update_if_fails:
                    {
                        Update_IfFails();
                        break;
                    } 
                case Required_db_action.update_db_no_grid:
                    {
                        Update_AllRecords();
                        break;
                    }

                case Required_db_action.delete_rec_from_db:
                    {
                        break;
                    }

                case Required_db_action.select_query:
                    {
                        SelectWithQuery();
                        break;
                    }

                    default:
                    break;

            }
        }

 

        /// <summary>
        /// Fills each table of the dataset with every row of the database table that has the same
        /// name. The names go straight from DataTable.TableName into the SQL text, and Fill adds to
        /// any rows already present.
        /// </summary>
        private static void Init_DS()
        {
            using (NpgsqlDataAdapter dataadapter = new NpgsqlDataAdapter())
            {
                foreach (DataTable dt in mydb_action.dataset.Tables)
                {
                    dataadapter.SelectCommand =
                        new NpgsqlCommand("SELECT * FROM " + dt.TableName,
                        mydb_action.pgConnection != null ? mydb_action.pgConnection : connection);
                    dataadapter.Fill(dt);                 
                }
            }
                
        }

        /// <summary>
        /// Builds the query from mydb_action.datatable's name but fills the dt argument;
        /// MakeRequest passes the same table for both.
        /// </summary>
        private static void Init_DT(DataTable dt)
        {
            using (NpgsqlDataAdapter dataadapter
                = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName,
                mydb_action.pgConnection!= null ? mydb_action.pgConnection : connection))
            {
                dataadapter.Fill(dt);
            }
        }

        

        /// <summary>
        /// Sends the table's Added rows as INSERTs, then asks the sequence for the id just issued
        /// and writes it into the last row. The new row must therefore be last, and the table needs
        /// a serial column named id. Example: if the INSERT drew 42 from the sequence, the last
        /// row's id and added_row_ObjID both become 42.
        /// </summary>
        private static void Insert_Record()
        {

            using (NpgsqlDataAdapter dataAdapter
               = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName,
               mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
            {
                dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                dataAdapter.Update(mydb_action.datatable);
            
                // Must follow Update on the same connection, since currval is defined only after
                // the INSERT has called nextval in this session.
                added_obj_id = GetLastRowInsertedID();
                mydb_action.datatable.Rows[mydb_action.datatable.Rows.Count - 1]["id"] = added_obj_id;

                mydb_action.added_row_ObjID = added_obj_id;
                // Runs after the id is written, so the id edit is not left pending as a Modified
                // row.
                mydb_action.datatable.AcceptChanges();

            }
        }

       

        /// <summary>
        /// Saves pending changes, then reloads the whole table from the database.
        /// </summary>
        private static void Update_AllRecords()
        {
            using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
            {
                dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                try
                {
                    // GetChanges returns null when nothing is pending. The adapter works on the
                    // copy, so the original rows are still marked as changed and need
                    // AcceptChanges.
                    if (mydb_action.datatable.GetChanges() != null)
                    {
                        dataAdapter.Update(mydb_action.datatable.GetChanges());
                        mydb_action.datatable.AcceptChanges();
                    }
                    // Reloads the whole table after every call, even with no changes, so values
                    // set on the server replace the local ones.
                    mydb_action.datatable.Clear();
                    dataAdapter.Fill(mydb_action.datatable);
                }
                catch (Exception e)
                {
                    LogUtils.WriteErrLog(e, "UpdateDB Error. From Method: " + mydb_action.from_method + 
                        "\r\nUpdate command: \n" + dataAdapter.UpdateCommand.CommandText, true, "errorLog.txt");

                    List<string> changedRows = new List<string>();
                    if (mydb_action.datatable.HasErrors)
                    {
                        foreach (DataRow changedRow in mydb_action.datatable.GetErrors())
                        {
                            
                            changedRows.Add(" Violation Row: " + changedRow["id"].ToString());
                        }
                    }
                    // Rethrown after logging, so Resolve returns false. The table keeps its
                    // pending changes because AcceptChanges was not reached.
                    throw;
                }
            }             
        }


        /// <summary>
        /// Saves the inserts, updates and deletes of the whole table in one Update without
        /// reloading, so values generated on the server are not read back. With nothing pending it
        /// returns at once.
        /// </summary>
        private static void UpdateAcceptDT()
        {
                using (NpgsqlDataAdapter dataAdapter
               = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName,
               mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))

                using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
                {
                    dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                    dataAdapter.DeleteCommand = commandBuilder.GetDeleteCommand();
                    dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();

                    try
                    {
                        if (mydb_action.datatable.GetChanges() != null)   
                        {
                            dataAdapter.Update(mydb_action.datatable);
                            mydb_action.datatable.AcceptChanges();
                        }
                        else
                            return;
                    }
                    catch (Exception e)
                    {
                        LogUtils.WriteErrLog(e, "UpdateDB Error. From Method: " + mydb_action.from_method + 
                            "\r\nUpdate command: \n" + dataAdapter.UpdateCommand.CommandText, true, "errorLog.txt");
                        throw;
                    }
                }
        }

        /// <summary>
        /// Saves updates and deletes under the conflict option set below, without reloading the
        /// table.
        /// </summary>
        private static void Update_IfFails()
        {
          using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
            {
                // On a conflict with a change made meanwhile the row is replaced: the generated
                // statements find their row by the primary key alone.
                commandBuilder.ConflictOption = ConflictOption.OverwriteChanges;
                dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                dataAdapter.DeleteCommand = commandBuilder.GetDeleteCommand();
                try
                {
                    dataAdapter.Update(mydb_action.datatable);
                    mydb_action.datatable.AcceptChanges();
                }
                catch (Exception e) 
                {
                    commandBuilder.Dispose();
                    LogUtils.WriteErrLog(e, "UpdateDB Error: " + mydb_action.from_method, true, "errorLog.txt");

                    List<string> changedRows = new List<string>();
                    if (mydb_action.datatable.HasErrors)
                    {
                        foreach (DataRow changedRow in mydb_action.datatable.GetErrors())
                        {
                            
                            changedRows.Add(" Violation Row: " + changedRow["id"].ToString());
                        }
                    }
                    throw;
                }
            }      

        }

        /// <summary>
        /// The adapter's select is narrowed to id = added_row_ObjID, and that narrowing affects
        /// only the reload; Update still sends every pending change in the table. Example: with 17,
        /// after the save the table holds only row 17 as reloaded from the database.
        /// </summary>
        private static void Update_Record()
        {
            using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter("SELECT * FROM " + mydb_action.datatable.TableName + " WHERE id = " + mydb_action.added_row_ObjID.ToString(),
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            // The builder gives the adapter its update and insert commands
            using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
            {
                try
                {
                    dataAdapter.Update(mydb_action.datatable);
                    
                    mydb_action.datatable.AcceptChanges();
                    mydb_action.datatable.Clear();
                    dataAdapter.Fill(mydb_action.datatable);
                }
                catch (Exception e) 
                {
                    List<string> changedRows = new List<string>();
                    if (mydb_action.datatable.HasErrors)
                    {
                        foreach (DataRow changedRow in mydb_action.datatable.GetErrors())
                        {
                            
                            changedRows.Add(" Violation Row: " + changedRow["id"].ToString());
                        }
                    }
                    LogUtils.WriteErrLog(e, "UpdateDB Error: " + mydb_action.from_method, true, "errorLog.txt");
                    throw;
                }
            }       
           
        }


        /// <summary>
        /// Runs the request's own query text. Rows are added to the table, which is not cleared
        /// first, and AcceptChanges marks them unchanged. Errors are logged and not rethrown, so
        /// Resolve reports true.
        /// </summary>
        private static void SelectWithQuery()
        {
            using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter(sel_query,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            using (NpgsqlCommandBuilder commandBuilder = new NpgsqlCommandBuilder(dataAdapter))
            {

                try
                {

                    dataAdapter.Fill(mydb_action.datatable);
                    mydb_action.datatable.AcceptChanges();


                }
                catch (Exception e)
                {
                    LogUtils.WriteErrLog(e, "DB Error. From Method: " + mydb_action.from_method + 
                        "\r\nSelect command: \n" + dataAdapter.SelectCommand.CommandText, true, "errorLog.txt");
                }
            }
            
        }

       

        /// <summary>
        /// Clears each table before Fill so rows are replaced, not merged or repeated.
        /// AcceptChanges leaves every row Unchanged, so the next save sends nothing for them.
        /// </summary>
        private static void Refresh_DS()
        {
            foreach(DataTable dt in mydb_action.dataset.Tables)
            {
                using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter("SELECT * FROM " + dt.TableName,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
                {
                    dt.Clear();

                    dataAdapter.Fill(dt);
                    dt.AcceptChanges();
                }
            
            }
        }

        /// <summary>
        /// Same reload as Refresh_DS for the single request table.
        /// </summary>
        private static void Refresh_DT()
        {

            DataTable dt = mydb_action.datatable;

            using (NpgsqlDataAdapter dataAdapter
                = new NpgsqlDataAdapter("SELECT * FROM " + dt.TableName,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            {               
                dt.Clear();

                dataAdapter.Fill(dt);
                dt.AcceptChanges();
            }
        }

        
        //It is must used ONLY within Insert_Record()
        public static Int64 GetLastRowInsertedID()
        {
            // Same sequence lookup as PG_Driver's, keyed on the request table's name and run on
            // the request's connection.
            Int64 result = -1;
            string squery = "SELECT currval(pg_get_serial_sequence(@table,'id'))";

            using (NpgsqlCommand command = new NpgsqlCommand(squery,
                mydb_action.pgConnection != null ? mydb_action.pgConnection : connection))
            {
                    command.Parameters.AddWithValue("table", mydb_action.datatable.TableName);
                    result = (Int64)command.ExecuteScalar();
                    return result;
              
            }
        }


       


        /// <summary>
        /// Reads the first column of the first row as a date. With no rows, or on any error, it
        /// returns DateTime.MinValue, which callers can test for. A null connection is not opened;
        /// ExecuteReader then throws, and the catch returns that same default.
        /// </summary>
        public static DateTime GetLastArchivationDate(string query, SQLiteConnection ais_connection)
        {
            DateTime result = new DateTime(1, 1, 1, 0, 0, 0);

            if (ais_connection != null)
            {
                 if (ais_connection.State == ConnectionState.Closed) ais_connection.Open(); 
            }            

            SQLiteCommand command = new SQLiteCommand(query, ais_connection);
            SQLiteDataReader reader = null;
            try
            {
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    // Convert.ToDateTime accepts a DateTime or parses text, so a date stored as
                    // text in SQLite also works. A value it cannot parse throws and lands in the
                    // catch.
                    result = Convert.ToDateTime(reader.GetValue(0));
                    reader.Close();
                    command.Dispose();
                    return result;
                }
                else
                {
                    reader.Close();
                    command.Dispose();
                    return result;
                }
            }
            catch (Exception e)
            {
                LogUtils.WriteErrLog(e, "Error in UpdateDB: GetLastID", true, null);
                if (reader != null)
                    reader.Close();
                command.Dispose();
                return result;
            }
        }

      
    }
}
