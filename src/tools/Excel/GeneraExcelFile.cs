/*
 * Fills a copy of an Excel template with tabular data, taken either from an SQL query run through
 * DBConnection or from the first table of a DataSet. Both paths delete the old output file, copy
 * the template over it, open it with ExcelRW and select the named sheet. They then build a new
 * SheetData whose cells AddCell types from each .NET value, and install it as that sheet's
 * worksheet. The query path runs in Task, called on the caller's thread by StartSync or on a
 * worker thread by StartAsync; the two share m_fileName and m_task. The DataSet path runs entirely
 * inside its constructor.
 */
using System;
using System.IO;
using System.Threading;
using System.Data;
using System.Data.Common;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Syslog;

using tools.Excel;

namespace tools.Excel
{
    public class GeneraExcelFile
    {
        /// <summary>
        /// Set only by StartAsync; IsAlive reports on it, and StartSync leaves it unchanged.
        /// </summary>
        Thread m_task = null;
        /// <summary>
        /// Output path. StartSync and StartAsync set it before Task runs; the DataSet constructor
        /// sets it to the temp folder.
        /// </summary>
        string m_fileName = null;
        string m_sqlSentence;
	    string m_templateFile = string.Empty;
        string m_sheetName;
        /// <summary>
        /// When false, the query path skips the header row but still begins data at row 2.
        /// </summary>
        bool m_include_header = true;

        public string Full_fileName
        {
            get { return m_fileName; }
        }

        public bool include_header
        {
            get { return m_include_header; }
            set { m_include_header = value; }
        }

        /// <summary>
        /// Only stores the settings. Nothing is written until StartSync or StartAsync gives the
        /// output file name.
        /// </summary>
        public GeneraExcelFile(string sqlSentence, string excel_template, string sheetName = "Hoja1")
        {
            m_sqlSentence = sqlSentence;
            m_templateFile = excel_template;
            m_sheetName = sheetName;
        }

        /// <summary>
        /// Maps a zero-based column index to Excel letters in bijective base 26. For example, 27
        /// becomes 28; (28-1)%26 = 1 gives 'B'; then (28-1)/26 = 1 gives 'A', so the result is
        /// "AB". Index 0 gives "A", 25 gives "Z" and 26 gives "AA".
        /// </summary>
        public static string GetColumnNameForExcel(int Num)
        {
            int b = 26;   //El número de letras de la A a la Z
            int NumTemp = 0;
            string ColumnName = string.Empty;
            Num++;
            while (Num > 0)
            {
                // Subtracting 1 before the modulo makes the letters run 1..26, so 26 becomes "Z"
                // and not a zero digit.
                NumTemp = (Num - 1) % b;
                ColumnName = (Char)(65 + NumTemp) + ColumnName;
                Num = (Num - 1) / b;
            }

            return ColumnName;
        }

        /// <summary>
        /// A null value adds no cell, so that reference stays absent from the row. Each cell
        /// carries its own explicit reference, so the later cells in the row still land in the
        /// right columns.
        /// </summary>
        public static void AddCell(Row row, string cellName, object cellValue)
        {
            if (cellValue == null)
            {
                return;
            }

            Cell refCell = new Cell();
            refCell.CellReference = cellName;

            // The switch compares full type-name strings. Any type not listed, such as Boolean or
            // DBNull, falls to default and is written as its ToString text.
            string sType = cellValue.GetType().ToString();
            switch (sType)
            {
                case "System.Int32":
                    refCell.DataType = CellValues.Number;
                    refCell.CellValue = new CellValue(cellValue.ToString());
                    break;
                case "System.Int16":
                    refCell.DataType = CellValues.Number;
                    refCell.CellValue = new CellValue(cellValue.ToString());
                    break;
                case "System.Int64":
                    refCell.DataType = CellValues.Number;
                    refCell.CellValue = new CellValue(cellValue.ToString());
                    break;
                case "System.Decimal":
                case "System.Single":
                case "System.Byte":
                case "System.Double":
                    // A number's cell text always takes '.' as the separator.
                    refCell.DataType = CellValues.Number;
                    refCell.CellValue = new CellValue(Convert.ToString(cellValue, CultureInfo.InvariantCulture));
                    break;
                case "System.SByte":
                    refCell.DataType = CellValues.Number;
                    refCell.CellValue = new CellValue(cellValue.ToString());
                    break;
                // Writes an Excel serial day count: whole days since 1900-01-01 plus 2. For
                // example, 1900-03-01 is 59 days after that date, giving 61, Excel's serial for
                // that day. The int cast drops the time of day. No DataType is set; the "s"
                // attribute selects cell style index 1 from the template, and that style decides
                // how the number is shown.
                case "System.DateTime":
                    DateTime _d = new DateTime(1900, 1, 1);
                    TimeSpan t = ((DateTime)cellValue).Subtract(_d);
                    int dd = (int)t.TotalDays + 2;
                    refCell.CellValue = new CellValue(dd.ToString());
                    OpenXmlAttribute attrib = new OpenXmlAttribute();
                    attrib.LocalName = "s";
                    attrib.Value = "1";
                    refCell.SetAttribute(attrib);
                    break;
                case "System.TimeSpan":
                    // TimeSpan is stored as text, for example "01:30:00", so Excel does not treat
                    // it as a time value.
                    refCell.DataType = CellValues.String;
                    refCell.CellValue = new CellValue(((TimeSpan)cellValue).ToString());
                    break;
                default:
                    refCell.DataType = CellValues.String;
                    refCell.CellValue = new CellValue(cellValue.ToString());
                    break;
            }
            row.Append(refCell);
        }

