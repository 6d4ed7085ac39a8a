using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BradaTro.Utilits;
using PbxTelnet;
using SIP_Recorder;
using Xunit;

namespace Tests.SIPRecorder {
    public class MailAndMirrorTests {
        /// <summary>
        /// Mail is enabled and the time window covers the whole of today, from 00:00:00 to
        /// 23:59:59. The rule adds the filters.
        /// </summary>
        static User Subscriber(string email, Action<User> rule) {
            var u = new User { Name = email, Email1 = email, GetEmailRecords = true,
                _startTime = DateTime.Today, _endTime = DateTime.Today.AddDays(1).AddSeconds(-1) };
            rule(u);
            return u;
        }

        static void SaveSettings(string smtpServer) {
            var s = new RecSettings { smtpServer = smtpServer, smtpPort = 1234, smtpFrom = "recorder@example.com", smtpPassword = "secret",
                sendEmailRecordNotifications = true };
            DateTime now = DateTime.Now;
            // For an incoming 201-from-101 call, only mask@ qualifies. "!201" excludes the second
            // user, the third wants outgoing calls, today is the fourth's day off, the fifth's
            // window starts in an hour, and the sixth has mail off.
            s.usersMailList.AddRange(new[] {
                Subscriber("mask@example.com", u => u.Exts.Add("20*")),
                Subscriber("excluded@example.com", u => u.Exts.AddRange(new[] { "20*", "!201" })),
                Subscriber("outgoing@example.com", u => { u.CID.Add("101"); u._Direction = (int)Directions.Outgoing; }),
                Subscriber("dayoff@example.com", u => { u.Exts.Add("201"); u.DoNotSendAtDaysOff = true; u._dayOff1 = (int)now.DayOfWeek; }),
                Subscriber("offhours@example.com", u => { u.Exts.Add("201"); u._startTime = now.AddHours(1); u._endTime = now.AddHours(2); }),
                Subscriber("nomail@example.com", u => { u.Exts.Add("201"); u.GetEmailRecords = false; }),
            });
            // Mailer reads its settings from this file, as the placeholder check below relies on.
            new CfgManager(RecorderRun.Beside("settings.xml")).SerializeSettings(s);
        }

        [Fact]
        public void AFinishedCallIsMailedToMatchingUsersAndPlaceholderSmtpIsRefused() {
            SaveSettings("127.0.0.1");
            using (var sink = new SmtpSink())
            using (var run = new RecorderRun(s => s.minimumCallDuration = 0)) {
                string audio = run.SipCall();
                for (int i = 0; i < 100 && PlanedActions.ActionList.Count == 0; i++) Thread.Sleep(50);
                var mail = (MailArguments)Assert.Single(PlanedActions.ActionList).ActionArgument.ActionArgument;
                Assert.Equal(new[] { "mask@example.com" }, mail.emailDestinations);

                // Mail goes out only when planned actions run, and a sent action leaves the list.
                Recorder.planedActions.MakePlannedActions();
                for (int i = 0; i < 100 && (sink.mails.Count == 0 || PlanedActions.ActionList.Count > 0); i++) Thread.Sleep(50);
                string sent = Assert.Single(sink.mails);
                Assert.Contains("RCPT TO:<mask@example.com>", sent);
                Assert.Contains("Subject: New Record 201  101 Incoming", sent);
                Assert.Contains("name=" + Path.GetFileName(audio) + ".wav", sent);
                Assert.Empty(PlanedActions.ActionList);

                // Two mails sent at once: each one's completion removes its own action.
                foreach (string to in new[] { "a@example.com", "b@example.com" }) {
                    var ma = new MailArguments { emailDestinations = new[] { to }, subj = to, body = to, id = Guid.NewGuid() };
                    PlanedActions.ActionList.Add(new P_Action { id = ma.id, ActionArgument = new ActionArguments { ActionArgument = ma, actionType = ActionTypes.sendAlarmByEmail } });
                }
                Recorder.planedActions.MakePlannedActions();
                for (int i = 0; i < 100 && (sink.mails.Count < 3 || PlanedActions.ActionList.Count > 0); i++) Thread.Sleep(50);
                // Three mails in total: the call's mail plus the two added here.
                Assert.Equal(3, sink.mails.Count);
                Assert.Empty(PlanedActions.ActionList);

                // The placeholder server is refused for the mailer's own account (a mail to nobody is only set up, not sent).
                SaveSettings("smtpservr.yourcompany.com");
                // Console is process-wide, so its writer is restored in finally.
                TextWriter console = Console.Out;
                var output = new StringWriter();
                Console.SetOut(output);
                try { new Mailer(new MailArguments { emailDestinations = new string[0] }); } finally { Console.SetOut(console); }
                Assert.Contains("Default SMTP settings used.", output.ToString());
            }
        }

        [Fact]
        public void ACatchAllExtensionListLeavesTheCallerAndDialedListsToTheirOwnEntries() {
            User user = Subscriber("all@example.com", u => { u.Exts.Add("*"); u.CID.Add("555"); u.Dialed.Add("666"); });
            Assert.True(user.CheckCallConditions("201", null, null, 0, DateTime.Now));
            Assert.True(user.CheckCallConditions(null, "555", null, 0, DateTime.Now));
            // The catch-all covers extensions only. With no extension given, 777 and 888 match
            // neither CID nor Dialed.
            Assert.False(user.CheckCallConditions(null, "777", "888", 0, DateTime.Now));
        }

        [Fact]
        public void TheMirrorLogsInToThePbxSetsRtpTapAndReportsARefusedLogin() {
            // Port 0 lets the OS choose a free port, which is then passed on through pbx.Port.
            using (var pbx = new PbxStandIn(IPAddress.Loopback, 0, "pbxsecret")) {
                pbx.Start();
                using (var run = new RecorderRun(s => { s.useMntAsMirror = true; s.PBX_Port = pbx.Port.ToString(); s.pbx = EnrDcr.EnrResult("pbxsecret"); })) {
                    Assert.True(run.recorder.mnt_mirror.mirrored);
                    Assert.Equal("2", pbx.LanMonMode);
                    var log = run.messages.ToList();
                    Assert.Equal(new[] { "Telnet connection opened", "Login OK", "LANMON mode 2 (RTP-TAP) set", "Telnet connection closed. MNT mirrored = True" },
                        log.Where(m => m.StartsWith("Telnet") || m.StartsWith("Login") || m.StartsWith("LANMON mode 2")).Select(m => m.TrimEnd()));

                    run.recorder.ProbeMNT(EnrDcr.EnrResult("wrong"), true);
                    Assert.False(run.recorder.mnt_mirror.mirrored);
                    // Skip(log.Count) keeps only messages from the failed probe.
                    Assert.Equal(new[] { "Login failed", "Telnet connection closed. MNT mirrored = False" }, run.messages.Skip(log.Count).Where(m => m.Contains("Login") || m.Contains("mirrored")).Select(m => m.TrimEnd()));
                }
            }
        }
    }
}
