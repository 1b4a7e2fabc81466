/*
 * Writes the rows of an SQL query into an ASP.NET Page's response as an array text with one object
 * per row, each holding a numeric id and a data array of field texts. The query is set through
 * SqlSentence, and the Page through the constructor or SetPage; SendJSON does nothing without a
 * Page. The response is cleared first, then flushed, and further content is suppressed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Syslog;

namespace tools.dhtmlx
{
    public class grid
    {
        private Page m_page = null;
        private string m_sqlSentence;

        public string SqlSentence
        {
            get
            {
                return m_sqlSentence;
            }
            set
            {
                // The stored query is whatever SQLInjectionDetector.RemoveNonSelectSentences
                // returns, not the raw input.
                m_sqlSentence = SQLInjectionDetector.RemoveNonSelectSentences(value);
            }
        }

        public grid()
        {
        }

        public grid(Page page)
        {
            m_page = page;
        }

        public void SetPage(Page page)
        {
            m_page = page;
        }

        public void SendJSON()
        {
            if (m_page == null) return;

            try
            {
                m_page.Response.ClearContent();
                m_page.Response.ClearHeaders();
                m_page.Response.Clear();
                // The output is sent as text/html, and the keys id and data are written without
                // quotes.
                m_page.Response.ContentType = "text/html";
                m_page.Response.ContentEncoding = System.Text.Encoding.UTF8;

                using (DBConnection con = new DBConnection())
                {
                    System.Data.Common.DbDataReader oMR = con.Query(m_sqlSentence);

                    try
                    {
                        m_page.Response.Write("[");

                        try
                        {
                            int rowCounter = 0;
                            while (oMR.Read())
                            {
                                try
                                {
                                    // Every object after the first is preceded by a comma. For
                                    // example, two rows give [{id:0, data:["a","b"]},{id:1,
                                    // data:["c","d"]}].
                                    if (rowCounter == 0)
                                    {
                                        m_page.Response.Write("{");
                                    }
                                    else
                                    {
                                        m_page.Response.Write(",{");
                                    }
                                    // The id is the zero-based row number; it still advances after
                                    // a row that failed.
                                    m_page.Response.Write("id:" + rowCounter);
                                    m_page.Response.Write(", data:[");

                                    for (int fieldCounter = 0; fieldCounter < oMR.FieldCount; fieldCounter++)
                                    {
                                        if (fieldCounter == 0)
                                        {
                                            // Each field is written as its ToString text, escaped
                                            // by WebStringUtils.JSONEnquote and wrapped in double
                                            // quotes; NULL fields become "".
                                            m_page.Response.Write("\"" + WebStringUtils.JSONEnquote(oMR[fieldCounter].ToString()) + "\"");
                                        }
                                        else
                                        {
                                            m_page.Response.Write(",\"" + WebStringUtils.JSONEnquote(oMR[fieldCounter].ToString()) + "\"");
                                        }
                                    }
                                    m_page.Response.Write("]");
                                    m_page.Response.Write("}");
                                }
                                catch (Exception) { }
                                rowCounter++;
                            }//while (oMR.Read())
                        }
                        catch (Exception) { }

                        // The closing bracket is written even when reading stopped early.
                        m_page.Response.Write("]");
                    }
                    catch (Exception err)
                    {
                        Syslog.Syslog.Send(Facility.Kernel, Level.Error, "grid error:" + err.Message);
                    }
                }

                m_page.Response.Flush();
                // SuppressContent keeps the page's own markup from following the array.
                m_page.Response.SuppressContent = true;
            }
            catch (Exception err)
            {
                Syslog.Syslog.Send(Facility.Kernel, Level.Error, "grid error:" + err.Message);
            }
        }
    };

}
