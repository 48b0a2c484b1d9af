using System;
using System.IO;
using System.Linq;
using CYMEVEL.Data.Common;
using StandIns.Access;
using StandIns.Oracle;
using StandIns.SqlServer;
using Xunit;
using static Data.Common.Tests.Engines;

namespace Data.Common.Tests
{
    public class StandInTests
    {
        [Fact]
        public void DetectsSqlServerOracleAndAccess()
        {
            Assert.True(StandIn<SqlConnection>().IsMSSQLServer());
            var oracle = StandIn<OracleConnection>();
            Assert.Equal(DBProvider.ODPManaged, oracle.GetDBProvider());
            Assert.True(oracle.IsORACLE());
            // The Access connection is never opened; only its connection string is read, and the
            // Jet provider is what marks it as Access.
            var access = new OleDbConnection { ConnectionString = "Provider=Jet.OLEDB.4.0;Data Source=a.mdb" };
            Assert.Equal(DBProvider.Access, access.GetDBProvider());
            // The same OleDb type naming SQLOLEDB gives Any, so the type alone does not decide.
            access.ConnectionString = "Provider=SQLOLEDB;Data Source=server";
            Assert.Equal(DBProvider.Any, access.GetDBProvider());
        }

        [Fact]
        public void QuotesForSqlServerAccessAndOracle()
        {
            var sql = StandIn<SqlConnection>();
            // SQL Server brackets a name and doubles an inner ], so a]b gives [a]]b].
            Assert.Equal("[a]]b]", sql.EscapeName("a]b"));
            Assert.Equal("[a]", new OleDbConnection { ConnectionString = "Provider=Jet.OLEDB.4.0" }.EscapeName("a"));
            // Oracle uses double quotes and doubles an inner one.
            Assert.Equal("\"a\"\"b\"", StandIn<OracleConnection>().GetFullTableName("a\"b"));
            // Outside MySQL the backslash is left alone, unlike on MariaDB in QuotesForTheEngine.
            Assert.Equal("'a\\b'", sql.EscapeString("a\\b"));
            // SQL Server dates go through CONVERT style 120: year first, down to the second.
            Assert.Equal("CONVERT(datetime, '2024-01-31 13:05:00', 120)", sql.EscapeDate(new DateTime(2024, 1, 31, 13, 5, 0)));
        }

        [Fact]
        public void ListsColumnsAndIndexesOnSqlServer()
        {
            var c = StandIn<SqlConnection>();
            // Any statement containing information_schema.COLUMNS gets this table, so the names
            // come straight back and the test then checks the filter that was built.
            c.Answer("information_schema.COLUMNS", Rows("name", "dbo.Orders.Id", "dbo.Orders.CustomerId"));
            var names = c.GetColumnNames(new[] { "Id" }, "Orders", new[] { "int", "bigint" });
            Assert.Equal(new[] { "dbo.Orders.Id", "dbo.Orders.CustomerId" }, names);
            // The three criteria are joined with OR: the table name, the types quoted and joined
            // as JoinSqlArray does, and the fragment Id inside the LIKE pattern '%Id%'.
            Assert.EndsWith(" WHERE (TABLE_NAME = 'Orders' OR DATA_TYPE IN ('int', 'bigint') OR COLUMN_NAME LIKE '%Id%')", c.Statements.Single());

            // The columns cell holds the comma list "Id,Code", which becomes the two-element
            // Columns array.
            c.Answer("sys.key_constraints", Rows("table_view,object_type,constraint_type,constraint_name,columns,index_name,index_type",
                "dbo.Orders", "Table", "Primary key", "PK_Orders", "Id,Code", "PK_Orders", "Clustered index"));
            var index = c.GetDatabaseIndexes("dbo.Orders").Single();
            Assert.Equal(new[] { "Id", "Code" }, index.Columns);
            Assert.Equal(("dbo.Orders", "PK_Orders", "Clustered index", "Primary key"), (index.TableView, index.IndexName, index.IndexType, index.ConstraintType));
            // The filter compares schema-qualified names, so the table is given as dbo.Orders.
            Assert.Contains("And (schema_name(t.schema_id) + '.' + t.[name]) = 'dbo.Orders'", c.Statements.Last());
        }

        [Fact]
        public void ListsTablesOnOracleManaged()
        {
            var c = StandIn<OracleConnection>();
            // Answer pieces match as substrings ignoring case, so user_tables catches the one
            // query sent.
            c.Answer("user_tables", Rows("TABLE_NAME", "ORDERS"));
            Assert.Equal(new[] { "ORDERS" }, c.GetTableNames());
            Assert.Equal("SELECT table_name FROM user_tables", c.Statements.Single());
        }

