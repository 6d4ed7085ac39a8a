using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share ports, files and the current folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    static class TestSupport {
        public static string NewFolder() {
            string dir = Path.Combine(Path.GetTempPath(), "recit-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a program of the build under Mono and returns its exit code and output.</summary>
        public static (int code, string output) RunMono(string exe, string args, string workDir, params (string name, string value)[] env) {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                WorkingDirectory = workDir, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            using (Process p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }
    }
}
