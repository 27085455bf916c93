/*
 * Adapts LINQ query generation for Oracle: identifiers are upper-cased and quoted, expressions are
 * formatted to SQL text by SqlFormatter, and finished SQL strings are wrapped to give a row count
 * or a numbered, paged slice. The count and paging methods work only on text, so they rely on
 * where ORDER BY and FROM fall in the string.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data.OracleClient;

namespace ZENSANIA.Data.Linq
{
    public class PLSqlLanguage : QueryLanguage
    {
        private OracleCommandBuilder commandBuilder = new OracleCommandBuilder();

        public override string Quote(string name)
        {
            // A name that already holds a bracket is only upper-cased and not passed to the
            // command builder for quoting.
            if (name.IndexOf("[") < 0)
            {
                return this.commandBuilder.QuoteIdentifier(name.ToUpper());
            }

            return name.ToUpper();
        }

        public override Expression Translate(Expression expression)
        {
            return base.Translate(expression);
        }

        public override string Format(Expression expression)
        {
            return SqlFormatter.Translate(expression);
        }

        public override string GetCountText(string commandText)
        {
            string q = string.Empty;
            // Everything from ORDER BY onward is cut off before the query is wrapped for counting.
            var index = commandText.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
            if (index > -1)
            {
                q = commandText.Substring(0, index);
            }
            else
            {
                q = commandText.Trim();
            }

            return "SELECT COUNT(*) FROM (" + q + ") OBOJRO_COUNT";
        }

        public override string GetSkipText(string commandText, int skip, int take)
        {
            // With neither skip nor take above zero, the query comes back unchanged.
            if (take <= 0 && skip <= 0)
            {
                return commandText;
            }

            string q = commandText.Trim();
            var index = q.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
            // Adding 10 steps past the ten characters of " ORDER BY ". Without one, the text
            // between the first six characters, such as SELECT, and the first FROM is used as the
            // ordering.
            string orderBy = index > -1 ? q.Substring(index + 10) : q.Substring(6, q.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6).Trim();

            var sb = new StringBuilder();
            sb.Append("SELECT * FROM ( select OBOJRO_MERCURY.*, ROW_NUMBER() OVER (order by " + orderBy + ") AS OBOJRO_MERCURY_RN from");
            sb.Append(" (");
            sb.Append(" " + q + " ");
            sb.Append(") OBOJRO_MERCURY) ");
            // Rows are numbered from 1, so skip 20 and take 10 keep rows 21 to 30: at most 30 and
            // above 20. With no take, every row above skip is kept.
            sb.Append("where");
            if (take > 0)
            {
                sb.Append(" OBOJRO_MERCURY_RN <= " + (skip + take) + " and");
            }

            sb.Append(" OBOJRO_MERCURY_RN > " + skip + " ");

            return sb.ToString();
        }
    }
}
