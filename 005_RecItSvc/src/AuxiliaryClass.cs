/*
 * Helpers for the recorder service: netsh firewall rule setup, background Base64 encoding of a
 * recorded file with a completion event, retrying file logs gated by a log level, and MD5 hex
 * hashing. Each firewall class does all its work in its constructor. It runs a netsh "show rule"
 * query, decides from the output whether the rule exists, and only then runs an "add rule"
 * command. S64Factory returns at once and hands its result to subscribers from a worker thread.
 * LogUtils writes to files named in RecSettings, or to defaults in the application base directory
 * when settings are null or the name is blank.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Xml.Schema;
using System.IO;
using System.Threading;
using BradaTro.TCP;
using BradaTro.TCP.TcpConsole;
using System.Security.Cryptography;
using SIP_Recorder;


namespace RecItSvc
{
    public class RegistrationData
    {
        /// <summary>
        /// Static, so every part of the process reads and writes the same flag without sharing an
        /// instance.
        /// </summary>
        public static bool IsService { get; set; }
        public static bool OutToTcp { get; set; }
    }

    public class SetFirewall
    {
        Process fwProcess;
        /// <summary>
        /// Stays -1000 until a netsh run has exited; each run overwrites it, so after construction
        /// it holds the exit code of the last netsh run.
        /// </summary>
        public int exiteCode = -1000;
        public string processOutput = string.Empty;

        public SetFirewall(string ruleName, string ruleDescription, string ipToOpen, int portToOpen, TransportType transport)
        {
            // Double quotes are stripped so the name cannot close the quoted name= argument early;
            // a null name becomes an empty name.
            string safeRuleName = (ruleName ?? string.Empty).Replace("\"", "");
            string @argsToShow = " advfirewall firewall show rule name=\"" + safeRuleName + "\"";
            string @args = " advfirewall firewall add rule name=\"" + safeRuleName + "\" dir=in action=allow protocol=" + transport.ToString().ToUpper() + " localport=" + portToOpen.ToString();
            using (fwProcess = new Process())
            {
                try
                {
                    fwProcess.StartInfo.FileName = @"C:\WINDOWS\System32\netsh.exe";
                    fwProcess.StartInfo.Arguments = argsToShow;
                    fwProcess.StartInfo.UseShellExecute = false;
                    fwProcess.StartInfo.RedirectStandardOutput = true;
                    fwProcess.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(866);
                    fwProcess.StartInfo.CreateNoWindow = true;
                    TcpConsole.WriteLine(fwProcess.StartInfo.Arguments);
                    fwProcess.Start();
                    // Output is read to the end before WaitForExit, so netsh cannot block on a
                    // full output pipe while this thread waits for it to exit.
                    this.processOutput = fwProcess.StandardOutput.ReadToEnd();
                    fwProcess.WaitForExit();
                    exiteCode = fwProcess.ExitCode;
                    // Existence is judged by output length alone: splitting on CRLF must give more
                    // than five pieces. A one-line reply ending in CRLF gives two pieces, so the
                    // code goes on to add the rule.
                    if (processOutput.Split(new string[] { "\r\n" }, StringSplitOptions.None).Length > 5)
                    {
                        TcpConsole.WriteLine("Rule already exists.");
                        return;
                    }
                }
                finally
                {
                }
            }
            // Appends the query and its raw output to rule.txt in the working directory before
            // adding.
            using (StreamWriter sw = new StreamWriter("rule.txt", true, Encoding.UTF8))
            {
                sw.WriteLine(argsToShow);
                sw.WriteLine("Process Output: " + this.processOutput);
            }
            // This run has no output redirection, so processOutput still holds the query's output
            // afterwards.
            using (fwProcess = new Process())
            {
                fwProcess.StartInfo.FileName = @"C:\WINDOWS\System32\netsh.exe";
                fwProcess.StartInfo.Arguments = args;
                fwProcess.StartInfo.CreateNoWindow = true;
                fwProcess.Start();
                fwProcess.WaitForExit();
                exiteCode = fwProcess.ExitCode;
                TcpConsole.WriteLine("Rule added.");
            }
        }
    }

    /// <summary>
    /// Like SetFirewall, but the port may be a list string, and the query is verbose. The rule
    /// counts as existing only when its listed local port matches. The added rule carries a
    /// description and a program path, and a failed query aborts without adding.
    /// </summary>
    public class UpdateFirewall
    {
        Process fwProcess;
        public int exiteCode = -1000;
        public string processOutput = string.Empty;

        public UpdateFirewall(string ruleName, string ruleDescription, string ipToOpen, string portToOpen, TransportType transport)
        {
            string safeRuleName = (ruleName ?? string.Empty).Replace("\"", "");
            string safeDescription = (ruleDescription ?? string.Empty).Replace("\"", "");
            // Spaces are removed, so "5060, 5061" becomes "5060,5061", the form later compared
            // with the port text that netsh prints.
            string safePort = (portToOpen ?? string.Empty).Replace("\"", "").Replace(" ", "");
            string argsToShow = " advfirewall firewall show rule name=\"" + safeRuleName + "\" verbose";
            // program= names recitsvc.exe in the application base directory, so the rule is tied
            // to that executable as well as the port.
            string args = " advfirewall firewall add rule name=\"" + safeRuleName + "\" dir=in action=allow protocol=" + transport.ToString().ToUpper()
                + " localport=" + safePort + " description=\"" + safeDescription + "\" program= \"" + AppDomain.CurrentDomain.BaseDirectory + "recitsvc.exe\"";
            using (fwProcess = new Process())
            {
                try
                {
                    fwProcess.StartInfo.FileName = @"C:\WINDOWS\System32\netsh.exe";
                    fwProcess.StartInfo.Arguments = argsToShow;
                    fwProcess.StartInfo.UseShellExecute = false;
                    fwProcess.StartInfo.RedirectStandardOutput = true;
                    fwProcess.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(866);
                    fwProcess.StartInfo.CreateNoWindow = true;
                    TcpConsole.WriteLine(fwProcess.StartInfo.Arguments);
                    fwProcess.Start();
                    this.processOutput = fwProcess.StandardOutput.ReadToEnd();
                    fwProcess.WaitForExit();
                    exiteCode = fwProcess.ExitCode;
                    if (processOutput.Split(new string[] { "\r\n" }, StringSplitOptions.None).Length > 5)
                    {
                        // Output with five or fewer pieces is never scanned, so a short reply
                        // always leads to adding the rule.
                        foreach (string _l in processOutput.Split(new string[] { "\r\n" }, StringSplitOptions.None))
                        {
                            // Matches the port label in either of two output languages; ToLower
                            // makes the match case-insensitive.
                            if (_l.ToLower().StartsWith("localport:") || _l.ToLower().StartsWith("локальный порт:"))
                            {
                                // Takes the text after the first colon with leading spaces
                                // trimmed, e.g. "LocalPort:      5060" gives "5060".
                                string _p = _l.Split(':')[1].TrimStart(new char[] { ' ' });
                                // Compared against safePort, the list the rule was added with.
                                if (_p.ToLower() == safePort)
                                {
                                    TcpConsole.WriteLine("Rule already exists.");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while querying, such as netsh failing to start, is logged and
                    // ends the constructor, so no rule is added.
                    TcpConsole.WriteLine("Firewall rule " + ruleName + " cannot be checked: " + ex.Message);
                    return;
                }
                finally
                {
                }
            }

            // Overwritten on each run (append is false), unlike rule.txt, which accumulates.
            using (StreamWriter sw = new StreamWriter("fwrule.txt", false, Encoding.UTF8))
            {
                sw.WriteLine(argsToShow);
                sw.WriteLine("Process Output: " + this.processOutput);
            } 
            using (fwProcess = new Process())
            {
                fwProcess.StartInfo.FileName = @"C:\WINDOWS\System32\netsh.exe";
                fwProcess.StartInfo.Arguments = args;
                fwProcess.StartInfo.CreateNoWindow = true;
                fwProcess.Start();
                fwProcess.WaitForExit();
                exiteCode = fwProcess.ExitCode;
                // Only exit code 0 is reported as success.
                if (exiteCode == 0)
                {
                    TcpConsole.WriteLine("Rule " + ruleName + " added.");
                }
                else
                {
                    TcpConsole.WriteLine("Rule " + ruleName + " cannot be added.");
                }
            } 
        }
    }

    /// <summary>
    /// The factory passes itself as the last argument, so one handler can serve several factories
    /// and tell them apart.
    /// </summary>
    public delegate void S64IsReadyHandler(string fileName, string s64, ConnectionInfo connection, S64Factory s64Factory);

    /// <summary>
    /// Turns a file's bytes into a Base64 string off the caller's thread and reports the result
    /// through EventS64IsReady.
    /// </summary>
    public class S64Factory
    {
        public event S64IsReadyHandler EventS64IsReady;
        public S64Factory(string fileName, ConnectionInfo connection, S64IsReadyHandler onReady = null)
        {
            // Subscribed before the worker starts: a small file is read before the caller could subscribe.
            EventS64IsReady += onReady;
            string s64 = string.Empty;
            Thread _worker = new Thread(() => {
                TcpConsole.WriteLine("Start convert Audio to S64. Recorded File Name: " + fileName);
                // Waits until the file can be opened for reading, for up to 50 tries 300 ms apart,
                // about 15 seconds.
                if (S64Factory.TryToDoWithFileStream(fileName, 50, 300))
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        byte[] _buf = null;
                        // The whole file is buffered. Base64 gives 4 characters per 3 bytes, so a
                        // 300,000-byte file yields 400,000 characters.
                        _buf = new byte[fs.Length];
                        fs.Read(_buf, 0, Convert.ToInt32(fs.Length));
                        s64 = Convert.ToBase64String(_buf, 0, _buf.Length);
                    }
                    TcpConsole.WriteLine("Audio to S64 converted. Recorded File Name: " + fileName);
                }
                else
                {
                    TcpConsole.WriteLine("Audio to S64 convert failed. Recorded File Name: " + fileName);
                }
                // Raised on failure too, with s64 still empty, and always on the worker thread, so
                // handlers must check for an empty string and marshal to their own thread.
                if (EventS64IsReady != null) EventS64IsReady(fileName, s64, connection, this);
            });
            // A background thread does not keep the process alive once foreground threads have
            // ended.
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Returns true as soon as the file opens and closes without an IOException. Other
        /// exception types propagate, and count 0 returns false at once. The worst-case wait is
        /// count × msecTimeOut milliseconds.
        /// </summary>
        public static bool TryToDoWithFileStream(String file, int count, int msecTimeOut)
        {
            FileStream stream = null;
            for (int i = 0; i < count; i++)
            {
                try { stream = File.OpenRead(file); stream.Close(); return true; }
                catch (IOException) { Thread.Sleep(msecTimeOut); continue; }
            }
            return false;
        }

    }

    public class LogUtils
    {
        public static void WriteErrLog(Exception exc, string mess, SIP_Recorder.RecSettings settings)
        {
            // rec_log_level 0 turns error logging off; null settings never suppress it.
            if (settings != null && settings.rec_log_level == 0) return;

            string log_err_file = settings == null || string.IsNullOrEmpty(settings.errorLogFile) ? AppDomain.CurrentDomain.BaseDirectory + "\\errorLog.txt" : settings.errorLogFile;

            // A single attempt is made, and any failure to write is swallowed so logging never
            // throws to the caller.
            try
            {                
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(log_err_file, true, System.Text.Encoding.Default))
                {
                    sw.WriteLine("\r\n" + DateTime.Now.ToString() + " : " + DateTime.Now.Millisecond.ToString());
                    sw.WriteLine(mess);
                    if (exc != null)
                    {
                        sw.WriteLine(exc.Message);
                        sw.WriteLine(exc.StackTrace);
                    }

                }
            }
            catch
            { 
            }
        }



        /// <summary>
        /// Each call starts its own thread and returns at once, so entries from concurrent calls
        /// may land in any order. The level check happens on that thread.
        /// </summary>
        public static void WriteLog(String event_description, String result, SIP_Recorder.RecSettings settings)
        {
            Tuple<string, string, RecSettings> input = Tuple.Create<string, string, RecSettings>(event_description, result, settings);

            Thread LogThread = new Thread(new ParameterizedThreadStart(logThreadMethod));
            LogThread.Start(input);
        }        

        private static void logThreadMethod(object oParam)
        {
            Tuple<string, string, RecSettings> input = (Tuple<string, string, RecSettings>)oParam;
            // Levels below 2 suppress application logging, so only level 2 and above, or null
            // settings, write.
            if (input.Item3 != null && input.Item3.rec_log_level < 2) return;

            string log_file = input.Item3 == null || string.IsNullOrWhiteSpace(input.Item3.appLogFile) ?  AppDomain.CurrentDomain.BaseDirectory + "\\log.txt" : input.Item3.appLogFile;

          
            // Up to 60 attempts 50 ms apart, about 3 seconds, for when another writer holds the
            // file. The attempt index goes into each header, and the loop stops after the first
            // successful write.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(log_file, true, System.Text.Encoding.Default))
                    {
                        sw.WriteLine("\r\n" + DateTime.Now.ToString() + " : " + DateTime.Now.Millisecond.ToString() + "\t\tattempts =  " + i.ToString());
                        sw.WriteLine(input.Item1 + "\t" + input.Item2);
                        sw.WriteLine("*************** End of Event ************************");
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                    continue;
                }
                break;
            };
        }


        /// <summary>
        /// Runs synchronously on the caller's thread. It first writes a diagnostic entry with the
        /// configured log file name to LogTestLog.txt, ignoring failures, then makes up to 10
        /// attempts, about 0.5 seconds, at the real entry.
        /// </summary>
        private static void logThreadMethod(string event_description, string result, SIP_Recorder.RecSettings settings)
        {
            if (settings != null && settings.rec_log_level < 2) return;

            string log_file = settings == null || string.IsNullOrWhiteSpace( settings.appLogFile) ? AppDomain.CurrentDomain.BaseDirectory+"\\log.txt" : settings.appLogFile;



            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(AppDomain.CurrentDomain.BaseDirectory+"\\LogTestLog.txt", true, System.Text.Encoding.Default))
                {
                    sw.WriteLine("\r\n" + DateTime.Now.ToString() + " : " + DateTime.Now.Millisecond.ToString());

                    sw.WriteLine("App Log File is set to: \t" + (settings == null ? "Settings = null!!!" : settings.appLogFile ));
                    sw.WriteLine("*************** End of Event ************************");
                }
            }
            catch (Exception)
            {

            }



            for (int i = 0; i < 10; i++)
            {
                try
                {
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(log_file, true, System.Text.Encoding.Default))
                    {
                        sw.WriteLine("\r\n" + DateTime.Now.ToString() + " : " + DateTime.Now.Millisecond.ToString());
                        sw.WriteLine(event_description + "\t" + result);
                        sw.WriteLine("*************** End of Event ************************");
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                    continue;
                }
                break;
            };
        }
    }


    public static class EnrMD5
    {
        public static string Result(string str)
        {
            return Result(str, 0);
        }

        /// <summary>
        /// ASCII encoding replaces non-ASCII characters with '?' before hashing. The 16-byte digest
        /// becomes 32 lowercase hex characters, two per byte, e.g. byte 0x0A gives "0a".
        /// </summary>
        public static string Result(string str, int mode)
        {
            string result = "";
            byte[] array = Encoding.ASCII.GetBytes(str);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result1 = md5.ComputeHash(array);
            StringBuilder stringBuilder = new StringBuilder(result1.Length * 2);
            byte[] array1 = result1;
            foreach (byte b in array1)
                stringBuilder.AppendFormat("{0:x2}", b);
            result = stringBuilder.ToString();
            return result;
        }
    }

}