        /// <summary>
        /// cellValue must not be null, because GetType is called on it. DateTime values go to
        /// ExcelRW.SetCellDate and all other values go in as text.
        /// </summary>
        private void SetCellValue(ExcelRW excelDoc, string cellName, object cellValue)
        {
            string sType = cellValue.GetType().ToString();
            if (sType == "System.DateTime")
            {
                excelDoc.SetCellDate(cellName, (DateTime)cellValue);
            }
            else
            {
                excelDoc.SetCellValue(cellName, cellValue.ToString());
            }
        }

        /// <summary>
        /// worksheetPart is not used. The new Row stays detached until the caller appends it to a
        /// SheetData.
        /// </summary>
        public static Row InsertRow(WorksheetPart worksheetPart)
        {
            return new Row();
        }

        /// <summary>
        /// Thread body: rebuilds m_fileName from the template and writes every query row. A
        /// failure to copy or open makes it return with no exception, so callers can only tell by
        /// the file itself. A failed query, header or save is logged and thrown.
        /// </summary>
        private void Task()
        {
            // Deleting the temp file...
            try
            {
                // Errors are ignored because the copy below overwrites any existing file anyway.
                File.Delete(m_fileName);
            }
            catch (Exception) { }

            // Copying Template...
            try
            {
                File.Copy(m_templateFile, m_fileName, true);
                // Stamps the fresh copy with the current time as its creation time.
                File.SetCreationTime(m_fileName, DateTime.Now);
            }
            catch (Exception)
            {
                return;
            }

            using (ExcelRW excelDoc = new ExcelRW())
            {
                WorksheetPart worksheetPart;
                Worksheet worksheet;
                SheetData sheetData;

                try
                {
                    excelDoc.Open(m_fileName);
                    excelDoc.SelectSheet(m_sheetName);
                    worksheetPart = excelDoc.worksheetPart;
                    // This empty Worksheet later replaces the template sheet's whole root element,
                    // so any cells the template had on that sheet are not kept in the output.
                    worksheet = new Worksheet();
                    sheetData = new SheetData();
                }
                catch (Exception err)
                {
                    Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(0) " + err.Message);
                    return;
                }

                Row currentRow = null;
                string cellReferenceColumn = string.Empty;
                int rowCounter = 1;

                using (DBConnection conn = new DBConnection())
                {
                    DbCommand oCmd = conn.Create_DbCommand(m_sqlSentence);
                    oCmd.CommandTimeout = 300000;//Number of seconds in which SQL will timeout

                    conn.Connection.Open();
                    DbDataReader reader = oCmd.ExecuteReader();
                    if (reader != null)
                    {
                        // rowCounter is always 1 here, so this runs once. When the header is
                        // turned off, the counter still advances and row 1 is left empty.
                        if (rowCounter == 1)
                        {
                            if (m_include_header)
                            {
                                // Table headers, names of fields.....
                                try
                                {
                                    currentRow = new Row();
                                    for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                                    {
                                        cellReferenceColumn = GetColumnNameForExcel(fieldIndex) + rowCounter;
                                        AddCell(currentRow, cellReferenceColumn, reader.GetName(fieldIndex));
                                    }
                                    sheetData.Append(currentRow);
                                }
                                catch (Exception err)
                                {
                                    Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(1) " + err.Message);
                                    // A header failure is logged and then thrown; on the async
                                    // path StartAsync's thread logs it and ends.
                                    throw new Exception("GeneraExcelFile.Task(). Error agregando header.");
                                }
                            }
                            rowCounter++;
                        }

                        // Data rows use rowCounter, so with a header the first data row fills A2,
                        // B2 and so on.
                        while (reader.Read())
                        {
                            // Data...
                            try
                            {
                                currentRow = new Row();
                                for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
                                {
                                    // A failing field is logged and left out of the row; the other
                                    // fields of the row are still added.
                                    try
                                    {
                                        cellReferenceColumn = GetColumnNameForExcel(fieldIndex) + rowCounter;
                                        // NULL columns come back as DBNull, whose type name is
                                        // "DBNull", so they become empty string cells through
                                        // AddCell's default case.
                                        string type = reader[fieldIndex].GetType().Name;
                                        if (type == "DateTime")
                                        {
                                            // DateTime values are passed as their current-culture
                                            // text, so they become string cells and do not reach
                                            // AddCell's serial-date branch.
                                            AddCell(currentRow, cellReferenceColumn, reader[fieldIndex].ToString());
                                        }
                                        else
                                        {
                                            AddCell(currentRow, cellReferenceColumn, reader[fieldIndex]);
                                        }
                                    }
                                    catch (Exception err)
                                    {
                                        Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(3) " + err.Message);
                                    }
                                }
                                sheetData.Append(currentRow);
                            }
                            catch (Exception) { break; }
                            rowCounter++;
                        }//while (reader..
                    }//if (reader != null)
                }//using...

                try
                {
                    // The worksheet must receive the SheetData and be installed on the part before
                    // Save; Close and Dispose then finish the package, and the ExcelRW using block
                    // disposes its wrapper afterwards.
                    worksheet.Append(sheetData);
                    worksheetPart.Worksheet = worksheet;
                    worksheet.Save();
                    excelDoc.spreadsheetDocument.Close();
                    excelDoc.spreadsheetDocument.Dispose();
                }
                catch (Exception err)
                {
                    Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(4) " + err.Message);
                    throw;
                }
            }
        }//Task

