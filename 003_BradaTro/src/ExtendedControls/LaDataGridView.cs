/*
 * Extends DataGridView with header setup, per-grid column widths saved to and loaded from a text
 * file, and hiding rows by cell value. SaveColumnsWidth is attached to ColumnWidthChanged.
 * SetColumnsHeaders and SetColumnsWidth detach it while they change the grid and reattach it at
 * the end. As a result their own width changes do not rewrite the file, and the handler stays
 * attached once no matter how often they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BradaTro.ExtendedControls
{
    public class LaDataGridView : DataGridView
    {
        public LaDataGridView()
        {
        }

        public void SetColumnsHeaders(Dictionary<string, string> headers, DataGridViewCellStyle headerCellStyle, DataGridViewCellStyle colmnCellStyle)
        {
            this.ColumnWidthChanged -= new DataGridViewColumnEventHandler(SaveColumnsWidth);

            foreach (KeyValuePair<string, string> header in headers)
            {
                this.Columns[header.Key].HeaderText = header.Value;
                this.Columns[header.Key].DefaultCellStyle.ApplyStyle(colmnCellStyle);
                this.Columns[header.Key].HeaderCell.Style = headerCellStyle;
                // An empty or null header text hides the column. Each key must name an existing
                // column; otherwise the indexer gives null and this throws.
                this.Columns[header.Key].Visible = !string.IsNullOrEmpty(header.Value);

                if (this.Columns[header.Key].ValueType == typeof(DateTime))
                {
                    this.Columns[header.Key].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
                }
            }
            this.ColumnWidthChanged += new DataGridViewColumnEventHandler(SaveColumnsWidth);
        }

        public void SaveColumnsWidth(Object sender, DataGridViewColumnEventArgs e)
        {
            // The file sits in the application directory and is named after the grid, or after the
            // column count when the grid has no Name; an unnamed grid with 5 columns uses 5.cwf.
            // It is overwritten with one Name,Width line per column.
            using (StreamWriter writer = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + (string.IsNullOrEmpty(this.Name) ? Columns.Count.ToString() + ".cwf" : this.Name + ".cwf")
                , false, Encoding.Default))
            {

                foreach (DataGridViewColumn col in this.Columns)
                {
                    writer.WriteLine(col.Name + "," + col.Width.ToString());
                }

            }

        }

        public void SetColumnsWidth()
        {
            this.ColumnWidthChanged -= new DataGridViewColumnEventHandler(SaveColumnsWidth);
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + (string.IsNullOrEmpty(this.Name) ? Columns.Count.ToString() + ".cwf" : this.Name + ".cwf")))
            {
                using (StreamReader reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + (string.IsNullOrEmpty(this.Name) ? Columns.Count.ToString() + ".cwf" : this.Name + ".cwf")
                    , Encoding.Default))
                {
                    while (!reader.EndOfStream)
                    {
                        string row = reader.ReadLine();
                        // Convert.ToInt16 limits widths to 32767, and a line naming a column the
                        // grid no longer has throws.
                        this.Columns[row.Split(',')[0]].Width = Convert.ToInt16(row.Split(',')[1]);
                    }
                }

            }
            ColumnWidthChanged += new DataGridViewColumnEventHandler(SaveColumnsWidth);
        }

        public void Refresh(string colName, List<string> criteriesForUnvisibleRow)
        {
            // Cleared first because DataGridView refuses to hide the row that holds the current
            // cell. Every cell in colName must have a value, since ToString on null throws.
            this.CurrentCell = null;
            foreach (DataGridViewRow row in this.Rows)
            {
                if (criteriesForUnvisibleRow.Contains(row.Cells[colName].Value.ToString()))
                    row.Visible = false;
                else
                    row.Visible = true;
            }

            // Calls the inherited parameterless Refresh to repaint, not this overload.
            this.Refresh();
        }

    }
 
}
