/*
 * Maps the public properties of a derived class onto one table row and runs parameterized INSERT,
 * SELECT, UPDATE and DELETE commands for it through DBConnection. The constructor collects the
 * derived type's own properties. Two parallel flag arrays mark key and autoincrement fields;
 * SetPrimaryKey and SetAutoincrement set them, and the commands build their column lists and WHERE
 * clauses from them. Values become parameters through a static type map that CreateListTypes
 * builds once. A DateTime with zero ticks stands for no value: Insert leaves it out, Update writes
 * NULL, and Read stores it when the column is DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.Text;
using System.Data.Common;

namespace tools
{
    public  class DBTable
    {
            /// <summary>
            /// Holds the derived class's own properties. Position c here, in __m_isKey and in
            /// __m_isAutoIncrement always refers to the same field, so every loop below advances
            /// one counter across all three arrays.
            /// </summary>
            private PropertyInfo[] __m_pi;
            private bool[]       __m_isKey;
            private bool[]       __m_isAutoIncrement;

            private string __m_tableName = null;
            public string TableName { get { return this.__m_tableName; } set { this.__m_tableName = value; } }

            /// <summary>
            /// The provider picks the identifier quoting in GetFieldNameListAsCSV, the identity
            /// query in Insert, and the byte handling in Read.
            /// </summary>
            public DBConnection.ProviderName dbProviderName { get; set; }
            public string dbConnectionString { get; set; }

            /// <summary>
            /// Returns the array itself, not a copy, so changes made through it change the field
            /// list every command uses.
            /// </summary>
            public PropertyInfo[] getPropertyInfoArray() { return __m_pi; }

            /// <summary>
            /// Both maps are static and shared by all instances. They stay null until
            /// CreateListTypes runs.
            /// </summary>
            static Dictionary<Type, DbType> m_csharp2dbType = null;
            static Dictionary<DbType, Type> m_dbType2csharp = null;

            /// <summary>
            /// Each Add has its own try, so a duplicate key throws ArgumentException, is ignored,
            /// and the first mapping added for that type is kept.
            /// </summary>
            private static Dictionary<Type, DbType> Create_csharp2dbType()
            {
                Dictionary<Type, DbType> retValue = new Dictionary<Type,DbType>();
                try { retValue.Add(typeof(string), DbType.String); }
                catch (System.Exception){}
                try { retValue.Add(typeof(DateTime) , DbType.DateTime); }
                catch (System.Exception) { }
                // bool maps to DbType.Byte, matching the tinyint storage that Read and Update
                // assume for booleans.
                try{retValue.Add(typeof(bool) , DbType.Byte);}
                catch (System.Exception){}
                // Same key as the line above, so this Add throws and is ignored.
                try { retValue.Add(typeof(bool), DbType.Byte); }
                catch (System.Exception) { }
                try{ retValue.Add(typeof(short) , DbType.Int16);}
                catch (System.Exception){}
                try { retValue.Add(typeof(Int32), DbType.Int32); }
                catch (System.Exception) { }
                // int and Int32 are the same type, so this Add is a duplicate and is ignored. The
                // same holds for double after Double, Decimal after decimal, and Single after
                // float.
                try { retValue.Add(typeof(int), DbType.Int32); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Int64), DbType.Int64); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Double), DbType.Double); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(double), DbType.Double); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Char), DbType.String); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Byte), DbType.Byte); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(float), DbType.Single); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(decimal), DbType.Decimal); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Decimal), DbType.Decimal); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(TimeSpan), DbType.Time); }
                catch (System.Exception) { }
                try { retValue.Add(typeof(Single), DbType.Single); }
                catch (System.Exception) { }
                return retValue;
            }
            /// <summary>
            /// Several DbTypes map to one CLR type here, so this map is not the inverse of the
            /// other one. DbType.Boolean, for example, gives Byte, not bool.
            /// </summary>
            private static Dictionary<DbType, Type> Create_dbType2csharp()
            {
                Dictionary<DbType, Type> retValue = new Dictionary<DbType, Type>();
                try { retValue.Add(DbType.AnsiString, typeof(string));} catch (System.Exception) { }
                try { retValue.Add(DbType.AnsiStringFixedLength, typeof(string)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Boolean, typeof(Byte)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Byte, typeof(Byte)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Date, typeof(DateTime)); } catch (System.Exception) { }
                try { retValue.Add(DbType.DateTime, typeof(DateTime)); } catch (System.Exception) { }
                try { retValue.Add(DbType.DateTime2, typeof(DateTime)); } catch (System.Exception) { }
                try { retValue.Add(DbType.DateTimeOffset, typeof(DateTimeOffset)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Decimal, typeof(decimal)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Double, typeof(double)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Int16, typeof(short)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Int32, typeof(int)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Int64, typeof(long)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Single, typeof(float)); } catch (System.Exception) { }
                try { retValue.Add(DbType.String, typeof(string)); } catch (System.Exception) { }
                try { retValue.Add(DbType.StringFixedLength, typeof(string)); } catch (System.Exception) { }
                try { retValue.Add(DbType.Time, typeof(TimeSpan)); } catch (System.Exception) { }
                return retValue;
            }
            /// <summary>
            /// GetSQLTypeFrom and GetCSharpTypeFrom read the maps with no null check, so this must
            /// run first. The constructor calls it, so any instance has made the maps ready.
            /// </summary>
            public static void CreateListTypes()
            {
                if (m_csharp2dbType == null)
                {
                    m_csharp2dbType = Create_csharp2dbType();
                }
                if (m_dbType2csharp == null)
                {
                    m_dbType2csharp = Create_dbType2csharp();
                }
            }
            /// <summary>
            /// Falls back to DbType.String for unmapped types. For example, typeof(long) is the
            /// same type as Int64 and gives DbType.Int64, while typeof(Guid) is not in the map and
            /// gives DbType.String.
            /// </summary>
            public static DbType GetSQLTypeFrom(Type t)
            {
                if (m_csharp2dbType.ContainsKey(t))
                {
                    return m_csharp2dbType[t];
                }
                return DbType.String;
            }
            /// <summary>
            /// Unmapped DbTypes such as DbType.Guid give typeof(string).
            /// </summary>
            public static Type GetCSharpTypeFrom(DbType t)
            {
                if (m_dbType2csharp.ContainsKey(t))
                {
                    return m_dbType2csharp[t];
                }
                return typeof(string);
            }
            /// <summary>
            /// Index into __m_pi of the autoincrement field, or -1 when there is none. Insert uses
            /// it to decide whether to read back and store the generated id.
            /// </summary>
            int __m_ixAutoIncrement = -1;
            public DBTable()
            {
                // Defaults come from DBConnection. A caller can override either property before
                // any command runs, because each command reads them when it opens its connection.
                this.dbProviderName = DBConnection.DefaultProviderName;
                this.dbConnectionString = DBConnection.DefaultConnectionString; 

                CreateListTypes();

                PropertyInfo[] pi = this.GetType().GetProperties();
                PropertyInfo[] pidbt = typeof(DBTable).GetProperties();
                // Sized on the assumption that every DBTable property also appears in the derived
                // type's list. For example, a subclass with Id and Name has 5 public properties,
                // DBTable has 3 (TableName, dbProviderName, dbConnectionString), so the array
                // holds 2.
                this.__m_pi = new PropertyInfo[pi.Length - pidbt.Length];
                int c = 0;
                foreach (PropertyInfo p in pi)
                {
                    bool addIt = true;
                    foreach (PropertyInfo pd in pidbt)
                    {
                        // Matching is by name only, so a derived property named like one of
                        // DBTable's is left out too.
                        if (pd.Name.Equals(p.Name)){addIt = false;break;}
                    }
                    if (addIt){__m_pi[c++] = p;}
                }
                // Both flag arrays start all false: no keys and no autoincrement until the setters
                // run.
                this.__m_isKey = new bool[this.__m_pi.Length];
                this.__m_isAutoIncrement = new bool[this.__m_pi.Length];
            }
            public void SetPrimaryKey(params string[] keys)
            {
                // found counts down once per property whose name appears in keys. For example,
                // keys "Id","Code" with both present ends at 0. A misspelled name leaves 1 and
                // throws. A repeated "Id","Id" also leaves 1 and throws, because each property
                // decrements at most once.
                int found = keys.Length;
                int c = 0;
                foreach (PropertyInfo p in __m_pi)
                {
                    // Every flag is rewritten, so a call replaces the earlier key set instead of
                    // adding to it.
                    this.__m_isKey[c] = false;
                    foreach (string k in keys)
                    {
                        if (p.Name.Equals(k)){found--;this.__m_isKey[c] = true;break;}
                    }
                    c++;
                }
                if (found !=0){throw new Exception("Revisar nombre de campos");}
            }
            // Remueve la condición de autoincremental de todos los campos
            public void  RemoveAutoincrement()
            {
                // Resetting the index to -1 as well makes Insert skip the identity read-back.
                this.__m_ixAutoIncrement = -1;
                for (int c = 0; c < this.__m_isAutoIncrement.Length; c++)
                {
                    this.__m_isAutoIncrement[c] = false;
                }
            }
            // Forza a que el campo determinado tenga tenga la condición de autoincremental
            public void SetAutoincrement(string autoincrement_field)
            {
                // Each call clears every flag before marking the field whose name matches, so a
                // field set by an earlier call loses its flag.
                int c = 0;
                foreach (PropertyInfo p in __m_pi)
                {
                    this.__m_isAutoIncrement[c] = false;
                    if (p.Name.Equals(autoincrement_field))
                    {
                        this.__m_ixAutoIncrement = c;
                        this.__m_isAutoIncrement[c] = true;
                    }
                    c++;
                }
            }
            /// <summary>
            /// Returns the columns that Insert writes. With addArroba it returns the matching
            /// parameter names instead, so the two calls line up one to one.
            /// </summary>
            public string GetFieldNameListAsCSV(bool excludeAutoincrement, bool excludeKeys,bool addArroba)
            {
                StringBuilder retValue = new StringBuilder();
                bool comma = true;
                bool mySql = dbProviderName == DBConnection.ProviderName.MySql;
                // For example, a field Name gives "`Name`" on MySql, "[Name]" on other providers,
                // and "@Name" when addArroba is set.
                string prefix = addArroba ? "@" : (mySql ? "`" : "[");
                string suffix = addArroba ? "" : (mySql ? "`" : "]");
                int c = 0;
                foreach (PropertyInfo p in __m_pi)
                {
                    if (excludeAutoincrement && __m_isAutoIncrement[c]){c++;continue;}else
                    if (excludeKeys && __m_isKey[c]){c++;continue;}           
                    c++;
                    // Null values and DateTimes with zero ticks are left out. Insert skips the
                    // same values when adding parameters, so names and parameters stay in step.
                    if (p.GetValue(this, null)!= null)
                    {
                        if (p.PropertyType.Name.Equals("DateTime"))
                        {
                            if (((DateTime)p.GetValue(this,null)).Ticks == 0){continue;}
                        }
                        if (comma)
                        {
                            comma = false;
                            retValue.Append(prefix + p.Name + suffix);
                        }
                        else
                        {
                            retValue.Append("," + prefix + p.Name + suffix);
                        }
                    }
                }
                return retValue.ToString();
            }
            /// <summary>
            /// Wraps each value's ToString() in single quotes. For example, Name "abc" and Qty 5
            /// give 'abc','5'. No escaping is applied to the text.
            /// </summary>
            public string GetFieldValueListAsCSV(bool excludeAutoincrement,bool excludeKeys)
            {
                StringBuilder retValue = new StringBuilder();
                bool comma = true;
                int c = 0;
                foreach (PropertyInfo p in __m_pi)
                {
                    if (excludeAutoincrement && __m_isAutoIncrement[c]){c++;continue;}else
                    if (excludeKeys && __m_isKey[c]){c++;continue;}           
                    if (comma)
                    {
                        comma = false;
                        retValue.Append("'" + p.GetValue(this, null).ToString() + "'");
                    }
                    else
                    {
                        retValue.Append(",'" + p.GetValue(this, null).ToString() + "'");
                    }
                    c++;
                }
                return retValue.ToString();
            }
            // Inserta en la base de datos el contenido del objeto
            public virtual bool Insert()
            {
                // The column list and the parameter list both leave out the autoincrement field,
                // so the database generates it.
                bool retValue = false;
                // Recorrer pi para armar la lista de parametros y sus valores
                // Armar la sentencia
                string SQLCommand = "INSERT INTO " + this.TableName + "(" + GetFieldNameListAsCSV(true, false, false) + ") VALUES(" + GetFieldNameListAsCSV(true, false, true) + ");";
                using (DBConnection cn = new DBConnection(this.dbProviderName, this.dbConnectionString))
                {
                    try
                    {
                        DbCommand cmd = cn.Create_DbCommand(SQLCommand);

                        int c = 0;
                        foreach (PropertyInfo p in __m_pi)
                        {
                            // The autoincrement field gets no parameter. On MySql the property is
                            // reset to 0 as a long, and if the property type rejects a long, it is
                            // set to an int 0 instead.
                            if (__m_isAutoIncrement[c++])
                            {
                                try
                                {
                                    if (cn.Provider == DBConnection.ProviderName.MySql) p.SetValue(this, (long)(0), null);
                                }
                                catch (Exception ex) { p.SetValue(this, 0, null); }
                            }
                            else
                            {
                                DbType sqlType = GetSQLTypeFrom(p.PropertyType);
                                object o = p.GetValue(this, null);
                                // A null value gets no parameter, matching its absence from the
                                // column list.
                                if (o != null)
                                {
                                    if (p.PropertyType.Name.Equals("TimeSpan"))
                                    {
                                        // A TimeSpan is sent as a DateTime on 1970-01-01 that
                                        // keeps only hours, minutes and seconds. For example,
                                        // 1.02:03:04 becomes 1970-01-01 02:03:04, and the day part
                                        // is dropped.
                                        DateTime t = new DateTime(1970, 1, 1, ((TimeSpan)o).Hours, ((TimeSpan)o).Minutes, ((TimeSpan)o).Seconds);
                                        cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, DbType.DateTime, t));
                                    }
                                    else
                                    {
                                        if (p.PropertyType.Name.Equals("DateTime"))
                                        {
                                            // A zero-tick DateTime means no value, and it was also
                                            // left out of the column list.
                                            if (((DateTime)o).Ticks == 0) continue;
                                        }
                                        cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, sqlType, o));
                                    }
                                }
                            }
                        }
                        cn.Connection.Open();
                        // Success means exactly one row inserted. Only then is the generated id
                        // looked up.
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            retValue = true;
                            if (this.__m_ixAutoIncrement >= 0)
                            {
                                Int64 Auto_increment = 0;
                                // Reuses the same command and connection, because the generated id
                                // is tied to the session that did the insert. MSSql reads
                                // @@IDENTITY; every other provider reads LAST_INSERT_ID().
                                cmd.CommandText = (cn.Provider == DBConnection.ProviderName.MSSql) ? "SELECT @@IDENTITY as Auto_increment" : "SELECT LAST_INSERT_ID() as Auto_increment";
                                try
                                {
                                    DbDataReader reader = cmd.ExecuteReader();
                                    reader.Read();
                                    // The value is parsed from its text form, so any numeric type
                                    // the provider returns becomes an Int64.
                                    Auto_increment = Int64.Parse(reader["Auto_increment"].ToString());
                                    {
                                        try
                                        {
                                            // The value is stored as a long first. If the property
                                            // type rejects that, the int cast is stored instead.
                                            __m_pi[this.__m_ixAutoIncrement].SetValue(this, Auto_increment, null);
                                        }
                                        catch (Exception e){__m_pi[this.__m_ixAutoIncrement].SetValue(this, (int)Auto_increment, null);}
                                    }
                                    
                                }
                                catch (Exception e)
                                {
                                    // A failed id lookup is only logged. The insert has already
                                    // succeeded, so the method still returns true.
                                    Syslog.Syslog.Send("DBTable.Insert() Error determinando AutoIncrement. " + e.Message);
                                }
                            }
                        }
                        cn.Connection.Close();
                    }
                    catch (Exception e)
                    {
                        Syslog.Syslog.Send("DBTable.Insert() " + e.Message);
                    }
                }
                return retValue;
            }
            // Lee de la base de datos el objeto
            public virtual bool Read()
            {
                bool retValue = false;
                int c = 0;
                bool primerapasada = true;
                string where = string.Empty;

                foreach (PropertyInfo p in __m_pi)
                {
                    // Key fields are joined with AND on bare column names. For example, keys Id
                    // and Code give "Id = @Id AND Code = @Code".
                    if (__m_isKey[c])
                    {
                        if (primerapasada)
                        {
                            primerapasada = false;
                            where = p.Name + " = @" + p.Name;
                        }
                        else
                        {
                            where = where + " AND " + p.Name + " = @" + p.Name;
                        }
                        c++;
                    }else
                    {
                        c++;
                    }
                }
                // Selects all columns. Only the first row returned is copied into the object.
                string sql = "SELECT * FROM " + TableName + " WHERE " + where;
                using (DBConnection cn = new DBConnection(this.dbProviderName, this.dbConnectionString))
                {
                    // Agregar los parametros de la WHERE clausure
                    DbCommand cmd = cn.Create_DbCommand(sql);
                    try
                    {
                        c = 0;
                        foreach (PropertyInfo p in __m_pi)
                        {
                            if (!__m_isKey[c])
                            {
                                c++;
                                continue;
                            }

                            DbType sqlType = GetSQLTypeFrom(p.PropertyType);
                            object o = p.GetValue(this, null);
                            // Key values are taken from the object's current properties, so the
                            // caller sets the key fields before calling Read.
                            cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, sqlType, o));
                            c++;
                        }
                    }
                    catch (Exception e){}
                    // Consultar a la database y poblar el objeto
                    try
                    {
                        cn.Connection.Open();
                        DbDataReader reader = cmd.ExecuteReader();
                        if (reader != null)
                        {
                            if (reader.Read())
                            {
                                foreach (PropertyInfo p in __m_pi)
                                {
                                    try
                                    {
                                        // BOLEANOS SE BANCAN COMO TINYINT
                                        if (p.PropertyType.Name.Equals("bool")||p.PropertyType.Name.Equals("Boolean"))
                                        {
                                            // A boolean column is read as a number, and any
                                            // nonzero value becomes true.
                                            short value = Convert.ToInt16(reader[p.Name]);
                                            p.SetValue(this, value == 0 ? false : true, null);
                                        }
                                        else
                                        if (p.PropertyType.Name.Equals("DateTime") && (reader[p.Name] is DBNull))
                                        {
                                            // A DBNull date becomes a zero-tick DateTime, the same
                                            // no-value marker that Insert and Update check for.
                                            p.SetValue(this, new DateTime(0), null);
                                        }
                                        else
                                        // en MYSQL no es byte es short
                                        if (cn.Provider == DBConnection.ProviderName.MySql && (p.PropertyType.Name.Equals("byte") || p.PropertyType.Name.Equals("Byte")))
                                        {
                                            // On MySql a byte field is parsed from the column's
                                            // text.
                                            byte ivalue = Byte.Parse(reader[p.Name].ToString());
                                            p.SetValue(this, ivalue, null);
                                        }
                                        else
                                        {
                                            // esto es lo que anda siempre
                                            int ordinal = reader.GetOrdinal(p.Name);
                                            // Any other value is assigned as returned. If the type
                                            // does not match, or the result has no column with
                                            // that name, the exception is caught and that property
                                            // keeps its old value.
                                            object value2 = reader.GetValue(ordinal);

                                            p.SetValue(this, value2, null);
                                        }
                                        // Set as soon as any one property is filled, so true means
                                        // at least one field was read, not all of them.
                                        retValue = true;
                                    }
                                    catch (Exception e){}
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Syslog.Syslog.Send("DBTable.Read() " + e.Message);
                    }
                }
                return retValue;
            }
            // Lee de la base de datos el objeto determinado por las nuevas keys
            public virtual bool ReadUsingKey(params string[] keys)
            {
                // Reads by a temporary set of key fields, then restores the previous ones. For
                // example, ReadUsingKey("Email") looks the row up by Email and leaves the usual
                // key flags unchanged.
                bool retvalue = false;
                // Clone gives a separate copy of the flags, so SetPrimaryKey cannot overwrite the
                // saved values.
                bool[] savedKeys = (bool[])__m_isKey.Clone();
                SetPrimaryKey(keys);
                try
                {
                    retvalue = Read();
                }
                catch (Exception e) { }
                // The saved flags come back even when Read fails, because Read's exceptions are
                // caught just above.
                __m_isKey = savedKeys;
                
                return retvalue;
            }
            // Actualiza el contenido del objeto en la base de datos
            public virtual bool Update()
            {
                bool retValue = false;
                string set = "";
                string where = "";
                int c = 0;
                bool primerapasada = true;
                bool firstsetparam = true;
                foreach (PropertyInfo p in __m_pi)
                {
                    // Key fields go only into the WHERE clause, so an update never changes a key.
                    if (__m_isKey[c])
                    {
                        if (primerapasada)
                        {
                            // no incluye el SET
                            where = p.Name + " = @" + p.Name;
                            primerapasada = false;
                        }
                        else
                        {
                            where = where + " AND " + p.Name + " = @" + p.Name;
                        }
                        c++;
                    }
                    else
                    {
                        // A non-key autoincrement field is never written.
                        if (__m_isAutoIncrement[c])
                        {
                            c++; continue;
                        }
                        else
                        {
                            object o = p.GetValue(this, null);
                            // A null property is left out of SET, so that column keeps its stored
                            // value.
                            if (o != null)
                            {
                                if (p.PropertyType.Name.Equals("DateTime"))
                                {
                                    // A zero-tick DateTime is written as a literal NULL with no
                                    // parameter, which clears the column.
                                    if (((DateTime)o).Ticks == 0)
                                    {
                                        if (firstsetparam)
                                        {
                                            set = set + p.Name + " = null";
                                            firstsetparam = false;
                                        }
                                        else
                                        {
                                            set = set + "," + p.Name + " = null";
                                        }
                                        c++;
                                        continue;
                                    }
                                }
                                if (firstsetparam)
                                {
                                    set = set + p.Name + " = @" + p.Name;
                                    firstsetparam = false;
                                }
                                else
                                {
                                    set = set + "," + p.Name + " = @" + p.Name;
                                }
                            }
                        }
                        c++;
                    }
                }
                // For example, non-key Name and an unset Created with key Id give "UPDATE T SET
                // Name = @Name,Created = null WHERE Id = @Id".
                string sql = "UPDATE " + TableName + " SET " + set + " WHERE " + where;
                using (DBConnection cn = new DBConnection(this.dbProviderName, this.dbConnectionString))
                {
                    try
                    {
                        DbCommand cmd = cn.Create_DbCommand(sql);
                        c = 0;
                        foreach (PropertyInfo p in __m_pi)
                        {
                            // The parameter loop must make the same choices as the SET and WHERE
                            // text above. Keys are included, and non-key autoincrement fields,
                            // nulls and zero-tick dates are skipped.
                            if ((!__m_isKey[c])&&(__m_isAutoIncrement[c])){c++;continue;}
                            // Parametrizar
                            try
                            {
                                DbType sqlType = GetSQLTypeFrom(p.PropertyType);
                                object o = p.GetValue(this, null);
                                if (o == null){c++;continue;}
                                else
                                {
                                    // Boolean no es un valor soportado por MySQL se pasa como tiny int (0/1)
                                    if (p.PropertyType.Name.Equals("bool") || p.PropertyType.Name.Equals("Boolean"))
                                    {
                                        bool flag = (bool)o;
                                        // A boolean is sent as byte 1 or 0, matching how Read
                                        // turns a nonzero number back into true.
                                        cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, sqlType, flag ? (byte)1 : (byte)0));
                                    }
                                    else
                                    if (p.PropertyType.Name.Equals("TimeSpan"))
                                    {
                                        // Falsear una fecha a partir de las horas y minutos!
                                        DateTime t = new DateTime(1970, 1, 1, ((TimeSpan)o).Hours, ((TimeSpan)o).Minutes, ((TimeSpan)o).Seconds);
                                        // Same conversion as in Insert: only hours, minutes and
                                        // seconds on 1970-01-01 survive.
                                        cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, DbType.DateTime, t));
                                    }
                                    else
                                    {
                                        if (p.PropertyType.Name.Equals("DateTime"))
                                        {
                                            // No parameter here, because the SET text already
                                            // writes NULL for this column.
                                            if (((DateTime)o).Ticks ==  0) {c++;continue;}
                                        }
                                        cmd.Parameters.Add(cn.Create_DbParam("@" + p.Name, sqlType, o));
                                    }
                                }
                            }
                            catch (Exception e){}
                            c++;
                        }
                        cn.Connection.Open();
                        // Only exactly one affected row counts as success. No match, or several
                        // matches, return false.
                        if (cmd.ExecuteNonQuery() == 1) {retValue = true;}
                        try { cmd.Dispose(); }
                        catch (Exception e) { }
                    }
                    catch (Exception e)
                    {
                        Syslog.Syslog.Send("DBTable.UpdateDB() " + e.Message);
                    }
                }
                return retValue;
            }
            // Elimina de la base de datos el objeto
            public virtual bool Delete()
            {
                bool retValue = false;
                string where = "";
                int c = 0;
                int keyCount = 0;

                foreach (PropertyInfo p in __m_pi)
                {
                    // The key fields make up the WHERE clause, the same way as in Read.
                    if (__m_isKey[c])
                    {
                        if (keyCount == 0)
                        {
                            where = p.Name + " = @" + p.Name;
                        }
                        else
                        {
                            where = where + " AND " + p.Name + " = @" + p.Name;
                        }
                        c++;keyCount++;
                    }else{c++;}
                }
                // For example, keys Id and Code give "DELETE FROM T WHERE Id = @Id AND Code =
                // @Code".
                string sql = "DELETE FROM " + TableName + " WHERE " + where;
                using (DBConnection cn = new DBConnection(this.dbProviderName, this.dbConnectionString))
                {
                    try
                    {
                        DbCommand cmd = cn.Create_DbCommand(sql);
                        c = 0;
                        foreach (PropertyInfo p in __m_pi)
                        {
                            // Only key fields get parameters, with values read from the current
                            // properties.
                            if (!__m_isKey[c]) {c++;continue;}
                            DbType sqlType = GetSQLTypeFrom(p.PropertyType);
                            object o = p.GetValue(this, null);
                            cmd.Parameters.Add(cn.Create_DbParam("@"+p.Name, sqlType, o));
                            c++;
                        }
                        cn.Connection.Open();
                        // Only a single deleted row counts as success; errors are logged and give
                        // false.
                        if (cmd.ExecuteNonQuery() == 1)
                        { 
                            cn.Close();
                            retValue = true;return retValue;
                        }
                    }
                    catch (Exception e){ Syslog.Syslog.Send("DBTable.Delete() " + e.Message); }
                }
                return retValue;
            }
    }
}
