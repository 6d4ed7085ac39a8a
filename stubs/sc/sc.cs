// Stand-in for Windows' service control command, sc.exe, as recitrestart.bat (written by 001
// AddShTask) and RecIt's CheckRunService call it: "sc.exe start|stop|query <service>". Windows'
// service manager is not here; this one runs a service's program, RecItSvc.exe, as a console
// process (`mono RecItSvc.exe -console`) and keeps what it knows in one folder ("sc" under the
// user's application-data folder, ~/.config/sc):
//   <service>       the path of the program, written by "sc.exe create <service> binPath= <path>"
//                   (what installing the service does on Windows)
//   <service>.pid   the process that runs the service, while it runs
//   <service>.fifo  its standard input: a named pipe the process holds open for reading and
//                   writing, so the console's input never ends
//   <service>.log   its console output
// start runs the program detached (its own session) in its folder and returns; when the program
// ends with an exit code other than 0 (RecItSvc's restart ends with 1) it is started again a
// second later, as the service manager's recovery ("restart the service") does. stop types
// "exit" on the service's console and waits until it has ended (30 s, then it is killed). query
// tells the state in sc's form ("STATE : 4  RUNNING", or "1  STOPPED"). The exit codes are sc's
// (1060 not installed, 1056 already running, 1062 not started, 1073 already installed), of which
// a Linux process passes on the low byte only.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ScStandIn {
    public static class Sc {
        static string Store {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "sc");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        static int Main(string[] args) {
            if (args.Length < 2) {
                Console.WriteLine("USAGE: sc.exe create|start|stop|query <service> [binPath= <path>]");
                return 1;
            }
            string name = args[1], file = Path.Combine(Store, name);
            switch (args[0].ToLower()) {
                case "create":
                    if (File.Exists(file)) return Fail("CreateService", 1073, "The specified service already exists.");
                    int at = Array.FindIndex(args, a => a.ToLower() == "binpath=");
                    if (at < 0 || at + 1 >= args.Length) return Fail("CreateService", 87, "The parameter is incorrect.");
                    File.WriteAllText(file, Path.GetFullPath(args[at + 1]));
                    Console.WriteLine("[SC] CreateService SUCCESS");
                    return 0;
                case "query":
                    if (!File.Exists(file)) return Fail("EnumQueryServicesStatus:OpenService", 1060, "The specified service does not exist as an installed service.");
                    State(name, Running(file) > 0 ? 4 : 1);
                    return 0;
                case "start":
                    if (!File.Exists(file)) return Fail("StartService: OpenService", 1060, "The specified service does not exist as an installed service.");
                    if (Running(file) > 0) return Fail("StartService", 1056, "An instance of the service is already running.");
                    return Start(name, file);
                case "stop":
                    if (!File.Exists(file)) return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
                    int pid = Running(file);
                    if (pid <= 0) return Fail("ControlService", 1062, "The service has not been started.");
                    return Stop(name, file, pid);
            }
            return Fail(args[0], 1, "Unknown command.");
        }

        static int Fail(string what, int code, string text) {
            Console.WriteLine("[SC] " + what + " FAILED " + code + ":\n\n" + text + "\n");
            return code;
        }

        static void State(string name, int state, int pid = 0) {
            string[] names = { "", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING" };
            Console.WriteLine("\nSERVICE_NAME: " + name);
            Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
            Console.WriteLine("        STATE              : " + state + "  " + names[state]);
            Console.WriteLine(state == 4 ? "                                (STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN)"
                                         : "                                (NOT_STOPPABLE, NOT_PAUSABLE, IGNORES_SHUTDOWN)");
            Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
            Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
            Console.WriteLine("        CHECKPOINT         : 0x0");
            Console.WriteLine("        WAIT_HINT          : 0x0");
            if (pid > 0) Console.WriteLine("        PID                : " + pid);
        }

        /// <summary>The process running the service, or 0 when it does not run.</summary>
        static int Running(string file) {
            int pid;
            if (!File.Exists(file + ".pid") || !int.TryParse(File.ReadAllText(file + ".pid").Trim(), out pid)) return 0;
            string stat = "/proc/" + pid + "/stat";
            // A process that has ended but is not yet reaped shows the state Z.
            if (!File.Exists(stat) || File.ReadAllText(stat).Split(')')[1].Trim().StartsWith("Z")) return 0;
            return pid;
        }

        // $1 folder, $2 program, $3 pipe, $4 log. Prints the pid of the detached loop.
        const string Script = @"cd ""$1"" || exit 1
[ -p ""$3"" ] || mkfifo ""$3"" || exit 1
export MONO_IOMAP=all
setsid sh -c 'while :; do mono ""$0"" -console && break; sleep 1; done' ""$2"" <>""$3"" >>""$4"" 2>&1 &
echo $!
";

        static int Start(string name, string file) {
            string program = File.ReadAllText(file).Trim();
            var psi = new ProcessStartInfo("/bin/sh", "-s -- \"" + Path.GetDirectoryName(program) + "\" \"" + program + "\" \"" + file + ".fifo\" \"" + file + ".log\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using (Process sh = Process.Start(psi)) {
                sh.StandardInput.Write(Script);
                sh.StandardInput.Close();
                string pid = sh.StandardOutput.ReadToEnd().Trim();
                sh.WaitForExit();
                if (sh.ExitCode != 0 || pid.Length == 0) return Fail("StartService", 1053, "The service did not respond to the start or control request in a timely fashion.");
                File.WriteAllText(file + ".pid", pid);
                State(name, 2, int.Parse(pid));
            }
            return 0;
        }

        static int Stop(string name, string file, int pid) {
            using (var console = new StreamWriter(new FileStream(file + ".fifo", FileMode.Open, FileAccess.Write)))
                console.Write("exit\n");
            var sw = Stopwatch.StartNew();
            while (Running(file) > 0 && sw.ElapsedMilliseconds < 30000) Thread.Sleep(100);
            if (Running(file) > 0)
                Process.Start("kill", "-KILL -- -" + pid).WaitForExit();
            File.Delete(file + ".pid");
            State(name, 1);
            return 0;
        }
    }
}
