/*
 * Example caller of Nait.Validator: validates the report CSV named on the command line and prints
 * each row's status and failing cells.
 */
using System;
using System.Data;
using Microsoft.VisualBasic.FileIO;
using Nait;

class Program
{
    static int Main(string[] args)
    {
        // Exit code 2 marks a usage error, apart from the 1 returned when the data files or the
        // report can't be handled.
        if (args.Length != 1)
        {
            Console.WriteLine("usage: Example.exe REPORT.csv");
            return 2;
        }

        // Header row = column names, every column a string; then the two trailing columns.
        DataTable report = new DataTable();
        // The first record becomes the column names and each later record a row, so cells line up
        // with headers by position.
        using (TextFieldParser parser = new TextFieldParser(args[0]))
        {
            parser.SetDelimiters(",");
            foreach (string column in parser.ReadFields())
                report.Columns.Add(column, typeof(string));
            while (!parser.EndOfData)
                report.Rows.Add(parser.ReadFields());
        }
        // These two columns are added after the rows are loaded, so no file cell lands in them and
        // each starts as DBNull.
        report.Columns.Add("Valid", typeof(string));
        report.Columns.Add("Errors", typeof(string));

        Validator validator = new Validator("Nait example");
        Console.WriteLine("Nait " + validator.AssemblyVersion);
        // ReadCSV loads the layout and rule data that IdentifyReport, GetVisibleColumns and the
        // validate calls look up; on false the program stops with 1.
        if (!validator.ReadCSV())
            return 1;
        string reportName = validator.IdentifyReport(report);
        // IdentifyReport gives an empty string when no layout fits the table's columns.
        if (reportName == "")
        {
            Console.WriteLine("No report layout matches " + args[0]);
            return 1;
        }
        Console.WriteLine("Report: " + reportName);
        Console.WriteLine("Visible columns: " + string.Join(", ", validator.GetVisibleColumns(reportName)));

        // ValidateReport writes a status into every row's Valid cell, and the loop then calls
        // ValidateReportOneRow on each row, so the status printed is the value left after both
        // calls.
        validator.ValidateReport(reportName, report, "Valid");
        for (int i = 0; i < report.Rows.Count; i++)
        {
            DataRow row = report.Rows[i];
            DataTable errors = validator.ValidateReportOneRow(reportName, report, row, "Valid", true);
            // Null comes back for a row whose cells are all blank, and that row's status is left
            // as it was.
            if (errors == null)
            {
                Console.WriteLine("Row " + (i + 1) + ": blank, not checked");
                continue;
            }
            Console.WriteLine("Row " + (i + 1) + ": status " + row["Valid"]);
            foreach (DataRow error in errors.Rows)
                Console.WriteLine("  " + error["Column"] + " '" + error["Invalid Data"] + "': " + error["Comments"]);
        }
        return 0;
    }
}
