/*
 * Tests ExcelRW, which opens an .xlsx file and reads and writes cells on a selected sheet, and
 * GeneraExcelFile, which exports query or DataSet results into a copy of a template. Each test
 * gets its own temp folder and a fresh template made by Workbooks.Create. The assertions expect
 * that template to hold sheets Hoja1 and Otra, with 42, hola and TRUE in Hoja1's A1 to C1.
 * Query-based tests load a small xl_people table through Db, which is why the class joins the "db"
 * collection. Culture-dependent checks run inside InCulture, which swaps the thread culture and
 * restores it afterwards.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using tools.Excel;
using Xunit;

namespace tools.Tests
{
    [Collection("db")]
    public class ExcelTests : IDisposable
    {
        /// <summary>
        /// Each test builds its own instance, so each gets its own folder and template, which
        /// Dispose deletes.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "xlsx" + Guid.NewGuid().ToString("N"));
        readonly string m_template;

        public ExcelTests()
        {
            Directory.CreateDirectory(m_dir);
            m_template = Path.Combine(m_dir, "template.xlsx");
            Workbooks.Create(m_template);
        }

        public void Dispose() { Directory.Delete(m_dir, true); }

        /// <summary>
        /// Opens the file, selects the sheet (Hoja1 by default) and returns the cell's text,
        /// disposing the reader each time.
        /// </summary>
        static string Cell(string file, string cell, string sheet = "Hoja1")
        {
            using (ExcelRW x = new ExcelRW())
            {
                x.Open(file);
                x.SelectSheet(sheet);
                return x.GetCellValue(cell);
            }
        }

        /// <summary>
        /// Empties and refills xl_people, so every export sees exactly the rows (1,'uno') and
        /// (2,'dos').
        /// </summary>
        static void People()
        {
            Db.Use();
            Db.Exec("CREATE TABLE IF NOT EXISTS xl_people (n INT, name VARCHAR(20))");
            Db.Exec("DELETE FROM xl_people");
            Db.Exec("INSERT INTO xl_people VALUES (1, 'uno'), (2, 'dos')");
        }

        [Fact]
        public void ExcelRW_reads_writes_and_saves_cells()
        {
            using (ExcelRW x = new ExcelRW())
            {
                x.Open(m_template);
                Assert.Equal(new[] { "Hoja1", "Otra" }, x.GetSheetNames());
                // A sheet name not in the workbook throws ArgumentException.
                Assert.Throws<ArgumentException>(() => x.SelectSheet("Nada"));
                x.SelectSheet("Hoja1");
                Assert.Equal("42", x.GetCellValue("A1"));
                Assert.Equal("hola", x.GetCellValue("B1"));
                Assert.Equal("TRUE", x.GetCellValue("C1"));

                x.SetCellValue("D1", "123.5");
                x.SetCellValue("E1", "abc");
                // The object cast picks the object overload. A date is stored as its serial
                // number: 2024-01-01 is 45292 days after 1899-12-30, checked on F1 below.
                x.SetCellValue("F1", (object)new DateTime(2024, 1, 1));
                // Saving here is what lets the second ExcelRW see the new values.
                x.SaveSelectedSheet();
            }
            using (ExcelRW x = new ExcelRW())
            {
                x.Open(m_template);
                x.SelectSheet("Hoja1");
                Assert.Equal("123.5", x.GetCellValue("D1"));
                Assert.Equal("abc", x.GetCellValue("E1"));
                Assert.Equal("45292", x.GetCellValue("F1"));
                var cells = x.worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                // The cell type is checked as well: numeric text and the date become Number, while
                // other text stays String.
                Assert.Contains(cells, c => c.CellReference == "D1" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.Number);
                Assert.Contains(cells, c => c.CellReference == "E1" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.String);
                Assert.Contains(cells, c => c.CellReference == "F1" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.Number);
            }

            // Where the culture writes a decimal comma, a number still goes as "2.25" and "1,5" stays text.
            InCulture("es-ES", () =>
            {
                using (ExcelRW x = new ExcelRW())
                {
                    x.Open(m_template);
                    x.SelectSheet("Hoja1");
                    // es-ES would print 2.25m as "2,25", so this checks the value is written with
                    // an invariant dot.
                    x.SetCellValue("D1", (object)2.25m);
                    // Text with a comma is not taken for a number in this culture.
                    x.SetCellValue("E1", "1,5");
                    var cells = x.worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                    Assert.Contains(cells, c => c.CellReference == "D1" && c.CellValue.Text == "2.25" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.Number);
                    Assert.Contains(cells, c => c.CellReference == "E1" && c.CellValue.Text == "1,5" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.String);
                }
            });
        }

        static void InCulture(string name, Action action)
        {
            // The finally restores the culture even when the action throws, so later tests run in
            // the original culture.
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try { action(); }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }

        [Fact]
        public void Cell_and_column_names()
        {
            // The column name is the letters of the cell name, and the row is its digits.
            Assert.Equal("AB", ExcelRW.GetColumnNameFromCellName("AB12"));
            Assert.Equal(12, ExcelRW.GetRowFromCellName("AB12"));
            // Zero-based indexes: 25 is Z, 26 starts AA, 701 = 26 + 26×26 − 1 is ZZ, and 702 needs
            // a third letter.
            int[] numbers = { 0, 25, 26, 27, 701, 702 };
            string[] names = { "A", "Z", "AA", "AB", "ZZ", "AAA" };
            for (int i = 0; i < numbers.Length; i++)
                Assert.Equal(names[i], GeneraExcelFile.GetColumnNameForExcel(numbers[i]));
        }

        [Fact]
        public void Export_query_sync_and_without_header()
        {
            People();
            string file = Path.Combine(m_dir, "out.xlsx");
            // StartSync writes the query result into out.xlsx from the template, with headers in
            // row 1 and data from row 2. The template itself keeps its 42.
            Assert.True(new GeneraExcelFile("SELECT n, name FROM xl_people ORDER BY n", m_template).StartSync(file));
            Assert.Equal("name", Cell(file, "B1"));
            Assert.Equal("1", Cell(file, "A2"));
            Assert.Equal("dos", Cell(file, "B3"));
            Assert.Equal("42", Cell(m_template, "A1"));

            string bare = Path.Combine(m_dir, "bare.xlsx");
            // Without a header, A1 comes out empty rather than keeping the template's 42, and data
            // still starts at row 2.
            new GeneraExcelFile("SELECT n, name FROM xl_people ORDER BY n", m_template) { include_header = false }.StartSync(bare);
            Assert.Equal("", Cell(bare, "A1"));
            Assert.Equal("uno", Cell(bare, "B2"));
        }

        [Fact]
        public void Export_query_async()
        {
            People();
            string file = Path.Combine(m_dir, "async.xlsx");
            // The third argument selects sheet Otra as the target.
            GeneraExcelFile g = new GeneraExcelFile("SELECT name FROM xl_people ORDER BY n", m_template, "Otra");
            Assert.True(g.StartAsync(file));
            // StartAsync returns at once, so this polls IsAlive up to 300 times at 100 ms, about
            // 30 seconds.
            for (int i = 0; i < 300 && g.IsAlive(); i++) Thread.Sleep(100);
            Assert.False(g.IsAlive());
            Assert.Equal("dos", Cell(file, "A3", "Otra"));
        }

        [Fact]
        public void Export_query_numbers_as_numbers()
        {
            Db.Use();
            string file = Path.Combine(m_dir, "numbers.xlsx");
            // A DECIMAL(4,2) value of 1.5 must be written as "1.50" with a dot and typed Number,
            // even under es-ES.
            InCulture("es-ES", () => new GeneraExcelFile("SELECT CAST(1.5 AS DECIMAL(4,2)) AS d", m_template).StartSync(file));
            using (ExcelRW x = new ExcelRW())
            {
                x.Open(file);
                x.SelectSheet("Hoja1");
                var cells = x.worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                Assert.Contains(cells, c => c.CellReference == "A2" && c.CellValue.Text == "1.50" && c.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.Number);
            }
        }

        [Fact]
        public void FillSelectedSheet_from_query()
        {
            People();
            using (ExcelRW x = new ExcelRW())
            {
                x.Open(m_template);
                x.SelectSheet("Otra");
                // Fills the opened template itself; the values are read back from that file once
                // the ExcelRW is disposed.
                x.FillSelectedSheet("SELECT name, n FROM xl_people ORDER BY n");
            }
            Assert.Equal("n", Cell(m_template, "B1", "Otra"));
            Assert.Equal("uno", Cell(m_template, "A2", "Otra"));
        }

        [Fact]
        public void Export_dataset_to_temp_copy()
        {
            DataSet ds = new DataSet();
            DataTable t = ds.Tables.Add("t");
            t.Columns.Add("code", typeof(int));
            t.Columns.Add("city", typeof(string));
            t.Rows.Add(7, "Puebla");

            string old = Environment.CurrentDirectory;
            // The template is given by a relative name, so the current directory is pointed at
            // m_dir for the constructor and restored in the finally.
            Environment.CurrentDirectory = m_dir;
            GeneraExcelFile g;
            // This constructor writes the export at once; the test never calls a Start method.
            try { g = new GeneraExcelFile(ds, "template.xlsx"); }
            finally { Environment.CurrentDirectory = old; }

            // The output is a copy named after the template in the system temp folder, outside
            // m_dir, so the test deletes it itself.
            Assert.Equal(Path.GetTempPath() + "template.xlsx", g.Full_fileName);
            Assert.Equal("code", Cell(g.Full_fileName, "A1"));
            Assert.Equal("Puebla", Cell(g.Full_fileName, "B2"));
            File.Delete(g.Full_fileName);
        }
    }
}
