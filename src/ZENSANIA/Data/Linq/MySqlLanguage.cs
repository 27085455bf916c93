/*
 * Adapts the generic query language to MySQL by quoting identifiers through MySqlCommandBuilder,
 * formatting expressions with SqlFormatter, and rewriting finished SQL text for counting and
 * paging. Both rewrites cut the text at its first case-insensitive "ORDER BY" and wrap the rest in
 * a subquery aliased T.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;
using System.Runtime.CompilerServices;
namespace ZENSANIA.Data.Linq{
	public class MySqlLanguage : QueryLanguage
	{
		private MySqlCommandBuilder Builder = new MySqlCommandBuilder();
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override string Quote(string name)
		{
            return this.Builder.QuoteIdentifier(name);
        }
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override Expression Translate(Expression expression)
		{
            return base.Translate(expression);
        }
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override string Format(Expression expression)
		{
            return SqlFormatter.Translate(expression);
        }
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override string GetCountText(string commandText)
		{
			string text = string.Empty;
			// Ordering is dropped because it does not change a count; "SELECT a FROM t ORDER BY a"
			// becomes "SELECT COUNT(*) FROM (SELECT a FROM t ) AS T".
			int index = commandText.IndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
			if (index > -1)
			{
				text = commandText.Substring(0, index);
			}
			else
			{
				text = commandText.Trim();
			}
			return "SELECT COUNT(*) FROM (" + text + ") AS T";
        }
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override string GetSkipText(string commandText, int skip, int take)
		{
			// With neither skip nor take positive, no paging is needed and the text passes through
			// unchanged.
			if (take <= 0 && skip <= 0)
			{
				return commandText;
			}
			string text = string.Empty;
			string orderBy = string.Empty;
			int index = commandText.IndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
			if (index > -1)
			{
				text = commandText.Substring(0, index);
				// The ORDER BY tail is moved outside the subquery so it orders the wrapped rows
				// before LIMIT applies.
				orderBy = commandText.Substring(index, commandText.Length - index);
			}
			else
			{
				text = commandText.Trim();
				int fromIndex = text.IndexOf("FROM", StringComparison.OrdinalIgnoreCase);
				// The first selected column becomes the sort key, read between the six-character
				// leading keyword and FROM; "SELECT id, name FROM t" gives "ORDER BY id ".
				string columns = text.Substring(6, fromIndex - 6).Trim();
				orderBy = "ORDER BY " + columns.Split(new char[]
				{
					','
				})[0] + " ";
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("SELECT * FROM (");
			stringBuilder.Append("\n");
			stringBuilder.Append("\t" + text + "\n");
			// MySQL reads LIMIT as offset then row count, so skip 20 and take 10 returns rows 21
			// to 30. With no take, the row count is the largest MySQL reads, so all rows after the
			// offset come back.
			stringBuilder.Append(string.Concat(new object[]
			{
				") AS T\n",
				orderBy,
				"\nLIMIT ",
				skip,
				",",
				take > 0 ? (ulong)take : ulong.MaxValue,
				"\n"
			}));
			stringBuilder.Append("\n");
			return stringBuilder.ToString();
		}
	}
}
