using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BradaTro.ExtendedControls;
using Xunit;

namespace Tests.BradaTro {
    public class LaDataGridViewTests {
        private static LaDataGridView Grid(string name) {
            var grid = new LaDataGridView { Name = name, AllowUserToAddRows = false };
            grid.Columns.Add("Caller", "Caller");
            grid.Columns.Add("Channel", "Channel");
            grid.Columns.Add("Hidden", "Hidden");
            return grid;
        }

        [Fact]
        public void KeepsColumnWidthsInItsFileAndHidesRows() {
            // The widths file is named after the grid and kept in the base directory, so a unique
            // name keeps runs apart.
            string name = "grid" + Guid.NewGuid().ToString("N");
            string file = AppDomain.CurrentDomain.BaseDirectory + name + ".cwf";
            try {
                using (LaDataGridView grid = Grid(name)) {
                    // An empty header text hides its column.
                    var headers = new Dictionary<string, string> { { "Caller", "Calling number" }, { "Channel", "Channel" }, { "Hidden", "" } };
                    grid.SetColumnsHeaders(headers, new DataGridViewCellStyle(), new DataGridViewCellStyle());
                    Assert.Equal("Calling number", grid.Columns["Caller"].HeaderText);
                    Assert.False(grid.Columns["Hidden"].Visible);
                    grid.Columns["Caller"].Width = 150;
                    grid.Columns["Channel"].Width = 40;
                }
                Assert.Equal(new[] { "Caller,150", "Channel,40", "Hidden,100" }, File.ReadAllLines(file));

                using (LaDataGridView grid = Grid(name)) {
                    grid.SetColumnsWidth();
                    Assert.Equal(new[] { 150, 40, 100 }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Width));
                    grid.Rows.Add("101", "1", "");
                    grid.Rows.Add("102", "2", "");
                    grid.Rows.Add("103", "3", "");
                    // Rows whose Channel value is in the list are hidden: 1 and 3 go, 2 stays.
                    grid.Refresh("Channel", new List<string> { "1", "3" });
                    Assert.Equal(new[] { false, true, false }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Visible));
                }
            } finally {
                // Deleted in finally so a failed assert leaves no file in the base directory.
                File.Delete(file);
            }
        }
    }
}
