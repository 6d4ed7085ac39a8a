/*
 * Appends timestamped records to text log files on background threads, retrying when the file
 * cannot be opened. Event and error entries both pass through the five-argument WriteLog, which
 * applies the enable flag, substitutes a default path under the application base directory, packs
 * the arguments into a tuple and starts a new thread running logThreadMethod. That thread tries up
 * to 60 times to open the file for append in UTF-8, pausing between failures. A separate
 * three-argument path works the same way with longer pauses and no enable flag. Callers return
 * before anything is written, so records from concurrent calls can land in any order.
 */
using System;
using System.IO;
using System.Text;
using BradaTro.Settings;

namespace BradaTro.Log
{
    public static class LogUtils
    {
        /// <summary>
        /// Both defaults are computed once from the base directory and are used only when a caller
        /// passes a null or empty file name.
        /// </summary>
        static string defLogEventsFile = AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs\appLog.txt";
        static string defErrLogFile = AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs\errorLog.txt";

        public static void WriteErrLog(Exception exc, string mess, BradaTroSettings settings)
        {
            WriteErrLog(exc, mess, settings.useErrLog, settings.ErrLog);
        }

        /// <summary>
        /// Once enabled, an error entry always goes through WriteLog with logging switched on and a
        /// line-break separator, so the exception message and the text sit on separate lines.
        /// </summary>
        public static void WriteErrLog(Exception exc, string mess, bool useErrLog, string errLogFile)
        {
            if (!useErrLog)
                return;

            if (string.IsNullOrEmpty(errLogFile))
                errLogFile = defErrLogFile;

            // A null exception still produces a record, with a fixed placeholder in place of the
            // message.
            string arg0 = (exc != null) ? exc.Message : "Exception = null";
            string separator = "\r\n";
            WriteLog(arg0, mess, true, errLogFile, separator);
        }

        public static void WriteLog(string event_description, string result, BradaTroSettings settings)
        {
            try
            {
                string separator = "\t";
                WriteLog(event_description, result, settings.logevents, settings.logPath, separator);
            }
            catch (Exception exc)
            {
                // A failure here is routed to the error log using the same settings object.
                WriteErrLog(exc, "Problem with log writing.", settings);                
            }
        }
        public static void WriteLog(string event_description, string result, bool logevents, string logeventsFileName)
        {
            WriteLog(event_description, result, logevents, logeventsFileName, "\t");
        }
        public static void WriteLog(string event_description, string result, bool logevents, string logeventsFileName, string separator)
        {
            try
            {
                if (!logevents)
                    return;

                if (string.IsNullOrEmpty(logeventsFileName))
                    logeventsFileName = defLogEventsFile;

                // The tuple order is relied on by logThreadMethod: Item1 description, Item2
                // result, Item3 path, Item4 separator.
                var oParam = Tuple.Create(event_description, result, logeventsFileName, separator);
                System.Threading.Thread t = new System.Threading.Thread(logThreadMethod);
                t.Start(oParam);
            }
            catch (Exception exc) 
            {
                WriteErrLog(exc, "Problem with log writing.", true, "logProblems.txt");
            }
        }

        static void logThreadMethod(object oParam)
        {
            var Params = (Tuple<string, string, string, string>)oParam;
            if(Params.Item3 == null)
                return;                

            string logFile = Params.Item3;
            
            // Each failed open, such as when another log thread holds the file, waits 50 ms, so 60
            // attempts give roughly 3 seconds before the record is dropped without any report.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(logFile, true, Encoding.UTF8))
                    {
                        // The header carries the attempt counter, so a value above 0 shows that
                        // earlier opens failed.
                        sw.WriteLine("\r\n" + System.DateTime.Now.ToString() + " : " + System.DateTime.Now.Millisecond.ToString() + "\t\t\tFile access attempts =  " + i.ToString());
                        sw.WriteLine(Params.Item1 + Params.Item4 + Params.Item2);
                        sw.WriteLine("*************** End of Record ************************");
                    }
                    return;                          
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(50);
                    continue;
                }
            }
        }       

        public static void WriteErrLog(Exception exc, string mess, string filename)
        {
            string arg0 = (exc != null) ? exc.Message : "No exception";
            WriteLog(arg0, mess, filename);
        }

        /// <summary>
        /// The filename is used exactly as given: there is no enable flag and no default path.
        /// </summary>
        public static void WriteLog(string arg0, string arg1, string filename)
        {
            var oParam = Tuple.Create(arg0, arg1, filename);
            System.Threading.Thread t = new System.Threading.Thread(LogInThread);
            t.Start(oParam);
        }

        private static void LogInThread(object oParam)
        {
            var Params = (Tuple<string, string, string>)oParam;
            // A record whose second text is null or empty is skipped, even when the first text has
            // content.
            if (string.IsNullOrEmpty(Params.Item2))
                return;

            // Pauses here are 100 ms, so retries last up to about 6 seconds; break ends the loop
            // after the first successful write.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(Params.Item3, true, Encoding.UTF8))
                    {
                        sw.WriteLine("\r\n" + System.DateTime.Now.ToString() + " : " + System.DateTime.Now.Millisecond.ToString() + "\t\t\tFile access attempts =  " + i.ToString());
                        sw.WriteLine(Params.Item1 + "\r\n" + Params.Item2);
                        sw.WriteLine("*************** End of Record ************************");
                    }
                    break;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
            }
        }
    }
}
