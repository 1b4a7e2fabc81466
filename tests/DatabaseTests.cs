/*
 * Exercises the table-mapping base classes CDBTable and DBTable, the catalog class cat_states and
 * the SQL script runner against the MySQL test database. Person, Tag, Visit and Chore each map
 * their public properties to the columns of the table named in their constructor, where the
 * primary key and the auto-increment column are also set. Each test first creates its table with
 * IF NOT EXISTS. Rows can therefore survive from earlier runs, so the tests reach their rows only
 * through the ids Insert hands back or through GUID-made values. The connection comes from Db,
 * whose Use runs before every test.
 */
using System;
using System.IO;
using MySQLDB;
using tools.direcciones;
using Xunit;

namespace tools.Tests
{
    /// <summary>
    /// Maps table person, with id serving as both key and auto-increment column, so Insert writes
    /// the server's new id back into id.
    /// </summary>
    public class Person : CDBTable
    {
        /// <summary>
        /// Left unset, born stays DateTime's default, and the value-list test below expects such a
        /// date to be skipped.
        /// </summary>
        public DateTime born { get; set; }
        public int id { get; set; }
        public string name { get; set; }
        public bool active { get; set; }

        public Person()
        {
            TableName = "person";
            SetPrimaryKey("id");
            SetAutoincrement("id");
        }
    }

    /// <summary>
    /// Takes the table name from its caller, so a test can pass a database-qualified name.
    /// </summary>
    public class Tag : CDBTable
    {
        public long id { get; set; }
        /// <summary>
        /// A char property; the test expects it stored as one-character text, 'ñ' included.
        /// </summary>
        public char mark { get; set; }

        public Tag(string table)
        {
            TableName = table;
            SetPrimaryKey("id");
            SetAutoincrement("id");
        }
    }

    /// <summary>
    /// Built on DBTable rather than CDBTable, with a key column named visit_id instead of id.
    /// </summary>
    public class Visit : DBTable
    {
        public int visit_id { get; set; }
        public string who { get; set; }
        public DateTime at { get; set; }

        public Visit()
        {
            TableName = "visit";
            SetPrimaryKey("visit_id");
            SetAutoincrement("visit_id");
        }
    }

    /// <summary>
    /// The key (code) and the auto-increment column (id) differ here. The table makes id UNIQUE
    /// because MySQL requires an AUTO_INCREMENT column to be indexed.
    /// </summary>
    public class Chore : DBTable
    {
        public string note { get; set; }
        public int id { get; set; }
        public string code { get; set; }
        public int n { get; set; }
        public bool done { get; set; }
        /// <summary>
        /// Mapped to a TIME column; the update test expects only the time of day to come back.
        /// </summary>
        public TimeSpan starts { get; set; }

