using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using BradaTro.SMS;
using Xunit;

namespace Tests.BradaTro {
    public class CsvJobTests {
        private readonly string dir = TestSupport.NewFolder();
        // The files use the culture's list separator, as CSV_Job reads them.
        private readonly string sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator.Substring(0, 1);

        private string File(string name, params string[] rows) {
            string file = Path.Combine(dir, name);
            // Commas in the rows turn into the separator, so the test texts must not hold commas
            // meant as text.
            System.IO.File.WriteAllLines(file, rows.Select(r => r.Replace(",", sep)));
            return file;
        }

        [Fact]
        public void ImportsAGoodFileAndReportsABadRow() {
            // The blank line is skipped. A leading 00 on the phone becomes +, as the next asserts
            // show.
            string good = File("good.csv", "Phone,Text,Priority", "0037122,Hello|world^!bye,1", "", "+4412,Second,2");
            Assert.Empty(CSV_Job.CheckFile(good));
            var list = new ObservableCollection<Sms>();
            CSV_Job.FromFileToSmsList(good, ref list, false);
            Assert.Equal(new[] { "+37122", "+4412" }, list.Select(s => s.Phone));
            // In the text, "|" becomes ";" and "^!" becomes a CRLF line break.
            Assert.Equal("Hello;world\r\nbye", list[0].Text);
            // FileLineNumber counts data rows from 0 and skips the blank line, so the second SMS
            // is 1, not 2.
            Assert.Equal(new[] { 0, 1 }, list.Select(s => s.FileLineNumber));

            string bad = File("bad.csv", "Phone,Text,Priority", "0037122,Hello,1", ",No phone,1");
            var error = Assert.Single(CSV_Job.CheckFile(bad));
            // The header is row 0, so the second data row reports 2.
            Assert.Equal(2, error.RowNr);
            Assert.Equal("Field: PHONE", error.MissMatchedField);
            list.Clear();
            CSV_Job.FromFileToSmsList(bad, ref list, false);
            Assert.Equal("+37122", Assert.Single(list).Phone);

            // A header with fewer than three columns, and an empty file, both report "No fields".
            Assert.Equal("No fields", Assert.Single(CSV_Job.CheckFile(File("short.csv", "Phone,Text", "1,a"))).MissMatchedField);
            Assert.Equal("No fields", Assert.Single(CSV_Job.CheckFile(File("empty.csv"))).MissMatchedField);

            // A row with a phone only lacks its text.
            string lone = File("lone.csv", "Phone,Text,Priority", "0037122");
            Assert.Equal("Field: TEXT", Assert.Single(CSV_Job.CheckFile(lone)).MissMatchedField);
            list.Clear();
            CSV_Job.FromFileToSmsList(lone, ref list, false);
            Assert.Empty(list);
        }

        [Fact]
        public void ExportsAHeaderAndQuotedValues() {
            string file = Path.Combine(dir, "out.csv");
            var sms = new Sms { Phone = "0037122", Text = "Say \"hi\" now", SmsID = Guid.NewGuid() };
            CSV_Job.SetupCSV_File(file, sms);
            // SetupCSV_File writes only the header. The row is appended here with the same
            // separator.
            System.IO.File.AppendAllText(file, string.Join(sep, CSV_Job.GetSMS_Properties(sms)) + "\r\n");
            string[] lines = System.IO.File.ReadAllLines(file);
            Assert.StartsWith(string.Join(sep, "PHONE", "TEXT", "PRIORITY", "WAITFORCONFIRM", "FINALIZED"), lines[0]);
            // Every value is quoted and inner quotes are doubled. Priority 0, -1 and False come
            // from the new Sms, since none of them was set.
            Assert.StartsWith(string.Join(sep, "\"0037122\"", "\"Say \"\"hi\"\" now\"", "\"0\"", "\"-1\"", "\"False\""), lines[1]);
            Assert.Contains("\"" + sms.SmsID + "\"", lines[1]);
            Assert.Empty(CSV_Job.CheckFile(file));

            // The exported row reads back as it was.
            var list = new ObservableCollection<Sms>();
            CSV_Job.FromFileToSmsList(file, ref list, false);
            Assert.Equal(new object[] { "+37122", "Say \"hi\" now", sms.SmsID }, new object[] { list[0].Phone, list[0].Text, list[0].SmsID });
        }
    }
}
