/*
 * Builds a fresh SQLite database in the temp folder, inserts three rows through parameterized
 * commands, then reads a count and the rows back. Each provider call opens the closed connection
 * itself and closes it afterwards.
 */
using System;
using System.Data;
using System.IO;
using ZENSANIA.Data.Access;

// Stores a few rows in a SQLite file through SqliteProvider and reads them back.
string file = Path.Combine(Path.GetTempPath(), "zensania-example.db");
// File.Delete ignores a missing file, and starting empty keeps CREATE TABLE from failing on a
// rerun.
File.Delete(file);
SqliteProvider provider = new SqliteProvider();
provider.Connection.ConnectionString = "Data Source=" + file;

provider.Execute(new DbCommand { CommandText = "CREATE TABLE fruit (id INTEGER PRIMARY KEY, name TEXT)" });
string[] names = { "apple", "pear", "plum" };
for (int i = 0; i < names.Length; i++)
{
    DbCommand insert = new DbCommand { CommandText = "INSERT INTO fruit (id, name) VALUES (?, ?)", Rewriter = true };
    insert.Parameters.Add(new Parameter { ParameterName = "id", Value = i + 1 });
    insert.Parameters.Add(new Parameter { ParameterName = "name", Value = names[i] });
    Console.WriteLine("inserted " + provider.Execute(insert) + " row");
}

// A Text command makes Query return ExecuteScalar's first column, here 3.
Console.WriteLine("count: " + provider.Query(new DbCommand { CommandText = "SELECT COUNT(*) FROM fruit" }));
DataSet ds = provider.FillDataSet(new DbCommand { CommandText = "SELECT id, name FROM fruit ORDER BY id" });
foreach (DataRow row in ds.Tables[0].Rows)
    Console.WriteLine(row["id"] + " " + row["name"]);
