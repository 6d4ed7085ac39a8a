// Stand-in for the Windows Task Scheduler and its client library (namespace
// Microsoft.Win32.TaskScheduler). The real library drives the scheduler through COM, which Mono
// lacks. This one has only the members that AddShTask and RecIt call, and keeps each registered
// task as an XML file in one folder (TaskScheduler under the user's application-data folder), so
// that registering, listing and deleting really happen and last between runs. Nothing here runs
// a task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Microsoft.Win32.TaskScheduler {
    public enum TaskTriggerType { Daily }
    public enum TaskLogonType { InteractiveToken }
    public enum TaskRunLevel { Highest }
    public enum TaskInstancesPolicy { IgnoreNew }

    public class TaskService : IDisposable {
        internal static string Store {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskScheduler");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public IEnumerable<Task> AllTasks {
            get {
                foreach (string file in Directory.GetFiles(Store, "*.xml"))
                    using (FileStream fs = File.OpenRead(file))
                        yield return new Task(Path.GetFileNameWithoutExtension(file), (TaskDefinition)TaskDefinition.Serializer.Deserialize(fs));
            }
        }

        public TaskDefinition NewTask() {
            return new TaskDefinition();
        }

        /// <summary>
        /// Nothing is held, so nothing is released. The library's TaskService releases its COM
        /// connection here.
        /// </summary>
        public void Dispose() {
        }
    }

    public class TaskFolder {
        public Task RegisterTaskDefinition(string path, TaskDefinition definition) {
            using (FileStream fs = File.Create(FileOf(path)))
                TaskDefinition.Serializer.Serialize(fs, definition);
            return new Task(path, definition);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true) {
            string file = FileOf(name);
            if (File.Exists(file)) File.Delete(file);
            else if (exceptionOnNotExists) throw new FileNotFoundException("The task " + name + " is not registered.", file);
        }

        private static string FileOf(string name) {
            return Path.Combine(TaskService.Store, name + ".xml");
        }
    }

    public class Task {
        public string Name { get; }
        public TaskDefinition Definition { get; }

        internal Task(string name, TaskDefinition definition) {
            Name = name;
            Definition = definition;
        }
    }

    public class TaskDefinition {
        internal static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TaskDefinition));

        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; set; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        public List<ExecAction> Actions { get; set; } = new List<ExecAction>();
        public TaskSettings Settings { get; set; } = new TaskSettings();
    }

    public class RegistrationInfo {
        public string Description { get; set; }
    }

    public class TaskPrincipal {
        public string Id { get; set; }
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskSettings {
        // TimeSpan has no XML form of its own, so the intervals are stored as their ticks.
        [XmlIgnore] public TimeSpan RestartInterval { get; set; }
        [XmlIgnore] public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromHours(72);
        public long RestartIntervalTicks { get => RestartInterval.Ticks; set => RestartInterval = new TimeSpan(value); }
        public long ExecutionTimeLimitTicks { get => ExecutionTimeLimit.Ticks; set => ExecutionTimeLimit = new TimeSpan(value); }
        public int RestartCount { get; set; }
        public TaskInstancesPolicy MultipleInstances { get; set; }
    }

    [XmlInclude(typeof(EventTrigger)), XmlInclude(typeof(LogonTrigger)), XmlInclude(typeof(DailyTrigger))]
    public abstract class Trigger {
        public DateTime StartBoundary { get; set; } = DateTime.Now;
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The trigger type is ignored, and every call gives a DailyTrigger. The library gives a
        /// trigger of the type asked for.
        /// </summary>
        public static Trigger CreateTrigger(TaskTriggerType triggerType) {
            return new DailyTrigger();
        }
    }

    public class DailyTrigger : Trigger {
    }

    public class LogonTrigger : Trigger {
    }

    public class EventTrigger : Trigger {
        public string Log { get; set; }
        public string Source { get; set; }
        public int EventId { get; set; }
        [XmlIgnore] public TimeSpan Delay { get; set; }
        public long DelayTicks { get => Delay.Ticks; set => Delay = new TimeSpan(value); }

        public EventTrigger() {
        }

        public EventTrigger(string log, string source, int? eventId) {
            Log = log;
            Source = source;
            EventId = eventId ?? 0;
        }
    }

    public class ExecAction {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public ExecAction() {
        }

        public ExecAction(string path, string arguments, string workingDirectory) {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
    }
}