        /// <summary>
        /// Starts Task on a new thread and returns at once; poll IsAlive to know when the file is
        /// finished. The file name must be set before Start because Task reads it. What Task
        /// throws is logged, so it does not end the process.
        /// </summary>
        public bool StartAsync(string fileName)
        {
            try
            {
                m_task = new Thread(() =>
                {
                    try { this.Task(); }
                    catch (Exception err) { Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(2) " + err.Message); }
                });
                m_fileName = fileName;
                // Returns false only if creating or starting the thread throws; errors inside Task
                // never reach this return value.
                m_task.Start();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }//StartAsync

        public bool IsAlive()
        {
            // False before StartAsync has been called, and false again once the worker thread has
            // finished, whether it succeeded or failed.
            if (m_task == null) return false;

            return m_task.IsAlive;
        }

        /// <summary>
        /// Runs the export on the calling thread; it returns true even if Task stopped early at the
        /// copy or the open. A failed query or save throws.
        /// </summary>
        public bool StartSync(string fileName)
        {
            m_fileName = fileName;
            Task();
            return true;
        }//StartSync

        /// <summary>
        /// Builds the file during construction: the output goes to the temp folder with the same
        /// name as the template, so the template name must be a bare file name for
        /// Path.GetTempPath() + templateName to be valid. A failed save is logged and thrown.
        /// </summary>
        public GeneraExcelFile(DataSet m_ds, string templateName, string pSheetName = "Hoja1")
        {

            // This path always writes a header row taken from the DataColumn names.
            m_include_header = true;

            // In a newly constructed object m_fileName is always null, so the output always goes
            // to Path.GetTempPath() plus templateName.
            if (string.IsNullOrEmpty(m_fileName))
            {
                m_fileName = Path.GetTempPath() + templateName;
            }

            // Deleting the temp file...
            try
            {
                File.Delete(m_fileName);
            }
            catch (Exception) { }

            // Copying Template...
            try
            {
                // templateName is also used as the source, so a bare name is resolved against the
                // current working directory. The copy therefore goes from that directory to the
                // temp folder.
                m_templateFile = templateName;

                File.Copy(m_templateFile, m_fileName, true);
                File.SetCreationTime(m_fileName, DateTime.Now);
            }
            catch (Exception)
            {
                // If the copy fails, construction ends quietly, and Full_fileName still returns
                // the temp path even though no file was made.
                return;
            }

            using (ExcelRW excelDoc = new ExcelRW())
            {
                WorksheetPart worksheetPart;
                Worksheet worksheet;
                SheetData sheetData;

                try
                {
                    excelDoc.Open(m_fileName);
                    excelDoc.SelectSheet(pSheetName);
                    worksheetPart = excelDoc.worksheetPart;
                    worksheet = new Worksheet();
                    sheetData = new SheetData();
                }
                catch (Exception err)
                    {
                    Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(0) " + err.Message);
                    return;
                }

                Row currentRow = null;
                string cellReferenceColumn = string.Empty;
                int rowCounter = 1;

                try
                {
                    int fieldIndex = 0;
                    currentRow = InsertRow(worksheetPart);
                    // Only Tables[0] is read. A null DataSet or one with no tables throws here,
                    // the catch below swallows it, and an empty sheet is written.
                    foreach (DataColumn col in m_ds.Tables[0].Columns)
                    {
                        cellReferenceColumn = GetColumnNameForExcel(fieldIndex) + rowCounter;
                        AddCell(currentRow, cellReferenceColumn, col.ColumnName);
                        fieldIndex++;
                    }
                    sheetData.Append(currentRow);

                    foreach (DataRow dataRow in m_ds.Tables[0].Rows)
                    {
                        // Data...
                        rowCounter++;
                        currentRow = InsertRow(worksheetPart);
                        for (fieldIndex = 0; fieldIndex < m_ds.Tables[0].Columns.Count; fieldIndex++)
                        {
                            try
                            {
                                cellReferenceColumn = GetColumnNameForExcel(fieldIndex) + rowCounter;
                                // DBNull fields have the type name "DBNull" and become empty
                                // string cells; DateTime fields become current-culture text.
                                string type = dataRow[fieldIndex].GetType().Name;
                                if (type == "DateTime")
                                {
                                    AddCell(currentRow, cellReferenceColumn, dataRow[fieldIndex].ToString());
                                }
                                else
                                {
                                    AddCell(currentRow, cellReferenceColumn, dataRow[fieldIndex]);
                                }
                            }
                            catch (Exception err)
                            {
                                Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(3) " + err.Message);
                            }
                        }
                        sheetData.Append(currentRow);
                    }
                }
                catch (Exception) { }

                try
                {
                    worksheet.Append(sheetData);
                    worksheetPart.Worksheet = worksheet;
                    // Unlike Task, there is no explicit worksheet.Save here; the write depends on
                    // Close.
                    excelDoc.spreadsheetDocument.Close();
                }
                catch (Exception err)
                {
                    Syslog.Syslog.Send("tools.Excel.GeneraExcelFile(4) " + err.Message);
                    throw;
                }
            }
        }

    }//End of class GeneraExcelFile

 
}//Namespace
namespace tools.direcciones
{
    /// <summary>
    /// Each class here maps one table through DBTable. Its constructor sets TableName and names a
    /// single column as both primary key and autoincrement.
    /// </summary>
    public class cat_asentamientos : DBTable
    {
        private int m_asentamiento_type;
        private string m_nombre;
        private int m_sepomex_id;

