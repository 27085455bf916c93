/*
 * Builds providers for the tests, each with its table created fresh, and commands with named
 * parameters. MySql needs a reachable server; File works for any provider and gives each call its
 * own new database file in the temp directory.
 */
using System;
using System.IO;
using ZENSANIA.Data.Access;

namespace ZENSANIA.Data.Tests
{
    /// <summary>
    /// Providers connected to the test databases: MariaDB from ZENSANIA_MYSQL, fresh SQLite files.
    /// </summary>
    internal static class Databases
    {
        public static MySqlProvider MySql(string table, string columns)
        {
            MySqlProvider provider = new MySqlProvider();
            // ZENSANIA_MYSQL picks the server; when it is unset a local default is used.
            provider.Connection.ConnectionString = Environment.GetEnvironmentVariable("ZENSANIA_MYSQL")
                ?? "Server=localhost;Port=3306;Database=zensania_test;Uid=zensania;Pwd=zensania;";
            // Dropping first lets a rerun start with an empty table instead of failing on the
            // create.
            provider.Execute(new DbCommand { CommandText = "DROP TABLE IF EXISTS " + table });
            provider.Execute(new DbCommand { CommandText = "CREATE TABLE " + table + " (" + columns + ")" });
            return provider;
        }

        public static T File<T>(T provider, string table, string columns) where T : AbstractProvider
        {
            provider.Connection.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            provider.Execute(new DbCommand { CommandText = "CREATE TABLE " + table + " (" + columns + ")" });
            return provider;
        }

        public static DbCommand Command(string text, params object[] nameValues)
        {
            DbCommand command = new DbCommand { CommandText = text, Rewriter = true };
            // nameValues holds name and value pairs in turn, so it needs an even count for
            // nameValues[i + 1] to stay in range.
            for (int i = 0; i < nameValues.Length; i += 2)
                command.Parameters.Add(new Parameter { ParameterName = (string)nameValues[i], Value = nameValues[i + 1] });
            return command;
        }
    }
}
