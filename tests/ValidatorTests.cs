/*
 * Exercises Validator through its public calls with xUnit: each test loads the shipped data files
 * with ReadCSV, builds a DataTable the way a caller does, and checks report identification,
 * visible columns, status codes and the per-cell error rows. The helpers build tables and rows,
 * and MovementRow's default cells pass every rule, so a single changed cell decides whether a row
 * fails. ClosingBoxes and WithDataFile let the failure paths of ReadCSV run unattended: one
 * temporarily replaces a data file in the folder beside the library, and the other closes whatever
 * form the call opens and records its caption.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The data-file tests change the shipped files for a moment, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nait.Tests
{
    public class ValidatorTests
    {
        /// <summary>
        /// The Movement layout in column order. All ten make the layout that IdentifyReport
        /// matches, and the first eight are its visible columns.
        /// </summary>
        static readonly string[] Movement = { "Sending NAIT Number", "Receiving NAIT Number", "Date Sent", "Date Received", "NAIT RFID", "NAIT Visual Tag Number", "Animal Type", "Slaughter", "NAIT Transaction Identifier", "External Record Id" };
        /// <summary>
        /// The "Nait" folder beside the Validator assembly, holding the data files that
        /// WithDataFile replaces and that ReadCSV fails without.
        /// </summary>
        static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(Validator).Assembly.Location), "Nait");
        /// <summary>
        /// A date one day ahead in the same yyyy-MM-dd form, used as a date that breaks the "up to
        /// today" rule.
        /// </summary>
        static readonly string Tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");

        /// <summary>
        /// Asserts the load succeeded, so a broken data file fails here and not in a later
        /// assertion.
        /// </summary>
        static Validator Loaded()
        {
            var validator = new Validator("Nait tests");
            Assert.True(validator.ReadCSV());
            return validator;
        }

        // A report table as a caller builds it: the layout's columns, then the status column and one more.
        static DataTable Report(params string[] columns)
        {
            var table = new DataTable();
            foreach (string column in columns.Concat(new[] { "Valid", "Errors" }))
                table.Columns.Add(column, typeof(string));
            return table;
        }

        static DataRow AddRow(DataTable table, string status, params string[] cells)
        {
            // Rows.Add fills the leading columns in order and leaves the rest at their defaults,
            // so Errors stays DBNull unless a test sets it.
            DataRow row = table.Rows.Add(cells.Cast<object>().ToArray());
            row["Valid"] = status;
            return row;
        }

        static DataRow MovementRow(DataTable table, string dateSent, string status = "")
        {
            // Ten cells for the ten Movement columns. Only Date Sent and the status vary, and the
            // other cells pass, so "2024-03-01" gives a passing row and Tomorrow a row with
            // exactly one failing cell.
            return AddRow(table, status, "1001", "1002", dateSent, "2024-03-02", "982 123456789012", "", "C", "", "", "");
        }

        // Runs the call while a Windows Forms timer closes every form it opens; returns their captions.
        static List<string> ClosingBoxes(Action call)
        {
            var captions = new List<string>();
            // A Windows Forms timer ticks only while a message loop runs, such as the one a modal
            // form opened by the call pumps; the 200 ms interval gives that form time to appear
            // before it is closed.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // OpenForms is copied into a list first because closing a form removes it from
                    // the collection being walked.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                call();
            }
            return captions;
        }

        // Replaces a shipped data file (null deletes it) for the length of the call.
        static void WithDataFile(string name, string content, Action call)
        {
            string file = Path.Combine(DataFolder, name);
            // The file is read before anything changes, so if it is missing the call throws here
            // and leaves the folder as it was.
            string saved = File.ReadAllText(file);
            try
            {
                if (content == null) File.Delete(file); else File.WriteAllText(file, content);
                call();
            }
            finally
            {
                // Runs even when an assertion inside the call throws, and it also recreates a file
                // that was deleted.
                File.WriteAllText(file, saved);
            }
        }

        [Fact]
        public void ReadCSV_then_GetVisibleColumns_lists_a_reports_visible_columns()
        {
            Validator validator = Loaded();
            // The name lookup is case-sensitive: "movement" finds no report and yields an empty
            // list.
            Assert.Equal(Movement.Take(8), validator.GetVisibleColumns("Movement"));
            Assert.Empty(validator.GetVisibleColumns("movement"));
        }

        [Fact]
        public void IdentifyReport_names_the_layout_followed_by_two_columns()
        {
            // Report appends Valid and Errors, the two trailing columns a layout match expects.
            Assert.Equal("Movement", Loaded().IdentifyReport(Report(Movement)));
        }

        [Fact]
        public void ValidateReport_sets_the_status_column()
        {
            DataTable table = Report(Movement);
            DataRow good = MovementRow(table, "2024-03-01");
            DataRow bad = MovementRow(table, Tomorrow);
            Loaded().ValidateReport("Movement", table, "Valid");
            // From a blank status, a passing row gets "0" and a failing row "3", as in the status
            // theory below.
            Assert.Equal("0", good["Valid"]);
            Assert.Equal("3", bad["Valid"]);
        }

        [Fact]
        public void ValidateReportOneRow_returns_each_failing_cell_with_its_spec_comment()
        {
            DataTable table = Report(Movement);
            DataRow row = MovementRow(table, Tomorrow);
            row["Animal Type"] = "X";
            DataTable errors = Loaded().ValidateReportOneRow("Movement", table, row, "Valid", true);
            Assert.Equal(new[] { "Column", "Invalid Data", "Comments" }, errors.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, errors.Rows.Count);
            // Each error row holds the column name, the cell value and that column's comment,
            // listed in column order.
            Assert.Equal(new object[] { "Date Sent", Tomorrow, "Optional. A date from 1900-01-01 up to today." }, errors.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Animal Type", "X", "Required. C for cattle or D for deer in upper case." }, errors.Rows[1].ItemArray);
        }

        [Fact]
        public void AssemblyVersion_is_the_librarys_version()
        {
            Assert.Equal("1.0.0.0", new Validator().AssemblyVersion);
        }

        /// <summary>
        /// Pairs traced: blank becomes 0 on pass and 3 on fail, "1" becomes 0 on pass and stays 1
        /// on fail, and "2" stays 2 either way.
        /// </summary>
        [Theory]
        [InlineData("", true, "0")]
        [InlineData("", false, "3")]
        [InlineData("1", true, "0")]
        [InlineData("1", false, "1")]
        [InlineData("2", true, "2")]
        [InlineData("2", false, "2")]
        public void Status_code_follows_the_old_status_and_the_result(string before, bool passes, string after)
        {
            DataTable table = Report(Movement);
            DataRow row = MovementRow(table, passes ? "2024-03-01" : Tomorrow, before);
            Loaded().ValidateReportOneRow("Movement", table, row, "Valid", false);
            Assert.Equal(after, row["Valid"]);
        }

        [Fact]
        public void All_blank_row_is_left_alone_and_gives_null()
        {
            DataTable table = Report(Movement);
            // Cells of one space count as blank. Errors holds text, yet the row is still treated
            // as blank, so the status and Errors columns are left out of that check.
            DataRow row = AddRow(table, "7", new string[Movement.Length].Select(_ => " ").ToArray());
            row["Errors"] = "not checked";
            Assert.Null(Loaded().ValidateReportOneRow("Movement", table, row, "Valid", true));
            Assert.Equal("7", row["Valid"]);
        }

        [Fact]
        public void IdentifyReport_gives_empty_when_no_layout_fits_or_the_width_is_wrong()
        {
            Validator validator = Loaded();
            // Reordered columns, one column short, and one extra column all fail, so both order
            // and exact width matter.
            Assert.Equal("", validator.IdentifyReport(Report(Movement.Reverse().ToArray())));
            Assert.Equal("", validator.IdentifyReport(Report(Movement.Take(9).ToArray())));
            Assert.Equal("", validator.IdentifyReport(Report(Movement.Concat(new[] { "Extra" }).ToArray())));
        }

        [Theory]
        [InlineData("Action Required", "Lost", true)]
        [InlineData("Action Required", "lost", false)]
        [InlineData("Animal Type", "", false)]
        [InlineData("Carcase Disease Status", "null", true)]
        [InlineData("Production Type", "ve", true)]
        [InlineData("Production Type", "VEX", false)]
        [InlineData("Date Of Birth", "Unknown (est.)", true)]
        [InlineData("Date Of Birth", "not a date", false)]
        [InlineData("Date Of Death", "1899-12-31", false)]
        [InlineData("Export Date", "tomorrow", false)]
        [InlineData("Date Sent 2", "tomorrow", false)]
        [InlineData("Import Date", "", true)]
        [InlineData("Exempt Animal Count", "0", true)]
        [InlineData("Exempt Animal Count", "500", true)]
        [InlineData("Exempt Animal Count", "501", false)]
        [InlineData("Exempt Animal Count", "-1", false)]
        [InlineData("Exempt Animal Count", "1.5", false)]
        [InlineData("Exempt Animal Count", "", false)]
        [InlineData("NAIT RFID", "", false)]
        [InlineData("NAIT RFID", "0942123456789012", true)]
        [InlineData("NAIT RFID", "00000 0 951123456789012", true)]
        [InlineData("NAIT RFID", "943123456789012", false)]
        [InlineData("NAIT RFID", "982 123456789012X", false)]
        [InlineData("NAIT Visual Tag ID", "AB-12-345", true)]
        [InlineData("NAIT Visual Tag Number", "1234567-05-12", true)]
        [InlineData("NAIT Visual Tag Number", "123-123456789012-AB-1", true)]
        [InlineData("NAIT Visual Tag Number", "AB-22-345", false)]
        [InlineData("Slaughter", "anything", true)]
        public void Cell_rules_by_column(string column, string value, bool valid)
        {
            // The report name "Any" names no layout, yet each cell is still checked against its
            // column's rule. The "Other" cell holding "x" adds no error, so the count depends only
            // on the tested cell; for example, Exempt Animal Count accepts whole numbers from 0 to
            // 500.
            DataTable table = Report(column, "Other");
            // InlineData needs constants, so "tomorrow" is swapped here for the real date string.
            DataRow row = AddRow(table, "", value == "tomorrow" ? Tomorrow : value, "x");
            DataTable errors = Loaded().ValidateReportOneRow("Any", table, row, "Valid", true);
            Assert.Equal(valid ? 0 : 1, errors.Rows.Count);
        }

        [Fact]
        public void Numbered_column_takes_the_comment_of_its_base_name()
        {
            // The header "Date Sent 2" has no comment of its own. The error keeps the full column
            // name but takes the comment written for "Date Sent".
            DataTable table = Report("Date Sent 2");
            DataRow row = AddRow(table, "", Tomorrow);
            DataTable errors = Loaded().ValidateReportOneRow("Movement", table, row, "Valid", true);
            Assert.Equal("Date Sent 2", errors.Rows[0]["Column"]);
            Assert.Equal("Optional. A date from 1900-01-01 up to today.", errors.Rows[0]["Comments"]);
        }

        [Fact]
        public void ReadCSV_with_a_missing_data_file_shows_an_error_and_returns_false()
        {
            // Each data file is removed in turn. Both cases must show a single form captioned with
            // the name given to the constructor and must return false.
            foreach (string name in new[] { "NaitFields.csv", "NaitSpec.csv" })
            {
                WithDataFile(name, null, () =>
                {
                    bool read = true;
                    Assert.Equal(new[] { "Nait tests" }, ClosingBoxes(() => read = new Validator("Nait tests").ReadCSV()));
                    Assert.False(read);
                });
            }
        }

        [Fact]
        public void ReadCSV_with_a_repeated_header_shows_an_error_and_returns_false()
        {
            // "ColName" and "colname" differ only in case and count as a repeated header. After
            // the failed read, no report is known, so the visible-column list is empty.
            WithDataFile("NaitSpec.csv", "ColName,Comment,colname\n", () =>
            {
                var validator = new Validator("Nait tests");
                bool read = true;
                Assert.Equal(new[] { "Nait tests" }, ClosingBoxes(() => read = validator.ReadCSV()));
                Assert.False(read);
                Assert.Empty(validator.GetVisibleColumns("Movement"));
            });
        }
    }
}
