/*
 * Builds a small .xlsx template for tests with the Open XML SDK: a workbook part with a
 * shared-string table, a minimal stylesheet and two worksheets added through AddSheet. Disposing
 * the document at the end of the using block saves it to path.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace tools.Tests
{
    static class Workbooks
    {
        /// <summary>
        /// A template with sheets "Hoja1" and "Otra". Hoja1 holds A1 = 42, B1 = shared string
        /// "hola", C1 = TRUE and empty cells D1..F1; style 1 is a date format.
        /// </summary>
        public static void Create(string path)
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook(new Sheets());
                SharedStringTablePart strings = wb.AddNewPart<SharedStringTablePart>();
                strings.SharedStringTable = new SharedStringTable(new SharedStringItem(new Text("hola")));
                WorkbookStylesPart styles = wb.AddNewPart<WorkbookStylesPart>();
                styles.Stylesheet = new Stylesheet(
                    new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()),
                    new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true }));

                Row row = new Row { RowIndex = 1 };
                row.Append(new Cell { CellReference = "A1", DataType = CellValues.Number, CellValue = new CellValue("42") });
                // A shared-string cell stores an index into the table added above, not the text: 0
                // is its first and only item.
                row.Append(new Cell { CellReference = "B1", DataType = CellValues.SharedString, CellValue = new CellValue("0") });
                row.Append(new Cell { CellReference = "C1", DataType = CellValues.Boolean, CellValue = new CellValue("1") });
                foreach (string name in new[] { "D1", "E1", "F1" })
                    row.Append(new Cell { CellReference = name });
                AddSheet(wb, 1, "Hoja1", new SheetData(row));
                AddSheet(wb, 2, "Otra", new SheetData());
            }
        }

        static void AddSheet(WorkbookPart wb, uint id, string name, SheetData data)
        {
            WorksheetPart part = wb.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet(data);
            // The sheet entry reaches its part by relationship id; SheetId numbers the sheets, and
            // the order of appending sets the tab order.
            wb.Workbook.Sheets.Append(new Sheet { Id = wb.GetIdOfPart(part), SheetId = id, Name = name });
        }
    }
}