        public int asentamiento_type
        {
            get { return m_asentamiento_type; }
            set { m_asentamiento_type = value; }
        }
        public string nombre
        {
            get { return m_nombre; }
            set { m_nombre = value; }
        }

        public int sepomex_id
        {
            get { return m_sepomex_id; }
            set { m_sepomex_id = value; }
        }

        /// <summary>
        /// The key and autoincrement column here is asentamiento_type; the class has no separate id
        /// field.
        /// </summary>
        public cat_asentamientos()
        {
            this.TableName = "cat_asentamientos";

            this.SetPrimaryKey("asentamiento_type");
            this.SetAutoincrement("asentamiento_type");
        }
    }   
    
//end of class



    class cat_countries : DBTable
    {
        /// <summary>
        ///   country_id
        /// </summary>
        public int country_id { get; set; }

        /// <summary>
        ///   country_code
        /// </summary>
        public int country_code { get; set; }

        /// <summary>
        ///   name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        ///   iso_code2
        /// </summary>
        public string iso_code2 { get; set; }

        /// <summary>
        ///   iso_code3
        /// </summary>
        public string iso_code3 { get; set; }
        /// <summary>
        ///   PhoneNumberMask
        /// </summary>
        public string PhoneNumMask { get; set; }
        
        /// <summary>
        /// The table name is "countries", without the cat_ prefix that the other classes use.
        /// </summary>
        public cat_countries()
        {
            this.TableName = "countries";
            this.SetPrimaryKey("country_id");
            this.SetAutoincrement("country_id");
        }
    }


