using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests.AddShTask {
    public class AddShTaskTests {
        /// <summary>
        /// Each run gets HOME set to this folder, so the task store lands in
        /// home/.config/TaskScheduler, Mono's application-data folder on Linux. Tests never share
        /// stored tasks.
        /// </summary>
        private readonly string home = TestSupport.NewFolder();
        private readonly string install = TestSupport.NewFolder();
        private readonly string program = TestSupport.NewFolder();

        public AddShTaskTests() {
            // AddShTask runs from a folder of its own, not the install folder it is given.
            foreach (string file in new[] { "AddShTask.exe", "Microsoft.Win32.TaskScheduler.dll" })
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(program, file));
        }

        private (int code, string output) Run(string arg) {
            // The path is quoted so that a folder with spaces stays one argument.
            return TestSupport.RunMono(Path.Combine(program, "AddShTask.exe"), "\"" + arg + "\"", program, ("HOME", home));
        }

        private XmlDocument Stored(string task) {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(home, ".config", "TaskScheduler", task + ".xml"));
            return doc;
        }

        [Fact]
        public void RegistersBothTasksOnceAndRemovesThem() {
            // An empty file is enough. Without it the run ends with code 4, as the next test
            // shows.
            File.WriteAllText(Path.Combine(install, "TrayJobIndicator.exe"), "");

            var (code, output) = Run(install);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(install, "recitrestart.bat")));
            XmlDocument tray = Stored("RecItSvcTrayJob");
            Assert.Equal("069125368", tray.SelectSingleNode("//Principal/Id").InnerText);
            XmlNode evt = tray.SelectSingleNode("//Trigger[Log='Application']");
            Assert.Equal("RecItSvc", evt["Source"].InnerText);
            Assert.Equal("1598", evt["EventId"].InnerText);
            Assert.Equal(System.TimeSpan.FromSeconds(5).Ticks.ToString(), evt["DelayTicks"].InnerText);
            Assert.Equal(2, tray.SelectNodes("//Triggers/Trigger").Count);
            Assert.Equal("3", tray.SelectSingleNode("//Settings/RestartCount").InnerText);
            Assert.Equal(System.TimeSpan.FromMinutes(1).Ticks.ToString(), tray.SelectSingleNode("//Settings/RestartIntervalTicks").InnerText);
            XmlDocument restart = Stored("RecItRestart");
            Assert.EndsWith("T04:00:00", restart.SelectSingleNode("//Trigger/StartBoundary").InnerText);
            Assert.EndsWith("recitrestart.bat", restart.SelectSingleNode("//ExecAction/Path").InnerText);

            (code, output) = Run(install);
            Assert.Equal(0, code);
            Assert.Contains("Tray Job Indicator already exists", output);
            Assert.Contains("RecIt Restart already exists", output);

            (code, output) = Run("-" + install);
            Assert.Equal(0, code);
            Assert.Empty(Directory.GetFiles(Path.Combine(home, ".config", "TaskScheduler")));
        }

        [Fact]
        public void MissingIndicatorGivesCodeFourAndStillRegistersTheRestartTask() {
            var (code, output) = Run(install);
            Assert.Equal(4, code);
            Assert.Contains("Tray Job Indicator executive not found!", output);
            Assert.Equal(new[] { "RecItRestart.xml" }, Directory.GetFiles(Path.Combine(home, ".config", "TaskScheduler")).Select(Path.GetFileName).ToArray());
        }
    }
}
