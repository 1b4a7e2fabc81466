/*
 * Maps the public properties of a subclass onto a MySQL table row so that one object can insert,
 * read, update or delete its own row. The constructor uses reflection to find the subclass's own
 * properties and sizes three parallel arrays for them: property info, key flags and auto-increment
 * flags. SetPrimaryKey and SetAutoincrement fill the flags, so they must be called before Read,
 * Update or Delete build their WHERE clauses. Each CRUD method then walks the properties in the
 * same order, building SQL text and binding one @Name parameter per property. It runs the
 * statement through a MySqlDB connection and logs any error to Syslog instead of throwing.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace MySQLDB {
    /// <summary>
    /// Base class for row objects; every public property that a subclass adds is treated as a
    /// column of the same name in TableName.
    /// </summary>
    public class CDBTable {
        /// <summary>
        /// Holds only the subclass's own properties, in reflection order; __m_isKey and
        /// __m_isAutoIncrement are indexed in step with it, so every loop below advances i exactly
        /// once per property.
        /// </summary>
        private System.Reflection.PropertyInfo[] __m_pi;
        private bool[] __m_isKey;
        private bool[] __m_isAutoIncrement;
        private string __m_tableName;
        public string TableName { get { return __m_tableName; } set { __m_tableName = value; } }
        /// <summary>
        /// Parallel lookup tables shared by all instances: entry k of m_csharpType maps to entry k
        /// of m_mysqlType, and both are filled only from the constructor.
        /// </summary>
        private static Type[] m_csharpType;
        private static MySqlDbType[] m_mysqlType;
        /// <summary>
        /// Fills each table only when it is still null, so repeated construction keeps the first
        /// arrays; both arrays have 15 entries and the indexes must stay aligned.
        /// </summary>
        private static void CreateListTypes() {
            int i = 0;
            if (m_csharpType == null) {
                m_csharpType = new Type[15];
                m_csharpType[i++] = typeof(string);
                m_csharpType[i++] = typeof(DateTime);
                m_csharpType[i++] = typeof(bool);
                m_csharpType[i++] = typeof(Boolean);
                m_csharpType[i++] = typeof(Int16);
                m_csharpType[i++] = typeof(Int32);
                m_csharpType[i++] = typeof(int);
                m_csharpType[i++] = typeof(Int64);
                m_csharpType[i++] = typeof(double);
                m_csharpType[i++] = typeof(Double);
                m_csharpType[i++] = typeof(Char);
                m_csharpType[i++] = typeof(byte);
                m_csharpType[i++] = typeof(float);
                m_csharpType[i++] = typeof(decimal);
                m_csharpType[i++] = typeof(Decimal);
            }
            if (m_mysqlType == null) {
                i = 0;
                m_mysqlType = new MySqlDbType[15];
                m_mysqlType[i++] = MySqlDbType.VarChar;
                m_mysqlType[i++] = MySqlDbType.DateTime;
                // bool is stored as a one-byte integer, which is why Update binds booleans as 1 or
                // 0.
                m_mysqlType[i++] = MySqlDbType.Byte;
                m_mysqlType[i++] = MySqlDbType.Byte;
                m_mysqlType[i++] = MySqlDbType.Int16;
                m_mysqlType[i++] = MySqlDbType.Int32;
                m_mysqlType[i++] = MySqlDbType.Int32;
                m_mysqlType[i++] = MySqlDbType.Int64;
                m_mysqlType[i++] = MySqlDbType.Double;
                m_mysqlType[i++] = MySqlDbType.Double;
                m_mysqlType[i++] = MySqlDbType.String;
                m_mysqlType[i++] = MySqlDbType.Byte;
                m_mysqlType[i++] = MySqlDbType.Float;
                m_mysqlType[i++] = MySqlDbType.Decimal;
                m_mysqlType[i++] = MySqlDbType.Decimal;
            }
        }
        /// <summary>
        /// Linear search that returns the first matching entry, e.g. typeof(Int64) is at index 7
        /// and yields Int64; any type not in the table, such as a nullable or enum, falls back to
        /// VarString. The tables must already exist, which happens once any CDBTable has been
        /// constructed.
        /// </summary>
        public static MySqlDbType GetMySQLTypeFrom(Type t) {
            int i = 0;
            foreach (Type _t in m_csharpType) {
                if (t == _t) return m_mysqlType[i];
                i++;
            }
            return MySqlDbType.VarString;
        }
        /// <summary>
        /// Reverse lookup that also returns the first match, so Byte yields bool (index 2, not
        /// byte) and Decimal yields decimal; types absent from the table give string.
        /// </summary>
        public static Type GetCSharpTypeFrom(MySqlDbType t) {
            int i = 0;
            foreach (MySqlDbType _t in m_mysqlType) {
                if (_t == t) return m_csharpType[i];
                i++;
            }
            return typeof(string);
        }
        public CDBTable() {
            // The lock keeps another thread from seeing a half-filled array.
            lock (typeof(CDBTable)) CreateListTypes();
            // GetType() returns the runtime subclass, so this list holds both the subclass
            // properties and those inherited from CDBTable.
            System.Reflection.PropertyInfo[] properties = GetType().GetProperties();
            System.Reflection.PropertyInfo[] baseProperties = typeof(CDBTable).GetProperties();
            // Sized as derived count minus base count: a subclass with Id and Name has three
            // properties including TableName, and the base has one, giving an array of 2.
            __m_pi = new System.Reflection.PropertyInfo[properties.Length - baseProperties.Length];
            int i = 0;
            foreach (System.Reflection.PropertyInfo _pi in properties) {
                bool found = true;
                foreach (System.Reflection.PropertyInfo baseProperty in baseProperties) {
                    // Matching is by name only, so a subclass property that shares a name with a
                    // base property is dropped from the column list.
                    if (baseProperty.Name.Equals(_pi.Name)) {
                        found = false;
                        break;
                    }
                }
                if (found)
                    __m_pi[i++] = _pi;
            }
            // Both flag arrays start all false, so a fresh instance has no key and no
            // auto-increment column until the setters are called.
            __m_isKey = new bool[__m_pi.Length];
            __m_isAutoIncrement = new bool[__m_pi.Length];
        }
        /// <summary>
        /// Any name that matches no property is ignored, and an empty array leaves the object with
        /// no key at all.
        /// </summary>
        public void SetPrimaryKey(string[] keys) {
            int i = 0;
            for (i = 0; i < __m_isKey.Length; i++)
                __m_isKey[i] = false;
            i = 0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                __m_isKey[i] = false;
                foreach (string key in keys)
                    if (_pi.Name.Equals(key)) {
                        __m_isKey[i] = true;
                        break;
                    }
                i++;
            }
        }
        /// <summary>
        /// Clearing every flag first matters here because the loop below returns at the first match
        /// and never visits the properties after it.
        /// </summary>
        public void SetPrimaryKey(string key) {
            int i = 0;
            for (i = 0; i < __m_isKey.Length; i++)
                __m_isKey[i] = false;
            i = 0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                __m_isKey[i] = false;
                if (_pi.Name.Equals(key)) {
                    __m_isKey[i] = true;
                    return;
                }
                i++;
            }            
        }
        /// <summary>
        /// Marks the property with this name. Every other auto-increment flag is cleared.
        /// </summary>
        public void SetAutoincrement(string autoincrement_field) {
            int i = 0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                __m_isAutoIncrement[i] = false;
                // Name comparison is exact and case-sensitive; only one field can be
                // auto-increment since each call rewrites every flag.
                if (_pi.Name.Equals(autoincrement_field)) {
                    __m_isAutoIncrement[i] = true;
                }
                i++;
            }
        }
        public string GetFieldNameListAsCSV(bool excludeAutoincrement, bool excludeKeys, bool addArroba) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool first = true;
            string prefix = addArroba?"@":string.Empty;
            int i = 0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                if (excludeAutoincrement && __m_isAutoIncrement[i]) i++;
                else if (excludeKeys && __m_isKey[i]) i++;
                else {
                    // A DateTime whose Year is 1 is the default value, taken to mean "not set", so
                    // the column is left out and the server's default applies.
                    if(_pi.PropertyType == typeof(System.DateTime)) {
                        if (((System.DateTime)_pi.GetValue(this, null)).Year == 1) { i++; continue; }
                    }
                    if (first) { first = false; sb.Append(prefix + _pi.Name); } else { sb.Append("," + prefix + _pi.Name); }
                    i++;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Applies the same filters in the same order as GetFieldNameListAsCSV, so its output lines
        /// up position by position with the name list.
        /// </summary>
        public string GetFieldValueListAsCSV(bool excludeAutoincrement, bool excludeKeys) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool first = true;
            int i = 0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                if (excludeAutoincrement && __m_isAutoIncrement[i])
                    i++;
                else if (excludeKeys && __m_isKey[i])
                    i++;
                else {
                    if (_pi.PropertyType == typeof(System.DateTime)) {
                        if (((System.DateTime)_pi.GetValue(this, null)).Year == 1) { i++; continue; }
                    }
                    // Each value goes through ToString and is wrapped in single quotes, so '5' and
                    // 'Bob' are produced alike whatever the column type.
                    if (first) { first = false; sb.Append("'" + _pi.GetValue(this, null).ToString() + "'"); } else { sb.Append(",'" + _pi.GetValue(this, null).ToString() + "'"); }
                    i++;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns true only when exactly one row was inserted; on success the server-generated id
        /// is copied into the auto-increment property.
        /// </summary>
        public bool Insert() {
            bool ret = false;
            // Both lists come from the same filter, so column k and parameter k refer to the same
            // property.
            string sql = "INSERT INTO " + TableName + "(" + GetFieldNameListAsCSV(true, false, false) + ") VALUES(" + GetFieldNameListAsCSV(true, false, true) + ");";
            using (MySqlDB db = new MySqlDB()) {
                try {
                    MySqlCommand command = new MySqlCommand(sql, db.Connection);                    
                    int i = 0;
                    foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                        if (__m_isAutoIncrement[i]) {                            
                            i++;
                            continue;
                        }                            
                        MySqlDbType type = GetMySQLTypeFrom(_pi.PropertyType);
                        object value = _pi.GetValue(this, null);
                        // A parameter is bound for every non-auto-increment property, including
                        // default DateTimes that the SQL text does not name.
                        command.Parameters.Add("@" + _pi.Name, type).Value = value;                        
                        i++;
                    }
                    // Opens only when needed, since the connection may already be open when
                    // MySqlDB hands it over.
                    if (db.Connection.State != ConnectionState.Open) db.Connection.Open();
                    if (command.ExecuteNonQuery() == 1) ret = true;
                    // Read after execution; the write-back loop below uses it only when ret is
                    // true.
                    long insertedId = command.LastInsertedId;
                    i = 0;
                    foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                        if (ret && __m_isAutoIncrement[i]) {
                            try {
                                // Writes the id the server gave this row back into the object. The
                                // property is tried as long first, then as int for Int32 properties.
                                _pi.SetValue(this, insertedId, null);
                            } catch (Exception) {
                                _pi.SetValue(this, (int)insertedId, null);//int
                            }
                        }
                        i++;
                    }
                } catch (Exception e) { Syslog.Syslog.Send("CDBTable.InsertToDB() " + e.Message); }
            }
            return ret;            
        }
        /// <summary>
        /// Loads the row whose key columns equal this object's key properties, overwriting every
        /// property that has a matching column; returns true if at least one property was set.
        /// </summary>
        public bool Read() {
            bool ret = false;
            int i = 0;
            bool first = true;
            string keys = string.Empty;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {//set keys
                if (__m_isKey[i]) {
                    // Joins key predicates with AND, e.g. keys Id and Code give "Id = @Id AND Code
                    // = @Code".
                    if (first) { first = false; keys = _pi.Name + " = @" + _pi.Name; } else { keys += " AND " + _pi.Name + " = @" + _pi.Name; }
                    i++;
                } else i++;
            }

            string sql = "SELECT * FROM " + TableName + " WHERE " + keys;
            using (MySqlDB db = new MySqlDB()) {
                MySqlCommand command = new MySqlCommand(sql, db.Connection);
                try {                    
                    i = 0;
                    foreach (System.Reflection.PropertyInfo _pi in __m_pi) {                        
                        if (!__m_isKey[i]) i++;
                        else {
                            MySqlDbType type = GetMySQLTypeFrom(_pi.PropertyType);
                            object value = _pi.GetValue(this, null);
                            command.Parameters.Add("@" + _pi.Name, type).Value = value;
                            i++;
                        }
                    }                                        
                } catch (Exception) { }
                try {                    
                    // Opened unconditionally, unlike in Insert; a failure here is caught and
                    // logged below, and the method returns false.
                    db.Connection.Open();
                    
                    MySqlDataReader result = command.ExecuteReader();
                    // Only the first returned row is used, even if the key matches several.
                    if (result != null && result.Read()) {
                        foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                            try {
                                // Boolean properties are read as a 16-bit integer and mapped 0 to
                                // false, any other value to true.
                                if (_pi.PropertyType.Name.Equals("bool") || _pi.PropertyType.Name.Equals("Boolean")) {
                                    Int16 ii = result.GetInt16(_pi.Name);
                                    _pi.SetValue(this, ii == 0 ? false : true, null);
                                } else {
                                    int fi = result.GetOrdinal(_pi.Name);
                                    object result_value = result.GetValue(fi);
                                    _pi.SetValue(this, result_value, null);
                                }                                
                                // Set after any one property succeeds, so a row missing some
                                // columns still counts as read; per-property failures are
                                // swallowed.
                                ret = true;
                            } catch (Exception) { }
                        }
                    }
                } catch (Exception e) {
                    Syslog.Syslog.Send(Syslog.Facility.Kernel, Syslog.Level.Error, "CDBTable.Read() Tabla: " + TableName + "-" + e.Message);
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes all set, non-key, non-auto-increment properties to the row found by the key
        /// columns; returns true only when exactly one row was affected.
        /// </summary>
        public bool Update() {
            bool ret = false;
            string sets = "";
            string keys = "";
            int i = 0;
            bool firstKey = true, firstSet = true, inSet;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {//set keys
                if (__m_isKey[i]) {
                    if (firstKey) { keys = _pi.Name + " = @" + _pi.Name; firstKey = false; } else { keys += " AND " + _pi.Name + " = @" + _pi.Name; }
                    i++;
                } else if (__m_isAutoIncrement[i]) i++;
                else {
                    inSet = true;
                    // Default DateTimes and null values are left out of SET, so those columns keep
                    // what the database already holds.
                    if (_pi.PropertyType == typeof(System.DateTime)) {
                        if (((System.DateTime)_pi.GetValue(this, null)).Year == 1) { 
                            inSet=false; 
                        }
                        
                    }else if (_pi.GetValue(this, null) == null) 
                        inSet = false;

                    if(inSet) { 
                        if (firstSet) { sets = sets + _pi.Name + " = @" + _pi.Name; firstSet = false; } else { sets = sets + "," + _pi.Name + " = @" + _pi.Name; }
                    }
                    i++;
                }
            }
            string sql = "UPDATE " + TableName + " SET " + sets + " WHERE " + keys;
            using (MySqlDB db = new MySqlDB()) {
                try {
                    MySqlCommand command = new MySqlCommand(sql, db.Connection);
                    i = 0;
                    foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                        // Binding skips auto-increment and null non-key properties to match the
                        // SET filter; key properties are always bound, because they feed the WHERE
                        // clause.
                        if (!__m_isKey[i] && __m_isAutoIncrement[i]) { 
                            i++; 
                            continue; 
                        } else if (!__m_isKey[i] && _pi.GetValue(this, null)==null) { i++; continue; }

                        try {
                            MySqlDbType type = GetMySQLTypeFrom(_pi.PropertyType);
                            // Booleans are bound as 1 or 0 to match the Byte mapping of bool.
                            if (_pi.PropertyType.Name.Equals("bool") || _pi.PropertyType.Name.Equals("Boolean")) {
                                bool _bi = (bool)_pi.GetValue(this, null);
                                command.Parameters.Add("@" + _pi.Name, type).Value = _bi ? 1 : 0;
                            } else {
                                object value = _pi.GetValue(this, null);
                                command.Parameters.Add("@" + _pi.Name, type).Value = value;
                            }
                        }catch (Exception) { }
                        i++;
                    }
                    db.Connection.Open();
                    // Zero rows, for example when no row has the key, or several rows both give
                    // false.
                    if (command.ExecuteNonQuery() == 1) ret = true;                    
                    db.Close();
                } catch (Exception e) { Syslog.Syslog.Send("CDBTable.UpdateDB() " + e.Message); }
            }
            return ret;
        }
        /// <summary>
        /// Deletes the row identified by the key properties; builds the same AND-joined WHERE
        /// clause as Read and Update, with j counting the keys seen so far to place the separators.
        /// </summary>
        public bool Delete() {
            bool ret = false;
            string keys = "";
            int i = 0,j=0;
            foreach (System.Reflection.PropertyInfo _pi in __m_pi) {//set keys
                if (__m_isKey[i]) {
                    if (j == 0) { keys = _pi.Name + " = @" + _pi.Name;} else { keys += " AND " + _pi.Name + " = @" + _pi.Name; }
                    i++; j++;
                } else i++;
            }
            // With no key flagged, keys stays empty and the statement ends in a bare WHERE, which
            // the server rejects; that error is logged and false is returned.
            string sql = "DELETE FROM " + TableName + " WHERE " + keys;
            using (MySqlDB db = new MySqlDB()) {
                try {
                    MySqlCommand command = new MySqlCommand(sql, db.Connection);
                    i = 0;
                    foreach (System.Reflection.PropertyInfo _pi in __m_pi) {
                        if (!__m_isKey[i]) { i++; } else {
                            MySqlDbType type = GetMySQLTypeFrom(_pi.PropertyType);
                            object value = _pi.GetValue(this, null);
                            command.Parameters.Add("@" + _pi.Name, type).Value = value;
                            i++;
                        }
                    }
                    db.Connection.Open();
                    // Succeeds only when exactly one row was deleted. Errors are logged, not
                    // thrown.
                    if (command.ExecuteNonQuery() == 1) { ret = true;return ret;}
                } catch (Exception e) { Syslog.Syslog.Send("CDBTable.Delete() " + e.Message); }
            }
            return ret;
        }
    }
}
