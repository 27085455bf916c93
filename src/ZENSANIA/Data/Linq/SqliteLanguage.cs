/*
 * Supplies SQLite-specific pieces to the QueryLanguage base: an SQLiteCommandBuilder quotes
 * identifiers, expressions pass through the base translation, and SqlFormatter turns them into
 * SQL. Two helpers rewrite a finished command text, each cutting it at the first case-insensitive
 * occurrence of the same marker string and wrapping the part before it in fixed string-table
 * pieces.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Linq.Expressions;
using System.Data.SQLite;

namespace ZENSANIA.Data.Linq {
    public class SqliteLanguage : QueryLanguage {
        /// <summary>
        /// One builder per language instance, used only for QuoteIdentifier.
        /// </summary>
        SQLiteCommandBuilder cb = new SQLiteCommandBuilder();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Quote(string name) {
            return this.cb.QuoteIdentifier(name);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override System.Linq.Expressions.Expression Translate(System.Linq.Expressions.Expression expression) {
            return base.Translate(expression);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Format(System.Linq.Expressions.Expression expression) {
            return SqlFormatter.Translate(expression);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetCountText(string commandText) {
            string text;
            int index;
            text = string.Empty;
            // With the marker present, everything from it onward is dropped and the untrimmed head
            // is wrapped; without it, the whole trimmed text is wrapped.
            index = commandText.IndexOf(Resources.StringTable.GetString(3818), StringComparison.OrdinalIgnoreCase);
            if (index > -1) {
                text = commandText.Substring(0, index);
            }
            else {
                text = commandText.Trim();
            }
            return Resources.StringTable.GetString(3838) + text + Resources.StringTable.GetString(3886);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetSkipText(string commandText, int skip, int take) {
            // Nothing is wrapped unless skip or take is positive; when only one is, both are still
            // written, so skip 0 and take 10 put 0 and 10 into the text.
            if (take <= 0 && skip <= 0) {
                return commandText;
            }
            string text = string.Empty;
            string tail = string.Empty;
            int index = commandText.IndexOf(Resources.StringTable.GetString(3818), StringComparison.OrdinalIgnoreCase);
            if (index > -1) {
                text = commandText.Substring(0, index);
                // The tail keeps the marker and everything after it.
                tail = commandText.Substring(index, commandText.Length - index);
            }
            else {
                text = commandText.Trim();
                // Here the text must contain the second marker at or after index 6; the characters
                // from index 6 up to it are trimmed and split on commas, so a span of " a, b "
                // yields the list "a, b" and only its first entry "a" goes into the built tail.
                string columns = text.Substring(6, text.IndexOf(Resources.StringTable.GetString(3900), StringComparison.OrdinalIgnoreCase) - 6).Trim();
                tail = Resources.StringTable.GetString(5348) + columns.Split(',')[0] + Resources.StringTable.GetString(5372);
            }
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(Resources.StringTable.GetString(5386));
            stringBuilder.Append(Resources.StringTable.GetString(5418));
            stringBuilder.Append(Resources.StringTable.GetString(5426) + text + Resources.StringTable.GetString(4200));
            // skip and take are appended in their default string form, as decimal numbers.
            stringBuilder.Append(Resources.StringTable.GetString(3886) + tail + Resources.StringTable.GetString(5432) + skip + Resources.StringTable.GetString(1750) + take + Resources.StringTable.GetString(4200));
            stringBuilder.Append(Resources.StringTable.GetString(4200));
            return stringBuilder.ToString();
        }
    }
}
