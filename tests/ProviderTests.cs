/*
 * Runs the same provider checks against MySql, SQLite and Oracle providers, each on a fresh table,
 * with and without the command cache, then checks type binding, stored procedure output and long
 * values for single providers. Commands use positional ? markers bound to named parameters, and
 * the tests check that the names survive execution.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using ZENSANIA.Data.Access;

namespace ZENSANIA.Data.Tests
{
    public class ProviderTests
    {
        private static AbstractProvider Open(string kind, string table, bool cache)
        {
            const string columns = "id INTEGER, name VARCHAR(20)";
            // Any kind other than mysql or sqlite gets an Oracle provider.
            switch (kind)
            {
                case "mysql":
                    MySqlProvider mySql = Databases.MySql(table, columns);
                    // MySql sets the cache after Databases.MySql has already run its table
                    // commands; the others set it before theirs.
                    mySql.CommandCache = cache;
                    return mySql;
                case "sqlite":
                    return Databases.File(new SqliteProvider { CommandCache = cache }, table, columns);
                default:
                    return Databases.File(new OracleProvider { CommandCache = cache }, table, columns);
            }
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("sqlite")]
        [InlineData("oracle")]
        public void RunsMarkedCommandsAndKeepsNames(string kind)
        {
            AbstractProvider provider = Open(kind, "run_item", false);
            string[] names = { "apple", "pear", "plum" };
            for (int i = 0; i < names.Length; i++)
            {
                DbCommand insert = Databases.Command("INSERT INTO run_item (id, name) VALUES (?, ?)", "id", i + 1, "name", names[i]);
                // Execute returns the affected row count, one per insert, and the names given to
                // the markers stay as set.
                Assert.Equal(1, provider.Execute(insert));
                Assert.Equal(new[] { "id", "name" }, insert.Parameters.Select(p => p.ParameterName));
            }

            DbCommand query = Databases.Command("SELECT name FROM run_item WHERE id = ?", "id", 2);
            // Query returns the single value selected, here the name of id 2.
            Assert.Equal("pear", provider.Query(query));
            Assert.Equal("id", query.Parameters[0].ParameterName);

            DataTable table = provider.FillDataSet(new DbCommand { CommandText = "SELECT id, name FROM run_item ORDER BY id" }).Tables[0];
            Assert.Equal(names, table.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            // Convert.ToInt32 keeps the check independent of the integer type each database
            // returns.
            Assert.Equal(3, Convert.ToInt32(table.Rows[2]["id"]));
        }

        [Theory]
        [InlineData("mysql")]
        [InlineData("sqlite")]
        [InlineData("oracle")]
        public void SecondCommandThroughCacheKeepsNames(string kind)
        {
            AbstractProvider provider = Open(kind, "cache_item", true);
            provider.Execute(new DbCommand { CommandText = "INSERT INTO cache_item (id, name) VALUES (1, 'apple'), (2, 'pear')" });
            // The same text runs twice with the cache on; the second run must bind the new value
            // and keep the name.
            for (int id = 1; id <= 2; id++)
            {
                DbCommand query = Databases.Command("SELECT name FROM cache_item WHERE id = ?", "id", id);
                Assert.Equal(id == 1 ? "apple" : "pear", provider.Query(query));
                Assert.Equal("id", query.Parameters[0].ParameterName);
            }
        }

        [Fact]
        public void SqliteLeavesTheTypeOfAnUnsetDbTypeToTheValue()
        {
            SqliteProvider provider = Databases.File(new SqliteProvider(), "typed", "id INTEGER");
            // With no DbType the value's own type decides, so 7 binds as integer; setting
            // DbType.String makes it bind as text.
            Assert.Equal("integer", provider.Query(Databases.Command("SELECT typeof(?)", "value", 7)));
            DbCommand text = Databases.Command("SELECT typeof(?)", "value", 7);
            text.Parameters[0].DbType = DbType.String;
            Assert.Equal("text", provider.Query(text));
        }

        [Fact]
        public void MySqlQueryReturnsTheOutputOfAStoredProcedure()
        {
            MySqlProvider provider = Databases.MySql("proc_item", "id INTEGER");
            provider.Execute(new DbCommand { CommandText = "DROP PROCEDURE IF EXISTS double_it" });
            provider.Execute(new DbCommand { CommandText = "CREATE PROCEDURE double_it(IN a INT, OUT b INT) SET b = a * 2" });
            DbCommand call = new DbCommand { CommandText = "double_it", CommandType = CommandType.StoredProcedure };
            call.Parameters.Add(new Parameter { ParameterName = "a", Value = 21 });
            // The output parameter has a type but no value; Query returns its result and also
            // writes it back into the parameter.
            call.Parameters.Add(new Parameter { ParameterName = "b", Direction = ParameterDirection.Output, DbType = DbType.Int32 });
            Assert.Equal(42, Convert.ToInt32(provider.Query(call)));
            Assert.Equal(42, Convert.ToInt32(call.Parameters[1].Value));
        }

        [Fact]
        public void OracleStoresLongStringsAndLongBinariesWhole()
        {
            OracleProvider provider = Databases.File(new OracleProvider(), "blobs", "id INTEGER, body TEXT, data BLOB");
            // 3003 characters and 3000 bytes; (byte)i wraps, so the bytes run through 0 to 255
            // repeatedly.
            string body = new string('x', 3000) + "end";
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            DbCommand insert = Databases.Command("INSERT INTO blobs (id, body, data) VALUES (?, ?, ?)", "id", 1, "body", body, "data", data);
            // String and Binary are set explicitly, and both values must come back whole.
            insert.Parameters[1].DbType = DbType.String;
            insert.Parameters[2].DbType = DbType.Binary;
            Assert.Equal(1, provider.Execute(insert));
            Assert.Equal(body, provider.Query(Databases.Command("SELECT body FROM blobs WHERE id = ?", "id", 1)));
            Assert.Equal(data, provider.Query(Databases.Command("SELECT data FROM blobs WHERE id = ?", "id", 1)));
        }
    }
}
