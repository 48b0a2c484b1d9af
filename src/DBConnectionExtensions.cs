/*
 * Extension methods that work out which database engine a connection belongs to and then build and
 * run SQL text written for that engine. The engine comes from GetDBProvider, which matches the
 * connection's runtime type against DBProviderTypeRegistry.Assocs, so that registry must be filled
 * before any engine-dependent call. Most methods pass their SQL through Execute, ExecuteScalar or
 * GetDataTable. GetDataTable finds the provider's adapter and command builder by naming
 * convention. A table filled with keep set to true carries those objects in its
 * ExtendedProperties, where Update uses them to write changes back and Close disposes them.
 * Identifiers are quoted by EscapeName, and literal text by QuoteLiteral.
 */
using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Data.Common;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Each engine test below calls GetDBProvider again, so every IsMSSQLServer or IsORACLE check
    /// scans the registry anew.
    /// </summary>
    public static class DBConnectionExtensions
    {

        /// <summary>
        /// Oracle only. Other engines throw NotSupportedException before any SQL runs. The user
        /// name is joined straight into the GRANT text, because identifiers cannot be bound as
        /// parameters, so it is checked with IsOracleIdentifier first. The two grants run as
        /// separate statements in this order.
        /// </summary>
        public static void MakeAdmin(this IDbConnection connection, string userName, string tbs1 = null )
        {
            if (connection.IsORACLE())
            {
                if (!IsOracleIdentifier(userName)) throw new ArgumentException("Invalid user name", "userName");
                // WITH ADMIN OPTION lets the grantee grant create session on to other users.
                var sql = "GRANT create session TO "+userName+" with admin option";
                Execute(connection, sql);
                sql = "GRANT CONNECT, RESOURCE, DBA TO " + userName;
                Execute(connection, sql);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Oracle only. The size is in megabytes. For example, the name TS1 with the default size
        /// gives CREATE TABLESPACE TS1 DATAFILE 'TS1_data.dbf' SIZE 1000M.
        /// </summary>
        public static void MakeTableSpace(this IDbConnection connection, string tableSpaceName, int size = 1000)
        {
            if (connection.IsORACLE())
            {
                if (!IsOracleIdentifier(tableSpaceName)) throw new ArgumentException("Invalid tablespace name", "tableSpaceName");
                var sql = string.Format("CREATE TABLESPACE {0} DATAFILE '{1}_data.dbf' SIZE {2}M", tableSpaceName, QuoteLiteral(tableSpaceName), size);
                Execute(connection, sql);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// On SQL Server this resolves the database list and the target folder, then builds every
        /// BACKUP statement, and only after that deletes any old files and runs the statements one
        /// at a time. When dele is given, it receives progress text. Postgres and any unrecognised
        /// engine throw ArgumentException.
        /// </summary>
        public static void BackupDatabases(this IDbConnection connection, string[] databaseName = null, string path = null,
            bool incremental = false, string ext = null, bool makeFolders = false, VerboseMessageDelegate dele = null)
        {
            var files = new List<string>();

            var commands = new List<string>();
            if (connection.IsMSSQLServer())
            {
                var con = connection as System.Data.SqlClient.SqlConnection;
                // BACKUP reports its percentage progress as informational messages. This handler
                // forwards each one to dele twice: once as the item's own message and once as the
                // combined event message.
                var infoEvent = new System.Data.SqlClient.SqlInfoMessageEventHandler(
                    (object sender, System.Data.SqlClient.SqlInfoMessageEventArgs e) =>
                    {
                        foreach (System.Data.SqlClient.SqlError err in e.Errors)
                        {
                            // Severities above 10 are errors, which surface as exceptions rather
                            // than as progress messages, so they are skipped here.
                            if (err.Class > 10) continue;
                            dele(connection, "Progress: " + err.Message);
                            dele(connection, "Progress2: " + e.Message);
                        }
                    }
                );
                // The handler calls dele without checking it, so it is attached only when dele
                // exists. It is detached again after all the statements have run.
                if (dele != null)
                {
                    con.InfoMessage += infoEvent;
                }

                // A null or empty list means every database the server lists in sys.databases.
                if (databaseName == null || databaseName.Length == 0)
                {
                    databaseName = GetDatabaseNames(connection).ToArray();
                }

                if (string.IsNullOrEmpty(path))
                {
                    // The instance's default backup path is a path on the server. The File and
                    // Directory calls below use the same string on this machine, so they only
                    // reach the server's files when that path is visible from here too.
                    path = GetSystemDirectory(connection, SystemDirectory.Backup);
                    if (dele != null)
                    {
                        dele(connection, "Using backup path: " + path);
                    }
                }

                foreach (var db in databaseName)
                {
                    // SQL Server does not allow tempdb to be backed up, so it is skipped whether
                    // it was listed by the caller or found on the server.
                    if (string.Compare(db, "tempdb", true) == 0)
                    {
                        continue;
                    }
                    var backupType = "DATABASE";
                    var backupFolder = path;
                    var backupName = db;

                    // With makeFolders, each database gets its own subfolder and a file name
                    // stamped to the second in yyyyMMddHHmmss form. Without it, the file is just
                    // the database name, so every run reuses one file per database.
                    if (makeFolders)
                    {
                        backupFolder = Path.Combine(backupFolder, db);
                        if (!Directory.Exists(backupFolder)) Directory.CreateDirectory(backupFolder);

                        backupName = db + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    // For example, path backups, database Sales and a full backup with no ext give
                    // backups\Sales.bak.
                    var backupFile = Path.Combine(backupFolder, backupName);
                    // Incremental mode takes a log backup, which fails for databases in SIMPLE
                    // recovery. The .trn and .bak defaults apply only when no extension is given.
                    if (incremental)
                    {
                        backupType = "LOG";
                        if (string.IsNullOrEmpty(ext)) ext = ".trn";
                    }
                    else if (string.IsNullOrEmpty(ext))
                    {
                        ext = ".bak";
                    }
                    backupFile += ext;

                    // The database name is bracket-escaped as an identifier, and the file path
                    // sits inside a single-quoted literal with its quotes doubled. For example, a
                    // database named a]b becomes [a]]b].
                    var sql = "BACKUP " + backupType + " " + connection.EscapeName(db) + " TO DISK = '" + QuoteLiteral(backupFile) + "'";

                    // commands and files are kept in step by index, and the loop below relies on
                    // commands[i] writing to files[i].
                    commands.Add(sql);
                    files.Add(backupFile);
                }
                for (int i = 0; i < files.Count; i++ )
                {
                    var file = files[i];
                    // BACKUP TO DISK appends to an existing file by default, so the old file is
                    // deleted first and the new file holds only this backup. The read-only flag is
                    // cleared because File.Delete refuses read-only files.
                    if (File.Exists(file))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    if (dele != null)
                    {
                        dele(connection, "Executing SQL: " + commands[i]);
                    }
                    // No timeout is passed, so the provider's default command timeout applies to
                    // each backup.
                    Execute(connection, commands[i]);
                }
                if (dele != null)
                {
                    con.InfoMessage -= infoEvent;
                }
            }
            else if (connection.IsMySQLServer())
            {
                if (string.IsNullOrEmpty(path))
                {
                    path = Environment.GetEnvironmentVariable("TEMP");
                }
                if (databaseName == null || databaseName.Length == 0)
                {
                }
            }
            else if (connection.IsPostgres())
            {
                throw new ArgumentException("Postgres is not yet supported");
            }
            else
            {
                throw new ArgumentException("Current database engine not supported for backups");
            }
            return;

        }



        /// <summary>
        /// The target is checked with TestTable, which leads to one of three outcomes: return
        /// quietly, throw, or drop the table and copy it again. SELECT INTO creates the target with
        /// the source's columns and rows, but not its indexes or key constraints. The drop and the
        /// copy are separate statements with no transaction, so if the copy fails the target stays
        /// dropped.
        /// </summary>
        public static void CopyTable(this IDbConnection connection, string sourceTable, string targetTable, 
            bool dropExisting = false, bool throwErrorOnExisting = false)
        {
            if (connection.TestTable(targetTable))
            {
                if (!dropExisting)
                {
                    if (throwErrorOnExisting) throw new ArgumentException("Table " + targetTable + " already exists");
                    return; //Do nothing as table already exists
                }
                //We need to drop the existing table
                Execute(connection, "DROP TABLE " + connection.EscapeName(targetTable));
            }
            //Now make the table
            var target = connection.EscapeName(targetTable);
            var source = connection.EscapeName(sourceTable);
            var cmd = string.Format("SELECT * INTO {0} FROM {1}", target, source);
            Execute(connection, cmd);
        }

        /// <summary>
        /// On SQL Server, switching to single-user mode with ROLLBACK IMMEDIATE disconnects other
        /// sessions and rolls back their open work, since DROP DATABASE fails while others are
        /// connected. Other engines get the DROP alone. The statements run in order through the
        /// array overload of Execute.
        /// </summary>
        public static void DropDatabase(this IDbConnection connection, string dbName)
        {
            var cmds = new List<string>();
            var name = connection.EscapeName(dbName);
            if (connection.IsMSSQLServer())
            {
                cmds.Add("ALTER DATABASE " + name + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
            }
            cmds.Add("DROP DATABASE " + name);
            Execute(connection, cmds.ToArray());
        }

        /// <summary>
        /// Every filter is joined with OR, so a column is returned if it matches any one filter.
        /// For example, tableName Orders with colNames {"Id"} returns every column of Orders plus
        /// any column in any table whose name contains Id. With no filters, every column is listed.
        /// The result holds schema.table.column strings taken from the first result column;
        /// DATA_TYPE is selected but not returned.
        /// </summary>
        public static List<string> GetColumnNames(this IDbConnection connection, string[] colNames = null, string tableName = null, string[] dataTypes = null)
        {
            List<string> columns = null;
            if (connection.IsMSSQLServer() || connection.IsORACLE())
            {
                var sql = @"select table_schema + '.' + table_name + '.' + column_name, DATA_TYPE from information_schema.COLUMNS";
                var arr = new List<String>();
                if (!string.IsNullOrEmpty(tableName)) arr.Add("TABLE_NAME = '" + QuoteLiteral(tableName) + "'");
                if (dataTypes != null)
                {
                    arr.Add("DATA_TYPE IN (" + DatabaseUtils.JoinSqlArray(dataTypes, ", ") + ")");
                }

                if (colNames != null)
                {
                    foreach (var name in colNames)
                    {
                        // Each name becomes a substring match because it is wrapped in % on both
                        // sides.
                        arr.Add("COLUMN_NAME LIKE '%" + QuoteLiteral(name) + "%'");
                    }
                }
                if (arr.Count > 0)
                    sql += " WHERE (" + string.Join(" OR ", arr.ToArray()) + ")";
                var table = GetDataTable(connection, sql, false);
                columns = table.GetValues<String>();
            }
            else
            {
                throw new ArgumentException("Database not supported for this operation");
            }
            return columns;
        }

        /// <summary>
        /// Wraps the name in the provider's quote characters and doubles any closing quote inside
        /// it. For example, a]b becomes [a]]b] on SQL Server, and a`b becomes `a``b` on MySQL. A
        /// null name becomes an empty quoted identifier. Other providers get the name back
        /// unchanged, and null stays null. The whole string is wrapped as one identifier, so
        /// dbo.Orders becomes [dbo.Orders], not a schema and a table.
        /// </summary>
        public static string EscapeName(this IDbConnection connection, string name)
        {
            var prov = connection.GetDBProvider();
            if (prov == DBProvider.MSSqlServer || prov == DBProvider.Access)
            {
                name = "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
            }
            else if (prov == DBProvider.MySql)
            {
                name = "`" + (name ?? string.Empty).Replace("`", "``") + "`";
            }
            else if (prov == DBProvider.Oracle || prov == DBProvider.ODP || prov == DBProvider.ODPManaged)
            {
                name = "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
            }
            return name;
        }

        /// <summary>
        /// SQL Server gets a full date and time in style 120, which is yyyy-mm-dd hh:mi:ss,
        /// formatted with the invariant culture. Every other engine gets a quoted day-month-year
        /// string with the time of day dropped.
        /// </summary>
        public static string EscapeDate(this IDbConnection connection, DateTime dat)
        {
            string val = null;
            var prov = connection.GetDBProvider();
            if (prov == DBProvider.MSSqlServer)
            {
                val = "CONVERT(datetime, '" + dat.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "', 120)";
            }
            else
            {
                val = "'" + dat.ToString("dd-MM-yyyy") + "'";
            }
            return val;
        }

        public static string EscapeString(this IDbConnection connection, string str)
        {
            return DatabaseUtils.EscapeString(str, connection.GetDBProvider());
        }


        /// <summary>
        /// Each call creates its own command and disposes it afterwards. It returns the provider's
        /// affected-row count from ExecuteNonQuery. A null timeout leaves the provider's default in
        /// place. When the connection has an open transaction it must be passed in, because
        /// providers such as SqlClient refuse commands without it.
        /// </summary>
        public static int Execute(this IDbConnection connection, string sql, int? timeout = default(int?), IDbTransaction trans = null)
        {
            int res;
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Transaction = trans;
                if (timeout.HasValue) cmd.CommandTimeout = timeout.Value;
                res = cmd.ExecuteNonQuery();
            }
            return res;
        }

        /// <summary>
        /// Runs the statements in order with no transaction and no timeout. The counts come back in
        /// the same order. The first statement that throws stops the rest, and the exception
        /// reaches the caller.
        /// </summary>
        public static int[] Execute(this IDbConnection connection, string[] sqlList)
        {
         List<int> resList = new List<int>();
            foreach (var sql in sqlList)
            {
                resList.Add(connection.Execute(sql));
            }
            return resList.ToArray();
        }

        /// <summary>
        /// Returns the first column of the first row. The result is null when there are no rows and
        /// DBNull when that value is NULL, which is why the callers test for both.
        /// </summary>
        public static object ExecuteScalar(this IDbConnection connection, string sql, int? timeout = null)
        {
            object res = null;
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                if (timeout.HasValue) cmd.CommandTimeout = timeout.Value;
                res = cmd.ExecuteScalar();
            }
            return res;
        }

        public static string GetFullTableName(this IDbConnection connection, string tableName, bool includeSchema = false)
        {
            return connection.EscapeName(tableName);
        }

        /// <summary>
        /// Compares the connection's short type name with the end of each registered full type
        /// name, and the first match wins. For example, SqlConnection matches
        /// System.Data.SqlClient.SqlConnection. The leading dot stops a name ending in
        /// MySqlConnection from matching SqlConnection. If nothing is registered, an
        /// OleDbConnection whose lower-cased connection string contains provider=jet. is treated as
        /// Access. Anything else gives Any, which every Is method treats as unsupported.
        /// </summary>
        public static DBProvider GetDBProvider(this IDbConnection connection)
        {
            var prov = DBProvider.Any;
            if (connection == null) throw new ArgumentNullException("connection Object is empty");
            var conType = connection.GetType().Name;
            // Every engine check and every EscapeName call passes through here, so the registry
            // must be set up before any of them are used.
            if (DBProviderTypeRegistry.Assocs == null) throw new Exception("DBProviderTypeRegistry not initialized");

            var assoc = DBProviderTypeRegistry.Assocs.FirstOrDefault(i => i.FullQualifiedTypeName.EndsWith("." + conType));
            if (assoc != null)
            {
                prov = assoc.Provider;
            }else { 
                if ( String.Compare(conType, "OleDbConnection", true) == 0) //Could be MS SQLServer or Access
                {
                    if (connection.ConnectionString.ToLower().Contains("Provider=Jet.".ToLower()))
                    {
                        prov = DBProvider.Access;
                    }
                }
            }
            return prov;
        }

        /// <summary>
        /// SQL Server only; other engines throw. The query lists unique indexes and key constraints
        /// on user tables and views. The FOR XML PATH('') subquery joins column names, each
        /// followed by a comma. substring then drops the last comma, and Split breaks the text
        /// apart. For example, Id,Code, becomes Id,Code and then {"Id","Code"}.
        /// </summary>
        public static List<DBIndex> GetDatabaseIndexes(this IDbConnection connection, string tableName = null)
        {
            var indexes = new List<DBIndex>();
            if (connection.IsMSSQLServer())
            {
                var sql = @"select schema_name(t.schema_id) + '.' + t.[name] as table_view, 
                    case when t.[type] = 'U' then 'Table'
                        when t.[type] = 'V' then 'View'
                        end as [object_type],
                    case when c.[type] = 'PK' then 'Primary key'
                        when c.[type] = 'UQ' then 'Unique constraint'
                        when i.[type] = 1 then 'Unique clustered index'
                        when i.type = 2 then 'Unique index'
                        end as constraint_type, 
                    c.[name] as constraint_name,
                    substring(column_names, 1, len(column_names)-1) as [columns],
                    i.[name] as index_name,
                    case when i.[type] = 1 then 'Clustered index'
                        when i.type = 2 then 'Index'
                        end as index_type
                from sys.objects t
                    left outer join sys.indexes i
                        on t.object_id = i.object_id
                    left outer join sys.key_constraints c
                        on i.object_id = c.parent_object_id 
                        and i.index_id = c.unique_index_id
                   cross apply (select col.[name] + ','
                                    from sys.index_columns ic
                                        inner join sys.columns col
                                            on ic.object_id = col.object_id
                                            and ic.column_id = col.column_id
                                    where ic.object_id = t.object_id
                                        and ic.index_id = i.index_id
                                            order by col.column_id
                                            for xml path ('') ) D (column_names)
                                where is_unique = 1";

                // A name containing a dot is compared with schema.table. A bare name matches that
                // table in any schema. The filter is appended here, before the ORDER BY added
                // below, so that the query stays valid.
                if (!string.IsNullOrEmpty(tableName))
                {
                    if (tableName.Contains("."))
                        sql += " And (schema_name(t.schema_id) + '.' + t.[name]) = '" + QuoteLiteral(tableName) + "'";
                    else 
                        sql += " And t.[name] = '" + QuoteLiteral(tableName) + "'";
                }

                // is_ms_shipped excludes objects that ship with SQL Server itself.
                sql += "\r\nand t.is_ms_shipped <> 1\r\norder by schema_name(t.schema_id) + '.' + t.[name]";

                var table = GetDataTable(connection, sql, false);
                foreach (DataRow row in table.Rows)
                {
                    DBIndex ind = new DBIndex();
                    ind.TableView = Convert.ToString(row["table_view"]);
                    ind.IndexName = Convert.ToString(row["index_name"]);
                    ind.Columns = Convert.ToString(row["columns"]).Split(new[] { ',' });
                    ind.IndexType = Convert.ToString(row["index_type"]);
                    ind.ConstraintType = Convert.ToString(row["constraint_type"]);
                    indexes.Add(ind);
                }
            }
            else
            {
                throw new ArgumentException("Unsupported database connection");
            }
            return indexes;
        }

        /// <summary>
        /// SQLBuilder supplies the query for each provider. A null or empty query means the engine
        /// is unsupported, and the method throws. The first column of every row is collected and
        /// sorted with the default string comparison.
        /// </summary>
        public static List<string> GetSequenceNames(this IDbConnection conn)
        {
            var ret = new List<string>();
            DataTable dt = null;

            var prov = conn.GetDBProvider();

            var sql = SQLBuilder.GetSequencesSQL(prov);

            if (!string.IsNullOrEmpty(sql))
                dt = GetDataTable(conn, sql, false);

            if (dt == null) //Sql does not exist or not supported 
                throw new Exception("Cannot list sequences for the current db system");

            foreach (DataRow row in dt.Rows)
                ret.Add(Convert.ToString(row[0]));

            ret.Sort();
            return ret;
        }

        /// <summary>
        /// By default this lists base tables from INFORMATION_SCHEMA across all schemas, giving
        /// names without a schema. On MySQL it lists the tables of schemaOrDbName; a null value
        /// there becomes an empty literal, so no schema matches. On Oracle, userTables picks the
        /// current user's tables. Otherwise all_tables is read, giving names as OWNER.TABLE when no
        /// schema is named, or bare names filtered by the upper-cased owner. On other engines
        /// userTables has no effect.
        /// </summary>
        public static List<string> GetTableNames(this IDbConnection connection, bool userTables = true, string schemaOrDbName = null)
        {
            var tables = new List<string>();
            var sql = @"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";

            var prov = connection.GetDBProvider();

            if (prov == DBProvider.MySql)
            {
                sql = "SELECT table_name FROM information_schema.tables\r\n"+
                    "WHERE table_schema = '"+QuoteLiteral(schemaOrDbName)+"'";
            }
            else if (prov == DBProvider.Oracle || prov == DBProvider.ODP || prov == DBProvider.ODPManaged)
            {
                if (!userTables) {
                    var schemaConcat = string.IsNullOrEmpty(schemaOrDbName) ? "concat(concat(owner, '.'), table_name)" : "table_name";
                    sql = "SELECT " + schemaConcat + " As table_name FROM all_tables";
                    if (!string.IsNullOrEmpty(schemaOrDbName))
                    {
                        sql += " WHERE owner = '" + QuoteLiteral(schemaOrDbName.ToUpper()) + "'";
                    }
                }
                else 
                    sql = "SELECT table_name FROM user_tables";
            }

            var table = GetDataTable(connection, sql, false);

            foreach (DataRow row in table.Rows)
            {
                // DataTable column lookup falls back to a case-insensitive match, so both the
                // table_name and TABLE_NAME aliases are found.
                var name = row["TABLE_NAME"] as string;
                if (!string.IsNullOrEmpty(name))
                {
                    tables.Add(name);
                }
            }

            return tables;
        }

        /// <summary>
        /// An engine that is not recognised gets an empty list rather than an exception. On Oracle
        /// the names are users from dba_users, which stand in for schemas. NULL names are skipped.
        /// </summary>
        public static List<string> GetDatabaseNames(this IDbConnection connection)
        {
            var databases = new List<string>();
            string sql = null;
            if (connection.IsMSSQLServer())
            {
                sql = "SELECT name FROM sys.databases ORDER BY name";
            }
            else if (connection.IsMySQLServer())
            {
                sql = "SHOW DATABASES";
            }
            else if (connection.IsORACLE())
            {
                sql = "select username as schema_name from sys.dba_users order by username";
            }
            if (!string.IsNullOrEmpty(sql))
            {
                var table = GetDataTable(connection, sql, false);
                foreach (DataRow row in table.Rows)
                {
                    if (!Convert.IsDBNull(row[0]))
                    {
                        databases.Add(Convert.ToString(row[0]));
                    }
                }
            }

            return databases;
        }

        /// <summary>
        /// One entry per database: either dbName alone, or every name from GetDatabaseNames. On SQL
        /// Server, ChangeDatabase switches the connection's current database for each entry, so
        /// afterwards the connection is left on the last one. On MySQL the entries come back with
        /// no files.
        /// </summary>
        public static SQLDatabaseInfo[] GetDatabaseInfos(this IDbConnection connection, string dbName = null)
        {
            List<string> databases = new List<string>();
            List<SQLDatabaseInfo> dbInfos = new List<SQLDatabaseInfo>();
            if (!string.IsNullOrEmpty(dbName))
            {
                databases.Add(dbName);
            }
            else
            {
                databases = GetDatabaseNames(connection);
            }

            foreach (var db in databases)
            {
                var inf = new SQLDatabaseInfo();
                inf.Name = db;
                string sql = null;
                if (connection.IsMSSQLServer())
                {
                    connection.ChangeDatabase(db);
                    // size is counted in 8 KB pages, so dividing by 128 gives megabytes. For
                    // example, 1280 pages is 10.0 MB. Types 0 and 1 are the data and log files.
                    sql = @"SELECT DB_NAME() AS DbName, 
                        name AS Name, 
                        type_desc As Type,
                        size/128.0 AS CurrentSizeInMB,  
                        size/128.0 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128.0 AS FreeSpaceInMB,
	                    growth As CurrentGrowthInMB,
	                    max_size As MaxSizeInMB,
	                    physical_name As Path
                        FROM sys.database_files
                        WHERE type IN (0,1);";

                }
                else if (connection.IsMySQLServer())
                {
                    //We can do nothing if its MySql
                }
                else if (connection.IsORACLE())
                {
                    // Byte counts are divided by 1048576, the number of bytes in one megabyte.
                    sql = "SELECT FILE_NAME As Path, TABLESPACE_NAME As Name,  " +  
                        "USER_BYTES / 1048576.0 As CurrentSizeInMB,  " +
                           "MAXBYTES / 1048576.0 As MaxSizeInMB FROM  " +
                           "DBA_DATA_FILES";
                }

                if (!string.IsNullOrEmpty(sql))
                {
                    var tab = GetDataTable(connection, sql, false);
                    foreach (DataRow row in tab.Rows)
                    {
                        inf.DatabaseFiles.Add(DatabaseFile.FromDataRow(row));
                    }
                }
                dbInfos.Add(inf);
            }

            return dbInfos.ToArray();
        }

        /// <summary>
        /// Returns null if the engine is not recognised or the query returns no row. SHOW VARIABLES
        /// returns Variable_name and Value columns, which is why fieldName switches to Value for
        /// MySQL. The edition is appended only when an Edition column exists, which is true only of
        /// the SQL Server query.
        /// </summary>
        public static string GetDatabaseServerVersion(this IDbConnection connection, bool includeEdition = false)
        {
            string version = null;
            string prod = null;
            string fieldName = "Version";
            if (connection.IsMSSQLServer())
            {
                version = "SELECT SERVERPROPERTY('productversion') As Version, SERVERPROPERTY ('edition') As Edition";
            }
            else if (connection.IsMySQLServer())
            {
                version = "SHOW VARIABLES LIKE 'version'";
                fieldName = "Value";
            }
            else if (connection.IsORACLE())
            {
                version = "SELECT version_full As Version FROM v$instance";
            }
            if (!string.IsNullOrEmpty(version))
            {
                var dt = GetDataTable(connection, version, false);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        var r = dt.Rows[0];
                        prod = Convert.ToString(r[fieldName]);
                        if (includeEdition)
                        {
                            if (dt.Columns.Contains("Edition"))
                            {
                                prod += " " + Convert.ToString(r["Edition"]);
                            }
                        }
                    }
                }
            }
            return prod;
        }

        /// <summary>
        /// SQL Server only; other engines throw. Each enum value maps to a SERVERPROPERTY name. A
        /// value with no mapping, or a property that returns NULL, gives a null path, because only
        /// a string result is taken.
        /// </summary>
        public static string GetSystemDirectory(this IDbConnection connection, SystemDirectory sd)
        {
            string path = null;
            if (connection.IsMSSQLServer())
            {
                string sysDir = null;
                switch (sd)
                {
                    case SystemDirectory.Backup:
                        sysDir = "InstanceDefaultBackupPath";
                        break;
                    case SystemDirectory.Databases:
                        sysDir = "InstanceDefaultDataPath";
                        break;
                    case SystemDirectory.Log:
                        sysDir = "InstanceDefaultLogPath";
                        break;
                }
                if (!string.IsNullOrEmpty(sysDir))
                {
                    var sql = "SELECT SERVERPROPERTY ('" + sysDir + "')";
                    var res = ExecuteScalar(connection, sql);
                    if (res is string) path = (string)res;
                }
            }
            else
            {
                throw new ArgumentException("Unsupported database system for this operation");
            }
            return path;
        }




        public static bool IsMSSQLServer(this IDbConnection connection)
        {
            var db = connection.GetDBProvider();
            if (db == DBProvider.MSSqlServer) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsMySQLServer(this IDbConnection connection)
        {
            var db = connection.GetDBProvider();
            if (db == DBProvider.MySql)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// All three Oracle provider kinds count as Oracle here and everywhere else these checks
        /// are used.
        /// </summary>
        public static bool IsORACLE(this IDbConnection connection)
        {
            var db = connection.GetDBProvider();
            if (db == DBProvider.Oracle || db == DBProvider.ODP || db == DBProvider.ODPManaged)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsPostgres(this IDbConnection connection)
        {
            var db = connection.GetDBProvider();
            if (db == DBProvider.Postgres)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Merges rows from several tables on the key fields in fieldNames. A source row whose key
        /// values match a row already merged overwrites that row's columns; otherwise it is added
        /// as a new row. The result's columns are the union of all source columns in the order
        /// first seen. For example, Id=1,Name=A from one table and Id=1,Price=5 from another become
        /// one row: Id=1,Name=A,Price=5. Every source table must contain every key field, or
        /// row[fieldName] throws.
        /// </summary>
        public static DataTable MergeDataTables(this DataTable[] tables, string[] fieldNames)
        {
            DataTable tab = new DataTable();
            List<string> filterList = new List<string>();
            int itr = 0;

            int totalRow = 0;
            foreach (var t in tables)
            {
                totalRow += t.Rows.Count;
                var cols = new List<DataColumn>();
                foreach (var f in fieldNames)
                {
                    if (t.Columns.Contains(f))
                    {
                        cols.Add(t.Columns[f]);
                    }
                }

                try
                {
                    // Setting PrimaryKey fails when key values repeat or are null, and that
                    // failure is ignored. Either way, the key is left set on the caller's own
                    // tables.
                    t.PrimaryKey = cols.ToArray();
                }
                catch (Exception) { }
            }


            foreach (var sourceTable in tables)
            {
                foreach (DataRow row in sourceTable.Rows)
                {
                    filterList.Clear();
                    foreach (var fieldName in fieldNames)
                    {
                        var val = row[fieldName];
                        if (!Convert.IsDBNull(val))
                        {
                            // Each non-null key becomes a quoted comparison such as Id = '1'.
                            // DataTable.Select converts the quoted text when it compares it with
                            // the column's type.
                            filterList.Add(fieldName + " = '" + (val != null ? QuoteLiteral(val.ToString()) : null) + "'");
                        }
                    }
                    //Build dest table
                    foreach (DataColumn col in sourceTable.Columns)
                    {
                        if (!tab.Columns.Contains(col.ColumnName))
                        {
                            tab.Columns.Add(col.ColumnName, col.DataType);
                        }
                    }

                    var rows = tab.Select(string.Join(" AND ", filterList.ToArray()));
                    DataRow newRow = (rows != null && rows.Length > 0) ? rows[0] : null;

                    if (newRow == null)
                    {
                        newRow = tab.NewRow();
                        tab.Rows.Add(newRow);
                    }
                    foreach (DataColumn col in sourceTable.Columns)
                    {
                        newRow[col.ColumnName] = row[col.ColumnName];
                    }
                    if (itr++ > totalRow) throw new System.NotFiniteNumberException("Infinite loop detected");
                }
            }
            return tab;
        }

        /// <summary>
        /// DB_ID returns NULL for a missing database, and the MySQL query returns no row. Both give
        /// false. Engines with no query also return false without contacting the server.
        /// </summary>
        public static bool TestDatabase(this IDbConnection connection, string dbName)
        {
            bool ret = false;

            string sql = null;
            if (connection.IsMSSQLServer())
            {
                sql = "SELECT DB_ID('" + QuoteLiteral(dbName) + "')";
            }
            else if (connection.IsMySQLServer())
            {
                sql = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = '" + QuoteLiteral(dbName) + "'";
            }
            else if (connection.IsORACLE())
            {
                sql = "";
            }
            if (!string.IsNullOrEmpty(sql))
            {
                var val = ExecuteScalar(connection, sql);
                if (val != null && !Convert.IsDBNull(val)) ret = true;
            }

            return ret;
        }

        /// <summary>
        /// The name is matched exactly as written, quoted as a literal rather than as an
        /// identifier. Oracle searches only the current user's tables; other engines search all
        /// schemas. The is string test turns both null and DBNull into false.
        /// </summary>
        public static bool TestTable(this IDbConnection conn, string tableName)
        {
            bool exist = false;
            if (conn.IsORACLE())
            {
                var sql = "SELECT TABLE_NAME FROM user_tables WHERE TABLE_NAME='" + QuoteLiteral(tableName) + "'";
                var tblName = ExecuteScalar(conn, sql);
                if (tblName is string) exist = true;
            }
            else
            {
                var sql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='" + QuoteLiteral(tableName) + "'";
                var tblName = ExecuteScalar(conn, sql);
                if (tblName is string) exist = true;
            }
            return exist;
        }

        /// <summary>
        /// Unlike the other checks, this one binds its values as parameters, using the : prefix for
        /// Oracle and @ otherwise. The pairs are added in the same order as the placeholders
        /// appear, which matters for providers that bind by position, as ODP.NET does by default.
        /// </summary>
        public static bool TestColumn(this IDbConnection conn, string columnName, string tableName)
        {
            bool exist = false;
            using (var cmd = conn.CreateCommand())
            {
                var prefix = "@";
                if (conn.IsORACLE())
                {
                    prefix = ":";
                    cmd.CommandText = "SELECT COLUMN_NAME FROM user_tab_columns WHERE TABLE_NAME = :tableName AND COLUMN_NAME = :columnName";
                }
                else
                {
                    cmd.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName AND COLUMN_NAME = @columnName";
                }
                foreach (var param in new[] { new[] { "tableName", tableName }, new[] { "columnName", columnName } })
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = prefix + param[0];
                    p.Value = param[1];
                    cmd.Parameters.Add(p);
                }
                if (cmd.ExecuteScalar() is string) exist = true;
            }
            return exist;
        }

        /// <summary>
        /// Oracle only. Upper-casing both sides makes the match ignore case. tableName holds the
        /// tablespace name being looked up.
        /// </summary>
        public static bool TestTableSpace(this IDbConnection conn, string tableName)
        {
            bool exist = false;
            if (conn.IsORACLE())
            {
                var sql = "SELECT tablespace_name FROM dba_tablespaces WHERE UPPER(tablespace_name)=UPPER('" + QuoteLiteral(tableName) + "')";
                var tblName = ExecuteScalar(conn, sql);
                if (tblName is string) exist = true;
            }
            else
            {
                throw new NotSupportedException("NOt oracle");
            }
            return exist;
        }

        /// <summary>
        /// Checks Postgres roles, MySQL user rows of any host, or SQL Server server principals. Any
        /// other engine returns false without running a query. A user exists when the query returns
        /// at least one row.
        /// </summary>
        public static bool TestUser(this IDbConnection conn, string dbUserName)
        {
            string sql = null;
            bool exists = false;
            if (conn.IsPostgres())
            {
                sql = "select * from pg_roles where rolname='" + QuoteLiteral(dbUserName) + "'";
            } 
            else if (conn.IsMySQLServer())
            {
                sql = "SELECT user FROM mysql.user WHERE user = '" + QuoteLiteral(dbUserName) + "'";
            }
            else if (conn.IsMSSQLServer())
            {
                sql = "SELECT name FROM sys.server_principals WHERE name = '" + QuoteLiteral(dbUserName) + "'";
            }
            if (!string.IsNullOrEmpty(sql))
            {
                var res = GetDataRow(conn, sql);
                if (res != null) exists = true;
            }
            return exists;
        }

        /// <summary>
        /// Releases what GetDataTable stored when keep was true. A failure in one Dispose is
        /// ignored, so every entry still gets disposed. Clearing the properties afterwards means
        /// Update can no longer be used on this table.
        /// </summary>
        public static void Close(this DataTable table)
        {
            //Disposes any the command objects inside the datatable extended property
            foreach (DictionaryEntry entry in table.ExtendedProperties)
            {
                if (entry.Value is IDisposable)
                {
                    try
                    {
                        ((IDisposable)entry.Value).Dispose();
                    }
                    catch { }
                }
            }
            table.ExtendedProperties.Clear();
        }

        /// <summary>
        /// The command is handed to the command overload, which disposes it unless keep is true.
        /// </summary>
        public static DataTable GetDataTable(this IDbConnection connection, string sql, bool keep = false)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            return GetDataTable(cmd, keep);
        }

        /// <summary>
        /// Returns the first row, or null when the query returns none. The row stays attached to
        /// the table it was filled into.
        /// </summary>
        public static DataRow GetDataRow(this IDbConnection connection, string sql)
        {
            DataRow row = null;
            var table = GetDataTable(connection, sql, false);
            if (table.Rows.Count > 0) row = table.Rows[0];
            return row;
        }

        public static DataSet GetDataSet(this IDbConnection connection, string[] sqlList, bool keep = false)
        {
            DataSet set = new DataSet();
            if (sqlList != null)
            {
                foreach (var sql in sqlList)
                {
                    var table = connection.GetDataTable(sql, keep);
                    // Detached from its own DataSet and named as an adapter names result sets.
                    table.DataSet.Tables.Remove(table);
                    // A DataTable can belong to only one DataSet, so Add would throw without the
                    // removal above. The first table is named Table, the second Table1, the third
                    // Table2, and so on.
                    table.TableName = set.Tables.Count == 0 ? "Table" : "Table" + set.Tables.Count;
                    set.Tables.Add(table);
                }
            }
            return set;
        }

        /// <summary>
        /// Derives the adapter type from the connection type by naming convention in the same
        /// assembly and namespace, so SqlConnection leads to SqlDataAdapter. If no such type
        /// exists, Activator.CreateInstance receives null and throws.
        /// </summary>
        public static IDataAdapter GetDataAdapter(this IDbConnection connection, IDbCommand cmd = null)
        {
            var adTypeName = connection.GetType().Name.Replace("Connection", "DataAdapter");
            var adType = connection.GetType().Assembly.GetType(connection.GetType().Namespace + "." + adTypeName);
            IDataAdapter da = null;
            if (cmd != null)
                da = Activator.CreateInstance(adType, cmd) as IDataAdapter;
            else
                da = Activator.CreateInstance(adType) as IDataAdapter;

            return da;
        }

        /// <summary>
        /// Uses the same convention on the command type: SqlCommand leads to SqlDataAdapter and
        /// SqlCommandBuilder. Fill opens a closed connection and closes it again afterwards. Only
        /// the first result set is returned. A statement with no result set leaves the DataSet
        /// empty, and Tables[0] throws.
        /// </summary>
        public static DataTable GetDataTable(this IDbCommand cmd, bool keep = false)
        {
            var adTypeName = cmd.GetType().Name.Replace("Command", "DataAdapter");
            var bldTypeName = cmd.GetType().Name.Replace("Command", "CommandBuilder");
            var adType = cmd.GetType().Assembly.GetType(cmd.GetType().Namespace + "." + adTypeName);
            var bldType = cmd.GetType().Assembly.GetType(cmd.GetType().Namespace + "." + bldTypeName);
            if (adType == null) throw new Exception("Cannot find db data adapter type " + adTypeName);
            IDataAdapter da = Activator.CreateInstance(adType, cmd) as IDataAdapter;
            DataSet set = new DataSet();
            da.Fill(set);
            var tab = set.Tables[0];
            // The kept adapter, command and builder are what Update needs later. The builder,
            // created over the adapter, generates the insert, update and delete commands. They
            // stay alive until Close disposes them.
            if (keep)
            {
                tab.ExtendedProperties["DataAdapter"] = da;
                tab.ExtendedProperties["Command"] = cmd;
                if (bldType != null)
                {
                    tab.ExtendedProperties["CommandBuilder"] = Activator.CreateInstance(bldType, da);
                }
            }
            else
            {
                if (da is IDisposable) ((IDisposable)da).Dispose();
                cmd.Dispose();
            }
            return tab;
        }

        public static DataTable GetDataTableSchema(this IDbConnection connection, string tableName)
        {
            var tableArr = GetDataTableSchema(connection, new[] { tableName });
            if (tableArr != null && tableArr.Length > 0) return tableArr[0];
            return null;
        }

        /// <summary>
        /// Names that start with SELECT and a space, in any case, are run as written. Other names
        /// become SELECT * FROM with the name escaped. FillSchema with SchemaType.Source brings
        /// back columns, types and keys but no rows. Schemas from table names are renamed to the
        /// name given, while schemas from queries keep the adapter's default name. A name that
        /// yields no schema is skipped, so the result can be shorter than tableNames. For example,
        /// {"Orders", "select Id from Items"} gives tables named Orders and Table.
        /// </summary>
        public static DataTable[] GetDataTableSchema(this IDbConnection connection, string[] tableNames)
        {
            if (tableNames == null || tableNames.Length == 0) throw new System.ArgumentException("TableNames array is empty or null");

            DataTable[] ret = null;
            IDataAdapter da = connection.GetDataAdapter(null);
            try
            {
                if (da is IDbDataAdapter)
                {
                    var dda = da as IDbDataAdapter;
                    var tables = new List<DataTable>();
                    foreach (var tn in tableNames)
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            var dset = new DataSet();
                            var isQuery = false;
                            if (!tn.ToUpper().StartsWith("SELECT ")) cmd.CommandText = "SELECT * FROM " + connection.EscapeName(tn);
                            else
                            {
                                cmd.CommandText = tn;
                                isQuery = true;
                            }
                            dda.SelectCommand = cmd;
                            var arr = da.FillSchema(dset, SchemaType.Source);
                            if (arr.Length > 0)
                            {
                                if (!isQuery ) arr[0].TableName = tn;
                                tables.Add(arr[0]);
                            }
                        }
                    }
                    ret = tables.ToArray();
                }
                else
                {
                    var dset = new DataSet();
                    foreach (var tn in tableNames)
                    {
                        dset.Tables.Add(tn);
                    }
                    ret = da.FillSchema(dset, SchemaType.Source);
                }
            }
            finally
            {
                // The adapter is disposed even when FillSchema throws.
                if (da is IDisposable) ((IDisposable)da).Dispose();
            }
            return ret;
        }

        /// <summary>
        /// Reads only the first column, converting each value with Convert.ChangeType.
        /// </summary>
        public static List<T> GetValues<T>(this DataTable table)
        {
            List<T> values = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                values.Add((T)Convert.ChangeType(row[0], typeof(T)));
            }
            return values;
        }

        /// <summary>
        /// Works only on a table filled with keep set to true. IDataAdapter declares Update only
        /// for a DataSet, so the adapter's Update(DataTable) overload is found by reflection. The
        /// row changes are sent through the builder's generated commands. When close is true, the
        /// stored objects are disposed afterwards.
        /// </summary>
        public static void Update(this DataTable table, bool close = false)
        {
            var da = table.ExtendedProperties["DataAdapter"] as IDbDataAdapter;
            if (da == null) throw new System.ArgumentException("DataTable extended property DataAdapter is not of type IDbDataAdapter");
            MethodInfo mi = da.GetType().GetMethod("Update", new Type[] { typeof(DataTable) });
            if (mi == null) throw new System.ArgumentException("Update(DataTable) method not found on IDbDataAdapter");
            mi.Invoke(da, new object[] { table });
            if (close) table.Close();
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a '...' literal, so O'Brien becomes
        /// O''Brien. The caller supplies the surrounding quotes. A null value stays null, and
        /// string concatenation then renders it as nothing.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Accepts either a quoted name of three or more characters with no inner double quote or
        /// NUL, or an unquoted name that starts with a letter and continues with letters, digits,
        /// _, $ or #. For example, SCOTT and "My User" pass, while 1USER and a name containing a
        /// space fail.
        /// </summary>
        private static bool IsOracleIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // A bare pair of quotes is only two characters long, so it falls through to the
            // first-letter test and fails there. IndexOf starts at position 1 and searches
            // Length-2 characters, covering only the characters between the outer quotes.
            if (name.Length > 2 && name[0] == '"' && name[name.Length - 1] == '"')
                return name.IndexOf('"', 1, name.Length - 2) < 0 && name.IndexOf('\0') < 0;
            if (!char.IsLetter(name[0])) return false;
            return name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#');
        }
    }
}
