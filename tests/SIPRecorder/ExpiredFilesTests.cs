using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using SIP_Recorder;
using Xunit;

namespace Tests.SIPRecorder {
    public class ExpiredFilesTests {
        [Fact]
        public void FilesOlderThanTheCutAreDeletedAndTheirRowsMarked() {
            string dir = TestSupport.NewFolder();
            var settings = new RecSettings();
            // Works on a copy of the shipped database, because rows are rewritten.
            File.Copy(settings.records_path, Path.Combine(dir, "records.db"));
            settings.records_path = Path.Combine(dir, "records.db");
            using (var c = new SQLiteConnection("Data Source=" + settings.records_path + ";Version=3;Password=")) {
                c.Open();
                // Row IDs match the file base names, which is how a deleted file finds its row.
                foreach (string id in new[] { "old", "new" })
                    using (var cmd = new SQLiteCommand("INSERT INTO records (ID, COMMENT) VALUES (@ID, @COMMENT)", c)) {
                        cmd.Parameters.AddWithValue("@ID", id);
                        cmd.Parameters.AddWithValue("@COMMENT", "SIP");
                        cmd.ExecuteNonQuery();
                    }
            }
            File.WriteAllText(Path.Combine(dir, "old.wav"), "");
            File.WriteAllText(Path.Combine(dir, "old.pcap"), "");
            // Sleeping 50 ms on both sides keeps the old files' creation times strictly before the
            // cut and new.wav after it, despite clock resolution.
            Thread.Sleep(50);
            DateTime cut = DateTime.Now;
            Thread.Sleep(50);
            File.WriteAllText(Path.Combine(dir, "new.wav"), "");

            // As 005 runs it: files created before now minus max_days go.
            Assert.Equal(1, AudioConvertion.RemoveExpiredSoundFiles(cut, settings));
            Assert.Equal(new[] { "new.wav", "records.db" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            using (var c = new SQLiteConnection("Data Source=" + settings.records_path + ";Version=3;Password="))
            using (var cmd = new SQLiteCommand("SELECT group_concat(ID || ':' || COMMENT, ' ') FROM (SELECT * FROM records ORDER BY ID)", c)) {
                c.Open();
                // The expired row is kept, and only its COMMENT is replaced.
                Assert.Equal("new:SIP old:Expired Audio File has been deleted", cmd.ExecuteScalar());
            }
        }
    }
}
