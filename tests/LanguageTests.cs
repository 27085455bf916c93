/*
 * Runs each language's count and paging text against a real database and checks the rows it
 * returns, then checks quoting, Translate and the SQLite count wrapping directly. The MySql case
 * needs the server named by ZENSANIA_MYSQL.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Resources;
using Xunit;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Data.Tests
{
    public class LanguageTests
    {
        private static int[] Ids(AbstractProvider provider, string text)
        {
            DataTable table = provider.FillDataSet(new DbCommand { CommandText = text }).Tables[0];
            // Ids are sorted, so only which rows come back is compared, not their order.
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])).OrderBy(id => id).ToArray();
        }

        private static void CountsAndPages(AbstractProvider provider, QueryLanguage language)
        {
            // Rows go in out of id order, so the pages cannot match by insertion order alone.
            provider.Execute(new DbCommand { CommandText = "INSERT INTO PAGED (ID, NAME) VALUES (5, 'e'), (3, 'c'), (1, 'a'), (4, 'd'), (2, 'b')" });
            string count = language.GetCountText("SELECT ID, NAME FROM PAGED WHERE ID > 1 ORDER BY ID");
            Assert.Equal(4, Convert.ToInt32(provider.Query(new DbCommand { CommandText = count })));

            Assert.Equal(new[] { 3, 4 }, Ids(provider, language.GetSkipText("SELECT ID, NAME FROM PAGED ORDER BY ID", 2, 2)));
            // Without an order clause the page is still 3 and 4; in descending order, skipping 1
            // of 5, 4, 3 leaves 4 and 3.
            Assert.Equal(new[] { 3, 4 }, Ids(provider, language.GetSkipText("SELECT ID, NAME FROM PAGED", 2, 2)));
            Assert.Equal(new[] { 3, 4 }, Ids(provider, language.GetSkipText("SELECT ID, NAME FROM PAGED ORDER BY ID DESC", 1, 2)));
            // A take of 0 means no limit: skipping 3 leaves 4 and 5, and with a skip of 0 as well
            // the text comes back unchanged.
            Assert.Equal(new[] { 4, 5 }, Ids(provider, language.GetSkipText("SELECT ID, NAME FROM PAGED ORDER BY ID", 3, 0)));
            Assert.Equal("SELECT ID FROM PAGED", language.GetSkipText("SELECT ID FROM PAGED", 0, 0));
        }

        [Fact]
        public void MySqlCountsAndPagesOnMariaDb()
        {
            CountsAndPages(Databases.MySql("PAGED", "ID INTEGER, NAME VARCHAR(5)"), new MySqlLanguage());
        }

        [Fact]
        public void PLSqlCountsAndPagesThroughOracleProvider()
        {
            CountsAndPages(Databases.File(new OracleProvider(), "PAGED", "ID INTEGER, NAME VARCHAR(5)"), new PLSqlLanguage());
        }

        [Fact]
        public void EachLanguageQuotesNamesAndTranslatesTheTreeAsGiven()
        {
            Expression tree = Expression.Constant(1);
            Assert.Same(tree, new MySqlLanguage().Translate(tree));
            Assert.Same(tree, new PLSqlLanguage().Translate(tree));
            Assert.Same(tree, new SqliteLanguage().Translate(tree));
            Assert.Equal("`order`", new MySqlLanguage().Quote("order"));
            // Oracle quoting upper-cases the name; a name already in square brackets keeps them
            // instead of getting double quotes.
            Assert.Equal("\"ORDER\"", new PLSqlLanguage().Quote("order"));
            Assert.Equal("[ORDER]", new PLSqlLanguage().Quote("[order]"));
            Assert.Equal("[order]", new SqliteLanguage().Quote("order"));
        }

        [Fact]
        public void SqliteCountTextWrapsTheGivenText()
        {
            // The surrounding spaces are trimmed before the text goes between pieces 3838 and
            // 3886.
            Assert.Equal(StringTable.GetString(3838) + "SELECT id FROM t" + StringTable.GetString(3886),
                new SqliteLanguage().GetCountText(" SELECT id FROM t "));
        }
    }
}
