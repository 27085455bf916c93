using System.Linq.Expressions;

namespace ZENSANIA.Data.Linq
{
    /// <summary>
    /// The rules of one database's query language: quoting, formatting, count and paged text.
    /// </summary>
    public abstract class QueryLanguage
    {
        /// <summary>
        /// Quotes an identifier; the base returns the name as given.
        /// </summary>
        public virtual string Quote(string name)
        {
            return name;
        }

        /// <summary>
        /// Translates a query tree; the base hands the expression back as given.
        /// </summary>
        public virtual Expression Translate(Expression expression)
        {
            return expression;
        }

        /// <summary>
        /// Turns a query tree into command text.
        /// </summary>
        public abstract string Format(Expression expression);

        /// <summary>
        /// Returns the text that counts the rows of <paramref name="commandText"/>.
        /// </summary>
        public abstract string GetCountText(string commandText);

        /// <summary>
        /// Returns the text that skips <paramref name="skip"/> rows of <paramref name="commandText"/> and takes <paramref name="take"/>.
        /// </summary>
        public abstract string GetSkipText(string commandText, int skip, int take);
    }
}
