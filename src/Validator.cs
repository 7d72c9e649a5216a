/*
 * Checks report tables against two CSV definition files that ReadCSV loads from a "Nait" folder
 * beside the assembly; ReadCSV must run first, because IdentifyReport, GetVisibleColumns and
 * ValidateReportOneRow all query the tables it fills. IdentifyReport picks the report whose
 * ordered column list matches the table's leading column names. ValidateReport then sends each row
 * through ValidateReportOneRow, which runs ValidateCellVal on every cell except the last two
 * columns, writes a status code into the caller-named status column and can return the failing
 * cells, each with its spec comment. ValidateCellVal chooses its rule by column name and uses the
 * date and number helpers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

using Microsoft.VisualBasic.FileIO;

namespace Nait
{
    public class Validator
    {
        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Static fields are set before instance fields, so the two file paths below can be built
        /// from this directory.
        /// </summary>
        private static string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private string naitFieldsFile = path + "\\Nait\\NaitFields.csv";
        private string naitSpecFile = path + "\\Nait\\NaitSpec.csv";

        /// <summary>
        /// Rows of NaitFields.csv; the code reads its Report, ColName and Visible columns, and it
        /// stays empty until ReadCSV succeeds, so the lookups before that find nothing.
        /// </summary>
        private DataTable dtRepCol = new DataTable();
        /// <summary>
        /// Rows of NaitSpec.csv; only its ColName and Comment columns are read, to give error rows
        /// their explanatory text.
        /// </summary>
        private DataTable dtDataSpec = new DataTable();
        private string appName = "";

        public Validator()
        {
            this.appName = "";
        }

        public Validator(string applicationName)
        {
            this.appName = applicationName;
        }

        /// <summary>
        /// Checks the fields file first and then the spec file, shows an error box and returns
        /// false at the first one missing or unreadable, so neither table is loaded unless both
        /// files read.
        /// </summary>
        public bool ReadCSV()
        {
            if (!File.Exists(this.naitFieldsFile))
            {
                MessageBox.Show("Report validation file '" + Path.GetFileName(this.naitFieldsFile) + "' does not exist, please contact software support team.", this.appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else if (!File.Exists(this.naitSpecFile))
            {
                MessageBox.Show("Report validation file '" + Path.GetFileName(this.naitSpecFile) + "' does not exist, please contact software support team.", this.appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            DataTable dtFields = ReadCSVToDataTable(naitFieldsFile, true);
            DataTable dtSpec = ReadCSVToDataTable(naitSpecFile, true);
            if (dtFields == null || dtSpec == null) return false;
            this.dtRepCol = dtFields;
            this.dtDataSpec = dtSpec;
            return true;
        }

        /// <summary>
        /// Returns, in file order, the ColName of each row for this report whose Visible value is
        /// exactly lower-case "y"; both comparisons are case-sensitive, and an unknown report gives
        /// an empty list.
        /// </summary>
        public List<string> GetVisibleColumns(string reportName)
        {
            var chkVisibleCols = from row in dtRepCol.Rows.Cast<DataRow>()
                                 where row.Field<string>("Report") == reportName && row.Field<string>("Visible") == "y"
                                 select new { col = row["ColName"] };

            List<string> colsList = new List<string>();
            foreach (var rowCol in chkVisibleCols)
            {
                colsList.Add(rowCol.col.ToString());
            }
            return colsList;
        }

        /// <summary>
        /// Returns the first report whose column list matches, or an empty string when none does.
        /// </summary>
        public string IdentifyReport(DataTable dtReport)
        {
            // Get report names
            var query =
                from row in dtRepCol.AsEnumerable()
                group row by new { col = row.Field<string>("Report") } into grp
                select new { item = grp.Key };

            // get a valid report class
            // compare the report's columns with each known list of columns
            List<string> reportNames = new List<string>();
            // GroupBy keeps the order in which each report first appears in the file, so when two
            // layouts match, the one listed earlier wins.
            foreach (var value in query)
            {
                string cols = value.item.ToString().Trim();
                // The group key is an anonymous object whose text form is "{ col = Name }"; the
                // regex strips that wrapper, so "{ col = Movement }" becomes "Movement".
                reportNames.Add(new Regex("^{ col = | }$").Replace(cols, ""));
            }

            string rptName = "";
            foreach (var val in reportNames)
            {
                //select list columns for a list of reports
                var res = from row in dtRepCol.Rows.Cast<DataRow>()
                          where row.Field<string>("Report") == val
                          select new { col = row["ColName"] };

                bool identifiedReport = true;
                int i = 0;
                // Compares each expected name with the table column at the same position, trimmed
                // and case-sensitive; expected names beyond the table's width are still counted in
                // i but are not compared.
                foreach (var col in res)
                {
                    if (i < dtReport.Columns.Count)
                    {
                        if (!col.col.ToString().Equals(dtReport.Columns[i].ColumnName.Trim()))
                        {
                            identifiedReport = false;
                            break;
                        }
                    }
                    i++;
                }

                // The table must hold exactly two columns more than the report defines. For
                // example, a 10-column layout matches a 12-column table when all 10 names agree,
                // but an 11-column layout fails because i is 11 and not 10.
                if (dtReport.Columns.Count - 2 == i && identifiedReport)
                {
                    rptName = val;
                    break;
                }
            }
            return rptName;
        }

        /// <summary>
        /// Updates only the status column of each row; the error tables are thrown away because
        /// saveResult is false.
        /// </summary>
        public void ValidateReport(string stdRepName, DataTable dtReport, string colName_Valid)
        {
            foreach (DataRow row in dtReport.Rows)
            {
                ValidateReportOneRow(stdRepName, dtReport, row, colName_Valid, false);
            }
        }

        /// <summary>
        /// Returns null, leaving the status untouched, when every checked cell is blank. Otherwise
        /// it returns a Column / Invalid Data / Comments table of failing cells, which stays empty
        /// unless saveResult is true. The last two columns are never checked.
        /// </summary>
        public DataTable ValidateReportOneRow(string stdRepName, DataTable dtReport, DataRow row, string colName_Valid, bool saveResult)
        {
            // skips empty row
            bool allEmptyVals = true;
            for (int j = 0; j < dtReport.Columns.Count - 2; j++)
            {
                string cellVal = row[j].ToString().Trim();
                if (cellVal.Length > 0)
                {
                    allEmptyVals = false;
                    break;
                }
            }
            if (allEmptyVals) return null;

            // validate other columns
            bool passed = true;
            // The current status is read before any check, because its old value decides below
            // whether the new status may overwrite it.
            string valid = row[colName_Valid].ToString();
            DataTable dtErrors = new DataTable();
            dtErrors.Columns.Add("Column", typeof(string));
            dtErrors.Columns.Add("Invalid Data", typeof(string));
            dtErrors.Columns.Add("Comments", typeof(string));

            for (int j = 0; j < dtReport.Columns.Count - 2; j++)
            {
                string colName = dtReport.Columns[j].ColumnName;
                string cellVal = row[j].ToString().Trim();

                if (!ValidateCellVal(colName, cellVal, stdRepName, row))
                {
                    passed = false;
                    if (saveResult)
                    {
                        //error
                        String comment = "";
                        // Trailing digits and spaces are stripped so numbered copies share one
                        // spec row, e.g. "Date Sent 2" becomes "Date Sent"; unlike
                        // ValidateCellVal, this lookup is case-sensitive.
                        string specColName = new Regex("\\s*\\d+$").Replace(colName, "");
                        // If several spec rows share the name, the last one's comment is kept; if
                        // none match, the comment stays empty.
                        IEnumerable<DataRow> res = dtDataSpec.Rows.Cast<DataRow>().Where(r => r.Field<string>("ColName") == specColName);
                        foreach (DataRow r in res)
                        {
                            comment = r["Comment"].ToString();
                        }
                        DataRow rowErr = dtErrors.NewRow();
                        rowErr["Column"] = colName;
                        rowErr["Invalid Data"] = cellVal;
                        rowErr["Comments"] = comment;
                        dtErrors.Rows.Add(rowErr);
                    }
                }
            }

            // A status of "2" is never changed. Any other value becomes 0 on a pass, and on a
            // failure "1" is kept while every other value becomes 3. For example, "1" becomes 0 if
            // the row passes and stays "1" if it fails.
            if (passed)
            {
                if (!valid.Equals("2"))
                    row[colName_Valid] = 0; // Import class report pass & non corrections type
            }
            else
            {
                if (!(valid.Equals("1") || valid.Equals("2"))) // not class report with corrections type
                    row[colName_Valid] = 3; // not a report, year class for another report maybe. Mis-arrangement corrrections type report
            }
            return dtErrors;
        }

        /// <summary>
        /// Strips trailing digits, lower-cases the name and picks the rule for that column. Each
        /// rule returns false as soon as a check fails and otherwise falls through to true, so
        /// unlisted columns and the empty branches accept any value. Only Action Required, Animal
        /// Type, Exempt Animal Count and NAIT RFID reject a blank cell.
        /// </summary>
        private bool ValidateCellVal(string colName, string cellVal, string stdRepName, DataRow row)
        {
            // Remove trailings so as to use the replaced col name to compare
            colName = new Regex("\\s*\\d+$").Replace(colName, "").ToLower();
            if (colName.Equals("Action Required".ToLower()))
            {
                if (cellVal.Length == 0) return false;
                // This pattern has no IgnoreCase, so "lost" or "delete" fails while "Lost" passes.
                if (!new Regex("^(Lost|Dam|Unused|P|Update|Delete)$").IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Animal Type".ToLower()))
            {
                if (cellVal.Length == 0) return false;
                if (!new Regex("^(C|D)$").IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Carcase Disease Status".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // The literal text "Null", in any case, counts as a valid code as well.
                if (!new Regex("^(CON|BRF|BRM|BRH|WND|EGR|PER|PLE|ISL|SAR|PYO|ART|SEP|EMA|XAN|NEO|FEX|TUB|CDM|ACT|COL|BIN|LFL|JOH|NOD|Null)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Date Of Birth".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // The pattern has no anchors, so any text containing "unknown" in any case passes,
                // e.g. "Unknown (est.)".
                if (new Regex("unknown", RegexOptions.IgnoreCase).IsMatch(cellVal)) return true;
                // IsDate must come first, because IsBeforeToday calls DateTime.Parse, which throws
                // on text it cannot parse.
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Date Of Death".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Date Received".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Date Sent".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Disposal Method".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(A|B|C|D|E)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Duplicate Tag Flag".ToLower()))
            { }
            else if (colName.Equals("Exempt Animal Count".ToLower()))
            {
                if (cellVal.Length == 0) return false;
                if (!IsNumber(cellVal)) return false;

                // IsNumber has just confirmed the text fits Int64, so Parse cannot throw here; the
                // accepted range is 0 to 500 inclusive, so "501" and "-1" fail.
                long cellInt = Int64.Parse(cellVal);
                if (cellInt < 0 || cellInt > 500) return false;
            }
            else if (colName.Equals("Exempt Animal Details".ToLower()))
            { }
            else if (colName.Equals("Exempt Category".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(FD|TD)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Export Date".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("External Record Id".ToLower()))
            { }
            else if (colName.Equals("External Record Reference".ToLower()))
            { }
            else if (colName.Equals("Found Date".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Gender".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(M|F)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Import Country Of Origin".ToLower()))
            { }
            else if (colName.Equals("Import Date".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Issue Date".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("LIC Or Participant Code".ToLower()))
            { }
            else if (colName.Equals("Livestock Characteristic Type".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(CLN|CLO|GEN|GEO)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Manufacturer Reference Number".ToLower()))
            { }
            else if (colName.Equals("Missing Date".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("NAIT Number".ToLower()))
            { }
            else if (colName.Equals("NAIT Number At Current Location".ToLower()))
            { }
            else if (colName.Equals("NAIT Number At First Registration".ToLower()))
            { }
            else if (colName.Equals("NAIT Number Of Birthplace".ToLower()))
            { }
            else if (colName.Equals("NAIT RFID".ToLower()))
            {
                if (cellVal.Length == 0) return false;
                // Takes an optional prefix, either "00000 0 " or a single "0", then 942, 951 or
                // 982, at most one whitespace character and twelve digits. "982 123456789012",
                // "0942123456789012" and "00000 0 951123456789012" all pass; the match is
                // anchored, so any extra characters fail.
                if (!new Regex("^((0{5}\\s0\\s)|0)?(942|951|982)\\s?\\d{12}$").IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("NAIT Transaction Identifier".ToLower()))
            { }
            else if (colName.Equals("NAIT Visual Tag ID".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // Three forms are accepted: 1 to 4 letters, a two-digit group starting with 0 or 1,
                // then 1 to 6 digits ("AB-12-345"); seven digits, an optional two-digit group, then
                // 1 to 6 digits ("1234567-05-12"); or three digits, twelve digits, then seven
                // digits or 1 to 4 letters with optional "-digits".
                string reg = "^[A-Za-z]{1,4}-[01]\\d-\\d{1,6}$|^\\d{7}-([01]\\d-)?\\d{1,6}$|^\\d{3}-\\d{12}-(\\d{7}|[A-Za-z]{1,4}(-\\d{1,6})?)$";
                if (!new Regex(reg).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("NAIT Visual Tag Number".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // Same three forms as NAIT Visual Tag ID.
                string reg = "^[A-Za-z]{1,4}-[01]\\d-\\d{1,6}$|^\\d{7}-([01]\\d-)?\\d{1,6}$|^\\d{3}-\\d{12}-(\\d{7}|[A-Za-z]{1,4}(-\\d{1,6})?)$";
                if (!new Regex(reg).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Other Animal Identifiers".ToLower()))
            { }
            else if (colName.Equals("Previous Date Received".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Previous Date Sent".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Production Type".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // Matches the whole code in any case, so "ve" passes but "VEX" and "D B" fail.
                if (!new Regex("^(D|B|VE|VT|TR|N)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Receiving NAIT Number".ToLower()))
            { }
            else if (colName.Equals("Replacement Tag ID".ToLower()))
            { }
            else if (colName.Equals("Sending NAIT Number".ToLower()))
            { }
            else if (colName.Equals("Slaughter".ToLower()))
            { }
            else if (colName.Equals("Species Type".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(RD|EK|SM|RU|PD|FD|WT|SK|MS)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Tag Category".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!new Regex("^(Cattle|Deer)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;
            }
            else if (colName.Equals("Tag Replacement Reason".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                // Only the three codes pass, in any case; an empty cell was already accepted
                // above.
                if (!new Regex("^(TL|TD|WT)$", RegexOptions.IgnoreCase).IsMatch(cellVal)) return false;

            }
            else if (colName.Equals("Updated Date Received".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            else if (colName.Equals("Updated Date Sent".ToLower()))
            {
                if (cellVal.Length == 0) return true;
                if (!IsDate(cellVal)) return false;
                if (!IsBeforeToday(cellVal, true)) return false;
            }
            // Reached once a column's checks have passed or when the column has no rule.
            return true;
        }

        /// <summary>
        /// Reads a comma-delimited file into a table whose columns are all strings. With
        /// hasColName, the first record supplies the column names; without it, the columns are
        /// named col_0, col_1, and so on, and the first record is kept as data. A record shorter
        /// than the first leaves its remaining cells empty, and fields beyond its width are dropped.
        /// </summary>
        private DataTable ReadCSVToDataTable(string csvFile, bool hasColName)
        {
            DataTable dtCsv = new DataTable();
            using TextFieldParser csvReader = new TextFieldParser(csvFile);
            csvReader.TextFieldType = FieldType.Delimited;
            csvReader.SetDelimiters(new string[] { "," });
            bool isFirstRecord = true;
            while (!csvReader.EndOfData)
            {
                string[] fieldData = csvReader.ReadFields();
                if (isFirstRecord)
                {
                    List<string> lst = new List<string>();
                    if (hasColName)
                    {
                        foreach (string field in fieldData)
                        {
                            // Header names are compared case-insensitively, so "Report" and
                            // "report" count as duplicates; the method then shows an error box and
                            // returns null without building the table.
                            if (lst.Any(s => s.Equals(field, StringComparison.OrdinalIgnoreCase)))
                            {
                                MessageBox.Show("CSV file " + Path.GetFileName(csvFile) + " has duplicated column name. Cannot be opened.", appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return null;
                            }
                            lst.Add(field);
                            // A quoted header may contain commas; they become spaces in the column
                            // name, while the duplicate check above still uses the raw text.
                            dtCsv.Columns.Add(field.Replace(",", " "), System.Type.GetType("System.String"));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < fieldData.Length; i++)
                        {
                            dtCsv.Columns.Add("col_" + i.ToString(), System.Type.GetType("System.String"));
                        }
                        DataRow newRow = dtCsv.NewRow();
                        int idx = 0;
                        foreach (string fieldVal in fieldData)
                        {
                            newRow[idx] = fieldVal;
                            idx++;
                        }
                        dtCsv.Rows.Add(newRow);
                    }
                    isFirstRecord = false;
                }
                else
                {
                    DataRow newRow = dtCsv.NewRow();
                    int idx = 0;
                    foreach (string fieldVal in fieldData.Take(dtCsv.Columns.Count))
                    {
                        newRow[idx] = fieldVal;
                        idx++;
                    }
                    dtCsv.Rows.Add(newRow);
                }
            }
            return dtCsv;
        }

        /// <summary>
        /// Accepts dates from 1900-01-01 up to today, with today allowed only when includeToday is
        /// true; the time of day is dropped first. For example, "1899-12-31" fails, and today's
        /// date passes with true but fails with false. Parsing uses the current culture, the same
        /// as IsDate.
        /// </summary>
        private bool IsBeforeToday(string strDateTime, bool includeToday)
        {
            DateTime dt = DateTime.Parse(strDateTime).Date;
            DateTime dtMin = DateTime.Parse("1900-1-1");
            DateTime dtMax = DateTime.Now.Date;

            if (includeToday)
            {
                if (dt >= dtMin && dt <= dtMax) return true;
            }
            else
            {
                if (dt >= dtMin && dt < dtMax) return true;
            }
            return false;
        }

        /// <summary>
        /// True only for whole numbers that fit in Int64, so "1.5" and values past the Int64 range
        /// return false; leading signs are accepted.
        /// </summary>
        private bool IsNumber(string txt)
        {
            long parsed;
            return Int64.TryParse(txt, out parsed);
        }

        /// <summary>
        /// True for any text that double.TryParse accepts under the current culture.
        /// </summary>
        private bool IsDouble(string txt)
        {
            double parsed;
            return double.TryParse(txt, out parsed);
        }

        /// <summary>
        /// Uses the current culture, so whether "03/04/2020" means March or April depends on the
        /// machine's settings.
        /// </summary>
        private bool IsDate(string txt)
        {
            DateTime parsed;
            return DateTime.TryParse(txt, out parsed);
        }

        /// <summary>
        /// Accepts only "true" or "false" in any letter case; other spellings such as "yes" or "1"
        /// return false.
        /// </summary>
        private bool IsBoolean(string txt)
        {
            txt = txt.ToLower();
            if (txt.Equals("true") || txt.Equals("false"))
                return true;
            else
                return false;
        }
    }
}
