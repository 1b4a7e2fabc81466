/*
 * Reads and writes cells of an existing Excel workbook through the Open XML SDK, and can also fill
 * a sheet from a SQL query. A caller opens a file with Open, picks a worksheet with SelectSheet,
 * and then reads or writes cells by reference such as "B3", or loads query rows with
 * FillSelectedSheet. The selected WorksheetPart is the state that every cell method shares, so
 * SelectSheet must succeed before any of them is called. Cell lookups only scan cells already
 * present in the sheet XML and never create new ones. SaveSelectedSheet writes the sheet back, and
 * Dispose closes the document.
 */
using Syslog;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace tools.Excel
{
    public class ExcelRW : IDisposable
    {
        private SpreadsheetDocument m_spreadsheetDocument = null;

        public SpreadsheetDocument spreadsheetDocument { get { return m_spreadsheetDocument; } }

        private WorksheetPart m_workSheetPart = null;
        /// <summary>
        /// Stays null until SelectSheet finds a sheet, and Dispose clears it again.
        /// </summary>
        public WorksheetPart worksheetPart { get { return m_workSheetPart; } }

        private SheetData m_sheetData = null;

        public ExcelRW() { }

        public void Open( string fileName )
        {
            try
            {
                // The second argument opens the package as editable, which the setters and the
                // save methods need.
                m_spreadsheetDocument = SpreadsheetDocument.Open( fileName, true );
            }
            catch(Exception ex)
            {
                // Any open failure is rethrown as ArgumentException, carrying the original message
                // followed by the file name.
                throw new ArgumentException(ex.Message + " " + fileName);
            }
        }

        public string[] GetSheetNames()
        {
            List<string> list = new List<string>();

            try
            {
                // If no document is open, the exception is swallowed and an empty array is
                // returned.
                foreach(Sheet theSheet in m_spreadsheetDocument.WorkbookPart.Workbook.Sheets)
                    list.Add( theSheet.Name.Value );
            }
            catch(Exception) {}

            return list.ToArray();
        }

        public void SelectSheet( string sheetName )
        {
            // The selection is cleared first, so a failed lookup leaves no sheet selected rather
            // than the previous one.
            m_workSheetPart = null;
            try
            {
                WorkbookPart wbPart = m_spreadsheetDocument.WorkbookPart;
                foreach(Sheet theSheet in wbPart.Workbook.Sheets)
                {
                    // The name comparison is exact and case-sensitive, and the first matching
                    // sheet wins.
                    if(theSheet.Name.Value.Equals(sheetName))
                    {
                        m_workSheetPart = (WorksheetPart)(wbPart.GetPartById( theSheet.Id ));
                        m_sheetData = m_workSheetPart.Worksheet.GetFirstChild<SheetData>();

                        return;
                    }
                }
            }
            catch(Exception) {}

            // This is reached on no match and also on any swallowed exception, such as when no
            // document is open.
            if(this.m_workSheetPart == null)
                throw new ArgumentException("sheetName no encontrado");
        }

        public void SaveSelectedSheet()
        {
            try
            {
                // Formulas will be recalculated while opening in Excel
                foreach(Cell theCell in m_workSheetPart.Worksheet.Descendants<Cell>())
                    if((theCell.CellFormula != null) && (theCell.CellValue != null))
                        theCell.CellValue.Remove();

                // Call only after SelectSheet; with no sheet selected, the exception is swallowed
                // and nothing is saved.
                m_workSheetPart.Worksheet.Save();
            }
            catch(Exception) {}
        }

        public string GetCellValue( Cell theCell )
        {
            string value = string.Empty;

            if( theCell == null )
                return value;

            // InnerText holds the raw stored value, so for a shared string it is the table index
            // rather than the text.
            value = theCell.InnerText;

            if( theCell.DataType != null )
            {
                switch( theCell.DataType.Value )
                {
                    case CellValues.Boolean:
                        // Only "0" maps to FALSE, and any other stored text maps to TRUE.
                        if(value == "0")
                            value = "FALSE";
                        else
                            value = "TRUE";
                        break;

                    case CellValues.SharedString:
                        var stringTable =
                            m_spreadsheetDocument.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            
                        if( stringTable != null )
                            value = stringTable.SharedStringTable.ElementAt( int.Parse( value ) ).InnerText;

                        break;
                }
            }

            return value;
        }

        /// <summary>
        /// If no cell has this exact reference, the lookup passes null and the result is the empty
        /// string.
        /// </summary>
        public string GetCellValue(string cellName)
        {
            Cell theCell = null;
            foreach(Cell cell in m_workSheetPart.Worksheet.Descendants<Cell>())
            {
                // References are compared case-sensitively, so "a1" never matches "A1".
                if(cell.CellReference.Value.Equals(cellName))
                {
                    theCell = cell;
                    break;
                }
            }

            return GetCellValue(theCell);
        }

        public void SetCellValue(Cell theCell, object value)
        {
            if( theCell == null || value == null )
                return;

            // The type code splits DateTime from every other type; null values and null cells were
            // already rejected above.
            TypeCode typeCode = Type.GetTypeCode( value.GetType() );

            double number = 0.0;
            switch( typeCode )
            {
                case TypeCode.DateTime:
                    DateTime dt = (DateTime)value;

                    // Dates are stored as text, not as a date serial, and the month abbreviation
                    // comes from the current culture.
                    theCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue( dt.ToString("dd/MMM/yyyy HH:mm:ss") );
                    theCell.DataType = new EnumValue<CellValues>( CellValues.String );
                    break;

                default:
                    // Any value whose invariant text parses as a plain number (no thousands
                    // separators) is stored as a number, so numeric-looking strings like "007"
                    // become numbers. A number's cell text always takes '.' as the separator.
                    string text = Convert.ToString( value, CultureInfo.InvariantCulture );
                    if( double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) )
                    {
                        theCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue( text );
                        theCell.DataType = new EnumValue<CellValues>( CellValues.Number );
                    }
                    else
                    {
                        // Text that does not parse keeps ToString's form; for example true becomes
                        // the string "True".
                        theCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue( value.ToString() );
                        theCell.DataType = new EnumValue<CellValues>( CellValues.String );
                    }

                    break;
            }
        }
        // Sets a value to the target Cell
        public void SetCellValue(string cellName, string value)
        {
            try
            {
                Cell theCell = null;
                foreach(Cell cell in m_workSheetPart.Worksheet.Descendants<Cell>())
                {
                    if(cell.CellReference.Value.Equals(cellName))
                    {
                        theCell = cell;
                        break;
                    }
                }

                // A string argument resolves to the Cell/object overload, which does nothing when
                // no cell matched.
                SetCellValue(theCell, value);
            }
            catch(Exception) {}
        }

        // Sets a value to the target Cell
        public void SetCellValue(string cellName, object value)
        {
            // Si es DateTime convertir a numero
            if( value.GetType().ToString().Equals("System.DateTime") )
            {
                // Dates take this path so they become numeric day serials instead of the text that
                // SetCellValue(Cell, object) writes.
                SetCellDate( cellName, (DateTime)value );
                return;
            }

            try
            {
                Cell theCell = null;
                foreach(Cell cell in m_workSheetPart.Worksheet.Descendants<Cell>())
                {
                    if(cell.CellReference.Value.Equals(cellName))
                    {
                        theCell = cell;
                        break;
                    }
                }

                if(theCell != null)
                    SetCellValue( theCell, value );
            }
            catch(Exception) {}
        }

        public void SetCellDate(string cellName, DateTime d)
        {
            Cell theCell = null;
            foreach(Cell cell in m_workSheetPart.Worksheet.Descendants<Cell>())
            {
                if(cell.CellReference.Value.Equals(cellName))
                {
                    theCell = cell;
                    break;
                }
            }
    
            if( theCell != null )
            {
                // The serial counts whole days from 1 January 1900. For example, 1 March 1900 is
                // 59 days later, so val = 59 + 2 = 61. The int cast drops the time of day.
                DateTime dt = new DateTime(1900, 1, 1);
                var Total = d.Subtract(dt);
                int val = (int)Total.TotalDays + 2;		// Corrección por la forma en que Excel numera los días desde { new DateTime(1900, 1, 1) }
                if(theCell.CellValue == null)
                {
                    theCell.CellValue = new CellValue( val.ToString() );
                    // Style index 1 is set only on a cell that had no value yet; a cell that
                    // already had a value keeps its existing style.
                    theCell.SetAttribute( new OpenXmlAttribute("s", null, "1") );
                }
                else
                    theCell.CellValue.Text = val.ToString();

                theCell.DataType = new EnumValue<CellValues>( CellValues.Number );
            }
        }

        public void Dispose()
        {
            if( m_spreadsheetDocument != null )
            {
                try
                {
                    // Clearing the part before disposing stops cell methods from reaching into a
                    // closed package.
                    m_workSheetPart = null;
                }
                catch(Exception) {}

                try
                {
                    m_spreadsheetDocument.Dispose();
                }
                catch(Exception) {}
            }
        }

        // Retorna el nombre de la columna en letras a partir del nombre de la celda en letras y numerp
        public static string GetColumnNameFromCellName(string cellName)
        {
            string col = string.Empty;

            try
            {
                foreach(char c in cellName)
                {
                    // Collection stops at the first character outside 'A'..'Z': "AB12" gives "AB",
                    // while lower case "ab12" gives "". A null name is caught and returns "".
                    if(c < 'A' || c > 'Z')
                        break;

                    col += c;
                }
            }
            catch(Exception) {}

            return col;
        }

        // Retorna un número de fila a partir de un cellName (colnameRowIdx)
        public static int GetRowFromCellName(string cellName)
        {
            string row = string.Empty;
            int idx = 0;

            try
            {
                foreach(char c in cellName)
                {
                    // Every uppercase letter is skipped and everything else is kept: "AB12" keeps
                    // "12" and returns 12.
                    if(c >= 'A' && c <= 'Z')
                        continue;

                    row += c;
                }
            }
            catch(Exception) {}

            try
            {
                // If the remaining text does not parse, for example from "a1" or "A", the result
                // stays 0.
                idx = int.Parse(row);
            }
            catch(Exception) {}

            return idx;
        }

        /// <summary>
        /// The sheet XML is rebuilt from scratch: the query's rows replace the whole worksheet, so
        /// the existing cells, formatting and other worksheet elements are dropped. SelectSheet
        /// must be called first.
        /// </summary>
        public void FillSelectedSheet( string sql, bool IncludeHeader = true)
        {
            SheetData sheetData = new SheetData();

            Row row = null;
            string cidx = string.Empty;

            int ridx = 1;

            using( DBConnection conn = new DBConnection() )
            {
                var command = conn.Create_DbCommand(sql);
                // CommandTimeout is measured in seconds.
                command.CommandTimeout = 300000;

                conn.Connection.Open();

                DbDataReader reader = command.ExecuteReader();

	            if(reader == null)
		            throw new Exception("Error ejecutando sentencia sql");

                // ridx is always 1 here, so this block runs exactly once.
                if( ridx == 1 )
                {
                    if(IncludeHeader)
                    {
                        try
                        {
                            //Add a new Row to sheet
                            row = new Row();
                            for( int i = 0; i < reader.FieldCount; i++ )
                            {
                                cidx = GeneraExcelFile.GetColumnNameForExcel(i) + ridx;

                                GeneraExcelFile.AddCell(row, cidx, reader.GetName(i));
                            }

                            // Add first row to sheet data
                            sheetData.Append(row);
                        }
                        catch(Exception ex)
                        {
                            Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(1) " + ex.Message);

                            throw new Exception("GeneraExcelFile.Task(). Error agregando header.");
                        }
                    }

                    // The row index advances even without a header, so data always starts at row 2
                    // and row 1 is left empty when IncludeHeader is false.
                    ridx++;
                }

	            while( reader.Read() )
	            {
                    try
                    {
                        //Add a new Row to sheet
                        row = new Row();
                        for( int i = 0; i < reader.FieldCount; i++ )
                        {
                            try
                            {
                                cidx = GeneraExcelFile.GetColumnNameForExcel(i) + ridx;
                                // DateTime values are passed as their ToString text, and every
                                // other type is passed as the raw object. A field that fails only
                                // loses its own cell.
                                string fieldType = reader[i].GetType().Name;
                                if( fieldType == "DateTime" )
                                    GeneraExcelFile.AddCell(row, cidx, reader[i].ToString());
                                else
                                    GeneraExcelFile.AddCell(row, cidx, reader[i]);
                            }
                            catch(Exception) {}
                        }

                        // Add another row to sheet data
                        sheetData.Append(row);
                    }
                    catch(Exception) {	break; }

                    // Each data row takes the next sheet row. A failure while building or
                    // appending a row ends reading early, and the rows added before it are kept.
                    ridx++;
                }
            }

            try
            {
                //Save the spreadsheet
                Worksheet ws = new Worksheet();
                ws.Append( sheetData );

                // Assigning a new Worksheet replaces the part's XML. If no sheet is selected, this
                // throws, the exception is swallowed, and the rows read are discarded.
                worksheetPart.Worksheet = ws;

                ws.Save();
            }
            catch(Exception) {}
        }
    }
}
