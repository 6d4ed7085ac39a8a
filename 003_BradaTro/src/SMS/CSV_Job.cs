/*
 * Reads and writes SMS lists as CSV files split by the current culture's list separator, with the
 * first line naming the columns. GetFields loads the upper-cased header into shared static state.
 * CheckFile validates the first two columns of each data row. FromFileToSmsList builds Sms objects
 * by looking columns up by name. FromFileToSmsList adds to the errorList and reads the ciSeparator
 * that CheckFile sets, so CheckFile runs first. SetupCSV_File and GetSMS_Properties use reflection
 * over Sms to produce a header row and a matching row of quoted values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Globalization;
using System.Reflection;
using System.Threading;


namespace BradaTro.SMS {
    public class CSV_Job {
        /// <summary>
        /// Column count of the last header read by GetFields; it is set even when the header is
        /// rejected.
        /// </summary>
        static int fields;
        /// <summary>
        /// Upper-cased header names, or null when the header has fewer than three columns;
        /// FromFileToSmsList finds its columns by matching these names.
        /// </summary>
        static string[] fieldNames;
        /// <summary>
        /// Created fresh by each CheckFile call; both CheckFile and FromFileToSmsList append to it.
        /// </summary>
        static List<CsvErrorDescriiption> errorList;
        /// <summary>
        /// Set by CheckFile; FromFileToSmsList counts columns with it in the FINALIZED and
        /// optional-column checks.
        /// </summary>
        static char ciSeparator;
        /// <summary>
        /// fileds have to be: Phone, Text
        /// maybe: Priority,  WaitForDelivery,  WaitForDeliveryToUser,  WaitForConfirm
        /// </summary>
        public static List<CsvErrorDescriiption> CheckFile(string fileName){
            // ListSeparator depends on the culture, for example ',' under en-US and ';' under
            // de-DE, so the same file can split differently on another machine.
            ciSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0];
            errorList = new List<CsvErrorDescriiption>();
            // A null fieldNames afterwards means fewer than three header columns and ends the
            // check with a single row-0 error.
            GetFields(fileName, ciSeparator);
            if(fieldNames == null) {
                CsvErrorDescriiption cde = new CsvErrorDescriiption(){ RowNr = 0, MissMatchedField = "No fields"};
                errorList.Add(cde);
                return errorList;
            }
            // Reads with Encoding.Default, while GetFields uses the encoding GetEncoding detects.
            using(StreamReader sr = new StreamReader(fileName, Encoding.Default)) {
                int rowNumber = 0;
                while(!sr.EndOfStream) {
                    string currentline = sr.ReadLine();
                    // Empty lines are skipped before rowNumber grows, so RowNr counts non-empty
                    // lines only: for header, blank line, data line, the data line gets RowNr 1.
                    if(String.IsNullOrEmpty(currentline))
                        continue;
                    // Row 0 is the header and is not validated.
                    if(rowNumber != 0) {
                        // The first two columns are checked by position, not by the PHONE and TEXT
                        // names, and are reported under fieldNames[0] and fieldNames[1].
                        if(String.IsNullOrEmpty(currentline.Split(ciSeparator)[0])) {
                            CsvErrorDescriiption cde = new CsvErrorDescriiption(){ RowNr = rowNumber,
                                                                                            
                                                                                            MissMatchedField = "Field: " + fieldNames[0]};
                            errorList.Add(cde);
                        }
                        // The length test keeps a line without a separator from indexing past the
                        // split array; such a line, like 'abc', is reported as missing the second
                        // field.
                        if(currentline.Split(ciSeparator).Length < 2 || String.IsNullOrEmpty(currentline.Split(ciSeparator)[1])) {
                            CsvErrorDescriiption cde = new CsvErrorDescriiption(){ RowNr = rowNumber,
                                                                                            MissMatchedField = "Field: " + fieldNames[1]};
                            errorList.Add(cde);
                        }
                        

                    }
                    rowNumber++;
                }//end while
            }//end using
            // An empty list means every data row has both of its first two columns filled.
            return errorList;

        }//end of CheckFile
        /// <summary>
        /// Obtain fieldnames from .csv file
        /// </summary>
        static void GetFields(string fileName, char separator) {
            Encoding coding = GetEncoding(fileName);
            using(StreamReader sr = new StreamReader(fileName, coding)) {
                string firstline = sr.ReadLine();
                // A file with no lines gives a null first line, which counts as one field and so
                // leads to a null fieldNames.
                fields = (firstline ?? "").Split(separator).Length;
                // With ';' as separator, 'Phone;Text;Priority' gives 3 fields and the names PHONE,
                // TEXT, PRIORITY, while 'Phone;Text' gives 2 and sets fieldNames to null.
                if(fields >= 3) {
                    fieldNames = new string[fields];
                    Array.Copy(firstline.Split(separator), fieldNames, fields);
                    for(int i = 0; i < fieldNames.Length; i++) {
                        // Upper-casing lets the fixed upper-case lookups in FromFileToSmsList
                        // match headers in any letter case.
                        fieldNames[i] = fieldNames[i].ToUpper();
                    }
                } else {
                    fieldNames = null;
                }
            }//end using
        }
        /// <summary>
        /// fileds have to be: Phone, Text
        /// maybe: Priority,  WaitForDelivery,  
        /// WaitForDeliveryToUser,  WaitForConfirm
        /// </summary>
        public static void FromFileToSmsList(string fileName, ref ObservableCollection<Sms> smsList, bool singleSms) {
            // Reads the whole file with the BOM-detected encoding and appends one Sms per usable
            // data row to the caller's collection; rows missing a phone or text go to errorList
            // instead.
            Encoding coding = GetEncoding(fileName);
            char separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0];
            GetFields(fileName, separator);
            string[] alllines = File.ReadAllLines(fileName, coding);
            for(int i = 0; i < alllines.Length; i++) {
                bool isOk = false;
                string currentline = alllines[i];

                if(String.IsNullOrEmpty(currentline))
                    continue;
                if(i != 0) {
                    // The length test covers rows that end before the PHONE column; such a row, or
                    // an empty value, records an error.
                    if(currentline.Split(separator).Length <= fieldNames.ToList().IndexOf("PHONE") || String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("PHONE")])) {
                        CsvErrorDescriiption cde = new CsvErrorDescriiption(){RowNr = i,
                                                                              MissMatchedField = "Field: " + fieldNames[fieldNames.ToList().IndexOf("PHONE")]};
                        errorList.Add(cde);
                        // isOk marks a row that failed a check; both checks run, so one row can
                        // log two errors before it is dropped.
                        isOk = true;
                    }
                    if(currentline.Split(separator).Length <= fieldNames.ToList().IndexOf("TEXT") || String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("TEXT")])) {
                        CsvErrorDescriiption cde = new CsvErrorDescriiption(){RowNr = i,
                                                                              MissMatchedField = "Field: " + fieldNames[fieldNames.ToList().IndexOf("TEXT")] };
                        errorList.Add(cde);
                        isOk = true;
                    }
                    if(!isOk) {
                        // FINALIZED is looked at only on lines with at least five fields by
                        // ciSeparator; a value of TRUE in any letter case, with quotes removed,
                        // skips the row without an error.
                        if(currentline.Split(ciSeparator).Length >= 5) {
                            if(fieldNames.Contains("FINALIZED")) {
                                int index = fieldNames.ToList().IndexOf("FINALIZED");
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[index])) {
                                    if(currentline.Split(separator)[index].ToUpper().Replace("\"", "") == "TRUE")
                                        continue;
                                }
                            }
                        }
                        // A leading 00 becomes +, so '0037369123456' gives '+37369123456'; other
                        // numbers are kept as written after unquoting.
                        string phonenumber = UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("PHONE")]).StartsWith("00") ?
                                                                                      UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("PHONE")]).Remove(0, 2).Insert(0, "+")
                                                                                      : UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("PHONE")]);
                        string txt = UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("TEXT")]);
                        // '|' becomes ';' and '^!' becomes CRLF, so one file line can hold a text
                        // with semicolons and line breaks. Every Sms gets a fresh SmsID unless a
                        // valid SMSID column replaces it below.
                        Sms sms = new Sms(){SmsCurrentState = SmsState.idle,
                                            Text = txt.Replace("|", ";").Replace("^!", "\r\n"),
                                            Phone = phonenumber,
                                            SmsID = Guid.NewGuid()};
                        // Optional columns are read only when the line has at least twelve fields;
                        // otherwise the constructor defaults (-1 waits, priority 0) stay.
                        if(currentline.Split(ciSeparator).Length >= 12) {
                            if(fieldNames.Contains("WAITFORDELIVERY")) {
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORDELIVERY")])) { 
                                    try {
                                        // Values are parsed as unsigned and cast to int; text that
                                        // does not parse, or a negative number, throws inside the
                                        // try and leaves the -1 default.
                                        sms.WaitForDelivery = (int)Convert.ToUInt32(UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORDELIVERY")]));
                                    }catch {}
                                }
                            }
                            if(fieldNames.Contains("WAITFORCONFIRM")) {
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORCONFIRM")])) {
                                    try {
                                        sms.WaitForConfirm = (int)Convert.ToUInt32(UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORCONFIRM")]));
                                        // A reply code is generated only after the wait value
                                        // parses, so a bad WAITFORCONFIRM leaves SmsReplyCode
                                        // empty; if WAITFORDELIVERYTOUSER also parses, its call
                                        // replaces this code.
                                        sms.SmsReplyCode = GenerateReplyID();
                                    } catch { }
                                }
                            }
                            if(fieldNames.Contains("WAITFORDELIVERYTOUSER")) {
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORDELIVERYTOUSER")])) {
                                    try {
                                        sms.WaitForDeliveryToUser = (int)Convert.ToUInt32(UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("WAITFORDELIVERYTOUSER")]));
                                        sms.SmsReplyCode = GenerateReplyID();
                                    } catch {}
                                }
                            }
                            if(fieldNames.Contains("PRIORITY")) {
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("PRIORITY")])) {
                                    int set = 0;
                                    try {
                                        // The value is parsed as a 16-bit number and capped at 9,
                                        // so '12' gives 9 and '3' gives 3; a value that fails to
                                        // parse still sets Priority to 0, because set keeps its
                                        // initial 0.
                                        set = Convert.ToInt16(UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("PRIORITY")]));
                                        if(set > 9) set = 9;
                                    }catch { }
                                    sms.Priority = set;
                                }
                            }
                            if(fieldNames.Contains("SMSID")) {
                                if(!String.IsNullOrEmpty(currentline.Split(separator)[fieldNames.ToList().IndexOf("SMSID")])) {
                                    Guid sid = Guid.Empty;
                                    // An SMSID that is not a valid Guid leaves the fresh one in
                                    // place.
                                    if(Guid.TryParse(UnquoteValue(currentline.Split(separator)[fieldNames.ToList().IndexOf("SMSID")]),out sid)) {
                                        sms.SmsID = sid;
                                    }
                                    
                                }
                            }
                        }

                        smsList.Add(sms);
                        // FileLineNumber is the Sms's position in the collection after adding, not
                        // its line in the file: appending to a collection that already holds 4
                        // items gives 4.
                        sms.FileLineNumber = smsList.IndexOf(sms);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a three-character code; for each character Next(1, 4) picks a class (digit,
        /// upper-case or lower-case letter), then a character of that class, with the +1 making the
        /// upper bound inclusive, giving codes like 'k7R'.
        /// </summary>
        static string GenerateReplyID(){
            char[] chars = new char[3];
            for(int i = 0; i < 3; i++) {
                // Waits 20, 23 and 26 ms before the three characters, spacing out the creation of
                // each new Random instance.
                Thread.Sleep(20 + (i * 3));
                int randomCharSort = new Random().Next(1, 4);
                switch(randomCharSort){
	                        case 1:
                                chars[i] = Convert.ToChar(new Random().Next(Convert.ToInt16('0'), Convert.ToInt16('9') + 1));
                            break;
                        case 2:
                                chars[i] = Convert.ToChar(new Random().Next(Convert.ToInt16('A'), Convert.ToInt16('Z') + 1));
                            break;
                        case 3:
                                    chars[i] = Convert.ToChar(new Random().Next(Convert.ToInt16('a'), Convert.ToInt16('z') + 1));
                            break;
                }
            }
            return chars[0].ToString() + chars[1].ToString() + chars[2].ToString();
        }

        /// <summary>
        /// Overwrites fileName with a UTF-8 header of upper-cased Sms property names joined by the
        /// culture separator; these are the names FromFileToSmsList looks up.
        /// </summary>
        public static void SetupCSV_File(string fileName, Sms sms) {
            char fieldSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0];
            PropertyInfo[] allProps = sms.GetType().GetProperties();
            string[] smsFields = new string[allProps.Length];
            for(int i = 0; i < allProps.Length; i++) {
                // A property marked XmlIgnore leaves a null slot, which String.Join writes as an
                // empty column name, so positions still line up with GetSMS_Properties.
                if(allProps[i].GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Count() > 0)
                    continue; //Ignore Prop in csv
                smsFields[i] = allProps[i].Name.ToUpper();
            }
            using(StreamWriter sw = new StreamWriter(fileName,false,Encoding.UTF8)) {
                sw.WriteLine(String.Join(fieldSeparator.ToString(), smsFields));
            }

        }

        /// <summary>
        /// Strips outer quotes, doubles inner ones and wraps the result: a"b becomes "a""b", and
        /// "ab" stays "ab" instead of gaining a second pair.
        /// </summary>
        private static string QuoteValue(string value) {
            return String.Concat('"',
              value.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }).Replace("\"", "\"\""),
            '"');
        }

        /// <summary>
        /// Reads a value as QuoteValue writes it: "a""b" gives a"b; a value without quotes stays.
        /// </summary>
        private static string UnquoteValue(string value) {
            // A lone quote character is shorter than two and is returned unchanged.
            return value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"") ?
              value.Substring(1, value.Length - 2).Replace("\"\"", "\"") : value;
        }

        /// <summary>
        /// Returns one quoted value per property in the same GetProperties order as the
        /// SetupCSV_File header, so index i in both arrays refers to the same property; a null
        /// value becomes an empty quoted pair and XmlIgnore slots stay null.
        /// </summary>
        public static string[] GetSMS_Properties(Sms sms) {
            PropertyInfo[] allProps = sms.GetType().GetProperties();
            string[] smsValues = new string[allProps.Length];
            for(int i = 0; i < allProps.Length ; i++) {
                if(allProps[i].GetCustomAttributes(typeof(XmlIgnoreAttribute), true).Count()>0)
                    continue; //Ignore Prop in csv
                    
                if(allProps[i].GetValue(sms, null) != null)
                    smsValues[i] = QuoteValue(allProps[i].GetValue(sms, null).ToString()); 
                else
                    smsValues[i] = QuoteValue("");
            }
            return smsValues;
        }

        /// <summary>
        /// Chooses an encoding from the byte-order mark at the start of the file and falls back to
        /// Encoding.Default when no mark matches.
        /// </summary>
        public static Encoding GetEncoding(string filename) {
            // Read the BOM
            var bom = new byte[4];
            using(var file = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                // A file shorter than four bytes leaves the rest of bom at zero, so an empty file
                // matches no mark and gets Encoding.Default.
                file.Read(bom, 0, 4);
            }

            // Analyze the BOM
            if(bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) 
                return Encoding.UTF7;

            if(bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) 
                return Encoding.UTF8;

            // Tested after the three-byte marks; any file that starts FF FE is taken as UTF-16LE.
            if(bom[0] == 0xff && bom[1] == 0xfe) 
                return Encoding.Unicode; //UTF-16LE

            if(bom[0] == 0xfe && bom[1] == 0xff) 
                return Encoding.BigEndianUnicode; //UTF-16BE

            if(bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return Encoding.UTF32;

            return Encoding.Default;
        }
    }
}
