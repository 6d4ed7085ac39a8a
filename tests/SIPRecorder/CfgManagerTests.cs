using System;
using System.IO;
using SIP_Recorder;
using Xunit;

namespace Tests.SIPRecorder {
    public class CfgManagerTests {
        [Fact]
        public void AFirstStartWritesSettingsThatLoadChangeAndSaveBack() {
            string file = Path.Combine(TestSupport.NewFolder(), "settings.xml");
            // With no file present, construction writes default settings. It is disposed before
            // the file is read back.
            using (var first = new CfgManager(file)) Assert.NotNull(first.settings);

            var cfg = new CfgManager(file);
            cfg.DeserializeSettings();
            RecSettings settings = cfg.settings;
            User admin = Assert.Single(settings.usersMailList);
            Assert.Equal(("Admin", "Admin", true, true, true), (admin.Login, admin.Password, admin._AddUser, admin._EditConfig, admin._StopRunService));
            Assert.False(string.IsNullOrEmpty(settings.serverGuid));
            // The default records_path finds the records database shipped beside the program.
            Assert.Equal(0, AudioConvertion.GetRecordsQty(settings));

            // Changes go to a clone so the loaded settings stay the baseline for comparison.
            var changed = (RecSettings)settings.Clone();
            changed.smtpPort = 1234;
            // A changed smtpPort needs no restart, while a changed PBX_IP does.
            Assert.True(settings.EqualNeededToRestartParameters(changed));
            changed.PBX_IP = "127.0.0.1";
            Assert.False(settings.EqualNeededToRestartParameters(changed));
            cfg.SerializeSettings(changed);
            cfg.DeserializeSettings();
            Assert.Equal((1234, "127.0.0.1", "Admin"), (cfg.settings.smtpPort, cfg.settings.PBX_IP, cfg.settings.usersMailList[0].Login));
        }
    }
}
