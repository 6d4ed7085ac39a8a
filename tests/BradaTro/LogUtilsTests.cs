using System;
using System.IO;
using System.Threading;
using BradaTro.Log;
using BradaTro.Settings;
using Xunit;

namespace Tests.BradaTro {
    public class LogUtilsTests {
        private readonly string dir = TestSupport.NewFolder();

        // Records are written by a thread of their own.
        private static string WaitForFile(string file) {
            for (int i = 0; i < 60 && !File.Exists(file); i++) Thread.Sleep(50);
            // The file can appear before the record is complete, hence the extra wait.
            Thread.Sleep(100);
            return File.ReadAllText(file);
        }

        [Fact]
        public void WritesTheEventAndErrorLogsAndNothingWhenOff() {
            var settings = new BradaTroSettings { logPath = Path.Combine(dir, "app.txt"), ErrLog = Path.Combine(dir, "err.txt") };
            LogUtils.WriteLog("Call started:", "channel 3", settings);
            Assert.Contains("channel 3", WaitForFile(settings.logPath));
            // The message and the details are joined by a tab.
            Assert.Contains("Call started:\tchannel 3", File.ReadAllText(settings.logPath));

            LogUtils.WriteErrLog(new InvalidOperationException("disk full"), "Saving failed.", settings);
            string err = WaitForFile(settings.ErrLog);
            Assert.Contains("disk full\r\nSaving failed.", err);
            Assert.Contains("*************** End of Record ************************", err);

            // This overload takes the path itself. A null exception is written as "No exception".
            LogUtils.WriteErrLog(null, "Console error.", Path.Combine(dir, "tcerr.txt"));
            Assert.Contains("No exception\r\nConsole error.", WaitForFile(Path.Combine(dir, "tcerr.txt")));

            // Both logs point to one file, so a write from either would show in the check below.
            settings = new BradaTroSettings { logevents = false, useErrLog = false, logPath = Path.Combine(dir, "off.txt"), ErrLog = Path.Combine(dir, "off.txt") };
            LogUtils.WriteLog("Call started:", "channel 4", settings);
            LogUtils.WriteErrLog(new Exception("x"), "y", settings);
            // Waits long enough for a background write to have happened.
            Thread.Sleep(300);
            Assert.False(File.Exists(settings.logPath));
        }
    }
}
