using System;
using System.Collections.Generic;
using System.Data;
using CYMEVEL.Data.Common;
using MySqlConnector;
using Npgsql;
using StandIns;

namespace Data.Common.Tests
{
    internal static class Engines
    {
        /// <summary>
        /// Maps each connection type the tests use to its engine; both connection helpers install
        /// this list.
        /// </summary>
        public static readonly List<DBProviderTypeAssoc> Assocs = new List<DBProviderTypeAssoc>
        {
            new DBProviderTypeAssoc { FullQualifiedTypeName = "Npgsql.NpgsqlConnection", Provider = DBProvider.Postgres },
            new DBProviderTypeAssoc { FullQualifiedTypeName = "MySqlConnector.MySqlConnection", Provider = DBProvider.MySql },
            new DBProviderTypeAssoc { FullQualifiedTypeName = "System.Data.SqlClient.SqlConnection", Provider = DBProvider.MSSqlServer },
            new DBProviderTypeAssoc { FullQualifiedTypeName = "Oracle.ManagedDataAccess.Client.OracleConnection", Provider = DBProvider.ODPManaged },
        };

        /// <summary>
        /// Opens the real server: "pg" for PostgreSQL, "mysql" for MariaDB.
        /// </summary>
        public static IDbConnection Connect(string engine)
        {
            // Set again on every call so that each connection meets a filled registry, even after
            // RegistryTests has emptied and restored it.
            DBProviderTypeRegistry.Assocs = Assocs;
            // Any engine other than "pg" opens MariaDB; BACKEND_PG or BACKEND_MYSQL overrides the
            // local default.
            IDbConnection connection = engine == "pg"
                ? new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PG") ?? "Host=localhost;Username=backend;Password=backend;Database=backend_test")
                : new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MYSQL") ?? "Server=localhost;User ID=backend;Password=backend;Database=backend_test");
            connection.Open();
            return connection;
        }

        public static T StandIn<T>() where T : StandInConnection, new()
        {
            DBProviderTypeRegistry.Assocs = Assocs;
            var connection = new T();
            connection.Open();
            return connection;
        }

        public static string NewName(string prefix)
        {
            // Ten lowercase hex digits from a new GUID keep names apart across runs, giving for
            // example t_3f2a9c01be.
            return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// A table of comma-separated columns, filled row by row from cells.
        /// </summary>
        public static DataTable Rows(string columns, params object[] cells)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(','))
            {
                // Columns are typed object, so each cell keeps its own type, such as the int 2 and
                // the string "a2".
                table.Columns.Add(column, typeof(object));
            }
            // Each step takes one row's worth of cells: Rows("id,a", 1, "a1", 2, "a2") gives two
            // rows. If the cell count is not a multiple of the column count, Array.Copy throws on
            // the last row.
            for (int i = 0; i < cells.Length; i += table.Columns.Count)
            {
                var values = new object[table.Columns.Count];
                Array.Copy(cells, i, values, 0, values.Length);
                table.Rows.Add(values);
            }
            return table;
        }
    }

    /// <summary>
    /// A table of its own (id INT PRIMARY KEY, name VARCHAR(20)) holding (1, 'a') and (2, 'b').
    /// </summary>
    internal sealed class TempTable : IDisposable
    {
        private readonly IDbConnection m_connection;

        public TempTable(IDbConnection connection, string prefix = "t")
        {
            m_connection = connection;
            Name = Engines.NewName(prefix);
            // The name goes into the SQL unquoted; with the default prefix, NewName yields only
            // letters, digits and an underscore.
            connection.Execute("CREATE TABLE " + Name + " (id INT PRIMARY KEY, name VARCHAR(20))");
            connection.Execute("INSERT INTO " + Name + " (id, name) VALUES (1, 'a'), (2, 'b')");
        }

        public string Name { get; }

        public void Dispose()
        {
            // IF EXISTS lets Dispose succeed even when a test already dropped the table.
            m_connection.Execute("DROP TABLE IF EXISTS " + Name);
        }
    }
}
