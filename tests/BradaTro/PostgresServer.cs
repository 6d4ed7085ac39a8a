using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.BradaTro {
    /// <summary>
    /// A PostgreSQL server of Debian's package for the tests of one class: a fresh cluster (trust
    /// login) run as the postgres user on 127.0.0.1:Port, in the tests' network namespace.
    /// </summary>
    public sealed class PostgresServer : IDisposable {
        public const int Port = 54329;
        private readonly string dir = TestSupport.NewFolder();
        private readonly string pgCtl;

        public PostgresServer() {
            string bin = Directory.GetDirectories("/usr/lib/postgresql")[0] + "/bin/";
            pgCtl = bin + "pg_ctl -D " + dir + "/data ";
            Run("chown", "postgres " + dir);
            Run("runuser", "-u postgres -- " + bin + "initdb -A trust -U postgres --locale=C -E UTF8 -D " + dir + "/data");
            Run("runuser", "-u postgres -- " + pgCtl + "-w -l " + dir + "/log -o \"-c listen_addresses=127.0.0.1 -p " + Port + " -k " + dir + "\" start");
        }

        private static void Run(string program, string args) {
            var psi = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, program + " " + args + ": " + output);
            }
        }

        public void Dispose() {
            Run("runuser", "-u postgres -- " + pgCtl + "-m immediate stop");
        }
    }
}
