/*
 * Writes an XML list of option elements into an ASP.NET Page's response, for a combo box that
 * loads its items in batches of 500. SendXml reads the pos and mask request values and builds a
 * SELECT from TableName, FieldNameForText and FieldNameForValue, unless SelectCommand is set. It
 * runs the query through DBConnection and writes one option per kept row, marking the row that
 * equals SelectedValue. The Page comes from the constructor or SetPage, and SendXml does nothing
 * until one is set.
 */
using System;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.Caching;

namespace tools.dhtmlx
{
    public class dropdown
    {
        /// <summary>
        /// TableName and the two field names are joined into the SQL text directly; only the mask
        /// and the selected value are passed as parameters.
        /// </summary>
        private string tableName = "";
        private string fieldNameForValue = "";
        private string fieldNameForText = "";
        private string selectCommand = string.Empty;
        private string selectedValue = string.Empty;

        Page m_page = null;

        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        public string FieldNameForValue
        {
            get { return fieldNameForValue; }
            set { fieldNameForValue = value; }
        }

        public string FieldNameForText
        {
            get { return fieldNameForText; }
            set { fieldNameForText = value; }
        }

        public string SelectCommand
        {
            get { return selectCommand; }
            set { selectCommand = value; }
        }

        public string SelectedValue
        {
            get { return selectedValue; }
            set { selectedValue = value; }
        }

        public dropdown()
        {
        }

        public dropdown(Page page)
        {
            m_page = page;
        }

        public void SetPage(Page page)
        {
            m_page = page;
        }

        /// <summary>
        /// CreateParameter comes from the command itself, so the parameter matches whatever
        /// provider DBConnection supplies.
        /// </summary>
        private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
        {
            System.Data.Common.DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        public void SendXml()
        {
            if (m_page == null) return;

            int pos = 0;
            try
            {
                // A missing or non-numeric pos leaves 0, which is treated as the first batch.
                pos = int.Parse(m_page.Request["pos"]);
            }
            catch (Exception) { }

            string mask = m_page.Request["mask"];
            if (mask == null) mask = string.Empty;

            string whereSelectedValue = string.Empty;
            if (!string.IsNullOrEmpty(this.SelectedValue))
            {
                // The OR clause brings the selected row back even when its text does not contain
                // the mask.
                whereSelectedValue = " OR " + this.TableName + "." + this.FieldNameForValue + "=@selectedValue";
            }

            try
            {
                m_page.Response.Clear();
                m_page.Response.ContentType = "text/xml";
                m_page.Response.ContentEncoding = System.Text.Encoding.UTF8;

                string sqlCommand;

                if (string.IsNullOrEmpty(this.SelectCommand))
                {
                    sqlCommand = 
                        "SELECT " + 
                        FieldNameForText + "," + FieldNameForValue + 
                        " FROM " + this.TableName + 
                        " Where " +
                        FieldNameForText + " like @mask" + whereSelectedValue +
                        " Order By " + FieldNameForText;

                    // Only MySql gets a LIMIT, for example pos=500 gives "LIMIT 500,500", which
                    // returns rows 501 to 1000. Other providers return every matching row, and for
                    // them pos only changes the opening tag.
                    if (DBConnection.DefaultProviderName == DBConnection.ProviderName.MySql) 
                        sqlCommand += " LIMIT " + pos + ",500";
                }
                else
                {
                    sqlCommand = this.SelectCommand;
                }

                if (pos == 0)
                {
                    m_page.Response.Write("<complete>");
                }
                else
                {
                    // Si tengo mas de 500 elementos, los proximos los mando como lotes adicionales de 500.
                    m_page.Response.Write("<complete add='true'>");
                }

                System.Data.Common.DbDataReader oMR = null;

                using (DBConnection con = new DBConnection())
                {
                    System.Data.Common.DbCommand oCmd = con.Create_DbCommand(sqlCommand);
                    // A custom SelectCommand gets no parameters, so it cannot refer to @mask or
                    // @selectedValue.
                    if (string.IsNullOrEmpty(this.SelectCommand))
                    {
                        AddParameter(oCmd, "@mask", "%" + mask + "%");
                        if (!string.IsNullOrEmpty(this.SelectedValue))
                            AddParameter(oCmd, "@selectedValue", this.SelectedValue);
                    }
                    bool isValueSelected = false;

                    try
                    {
                        con.Connection.Open();
                        oMR = oCmd.ExecuteReader();

                        string LastValue = string.Empty;
                        while (oMR.Read())
                        {
                            string sDispValue = string.Empty;
                            try
                            {
                                sDispValue = oMR[FieldNameForText].ToString();
                                sDispValue = sDispValue.Trim();
                            }
                            catch (Exception) { }

                            string sValue = string.Empty;
                            try
                            {
                                sValue = oMR[FieldNameForValue].ToString();
                                sValue = sValue.Trim();
                            }
                            catch (Exception) { }

                            // Rows with empty text or an empty value are skipped. A row whose text
                            // equals the last written row is also skipped. Because results are
                            // ordered by text, this drops adjacent duplicates, for example a
                            // second "Centro" directly after "Centro".
                            if (!string.IsNullOrEmpty(sDispValue) && !sDispValue.Equals(LastValue) && !string.IsNullOrEmpty(sValue))
                            {
                                LastValue = sDispValue;
                                {
                                    // Only the first row that matches SelectedValue gets
                                    // selected="true"; later equal values are written as plain
                                    // options.
                                    if (!isValueSelected && sValue.Equals(this.SelectedValue))
                                    {
                                        m_page.Response.Write("<option value=\"" + WebStringUtils.XMLEncode(sValue) + "\" selected=\"true\" >");
                                        isValueSelected = true;
                                    }
                                    else
                                    {
                                        m_page.Response.Write("<option value=\"" + WebStringUtils.XMLEncode(sValue) + "\">");
                                    }
                                    m_page.Response.Write(WebStringUtils.XMLEncode(sDispValue));
                                    m_page.Response.Write("</option>");
                                }
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // Query and read errors are logged, and the closing tag below is still
                        // written, so the client receives well-formed XML that may hold only part
                        // of the list.
                        Syslog.Syslog.Send(Syslog.Facility.Kernel, Syslog.Level.Error, "dropdown error:" + err.Message);
                    }
                }

                m_page.Response.Write("</complete>");
                m_page.Response.Flush();
                // SuppressContent keeps the page's own markup from being added after the XML.
                m_page.Response.SuppressContent = true;
            }
            catch (Exception)
            {
            }
        }

    }
}
