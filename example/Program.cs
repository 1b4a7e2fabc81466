/*
 * Sets the static defaults on DBConnection before anything else runs, because the later calls
 * build their connections from them. It then runs the scripts in the sql folder beside the
 * program, inserts two states, and reads one back using the state_id that Insert left on the
 * object. Finally it exports the whole table through the template and scans the resulting sheet.
 */
using System;
using System.IO;
using tools;
using tools.direcciones;
using tools.Excel;

// Joins the parts: catalog schema, two states inserted and one read back, the table exported to
// a spreadsheet from the template beside this program, and the rows read back from the sheet.
class Program
{
    static void Main(string[] args)
    {
        DBConnection.DefaultProviderName = DBConnection.ProviderName.MySql;
        // A connection string given as the first argument takes the place of the local test
        // database.
        DBConnection.DefaultConnectionString = args.Length > 0 ? args[0] : "Server=localhost;Database=tools_test;Uid=tools;Pwd=tools;";
        string here = AppDomain.CurrentDomain.BaseDirectory;

        Sql.ExecuteSQLSentences(Path.Combine(here, "sql"));

        cat_states jalisco = new cat_states { country_id = 52, name = "Jalisco", sepomex_id = 14 };
        cat_states colima = new cat_states { country_id = 52, name = "Colima", sepomex_id = 6 };
        jalisco.Insert();
        colima.Insert();

        // Only the key is set here, so the name printed below can only come from what Read loads
        // for that id.
        cat_states read = new cat_states { state_id = colima.state_id };
        read.Read();
        Console.WriteLine("read back: state_id {0} is {1}", read.state_id, read.name);

        string file = Path.Combine(Path.GetTempPath(), "cat_states.xlsx");
        new GeneraExcelFile("SELECT * FROM cat_states", Path.Combine(here, "template.xlsx")).StartSync(file);

        using (ExcelRW excel = new ExcelRW())
        {
            excel.Open(file);
            excel.SelectSheet("Hoja1");
            // The scan stops at the first row whose column A is empty. Of the rows it passes, only
            // the header row and the two rows just inserted are printed.
            for (int row = 1; excel.GetCellValue("A" + row) != string.Empty; row++)
            {
                string id = excel.GetCellValue("A" + row);
                if (row == 1 || id == jalisco.state_id.ToString() || id == colima.state_id.ToString())
                    Console.WriteLine("{0} row {1}: {2} | {3} | {4} | {5}", file, row, id,
                        excel.GetCellValue("B" + row), excel.GetCellValue("C" + row), excel.GetCellValue("D" + row));
            }
        }
    }
}
