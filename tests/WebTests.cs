/*
 * Runs dropdown and grid inside a real ASP.NET page lifecycle with no web server: Request builds
 * an HttpContext for a query string, ControlPage calls the test's code from OnLoad, and the text
 * written to the response is returned. The constructor, run before each test, refills dd_items in
 * the shared test database. The "db" collection keeps these tests from running in parallel with
 * others in that collection.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using tools.dhtmlx;
using Xunit;

namespace tools.Tests
{
    [Collection("db")]
    public class WebTests
    {
        class ControlPage : Page
        {
            public Action<Page> Load;
            protected override void OnLoad(EventArgs e) { Load(this); }
        }

        /// <summary>Runs a page in-process for a request with this query string.</summary>
        static string Request(string query, Action<Page> load)
        {
            StringWriter writer = new StringWriter();
            // ProcessRequest drives the page through its lifecycle, so OnLoad, and with it load,
            // runs once per request.
            new ControlPage { Load = load }.ProcessRequest(new HttpContext(
                new HttpRequest("x.aspx", "http://localhost/x.aspx", query), new HttpResponse(writer)));
            return writer.ToString();
        }

        public WebTests()
        {
            Db.Use();
            Db.Exec("CREATE TABLE IF NOT EXISTS dd_items (id INT, txt VARCHAR(40))");
            Db.Exec("DELETE FROM dd_items");
            Db.Exec("INSERT INTO dd_items VALUES (1, 'abeto'), (2, 'abeja'), (3, 'abeja'), (4, ''), (5, 'cabra'), (6, 'zorro'), (7, 'abrazo & \"eso\"')");
        }

        static dropdown Items()
        {
            return new dropdown { TableName = "dd_items", FieldNameForValue = "id", FieldNameForText = "txt" };
        }

        [Fact]
        public void Dropdown_sends_matching_options()
        {
            // The two 'abeja' rows come out once with id 2 or 3 and the empty text is left out.
            // Options are sorted by text and run past the last 'ab' match, & and " are
            // XML-escaped, and SelectedValue 6 marks zorro.
            string xml = Request("mask=ab&pos=0", page => { dropdown d = Items(); d.SelectedValue = "6"; d.SetPage(page); d.SendXml(); });
            Assert.StartsWith("<complete>", xml);
            Assert.EndsWith("</complete>", xml);
            Assert.Matches("^<complete><option value=\"[23]\">abeja</option><option value=\"1\">abeto</option>"
                + "<option value=\"7\">abrazo &amp; &quot;eso&quot;</option><option value=\"5\">cabra</option>"
                + "<option value=\"6\" selected=\"true\" >zorro</option></complete>$", xml);
        }

        [Fact]
        public void Dropdown_pages_and_custom_command()
        {
            string next = Request("mask=ab&pos=3", page => { dropdown d = Items(); d.SetPage(page); d.SendXml(); });
            // With pos=3 the reply is marked add='true' and holds only the later options.
            Assert.Equal("<complete add='true'><option value=\"7\">abrazo &amp; &quot;eso&quot;</option><option value=\"5\">cabra</option></complete>", next);

            // A SelectCommand replaces the table query: mask=zz matches no text, yet row 6 comes
            // back.
            string custom = Request("mask=zz", page => new dropdown(page) { FieldNameForValue = "id", FieldNameForText = "txt",
                SelectCommand = "SELECT id, txt FROM dd_items WHERE id = 6" }.SendXml());
            Assert.Equal("<complete><option value=\"6\">zorro</option></complete>", custom);

            Items().SendXml();  // no page: nothing happens
        }

        [Fact]
        public void Grid_sends_rows_and_runs_only_selects()
        {
            Db.Exec("CREATE TABLE IF NOT EXISTS g_items (id INT, txt VARCHAR(40))");
            Db.Exec("DELETE FROM g_items");
            Db.Exec("INSERT INTO g_items VALUES (1, 'dice \"hola\"'), (2, 'c:\\\\tmp')");

            // Only the SELECT of this two-statement text runs, as the unchanged count of 2 shows;
            // JSON ids are row positions 0 and 1, and quotes and backslashes in values are
            // escaped.
            string json = Request("", page => new grid(page) { SqlSentence = "SELECT id, txt FROM g_items ORDER BY id; DELETE FROM g_items" }.SendJSON());
            Assert.Equal("[{id:0, data:[\"1\",\"dice \\\"hola\\\"\"]},{id:1, data:[\"2\",\"c:\\\\tmp\"]}]", json);
            Assert.Equal("2", Db.Scalar("SELECT COUNT(*) FROM g_items"));
        }
    }
}
