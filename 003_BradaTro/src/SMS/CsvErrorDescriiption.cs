/*
 * Holds one CSV check result: the row number and the field that failed.
 */
namespace BradaTro.SMS {
    public class CsvErrorDescriiption {
        public int RowNr { get; set; }
        public string MissMatchedField { get; set; }
    }
}