        [Fact]
        public void ReadsServerInformationOnSqlServer()
        {
            var c = StandIn<SqlConnection>();
            // Each answer is keyed by text that its query contains: database names, file details,
            // the version and the log folder.
            c.Answer("sys.databases", Rows("name", "master", "sales"));
            // The file row covers the conversions: 10.0m becomes 10.0, DBNull becomes null and -1
            // as MaxSizeInMB becomes -1.0.
            c.Answer("sys.database_files", Rows("DbName,Name,Type,CurrentSizeInMB,FreeSpaceInMB,CurrentGrowthInMB,MaxSizeInMB,Path",
                "sales", "sales_data", "ROWS", 10.0m, DBNull.Value, 8, -1, "/data/sales.mdf"));
            c.Answer("productversion", Rows("Version,Edition", "16.0.1000.6", "Developer Edition"));
            c.Answer("InstanceDefaultLogPath", Rows("path", "/var/log/mssql"));

            var infos = c.GetDatabaseInfos();
            Assert.Equal(new[] { "master", "sales" }, infos.Select(i => i.Name));
            var file = infos[1].DatabaseFiles.Single();
            Assert.Equal(("sales_data", "ROWS", 10.0, (double?)null, -1.0, "/data/sales.mdf"),
                (file.Name, file.Type, file.CurrentSizeInMB.Value, file.FreeSpaceInMB, file.MaxSizeInMB.Value, file.Path));
            // GetDatabaseInfos called ChangeDatabase, leaving the connection on sales, the last
            // database listed.
            Assert.Equal("sales", c.Database);

            Assert.Equal("16.0.1000.6", c.GetDatabaseServerVersion());
            // With true the edition is appended after a space.
            Assert.Equal("16.0.1000.6 Developer Edition", c.GetDatabaseServerVersion(true));
            Assert.Equal("/var/log/mssql", c.GetSystemDirectory(SystemDirectory.Log));
            Assert.Null(c.GetSystemDirectory(SystemDirectory.Backup));
            // Oracle has no system directories here: an ArgumentException, not null.
            Assert.Throws<ArgumentException>(() => StandIn<OracleConnection>().GetSystemDirectory(SystemDirectory.Log));
        }

        [Fact]
        public void DropsADatabaseInSingleUserModeOnSqlServer()
        {
            var c = StandIn<SqlConnection>();
            c.DropDatabase("sales");
            // Single-user mode with ROLLBACK IMMEDIATE ends other sessions' open work first, so
            // DROP DATABASE is not blocked.
            Assert.Equal(new[] { "ALTER DATABASE [sales] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", "DROP DATABASE [sales]" }, c.Statements);
        }

        [Fact]
        public void BacksUpDatabasesOnSqlServer()
        {
            var folder = Path.Combine(Path.GetTempPath(), NewName("backup"));
            var c = StandIn<SqlConnection>();
            c.Answer("sys.databases", Rows("name", "master", "tempdb", "sales"));
            c.Answer("InstanceDefaultBackupPath", Rows("path", folder));
            // Without arguments, each listed database except tempdb is backed up to the server's
            // default backup folder, one .bak file named after it.
            c.BackupDatabases();
            Assert.Equal(new[]
            {
                "BACKUP DATABASE [master] TO DISK = '" + Path.Combine(folder, "master.bak") + "'",
                "BACKUP DATABASE [sales] TO DISK = '" + Path.Combine(folder, "sales.bak") + "'",
            }, c.Statements.Where(i => i.StartsWith("BACKUP")));

            c.Statements.Clear();
            // This call, with a list, a folder and two true flags, creates a sales subfolder and
            // takes a log backup into it, named with a 14-digit stamp.
            c.BackupDatabases(new[] { "sales" }, folder, true, null, true);
            Assert.True(Directory.Exists(Path.Combine(folder, "sales")));
            Assert.Matches(@"^BACKUP LOG \[sales\] TO DISK = '.*/sales/sales_\d{14}\.trn'$", c.Statements.Single());
            Directory.Delete(folder, true);

            // This part needs the live PostgreSQL server: backups are for SQL Server only, and
            // other engines get ArgumentException.
            using var pg = Connect("pg");
            Assert.Throws<ArgumentException>(() => pg.BackupDatabases());
        }

        [Fact]
        public void MakesOracleUsersAndTableSpaces()
        {
            var c = StandIn<OracleConnection>();
            // An Oracle admin takes two GRANT statements. The tablespace's data file is its name
            // plus _data.dbf, with the size in megabytes.
            c.MakeAdmin("APP_USER");
            c.MakeTableSpace("APP_DATA", 50);
            Assert.Equal(new[]
            {
                "GRANT create session TO APP_USER with admin option",
                "GRANT CONNECT, RESOURCE, DBA TO APP_USER",
                "CREATE TABLESPACE APP_DATA DATAFILE 'APP_DATA_data.dbf' SIZE 50M",
            }, c.Statements);
            c.Statements.Clear();
            // Names are checked before anything is sent: a hyphen or a leading digit is refused,
            // so Statements stays empty.
            Assert.Throws<ArgumentException>(() => c.MakeAdmin("APP-USER"));
            Assert.Throws<ArgumentException>(() => c.MakeTableSpace("1DATA"));
            Assert.Empty(c.Statements);

            c.Answer("dba_tablespaces", Rows("tablespace_name", "APP_DATA"));
            // app_data is found although the answer holds APP_DATA, so case does not matter.
            Assert.True(c.TestTableSpace("app_data"));
            var sql = StandIn<SqlConnection>();
            // On SQL Server all three Oracle-only calls throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => sql.MakeAdmin("APP_USER"));
            Assert.Throws<NotSupportedException>(() => sql.MakeTableSpace("APP_DATA"));
            Assert.Throws<NotSupportedException>(() => sql.TestTableSpace("APP_DATA"));
        }