        public Chore()
        {
            TableName = "chore";
            SetPrimaryKey("code");
            SetAutoincrement("id");
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so this class and ExcelTests never
    /// share the database at the same moment.
    /// </summary>
    [Collection("db")]
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Use runs before each one; Use applies the
        /// catalog schema only the first time.
        /// </summary>
        public DatabaseTests() { Db.Use(); }

        [Fact]
        public void CDBTable_insert_read_update_delete()
        {
            Db.Exec("CREATE TABLE IF NOT EXISTS person (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, born DATETIME NULL, name VARCHAR(50), active TINYINT)");
            Person p = new Person { name = "Ana", born = new DateTime(1990, 5, 6, 7, 8, 9), active = true };

            // Insert returns true on success and fills p.id from the server, which the next
            // assertion checks.
            Assert.True(p.Insert());
            Assert.True(p.id > 0);

            // Only the key is set; Read looks the row up by it and fills the remaining properties,
            // returning false when no row matches.
            Person back = new Person { id = p.id };
            Assert.True(back.Read());
            Assert.Equal("Ana", back.name);
            // The date has whole seconds only, so it round-trips exactly through a DATETIME
            // column.
            Assert.Equal(p.born, back.born);
            Assert.True(back.active);

            back.name = "Eva";
            back.active = false;
            // Update writes the changed values to the row found by the primary key in id.
            Assert.True(back.Update());
            Person again = new Person { id = p.id };
            Assert.True(again.Read());
            Assert.Equal("Eva", again.name);
            Assert.False(again.active);

            Assert.True(again.Delete());
            // Once the row is deleted, Read of the same key returns false.
            Assert.False(new Person { id = p.id }.Read());
        }

        [Fact]
        public void CDBTable_insert_takes_the_id_the_server_gave_and_a_char_as_text()
        {
            Db.Exec("CREATE TABLE IF NOT EXISTS tag (id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, mark CHAR(1))");
            // The table named with its database, as a caller may name it.
            string database = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(Db.ConnectionString).Database;
            // With the database from the connection string, e.g. tools_test, the table name
            // becomes "tools_test.tag"; Insert must still get back the generated id.
            Tag t = new Tag(database + ".tag") { mark = 'ñ' };
            Assert.True(t.Insert());
            // Scalar returns the first column as text, so the CHAR(1) value compares as the string
            // "ñ".
            Assert.Equal("ñ", Db.Scalar("SELECT mark FROM tag WHERE id = " + t.id));
        }

        [Fact]
        public void Catalog_states_insert_read_by_keys_update_delete()
        {
            // The cat_states table comes from the schema scripts Db.Use runs. The GUID suffix
            // keeps each name unique, so ReadUsingKey("name") below finds exactly one row.
            cat_states first = new cat_states { country_id = 52, name = "Jalisco " + Guid.NewGuid(), sepomex_id = 14 };
            cat_states second = new cat_states { country_id = 52, name = "Colima " + Guid.NewGuid(), sepomex_id = 6 };
            Assert.True(first.Insert());
            Assert.True(second.Insert());
            // Expects consecutive ids; this holds only while no other insert reaches cat_states in
            // between.
            Assert.Equal(first.state_id + 1, second.state_id);

            cat_states byKey = new cat_states { state_id = first.state_id };
            Assert.True(byKey.Read());
            Assert.Equal(first.name, byKey.name);
            Assert.Equal(14, byKey.sepomex_id);

            cat_states byName = new cat_states { name = second.name };
            // ReadUsingKey searches by the named column instead of the primary key and fills
            // state_id from the row found.
            Assert.True(byName.ReadUsingKey("name"));
            Assert.Equal(second.state_id, byName.state_id);

            byKey.sepomex_id = 99;
            Assert.True(byKey.Update());
            // Checked straight from the table, which Scalar returns as text.
            Assert.Equal("99", Db.Scalar("SELECT sepomex_id FROM cat_states WHERE state_id = " + first.state_id));

            Assert.True(byKey.Delete());
            Assert.False(new cat_states { state_id = first.state_id }.Read());
            Assert.True(second.Delete());
        }

        [Fact]
        public void DBTable_rules_quoting_unset_date_values_and_unknown_key()
        {
            Db.Exec("CREATE TABLE IF NOT EXISTS visit (visit_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, who VARCHAR(50), at DATETIME NULL)");
            Visit v = new Visit { who = "Luis" };
            // With these flags the name list leaves out the auto-increment visit_id and the unset
            // date, leaving only who, quoted in MySQL backticks.
            Assert.Equal("`who`", v.GetFieldNameListAsCSV(true, false, false));
            // Here nothing is skipped: visit_id gives '0', and the unset date is written as new
            // DateTime(0) converted to text in the current culture.
            Assert.Equal("'0','Luis','" + new DateTime(0) + "'", v.GetFieldValueListAsCSV(false, false));
            Assert.True(v.Insert());
            // The unset date is stored as NULL, which Scalar turns into "" because DBNull's
            // ToString is empty.
            Assert.Equal("", Db.Scalar("SELECT at FROM visit WHERE visit_id = " + v.visit_id));

            // A caller that gives the id itself keeps it once the column is no longer auto-increment.
            Visit given = new Visit { visit_id = v.visit_id + 1000, who = "Eva" };
            // With auto-increment removed, Insert sends visit_id as given instead of taking the
            // server's value.
            given.RemoveAutoincrement();
            Assert.True(given.Insert());
            Assert.Equal(v.visit_id + 1000, given.visit_id);

            // Switching the provider to MSSql changes the quoting to square brackets.
            v.dbProviderName = DBConnection.ProviderName.MSSql;
            Assert.Equal("[who]", v.GetFieldNameListAsCSV(true, false, false));

            // Naming a column that no property carries makes SetPrimaryKey throw.
            Assert.ThrowsAny<Exception>(() => v.SetPrimaryKey("nope"));
        }

        [Fact]
        public void DBTable_update_after_null_property_bool_read_and_time_of_day()
        {
            // code is the primary key, and id is a separate UNIQUE auto-increment column.
            Db.Exec("CREATE TABLE IF NOT EXISTS chore (id INT NOT NULL AUTO_INCREMENT UNIQUE, code VARCHAR(40) PRIMARY KEY, note VARCHAR(50), n INT, done TINYINT(1), starts TIME)");
            string code = Guid.NewGuid().ToString("N");
            // Guid's "N" format gives 32 hex characters, which fits VARCHAR(40).
            Assert.True(new Chore { code = code, note = "x", n = 2, done = true, starts = new TimeSpan(7, 30, 0) }.Insert());

            Chore back = new Chore { code = code };
            Assert.True(back.Read());
            // The TINYINT(1) column reads back into the bool as true.
            Assert.True(back.done);
            Assert.Equal(new TimeSpan(7, 30, 0), back.starts);

            // With note set to null, Update leaves that column alone; the read below still finds
            // "x".
            back.note = null;
            back.n = 3;
            // 1 day, 8:15:00.500; only 08:15:00 is expected back, so the TIME column keeps neither
            // the day nor the milliseconds.
            back.starts = new TimeSpan(1, 8, 15, 0, 500);
            Assert.True(back.Update());
            Chore again = new Chore { code = code };
            Assert.True(again.Read());
            Assert.Equal(3, again.n);
            Assert.Equal("x", again.note);
            Assert.Equal(new TimeSpan(8, 15, 0), again.starts);
        }

        [Fact]
        public void CDBTable_value_list_skips_unset_date_and_autoincrement()
        {
            // No database access here. id is set but skipped as the auto-increment column, and
            // born is skipped as an unset date.
            Person p = new Person { id = 7, name = "Ana", active = true };
            // The bool is written through its text form, 'True'.
            Assert.Equal("'Ana','True'", p.GetFieldValueListAsCSV(true, false));
            // CDBTable leaves names unquoted, unlike DBTable's backticks above.
            Assert.Equal("name,active", p.GetFieldNameListAsCSV(true, false, false));
        }

        [Fact]
        public void Sql_runs_script_folders()
        {
            // A fresh temp folder per run, so scripts from other runs never mix in.
            string dir = Path.Combine(Path.GetTempPath(), "sqltest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // The script in sub creates the table, so it must run before b.sql inserts into it. It
            // also has a comment line, a blank line and a statement spread over lines with a tab.
            File.WriteAllText(Path.Combine(dir, "sub", "a.sql"),
                "-- made first, from the sub-folder\nDROP TABLE IF EXISTS script_t;\n\nCREATE TABLE script_t (\n\tn INT,\n\ts VARCHAR(20)\n);\n");
            // The second INSERT is commented out and the third spans two lines, so exactly two
            // rows result.
            File.WriteAllText(Path.Combine(dir, "b.sql"),
                "INSERT INTO script_t VALUES (1, 'one');\n-- INSERT INTO script_t VALUES (2, 'two');\nINSERT INTO script_t\nVALUES (3,\n'three');\n");

            // Scripts run in name order, whatever order the folder lists them in.
            foreach (int i in new[] { 3, 1, 2 })
                File.WriteAllText(Path.Combine(dir, "c" + i + ".sql"), "UPDATE script_t SET s = CONCAT(s, '" + i + "') WHERE n = 1;\n");

            // Runs every .sql file in the folder and its sub-folder.
            Sql.ExecuteSQLSentences(dir);

            Assert.Equal("2", Db.Scalar("SELECT COUNT(*) FROM script_t"));
            // "one123" shows the c scripts ran as c1, c2, c3.
            Assert.Equal("one123", Db.Scalar("SELECT s FROM script_t WHERE n = 1"));
            Assert.Equal("three", Db.Scalar("SELECT s FROM script_t WHERE n = 3"));
            // Cleanup is reached only when every assertion passed.
            Directory.Delete(dir, true);
        }
    }
}
