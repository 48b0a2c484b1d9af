/*
 * Connects to PostgreSQL, creates and fills example_items if it is missing, renames the first row
 * through an editable data table and saves it. It then copies the table and prints the table names
 * and the copy's rows. The provider registry is filled first because every extension call below
 * checks the engine, and that check needs the registry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CYMEVEL.Data.Common;
using Npgsql;

// Only the Npgsql type is registered here; with no matching entry, engine detection throws, as
// RegistryTests checks.
DBProviderTypeRegistry.Assocs = new List<DBProviderTypeAssoc>
{
    new DBProviderTypeAssoc { FullQualifiedTypeName = "Npgsql.NpgsqlConnection", Provider = DBProvider.Postgres },
};

// The first command-line argument comes first, then the BACKEND_PG variable, then a local default.
var connectionString = args.Length > 0 ? args[0]
    : Environment.GetEnvironmentVariable("BACKEND_PG") ?? "Host=localhost;Username=backend;Password=backend;Database=backend_test";
using var connection = new NpgsqlConnection(connectionString);
connection.Open();

if (!connection.TestTable("example_items"))
{
    connection.Execute("CREATE TABLE example_items (id INT PRIMARY KEY, name VARCHAR(40))");
    connection.Execute("INSERT INTO example_items (id, name) VALUES (1, 'first'), (2, 'second')");
}

var items = connection.GetDataTable("SELECT id, name FROM example_items ORDER BY id", true);
// Row 0 is id 1 because of ORDER BY id; Update(true) writes this edit back to the server.
items.Rows[0]["name"] = "changed at " + DateTime.Now.ToString("HH:mm:ss");
items.Update(true);

// An existing copy keeps its rows unless the third argument is true, which rebuilds it from the
// source, as CopiesATable shows with counts 2 and then 1.
connection.CopyTable("example_items", "example_items_copy", true);

Console.WriteLine("Tables: " + string.Join(", ", connection.GetTableNames()));
foreach (DataRow row in connection.GetDataTable("SELECT id, name FROM example_items_copy ORDER BY id").Rows)
{
    Console.WriteLine(row["id"] + ": " + row["name"]);
}