    public class cat_cities : DBTable
    {
        private int m_city_id;
        private int m_municipality_id;
        private string m_name;
        private int m_sepomex_id;

        
        public int city_id
        {
            get { return m_city_id; }
            set { m_city_id = value; }
        }

        public int municipality_id
        {
            get { return m_municipality_id; }
            set { m_municipality_id = value; }
        }
        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        public int sepomex_id
        {
            get { return m_sepomex_id; }
            set { m_sepomex_id = value; }
        }
        
        /// <summary>
        /// city_id is the autoincrement primary key; municipality_id and sepomex_id are plain
        /// stored values.
        /// </summary>
        public cat_cities()
        {
            this.TableName = "cat_cities";

            SetPrimaryKey("city_id");
            SetAutoincrement("city_id");
        }
    }


    public class cat_colonies : DBTable
    {
        private int m_colony_id;
        private string m_name;
        private int m_municipality_id;
        private int m_city_id;
        private int m_asentamiento_type;
        private int m_cp;
        private int m_sepomex_id;

        public int colony_id
        {
            get { return m_colony_id; }
            set { m_colony_id = value; }
        }
        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int municipality_id
        {
            get { return m_municipality_id; }
            set { m_municipality_id = value; }
        }

        public int city_id
        {
            get { return m_city_id; }
            set { m_city_id = value; }
        }

        public int asentamiento_type
        {
            get { return m_asentamiento_type; }
            set { m_asentamiento_type = value; }
        }

        public int cp
        {
            get { return m_cp; }
            set { m_cp = value; }
        }

        public int sepomex_id
        {
            get { return m_sepomex_id; }
            set { m_sepomex_id = value; }
        }

        /// <summary>
        /// colony_id is the autoincrement primary key. The other id fields and cp are plain stored
        /// integers.
        /// </summary>
        public cat_colonies()
        {
            this.TableName = "cat_colonies";

            SetPrimaryKey("colony_id");
            SetAutoincrement("colony_id");
        }
        }

    public class cat_municipalities : DBTable
    {
        private int m_municipality_id;
        private int m_state_id;
        private string m_name;
        private int m_sepomex_id;

        public int municipality_id
        {
            get { return m_municipality_id; }
            set { m_municipality_id = value; }
        }
        public int state_id
        {
            get { return m_state_id; }
            set { m_state_id = value; }
        }
        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        
        public int sepomex_id
        {
            get { return m_sepomex_id; }
            set { m_sepomex_id = value; }
        }

        /// <summary>
        /// municipality_id is the autoincrement primary key.
        /// </summary>
        public cat_municipalities()
        {
            this.TableName = "cat_municipalities";

            SetPrimaryKey("municipality_id");
            SetAutoincrement("municipality_id");
        }
    }

    public class cat_states : DBTable
    {
        private int m_state_id;
        private int m_country_id;
        private string m_name;
        private int m_sepomex_id;

        public int state_id
        {
            get { return m_state_id; }
            set { m_state_id = value; }
        }
        public int country_id
        {
            get { return m_country_id; }
            set { m_country_id = value; }
        }
        public string name
        {
            get { return m_name; }
            set { m_name = value; }
        }
                
        public int sepomex_id
        {
            get { return m_sepomex_id; }
            set { m_sepomex_id = value; }
        }

        /// <summary>
        /// state_id is the autoincrement primary key.
        /// </summary>
        public cat_states()
        {
            this.TableName = "cat_states";

            SetPrimaryKey("state_id");
            SetAutoincrement("state_id");
        }
    }
}//end of namespace
