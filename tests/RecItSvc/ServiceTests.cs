using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using BradaTro.Serialization;
using SIP_Recorder;
using Xunit;

namespace Tests.RecItSvc {
    public class ServiceTests : IDisposable {
        Service svc;

        public void Dispose() => svc?.Dispose();

        static T Deserialize<T>(string b64) {
            object o = new object();
            BinaryObjectSerialization.Deserialization(b64, ref o);
            return (T)o;
        }

        [Fact]
        public void StartsServesAndExitsInConsoleModeAndWritesEvent1598InServiceMode() {
            svc = new Service();
            foreach (string list in new[] { "flt.txt", "bl.txt", "wl.txt" }) File.Delete(Path.Combine(svc.dir, list));
            svc.Start();
            Assert.Equal("udp", File.ReadAllText(Path.Combine(svc.dir, "flt.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(svc.dir, "bl.txt")) && File.Exists(Path.Combine(svc.dir, "wl.txt")));
            Assert.Contains("Recorder Action: Log Level", svc.Output);
            using (var client = new Client()) client.Next("PLSLOGIN");
            Assert.True(svc.Exit() == 0, svc.Output);
            Assert.Contains("RecIt Server has finished the work on User Service Stop Request.", svc.Output);

            // Service mode, under mono-service; SIGTERM stops it.
            string events = TestSupport.NewFolder();
            var service = new Service();
            try {
                service.Start("mono-service", "--no-daemon -l:" + Path.Combine(service.dir, "lock") + " RecItSvc.exe", null, ("MONO_EVENTLOG_TYPE", "local:" + events));
                string log = Path.Combine(events, "Application", "1.log");
                for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("RecItSvc started.")); i++) Thread.Sleep(50);
                Assert.Contains("InstanceID: 1598", File.ReadAllText(log));
                Assert.Contains("Source: RecItSvc", File.ReadAllText(log));
                using (var client = new Client()) client.Next("PLSLOGIN");
                Process.Start("kill", "-TERM " + service.process.Id).WaitForExit();
                Assert.True(service.process.WaitForExit(15000));
            } finally {
                service.Dispose();
            }
        }

        [Fact]
        public void LogsInAUserRejectsAWrongOneAndDropsTheSilentAndTheClosed() {
            svc = new Service().Start();
            using (var user = new Client()) {
                user.Login("Admin!Admin");
                XmlDocument result = user.Next("LOGINRESULT");
                Assert.Equal("APPROVED", result["message"]["LOGINRESULT"].InnerText);
                Assert.Equal("Admin", Deserialize<User>(result["message"]["RIGHTS"].InnerText).Login);
                Thread.Sleep(2000);
                Assert.False(user.closed);
                svc.Command("get users");
                Assert.Contains("RecIt Application", svc.Output);

                user.Send(("CLIENTCLOSED", "CLIENTCLOSED"));
                user.WaitClosed();
            }
            using (var wrong = new Client()) {
                wrong.Login("Admin!nimdA");
                Assert.Equal("REJECTED", wrong.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
                wrong.WaitClosed();
            }
            using (var silent = new Client()) {
                silent.Next("PLSLOGIN");
                silent.WaitClosed(3000);
            }
            using (var client = new Client()) {
                client.Login("NOTREQUIRED");
                Deserialize<RecSettings>(client.Next("SERVER_SETTINGS")["message"]["B64VALUE"].InnerText);
                client.Next("SERVER_IPPHONES");
                client.Next("SERVER_TRUNKS");
                Assert.StartsWith("NOT_ACTIVATED?", client.Next("ACTIVATION_STATE_ACK")["message"]["ACTIVATION_STATE_ACK"].InnerText);
                client.Next("Event", 4);
                Assert.Contains(client.All("Event"), e => e.InnerText == "Started at NIC: 1");
            }
        }
    }
}
