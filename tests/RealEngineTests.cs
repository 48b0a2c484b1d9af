/*
 * xUnit tests against live PostgreSQL and MariaDB servers, run through the connection extension
 * methods. They cover engine detection, quoting, statements and transactions, reading and saving
 * tables, schemas, merging, catalog queries, copying tables and dropping databases. Most tests
 * create a TempTable after the connection, so the using declarations drop the table before the
 * connection closes. RegistryTests sits in its own collection, kept out of parallel runs, because
 * it empties the static registry that every other test relies on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using CYMEVEL.Data.Common;
using Npgsql;
using Xunit;
using static Data.Common.Tests.Engines;

namespace Data.Common.Tests
{
    public class RealEngineTests
    {
        [Theory]
        [InlineData("pg", DBProvider.Postgres)]
        [InlineData("mysql", DBProvider.MySql)]
        public void DetectsTheEngine(string engine, DBProvider expected)
        {
            using var c = Connect(engine);
            Assert.Equal(expected, c.GetDBProvider());
            Assert.Equal(expected == DBProvider.Postgres, c.IsPostgres());
            Assert.Equal(expected == DBProvider.MySql, c.IsMySQLServer());
            // Neither live engine may also be reported as SQL Server or Oracle.
            Assert.False(c.IsMSSQLServer() || c.IsORACLE());
        }

        [Theory]
        [InlineData("pg", "plain_name", "plain_name")]
        [InlineData("mysql", "odd`name", "`odd``name`")]
        public void QuotesForTheEngine(string engine, string name, string escaped)
        {
            using var c = Connect(engine);
            // The value holds a quote and a backslash. It comes back unchanged from SELECT only if
            // EscapeString suits the engine, which on MySQL means doubling the backslash too.
            var value = @"O'Brien \ co";
            Assert.Equal(value, c.ExecuteScalar("SELECT " + c.EscapeString(value)));
            // PostgreSQL leaves a plain name unquoted. MariaDB wraps it in backticks and doubles
            // an inner backtick, so odd`name gives `odd``name`, and GetFullTableName gives the
            // same text.
            Assert.Equal(escaped, c.EscapeName(name));
            Assert.Equal(escaped, c.GetFullTableName(name));
            // Both live engines get a day-month-year literal: 31 January 2024 gives '31-01-2024'.
            Assert.Equal("'31-01-2024'", c.EscapeDate(new DateTime(2024, 1, 31)));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void RunsStatements(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            using (var trans = c.BeginTransaction())
            {
                // The delete reports 1 row inside the transaction; Rollback then restores id 1
                // before the batch below.
                Assert.Equal(1, c.Execute("DELETE FROM " + t.Name + " WHERE id = 1", 30, trans));
                trans.Rollback();
            }
            var list = new[]
            {
                "INSERT INTO " + t.Name + " VALUES (3, 'c')",
                "INSERT INTO " + t.Name + " VALUES (1, 'duplicate')",
                "INSERT INTO " + t.Name + " VALUES (4, 'd')",
            };
            // The second statement repeats key 1, so the batch throws. A sum of 6 = 1 + 2 + 3
            // shows that row 3, sent before the failure, stays and row 4 is never inserted.
            Assert.ThrowsAny<DbException>(() => c.Execute(list));
            // Convert.ToInt64 evens out the type of SUM, which differs between the engines.
            Assert.Equal(6L, Convert.ToInt64(c.ExecuteScalar("SELECT SUM(id) FROM " + t.Name)));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void ReadsResults(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            var table = c.GetDataTable("SELECT id, name FROM " + t.Name + " ORDER BY id");
            Assert.Equal(new[] { "a", "b" }, table.Rows.Cast<DataRow>().Select(r => r["name"]));
            // GetDataRow returns the row the query yields, and null when it yields none.
            Assert.Equal("b", c.GetDataRow("SELECT name FROM " + t.Name + " WHERE id = 2")[0]);
            Assert.Null(c.GetDataRow("SELECT name FROM " + t.Name + " WHERE id = 3"));
            // GetValues<string> returns the values of the one-column copy in row order.
            Assert.Equal(new List<string> { "a", "b" }, table.DefaultView.ToTable(false, "name").GetValues<string>());

            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT name FROM " + t.Name;
            var set = new DataSet();
            // GetDataAdapter wraps a command whose text the caller has set; Fill puts both rows in
            // the set's first table.
            c.GetDataAdapter(cmd).Fill(set);
            Assert.Equal(2, set.Tables[0].Rows.Count);
        }

        [Fact]
        public void ReadsADataSetAndSavesOneOfItsTables()
        {
            using var c = Connect("pg");
            using var t = new TempTable(c);
            // Two statements give two tables with the DataSet default names Table and Table1, and
            // the first takes its column name from the alias.
            var set = c.GetDataSet(new[] { "SELECT 1 AS one", "SELECT id, name FROM " + t.Name + " ORDER BY id" }, true);
            Assert.Equal(new[] { "Table", "Table1" }, set.Tables.Cast<DataTable>().Select(i => i.TableName));
            Assert.Equal("one", set.Tables[0].Columns[0].ColumnName);
            // Only the second table is edited and saved, and the new name is then read back from
            // the server.
            set.Tables[1].Rows[1]["name"] = "saved";
            set.Tables[1].Update(true);
            Assert.Equal("saved", c.ExecuteScalar("SELECT name FROM " + t.Name + " WHERE id = 2"));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void SavesEditedRows(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            var table = c.GetDataTable("SELECT id, name FROM " + t.Name, true);
            table.Select("id = 1")[0].Delete();
            table.Select("id = 2")[0]["name"] = "changed";
            table.Rows.Add(3, "new");
            // One save covers a delete, an edit and an insert: the read-back shows id 1 gone, id 2
            // renamed and id 3 added.
            table.Update(true);
            Assert.Empty(table.ExtendedProperties);
            var saved = c.GetDataTable("SELECT id, name FROM " + t.Name + " ORDER BY id");
            Assert.Equal(new object[] { "changed", "new" }, saved.Rows.Cast<DataRow>().Select(r => r["name"]));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void ReadsTableSchemas(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            var schema = c.GetDataTableSchema(t.Name);
            Assert.Equal(t.Name, schema.TableName);
            // Given a table name, GetDataTableSchema returns the columns and primary key without
            // any rows.
            Assert.Equal(0, schema.Rows.Count);
            Assert.Equal("id", schema.PrimaryKey.Single().ColumnName);
            // A list may mix table names and SELECT statements, and a statement's table is named
            // Table.
            var both = c.GetDataTableSchema(new[] { t.Name, "SELECT name FROM " + t.Name });
            Assert.Equal(new[] { t.Name, "Table" }, both.Select(i => i.TableName));
            Assert.Equal("name", both[1].Columns.Cast<DataColumn>().Single().ColumnName);
            // An empty list is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => c.GetDataTableSchema(new string[0]));
        }

        [Fact]
        public void MergesTablesByKey()
        {
            var first = Rows("id,a", 1, "a1", 2, "a2");
            var second = Rows("id,b", 2, "b2", 3, "b3");
            // Rows are matched on id. Id 2 is in both inputs and becomes one row holding a2 and
            // b2, so the three distinct ids give three rows.
            var merged = new[] { first, second }.MergeDataTables(new[] { "id" });
            Assert.Equal(3, merged.Rows.Count);
            var row = merged.Select("id = '2'").Single();
            Assert.Equal(new object[] { 2, "a2", "b2" }, row.ItemArray);
            // An id found in one input only leaves the other input's columns null, as a is for id
            // 3.
            Assert.True(merged.Select("id = '3'").Single().IsNull("a"));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void TestsWhatExists(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            Assert.True(c.TestTable(t.Name));
            Assert.False(c.TestTable(t.Name + "_missing"));
            Assert.True(c.TestColumn("name", t.Name));
            Assert.False(c.TestColumn("missing", t.Name));
            // The tests log in as backend, so that user exists on both servers.
            Assert.True(c.TestUser("backend"));
            Assert.False(c.TestUser("nobody_here"));
            // PostgreSQL has no branch in TestDatabase, so it always reports false.
            Assert.Equal(engine == "mysql", c.TestDatabase(c.Database));
            Assert.False(c.TestDatabase("missing_database"));
        }

        [Theory]
        [InlineData("pg")]
        [InlineData("mysql")]
        public void ListsTheCatalog(string engine)
        {
            using var c = Connect(engine);
            using var t = new TempTable(c);
            Assert.Contains(t.Name, c.GetTableNames(true, c.Database));
            // GetDatabaseNames lists the current database on MariaDB, while on PostgreSQL the test
            // expects it to be absent.
            Assert.Equal(engine == "mysql", c.GetDatabaseNames().Contains(c.Database));
            if (engine == "mysql")
            {
                // SQLBuilder.GetSequencesSQL has no MySQL case; Assert.Throws requires exactly
                // Exception, not a subclass.
                Assert.Throws<Exception>(() => c.GetSequenceNames());
                return;
            }
            var sequence = NewName("seq");
            c.Execute("CREATE SEQUENCE " + sequence);
            // finally drops the sequence even when the assertion fails.
            try
            {
                Assert.Contains(sequence, c.GetSequenceNames());
            }
            finally
            {
                c.Execute("DROP SEQUENCE " + sequence);
            }
        }

        [Fact]
        public void ReadsServerInformationOnMariaDb()
        {
            using var c = Connect("mysql");
            // With true the longer version text is returned, and on this server it names MariaDB.
            Assert.Contains("MariaDB", c.GetDatabaseServerVersion(true));
            var info = c.GetDatabaseInfos(c.Database).Single();
            Assert.Equal(c.Database, info.Name);
            // MariaDB reports no files for the database, so DatabaseFiles stays empty.
            Assert.Empty(info.DatabaseFiles);
        }

        [Fact]
        public void CopiesATable()
        {
            using var c = Connect("pg");
            using var t = new TempTable(c);
            var copy = t.Name + "_copy";
            try
            {
                // The first call creates the copy with both rows. After id 1 is deleted from the
                // source, a second plain call leaves the copy at 2 rows. A fourth argument of true
                // refuses an existing copy with ArgumentException, and a third argument of true
                // rebuilds it with the 1 remaining row.
                c.CopyTable(t.Name, copy);
                c.Execute("DELETE FROM " + t.Name + " WHERE id = 1");
                c.CopyTable(t.Name, copy);
                // The expected count is 2L because PostgreSQL's COUNT(*) is a bigint, which is
                // read back as long.
                Assert.Equal(2L, c.ExecuteScalar("SELECT COUNT(*) FROM " + copy));
                Assert.Throws<ArgumentException>(() => c.CopyTable(t.Name, copy, false, true));
                c.CopyTable(t.Name, copy, true);
                Assert.Equal(1L, c.ExecuteScalar("SELECT COUNT(*) FROM " + copy));
            }
            finally
            {
                c.Execute("DROP TABLE IF EXISTS " + copy);
            }
        }

        [Theory]
        [InlineData("pg", "SELECT COUNT(*) FROM pg_database WHERE datname = '{0}'")]
        [InlineData("mysql", "SELECT COUNT(*) FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = '{0}'")]
        public void DropsADatabase(string engine, string countSql)
        {
            using var c = Connect(engine);
            var name = NewName("db");
            c.Execute("CREATE DATABASE " + name);
            // The unique name ensures no earlier database is hit, and the count query then checks
            // the server catalog directly.
            c.DropDatabase(name);
            Assert.Equal(0L, Convert.ToInt64(c.ExecuteScalar(string.Format(countSql, name))));
        }
    }

    /// <summary>
    /// Tests in this collection do not run in parallel with other tests, since they change the
    /// static registry.
    /// </summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    [Collection("Registry")]
    public class RegistryTests
    {
        [Fact]
        public void DetectionThrowsWhileTheRegistryIsEmpty()
        {
            // With the registry null, even a Npgsql connection cannot be matched, and detection
            // throws Exception itself.
            DBProviderTypeRegistry.Assocs = null;
            try
            {
                Assert.Throws<Exception>(() => new NpgsqlConnection().IsPostgres());
            }
            finally
            {
                // finally puts the shared list back so that tests run later still find their
                // engines.
                DBProviderTypeRegistry.Assocs = Assocs;
            }
        }
    }
}
