/*
 * Registers or removes two Windows scheduled tasks through the Task Scheduler managed wrapper: one
 * runs a tray indicator program and one runs a batch file that restarts the RecItSvc service. Main
 * reads an install folder and a remove flag from the first argument, builds an AddTask for each
 * job, and calls CheckAddTask on each. CheckAddTask writes the restart batch file when needed,
 * checks that the target file exists, looks for a matching task, and then registers or deletes it.
 * Each AddTask records its own failure code, and the process exits with the sum of both.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.TaskScheduler;

namespace AddShTask {
    /// <summary>
    /// Holds the settings of one scheduled task; exitCode stays 0 on success, or CheckAddTask sets
    /// it to 1, 2, 3 or 4.
    /// </summary>
    class AddTask : IDisposable {
        public int exitCode = 0;

        /// <summary>
        /// The constructor always replaces these defaults.
        /// </summary>
        private string taskName = "RecItSvcTrayJob";
        private string taskID = "069125368";
        private string exePath = AppDomain.CurrentDomain.BaseDirectory + "\\TrayJobIndicator.exe";
        private string displayName = "Tray Job Indicator";

        public AddTask(string taskName, string taskID, string exePath, string displayName) {
            this.taskName = taskName;
            this.taskID = taskID;
            this.exePath = exePath;
            this.displayName = displayName;
        }

        /// <summary>
        /// When add_delete is true, the task is registered with the given trigger. When it is
        /// false, the task is removed, and the trigger only goes into a definition that is never
        /// registered.
        /// </summary>
        public void CheckAddTask(bool add_delete, Trigger trigger) {
            Console.WriteLine("Start creating " + displayName + " Task...");
            // Check for bat file and create
            if (taskID == "069166130") {
                using (StreamWriter outputFile = new StreamWriter(exePath)) {
                    outputFile.WriteLine("sc.exe stop RecItSvc");
                    outputFile.WriteLine("TIMEOUT /T 10 /NOBREAK");
                    outputFile.WriteLine("sc.exe start RecItSvc");
                }
                System.Threading.Thread.Sleep(100);
            }
            
            // Check for exe file
            if (!File.Exists(exePath)) {
                Console.WriteLine(displayName + " executive not found!");
                exitCode = 4;
            } else {
                bool alreadyExists = false;

                using (TaskService ts = new TaskService()) {
                    // Check if task already exists
                    foreach (Task task in ts.AllTasks) {
                        // A task counts as present only when both its name and its principal Id
                        // match, so a task with the same name but another Id is treated as absent.
                        if (task.Name == taskName && task.Definition.Principal.Id == taskID) {
                            alreadyExists = true;
                            break;
                        }
                    }
                    if (alreadyExists & add_delete) {
                        Console.WriteLine(displayName + " already exists in TaskSheduler library");
                        return;
                    }
                    // If this delete fails, execution falls through and the delete is tried once
                    // more below, where a second failure sets exitCode to 3.
                    if (alreadyExists & !add_delete) {
                        try {
                            ts.RootFolder.DeleteTask(taskName);
                            Console.WriteLine(displayName + " successfuly removed from TaskSheduler library");
                            return;
                        } catch (Exception e) {
                            Console.WriteLine(displayName + " couldn't be removed from TaskSheduler library\r\n" + e.Message);
                            exitCode = 1;
                        }
                    }
                }

                using (TaskService ts = new TaskService()) {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = displayName;
                    td.Principal.Id = taskID;
                    td.Principal.LogonType = TaskLogonType.InteractiveToken;
                    td.Principal.RunLevel = TaskRunLevel.Highest;

                    if (trigger != null) td.Triggers.Add(trigger);

                    // An event-triggered task also gets a logon trigger so it runs once at
                    // sign-in, and a failed run is retried up to 3 times, one minute apart.
                    if (trigger is EventTrigger) {
                        // LogonTrigger first start
                        td.Triggers.Add(new LogonTrigger());
                        td.Settings.RestartInterval = new TimeSpan(0, 1, 0);
                        td.Settings.RestartCount = 3;
                    }

                    td.Actions.Add(new ExecAction(exePath, null, null));
                    td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    // The library treats a zero span as no run-time limit.
                    td.Settings.ExecutionTimeLimit = new TimeSpan(0, 0, 0);

                    if (add_delete) {
                        try {
                            ts.RootFolder.RegisterTaskDefinition(taskName, td);
                            Console.WriteLine(displayName + " successfuly added to TaskSheduler library");
                        } catch (Exception) {
                            Console.WriteLine("Can't add " + displayName + " to TaskSheduler library");
                            exitCode = 2;
                        }
                    } else {
                        try {
                            ts.RootFolder.DeleteTask(taskName);
                            Console.WriteLine(displayName + " successfuly removed from TaskSheduler library");
                        } catch (Exception e) {
                            Console.WriteLine("Can't remove " + displayName + " from TaskSheduler library\r\n" + e.Message);
                            exitCode = 3;
                        }
                    }
                }
            }
        }

        public void Dispose() {
        }

        ~AddTask() {
            Dispose();
        }
    }

    class Program {
        private static bool remove;
        static void Main(string[] args) {
            string TrayJobIndicatorExePath = AppDomain.CurrentDomain.BaseDirectory;
            // A leading dash selects remove mode and is stripped, so "-C:\App" gives the folder
            // "C:\App\". Without an argument, the program's own folder is used.
            if (args != null && args.Length > 0 && !String.IsNullOrEmpty(args[0])) {
                if (args[0].StartsWith("-")) {
                    TrayJobIndicatorExePath = args[0].Remove(0, 1) + @"\";
                    remove = true;
                } else {
                    TrayJobIndicatorExePath = args[0] + @"\";
                }
            }
            Console.SetWindowSize(70, 30);
            Console.WriteLine("Install Path: " + TrayJobIndicatorExePath);

            AddTask TrayJobIndicatorTask = new AddTask("RecItSvcTrayJob", "069125368", TrayJobIndicatorExePath + "TrayJobIndicator.exe", "Tray Job Indicator");
            AddTask RecItRestartTask = new AddTask("RecItRestart", "069166130", TrayJobIndicatorExePath + "recitrestart.bat", "RecIt Restart");
            if (remove) {
                TrayJobIndicatorTask.CheckAddTask(false, null);
                RecItRestartTask.CheckAddTask(false, null);
            } else {
                // The tray task starts 5 seconds after event 1598 from source RecItSvc appears in
                // the Application log.
                EventTrigger trigger = new EventTrigger("Application", "RecItSvc", 1598);
                trigger.Delay = new TimeSpan(0, 0, 5);
                TrayJobIndicatorTask.CheckAddTask(true, trigger);

                Trigger recitRestartTrigger = Trigger.CreateTrigger(TaskTriggerType.Daily);
                // Runs daily at 04:00 local time, starting today.
                recitRestartTrigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 4, 0, 0);
                recitRestartTrigger.Enabled = true;
                RecItRestartTask.CheckAddTask(true, recitRestartTrigger);
            }
            Thread.Sleep(500);
            // The codes add up, so a missing tray program (4) plus a failed restart registration
            // (2) exits with 6.
            Environment.Exit(TrayJobIndicatorTask.exitCode + RecItRestartTask.exitCode);
        }
    }
}