        [Theory]
        [InlineData(IntermediateColumnMode.Old, new[]
        {
            "ALTER TABLE \"ORDERS\" RENAME COLUMN \"NAME\" TO \"NAME_OLD\"",
            "ALTER TABLE \"ORDERS\" ADD \"NAME\" NVARCHAR2(100)",
            "UPDATE",
            "ALTER TABLE \"ORDERS\" SET UNUSED (\"NAME_OLD\")",
            "ALTER TABLE \"ORDERS\" DROP UNUSED COLUMNS",
        })]
        [InlineData(IntermediateColumnMode.New, new[]
        {
            "ALTER TABLE \"ORDERS\" ADD \"NAME_NEW\" NVARCHAR2(100)",
            "UPDATE",
            "ALTER TABLE \"ORDERS\" RENAME COLUMN \"NAME\" TO \"NAME_OLD\"",
            "ALTER TABLE \"ORDERS\" RENAME COLUMN \"NAME_NEW\" TO \"NAME\"",
            "ALTER TABLE \"ORDERS\" SET UNUSED (\"NAME_OLD\")",
            "ALTER TABLE \"ORDERS\" DROP UNUSED COLUMNS",
        })]
        public void ConvertsAnOracleColumn(IntermediateColumnMode mode, string[] changes)
        {
            // ConvertColumn changes the type through a temporary column. Old mode renames the
            // column to NAME_OLD, then adds and fills a new NAME. New mode adds and fills
            // NAME_NEW, then swaps the names. Either way the old column is set unused and dropped,
            // and length 100 carries over to NVARCHAR2(100).
            var c = StandIn<OracleConnection>();
            // Only the ALL_TAB_COLUMNS lookup is answered; other queries, such as those on
            // user_tab_columns, find no matching piece.
            c.Answer("ALL_TAB_COLUMNS", Rows("OWNER,TABLE_NAME,COLUMN_NAME,DATA_TYPE,DATA_LENGTH,CHAR_LENGTH,DATA_PRECISION,DATA_SCALE",
                "APP", "ORDERS", "NAME", "VARCHAR2", 100, 100, DBNull.Value, DBNull.Value));
            MaintainanceUtils.ConvertColumn(c, "ORDERS", "name", "nvarchar2", mode);
            // Each ALTER is compared word for word, while any statement containing UPDATE counts
            // as the copy step and is checked only by its position.
            Assert.Equal(changes, c.Statements
                .Where(i => i.StartsWith("ALTER") || i.Contains("UPDATE"))
                .Select(i => i.StartsWith("ALTER") ? i : "UPDATE"));
            // Each temporary name was looked up before it was used.
            Assert.Equal(mode == IntermediateColumnMode.Old ? 1 : 2, c.Statements.Count(i => i.Contains("user_tab_columns")));
        }

        [Fact]
        public void ColumnConversionChecksItsColumnAndConnection()
        {
            var c = StandIn<OracleConnection>();
            // With no answer loaded, the column is not found, which is an ArgumentException.
            Assert.Throws<ArgumentException>(() => MaintainanceUtils.ConvertColumn(c, "ORDERS", "MISSING"));
            c.Answer("ALL_TAB_COLUMNS", Rows("OWNER,TABLE_NAME,COLUMN_NAME,DATA_TYPE,DATA_LENGTH,CHAR_LENGTH,DATA_PRECISION,DATA_SCALE",
                "APP", "ORDERS", "NAME", "NVARCHAR2", 200, 100, DBNull.Value, DBNull.Value));
            c.Statements.Clear();
            // The column is already NVARCHAR2 with character length 100, so only the lookup is
            // sent and nothing is changed.
            MaintainanceUtils.ConvertColumn(c, "ORDERS", "NAME");
            Assert.Single(c.Statements);

            // A number has no character length; its owner and table are given in lower case.
            c = StandIn<OracleConnection>();
            c.Answer("ALL_TAB_COLUMNS", Rows("OWNER,TABLE_NAME,COLUMN_NAME,DATA_TYPE,DATA_LENGTH,CHAR_LENGTH,DATA_PRECISION,DATA_SCALE",
                "APP", "ORDERS", "AMOUNT", "NUMBER", 22, 0, 10, 2));
            // The new column falls back to NVARCHAR2(2000), and app.orders becomes "APP"."ORDERS",
            // upper-cased and quoted part by part.
            MaintainanceUtils.ConvertColumn(c, "app.orders", "amount");
            Assert.Contains("ALTER TABLE \"APP\".\"ORDERS\" ADD \"AMOUNT\" NVARCHAR2(2000)", c.Statements);
            // Column conversion is Oracle only; a SQL Server connection gets
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => MaintainanceUtils.ConvertColumn(StandIn<SqlConnection>(), "ORDERS", "NAME"));
        }
    }
}
