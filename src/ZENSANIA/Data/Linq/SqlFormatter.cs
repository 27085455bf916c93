/*
 * Turns a tree of LINQ and database expression nodes into one SQL query string by walking it with
 * a visitor and appending to a single StringBuilder. Translate creates a formatter, visits the
 * root and returns the buffer's text. Each Visit override writes its own node and recurses into
 * its children in output order, so the order of Append and Visit calls is the order of the SQL.
 * WriteValue and WriteCondition convert between predicates and plain values wherever one is used
 * in place of the other. The walk shares the buffer, the indentation depth, the table alias names
 * and a flag set while a FROM source is being written. Literal text comes from StringTable entries
 * looked up by number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using ZENSANIA.Data.ORM;
using StringTable = Resources.StringTable;
using ExpressionEvaluator = ExpressionEvaluation.ExpressionEvaluator;

namespace ZENSANIA.Data.Linq
{
    internal partial class SqlFormatter : DbExpressionVisitor
    {
        /// <summary>
        /// Output buffer that every visit method appends to; Translate returns its text once the
        /// walk ends.
        /// </summary>
        private StringBuilder sb;
        /// <summary>
        /// Multiplier for indentation: AppendNewLine writes depth times this many copies of table
        /// entry 0, so at 0 no indentation is written at all.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// Current nesting depth. Each AppendNewLine(Inner) raises it and each matching
        /// Indent(Outer) lowers it, so those calls must come in pairs for later lines to line up.
        /// For example, depth 2 with indentLevel 4 writes 8 copies.
        /// </summary>
        private int depth;
        /// <summary>
        /// Names given to each TableAlias object for the whole translation, so every column and
        /// source sharing an alias writes the same name.
        /// </summary>
        private Dictionary<TableAlias, string> aliases;
        /// <summary>
        /// True while VisitSource is writing a source and everything inside it; VisitSelect reads
        /// it when a select has no columns.
        /// </summary>
        private bool isNested;

        /// <summary>
        /// Runs one full walk over the expression with a new formatter and returns the text it
        /// built. State is not carried between calls, because each call uses its own instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Translate(Expression expression)
        {
            var formatter = new SqlFormatter();
            formatter.Visit(expression);
            return formatter.sb.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int GetIndentLevel()
        {
            return indentLevel;
        }

        /// <summary>
        /// Sets the indentation multiplier. It applies from the next AppendNewLine onward, so lines
        /// already written keep their indentation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetIndentLevel(int value)
        {
            indentLevel = value;
        }

        /// <summary>
        /// Starts a new line, adjusts the depth by the given mode and then indents to the new
        /// depth. Because the depth changes before the indent, Inner puts the new line one level
        /// deeper. The return to the outer level is made by a separate Indent(Outer) after the
        /// closing text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AppendNewLine(WriteMode mode)
        {
            sb.AppendLine();
            Indent(mode);
            for (int i = 0, n = depth * indentLevel; i < n; i++)
                sb.Append(StringTable.GetString(0));
        }

        /// <summary>
        /// Inner adds one to depth and Outer takes one away; any other mode, such as Same, leaves
        /// it unchanged. Nothing is written here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Indent(WriteMode mode)
        {
            if (mode == WriteMode.Inner)
                depth++;
            else if (mode == WriteMode.Outer)
                depth--;
        }

        /// <summary>
        /// Admits only the node types listed below and passes them to the base visitor, which
        /// dispatches to the typed Visit methods of this class. A null node writes nothing and
        /// yields null. Any other node type throws, with the type in the message, before anything
        /// is written for that node.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression Visit(Expression exp)
        {
            if (exp == null)
                return null;

            switch (exp.NodeType)
            {
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Call:
                case ExpressionType.Coalesce:
                case ExpressionType.Conditional:
                case ExpressionType.Constant:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Divide:
                case ExpressionType.Equal:
                case ExpressionType.ExclusiveOr:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LeftShift:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.MemberAccess:
                case ExpressionType.Modulo:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Negate:
                case ExpressionType.UnaryPlus:
                case ExpressionType.NegateChecked:
                case ExpressionType.New:
                case ExpressionType.Not:
                case ExpressionType.NotEqual:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.Power:
                case ExpressionType.RightShift:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case (ExpressionType)DbExpressionType.Table:
                case (ExpressionType)DbExpressionType.Column:
                case (ExpressionType)DbExpressionType.Select:
                case (ExpressionType)DbExpressionType.Projection:
                case (ExpressionType)DbExpressionType.Join:
                case (ExpressionType)DbExpressionType.Aggregate:
                case (ExpressionType)DbExpressionType.Scalar:
                case (ExpressionType)DbExpressionType.Exists:
                case (ExpressionType)DbExpressionType.In:
                case (ExpressionType)DbExpressionType.AggregateSubquery:
                case (ExpressionType)DbExpressionType.IsNull:
                case (ExpressionType)DbExpressionType.Between:
                case (ExpressionType)DbExpressionType.RowNumber:
                case (ExpressionType)DbExpressionType.NamedValue:
                    return base.Visit(exp);
                default:
                    throw new Exception(string.Format(StringTable.GetString(6), exp.NodeType));
            }
        }

        /// <summary>
        /// Translates only the member reads it knows on string, DateTime and DateTimeOffset. Any
        /// other member of these types, or a member of any other type, throws
        /// NotSupportedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            string name;
            // The one string member handled is written as a prefix, then the string operand, then
            // closing entry 150.
            if (m.Member.DeclaringType == typeof(string))
            {
                name = m.Member.Name;
                if (name == StringTable.GetString(116))
                {
                    sb.Append(StringTable.GetString(5450));
                    Visit(m.Expression);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }
            }
            else if (m.Member.DeclaringType == typeof(DateTime) || m.Member.DeclaringType == typeof(DateTimeOffset))
            {
                name = m.Member.Name;
                // These two members write only their operand, so the member read adds nothing to
                // the text.
                if (name == StringTable.GetString(156) || name == StringTable.GetString(168))
                {
                    Visit(m.Expression);
                    return m;
                }

                // Each remaining known member picks a prefix. All of them close with entry 150
                // except the last, which closes with entry 572. A prefix left null means the
                // member is unknown, and it falls through to the throw below.
                string prefix = null;
                string suffix = StringTable.GetString(150);
                if (name == StringTable.GetString(216))
                    prefix = StringTable.GetString(5564);
                else if (name == StringTable.GetString(228))
                    prefix = StringTable.GetString(5598);
                else if (name == StringTable.GetString(204))
                    prefix = StringTable.GetString(5530);
                else if (name == StringTable.GetString(260))
                    prefix = StringTable.GetString(5666);
                else if (name == StringTable.GetString(180))
                    prefix = StringTable.GetString(5462);
                else if (name == StringTable.GetString(190))
                    prefix = StringTable.GetString(5496);
                else if (name == StringTable.GetString(286))
                    prefix = StringTable.GetString(5700);
                else if (name == StringTable.GetString(244))
                    prefix = StringTable.GetString(5632);
                else if (name == StringTable.GetString(308))
                {
                    prefix = StringTable.GetString(5734);
                    suffix = StringTable.GetString(572);
                }

                if (prefix != null)
                {
                    sb.Append(prefix);
                    Visit(m.Expression);
                    sb.Append(suffix);
                    return m;
                }
            }

            // Reached for members of other types and for names not matched above.
            throw new NotSupportedException(string.Format(StringTable.GetString(634), m.Member.Name));
        }

        /// <summary>
        /// Maps a method call to SQL by declaring type and name, checking string, DateTime, decimal
        /// and Math in turn, then names matched on any type. The first branch that matches writes
        /// the whole call and returns. A call that nothing matches throws NotSupportedException
        /// with its name. Operands are written by recursive Visit calls, so each argument can be
        /// any node that Visit admits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            Type declaringType = m.Method.DeclaringType;
            string name = m.Method.Name;

            if (declaringType == typeof(string))
            {
                // Writes the instance and the first argument. When a second argument is present,
                // the instance and first argument are written again, followed by that second
                // argument, so both appear twice in the text.
                if (name == StringTable.GetString(4366))
                {
                    sb.Append(StringTable.GetString(1106));
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(5770));
                    Visit(m.Arguments[0]);
                    if (m.Arguments.Count != 1)
                    {
                        sb.Append(StringTable.GetString(5784));
                        Visit(m.Object);
                        sb.Append(StringTable.GetString(1098));
                        Visit(m.Arguments[0]);
                        sb.Append(StringTable.GetString(992));
                        Visit(m.Arguments[1]);
                    }
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // Joins the arguments in order with entry 992. A single array built inline is
                // unpacked so that its elements are joined instead of the array node; for example,
                // three strings in a params array give three operands and two separators.
                if (name == StringTable.GetString(768))
                {
                    IList<Expression> args = m.Arguments;
                    if (args.Count == 1 && args[0].NodeType == ExpressionType.NewArrayInit)
                        args = ((NewArrayExpression)args[0]).Expressions;
                    for (int i = 0, n = args.Count; i < n; i++)
                    {
                        if (i > 0)
                            sb.Append(StringTable.GetString(992));
                        Visit(args[i]);
                    }
                    return m;
                }

                // Three methods share one shape: a prefix picked by name, then the instance, then
                // closing entry 150.
                string wrapPrefix = name == StringTable.GetString(832) ? StringTable.GetString(4454)
                    : name == StringTable.GetString(814) ? StringTable.GetString(4438)
                    : name == StringTable.GetString(908) ? StringTable.GetString(1194)
                    : null;
                if (wrapPrefix != null)
                {
                    sb.Append(wrapPrefix);
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // Three pattern methods, each picking a format string by name.
                string likeFormat = name == StringTable.GetString(748) ? StringTable.GetString(4406)
                    : name == StringTable.GetString(704) ? StringTable.GetString(4382)
                    : name == StringTable.GetString(728) ? StringTable.GetString(4394)
                    : null;
                if (likeFormat != null)
                {
                    // The argument is read as a NamedValueExpression holding a ConstantExpression,
                    // and its value is replaced by the pattern text passed through likeFormat. The
                    // node is changed in place, so anything that reads that named value later sees
                    // the formatted text. The output below writes only the instance and the
                    // parameter name.
                    var pattern = m.Arguments[0] as NamedValueExpression;
                    pattern.Value = Expression.Constant(string.Format(likeFormat, ExpressionEvaluator.ConstantToString(pattern.Value as ConstantExpression)));
                    sb.Append(StringTable.GetString(920));
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(926));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // The first argument is written twice, with different text after each; the
                // instance is not written.
                if (name == StringTable.GetString(784))
                {
                    sb.Append(StringTable.GetString(920));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1002));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1030));
                    return m;
                }

                // Writes the instance and the first argument, then either the second argument or,
                // when there is none, the fixed text of entry 1140 in its place.
                if (name == StringTable.GetString(868))
                {
                    sb.Append(StringTable.GetString(1106));
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(1098));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1124));
                    if (m.Arguments.Count == 2)
                        Visit(m.Arguments[1]);
                    else
                        sb.Append(StringTable.GetString(1140));
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // Writes the instance and exactly two arguments, separated by entry 1098.
                if (name == StringTable.GetString(850))
                {
                    sb.Append(StringTable.GetString(1078));
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(1098));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1098));
                    Visit(m.Arguments[1]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }
            }
            else if (declaringType == typeof(DateTime))
            {
                // Handled only when the second argument is itself a DateTime. Otherwise the call
                // falls through to the name checks that follow the type checks.
                if (name == StringTable.GetString(1208) && m.Arguments[1].Type == typeof(DateTime))
                {
                    sb.Append(StringTable.GetString(1234));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1098));
                    Visit(m.Arguments[1]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }
            }
            else if (declaringType == typeof(decimal) || declaringType == typeof(Math))
            {
                // decimal and Math share this block; isDecimal limits which names apply to which
                // type.
                bool isDecimal = declaringType == typeof(decimal);

                // Static decimal arithmetic methods are written infix between their two operands,
                // with the operator text coming from GetOperator(string) by method name.
                // WriteValue writes both operands, so a comparison passed as an operand is wrapped
                // as a value.
                if (isDecimal && (name == StringTable.GetString(1256) || name == StringTable.GetString(1266)
                    || name == StringTable.GetString(1286) || name == StringTable.GetString(1306)
                    || name == StringTable.GetString(1322)))
                {
                    sb.Append(StringTable.GetString(920));
                    WriteValue(m.Arguments[0]);
                    sb.Append(StringTable.GetString(0));
                    sb.Append(GetOperator(name));
                    sb.Append(StringTable.GetString(0));
                    WriteValue(m.Arguments[1]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // This decimal method writes entry 1426 before its single operand, a prefix form
                // rather than a function call.
                if (isDecimal && name == StringTable.GetString(1344))
                {
                    sb.Append(StringTable.GetString(1426));
                    Visit(m.Arguments[0]);
                    sb.Append("");
                    return m;
                }

                // Two names are accepted on both types, the rest only on Math, and the name at
                // 1616 only in its one-argument form. The function text is the method's own name
                // upper-cased, followed by its single argument.
                if (name == StringTable.GetString(1360) || name == StringTable.GetString(1378)
                    || (!isDecimal && (name == StringTable.GetString(1478) || name == StringTable.GetString(1488)
                        || name == StringTable.GetString(1500) || name == StringTable.GetString(1512)
                        || name == StringTable.GetString(1524) || name == StringTable.GetString(1534)
                        || name == StringTable.GetString(1544) || name == StringTable.GetString(1558)
                        || name == StringTable.GetString(1568) || name == StringTable.GetString(1578)
                        || name == StringTable.GetString(1590)
                        || (name == StringTable.GetString(1616) && m.Arguments.Count == 1))))
                {
                    sb.Append(name.ToUpper());
                    sb.Append(StringTable.GetString(920));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // Two-argument Math functions; a decimal call never matches here.
                string twoArgPrefix = isDecimal ? null
                    : name == StringTable.GetString(1626) ? StringTable.GetString(1650)
                    : name == StringTable.GetString(1602) ? StringTable.GetString(1636)
                    : null;
                if (twoArgPrefix != null)
                {
                    sb.Append(twoArgPrefix);
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1098));
                    Visit(m.Arguments[1]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }

                // With one argument this writes entry 1432, the value and closing entry 1448. With
                // two arguments the second must be int, and it is written as a second argument
                // closed by 150. Any other shape falls through.
                if (name == StringTable.GetString(1392))
                {
                    if (m.Arguments.Count == 1)
                    {
                        sb.Append(StringTable.GetString(1432));
                        Visit(m.Arguments[0]);
                        sb.Append(StringTable.GetString(1448));
                        return m;
                    }
                    if (m.Arguments.Count == 2 && m.Arguments[1].Type == typeof(int))
                    {
                        sb.Append(StringTable.GetString(1432));
                        Visit(m.Arguments[0]);
                        sb.Append(StringTable.GetString(1098));
                        Visit(m.Arguments[1]);
                        sb.Append(StringTable.GetString(150));
                        return m;
                    }
                }
            }

            // A call with this name, on any type, writes only its instance and nothing for the
            // call itself.
            if (name == StringTable.GetString(1666))
            {
                Visit(m.Object);
                return m;
            }

            // Accepts the static two-argument form declared on object, or an instance form whose
            // single argument has the instance's type. Both are written as two operands with entry
            // 1740 between them. Any other form throws.
            if (name == StringTable.GetString(1724))
            {
                if (m.Method.IsStatic && declaringType == typeof(object))
                {
                    sb.Append(StringTable.GetString(920));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(1740));
                    Visit(m.Arguments[1]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }
                if (!m.Method.IsStatic && m.Arguments.Count == 1 && m.Arguments[0].Type == m.Object.Type)
                {
                    sb.Append(StringTable.GetString(920));
                    Visit(m.Object);
                    sb.Append(StringTable.GetString(1740));
                    Visit(m.Arguments[0]);
                    sb.Append(StringTable.GetString(150));
                    return m;
                }
                throw new NotSupportedException(string.Format(StringTable.GetString(1850), name));
            }

            // An instance method that returns int and takes one argument is written as a
            // conditional built from the instance and the argument. Each of them is written twice:
            // once after entry 2806 and once after entry 5032.
            if (!m.Method.IsStatic && name == StringTable.GetString(2434) && m.Method.ReturnType == typeof(int) && m.Arguments.Count == 1)
            {
                sb.Append(StringTable.GetString(2806));
                Visit(m.Object);
                sb.Append(StringTable.GetString(1740));
                Visit(m.Arguments[0]);
                sb.Append(StringTable.GetString(5032));
                Visit(m.Object);
                sb.Append(StringTable.GetString(5062));
                Visit(m.Arguments[0]);
                sb.Append(StringTable.GetString(5072));
                return m;
            }

            // Static counterpart of the block above, with the two arguments taking the places of
            // instance and argument.
            if (m.Method.IsStatic && name == StringTable.GetString(2456) && m.Method.ReturnType == typeof(int) && m.Arguments.Count == 2)
            {
                sb.Append(StringTable.GetString(2806));
                Visit(m.Arguments[0]);
                sb.Append(StringTable.GetString(1740));
                Visit(m.Arguments[1]);
                sb.Append(StringTable.GetString(5032));
                Visit(m.Arguments[0]);
                sb.Append(StringTable.GetString(5062));
                Visit(m.Arguments[1]);
                sb.Append(StringTable.GetString(5072));
                return m;
            }

            // Matches the name at 748 only when the target is not a string, so the string method
            // of that name stays in the string branch. In the static form the first argument is
            // the collection and the second the tested value. In the instance form the instance is
            // the collection and the first argument the tested value.
            if (name == StringTable.GetString(748) && (m.Object ?? m.Arguments[0]).Type != typeof(string))
            {
                // The collection, the instance or the static form's first argument, comes from the
                // constant inside a NamedValueExpression. Its items are written inline as literals
                // rather than sent as a parameter. A value that is not IEnumerable writes nothing
                // at all.
                IEnumerable values = ((ConstantExpression)((NamedValueExpression)(m.Object ?? m.Arguments[0])).Value).Value as IEnumerable;
                if (values == null)
                    return m;

                // Reset is called before each pass so that enumeration starts from the beginning.
                // An empty collection writes entry 1834 alone, with no operand and no list.
                IEnumerator enumerator = values.GetEnumerator();
                enumerator.Reset();
                if (!enumerator.MoveNext())
                {
                    sb.Append(StringTable.GetString(1834));
                    return m;
                }

                // The item type is the collection's first generic type argument or, for a
                // non-generic collection, the type of its first non-null item. It is used only for
                // null items. If every item of a non-generic collection is null, it stays null and
                // those items go to the null-literal branch.
                Type valuesType = values.GetType();
                Type itemType = null;
                if (valuesType.IsGenericType)
                {
                    itemType = valuesType.GetGenericArguments()[0];
                }
                else
                {
                    IEnumerator probe = values.GetEnumerator();
                    probe.Reset();
                    while (probe.MoveNext())
                    {
                        if (probe.Current != null)
                        {
                            itemType = probe.Current.GetType();
                            break;
                        }
                    }
                }

                // Items are joined with entry 1750 into a separate builder, so the finished list
                // can be passed through a format string as one piece.
                string quote = StringTable.GetString(1756);
                var list = new StringBuilder();
                enumerator.Reset();
                while (enumerator.MoveNext())
                {
                    if (list.Length > 0)
                        list.Append(StringTable.GetString(1750));

                    // Each item is quoted by its own type, so nullable items and the items of an
                    // object list are quoted as their values are; a null item keeps the item type.
                    Type type = enumerator.Current == null ? itemType : enumerator.Current.GetType();
                    // DateTime items are written between quotes, formatted with the format at
                    // entry 5116.
                    if (type == typeof(DateTime))
                    {
                        var date = (DateTime)enumerator.Current;
                        list.Append(quote);
                        list.Append(date.ToString(StringTable.GetString(5116)));
                        list.Append(quote);
                    }
                    else if (type == typeof(string) || type == typeof(Guid))
                    {
                        // Strings and Guids are quoted, with any quote text inside them doubled. A
                        // null item of these types writes an empty quoted string rather than the
                        // null literal.
                        string text = enumerator.Current == null ? string.Empty : enumerator.Current.ToString();
                        list.Append(quote);
                        list.Append(text.Replace(quote, quote + quote));
                        list.Append(quote);
                    }
                    else if (enumerator.Current == null)
                    {
                        // Any other null item writes the same text as a null literal.
                        list.Append(StringTable.GetString(2940));
                    }
                    else
                    {
                        // Other values, numbers for example, are written with their own ToString
                        // text and no quotes.
                        list.Append(enumerator.Current.ToString());
                    }
                }

                // Writes the tested value after entry 920, then the finished list through format
                // 1812, then closing entry 150.
                sb.Append(StringTable.GetString(920));
                Visit(m.Object == null ? m.Arguments[1] : m.Arguments[0]);
                sb.Append(string.Format(StringTable.GetString(1812), list.ToString()));
                sb.Append(StringTable.GetString(150));
                return m;
            }

            throw new NotSupportedException(string.Format(StringTable.GetString(1850), name));
        }

        /// <summary>
        /// DateTime constructors with three or six arguments are written as date text assembled
        /// from the argument values. Any other constructor, or another argument count, goes to the
        /// base visitor. In the three-argument form the second and third arguments are each written
        /// three times, once for each piece of text around them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override NewExpression VisitNew(NewExpression nex)
        {
            if (nex.Constructor.DeclaringType == typeof(DateTime))
            {
                if (nex.Arguments.Count == 3)
                {
                    sb.Append(StringTable.GetString(920));
                    Visit(nex.Arguments[0]);
                    sb.Append(StringTable.GetString(5810));
                    Visit(nex.Arguments[1]);
                    sb.Append(StringTable.GetString(5858));
                    Visit(nex.Arguments[1]);
                    sb.Append(StringTable.GetString(2864));
                    Visit(nex.Arguments[1]);
                    sb.Append(StringTable.GetString(2880));
                    sb.Append(StringTable.GetString(5810));
                    Visit(nex.Arguments[2]);
                    sb.Append(StringTable.GetString(5858));
                    Visit(nex.Arguments[2]);
                    sb.Append(StringTable.GetString(2864));
                    Visit(nex.Arguments[2]);
                    sb.Append(StringTable.GetString(2880));
                    sb.Append(StringTable.GetString(150));
                    return nex;
                }

                // The six arguments are written once each, in order, with separators 5898, 5924
                // and 5950 between them.
                if (nex.Arguments.Count == 6)
                {
                    sb.Append(StringTable.GetString(920));
                    Visit(nex.Arguments[0]);
                    sb.Append(StringTable.GetString(5898));
                    Visit(nex.Arguments[1]);
                    sb.Append(StringTable.GetString(5898));
                    Visit(nex.Arguments[2]);
                    sb.Append(StringTable.GetString(5924));
                    Visit(nex.Arguments[3]);
                    sb.Append(StringTable.GetString(5950));
                    Visit(nex.Arguments[4]);
                    sb.Append(StringTable.GetString(5950));
                    Visit(nex.Arguments[5]);
                    sb.Append(StringTable.GetString(150));
                    return nex;
                }
            }

            return base.VisitNew(nex);
        }

        /// <summary>
        /// Writes the unary operators that Visit admits. Convert writes only its operand, so casts
        /// leave no mark in the text. UnaryPlus also writes only its operand, and the operator text
        /// fetched for it is not used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitUnary(UnaryExpression u)
        {
            string op = GetOperator(u);
            switch (u.NodeType)
            {
                case ExpressionType.Convert:
                    Visit(u.Operand);
                    break;
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    sb.Append(op);
                    WriteValue(u.Operand);
                    break;
                case ExpressionType.UnaryPlus:
                    WriteValue(u.Operand);
                    break;
                // Not on a boolean is written as a condition, with entry 0 after the operator. On
                // any other type, the other operator text from GetOperator is put before the
                // operand written as a value.
                case ExpressionType.Not:
                    if (IsBoolean(u.Operand.Type))
                    {
                        sb.Append(op);
                        sb.Append(StringTable.GetString(0));
                        WriteCondition(u.Operand);
                    }
                    else
                    {
                        sb.Append(op);
                        WriteValue(u.Operand);
                    }
                    break;
                default:
                    throw new NotSupportedException(string.Format(StringTable.GetString(2256), u.NodeType));
            }

            return u;
        }

        /// <summary>
        /// Writes a binary node. Power and Coalesce become function-style calls with their own
        /// closing text. Every other admitted operator is written between opening entry 920 and the
        /// closing entry 150 written after the switch, so each node sits in its own pair whatever
        /// the precedence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitBinary(BinaryExpression b)
        {
            string op = GetOperator(b);
            Expression left = b.Left;
            Expression right = b.Right;

            if (b.NodeType == ExpressionType.Power)
            {
                sb.Append(StringTable.GetString(1650));
                WriteValue(left);
                sb.Append(StringTable.GetString(1098));
                WriteValue(right);
                sb.Append(StringTable.GetString(150));
                return b;
            }

            // A chain of right-nested coalesces is flattened into one call. For example, a ?? (b
            // ?? c) writes a, b and c as three arguments separated by entry 1098, instead of a
            // nested call for each.
            if (b.NodeType == ExpressionType.Coalesce)
            {
                sb.Append(StringTable.GetString(2342));
                WriteValue(left);
                sb.Append(StringTable.GetString(1098));
                while (right.NodeType == ExpressionType.Coalesce)
                {
                    var rb = (BinaryExpression)right;
                    WriteValue(rb.Left);
                    sb.Append(StringTable.GetString(1098));
                    right = rb.Right;
                }
                WriteValue(right);
                sb.Append(StringTable.GetString(150));
                return b;
            }

            sb.Append(StringTable.GetString(920));
            switch (b.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    // Boolean operands are written as conditions with the boolean operator text.
                    // Other types, for example two ints, are written as values with the other text
                    // that GetOperator picks from the left operand's type.
                    if (IsBoolean(left.Type))
                    {
                        WriteCondition(left);
                        sb.Append(StringTable.GetString(0));
                        sb.Append(op);
                        sb.Append(StringTable.GetString(0));
                        WriteCondition(right);
                    }
                    else
                    {
                        WriteValue(left);
                        sb.Append(StringTable.GetString(0));
                        sb.Append(op);
                        sb.Append(StringTable.GetString(0));
                        WriteValue(right);
                    }
                    break;
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    if (b.NodeType == ExpressionType.Equal || b.NodeType == ExpressionType.NotEqual)
                    {
                        // For Equal and NotEqual, a null constant writes only the other operand
                        // followed by the suffix VisitIsNull uses, with no operator; NotEqual puts
                        // the boolean negation before it. The right side is checked first; a null
                        // on the left counts only when the right side is not a constant.
                        string negation = b.NodeType == ExpressionType.NotEqual ? StringTable.GetString(2648) + StringTable.GetString(0) : string.Empty;
                        if (right.NodeType == ExpressionType.Constant)
                        {
                            if (((ConstantExpression)right).Value == null)
                            {
                                sb.Append(negation);
                                Visit(left);
                                sb.Append(StringTable.GetString(2414));
                                break;
                            }
                        }
                        else if (left.NodeType == ExpressionType.Constant && ((ConstantExpression)left).Value == null)
                        {
                            sb.Append(negation);
                            Visit(right);
                            sb.Append(StringTable.GetString(2414));
                            break;
                        }
                    }

                    // A comparison of an int-returning method result with constant 0 is rewritten
                    // to compare the method's two operands directly with the same operator. An
                    // instance call with one argument becomes instance op argument. The static
                    // form on string or decimal becomes first argument op second argument. A zero
                    // of another type, such as long, is left as it is.
                    if (left.NodeType == ExpressionType.Call && right.NodeType == ExpressionType.Constant)
                    {
                        var mc = (MethodCallExpression)left;
                        var ce = (ConstantExpression)right;
                        if (ce.Value != null && ce.Value.GetType() == typeof(int) && (int)ce.Value == 0)
                        {
                            if (mc.Method.Name == StringTable.GetString(2434) && !mc.Method.IsStatic && mc.Arguments.Count == 1)
                            {
                                left = mc.Object;
                                right = mc.Arguments[0];
                            }
                            else if ((mc.Method.DeclaringType == typeof(string) || mc.Method.DeclaringType == typeof(decimal))
                                && mc.Method.Name == StringTable.GetString(2456) && mc.Method.IsStatic && mc.Arguments.Count == 2)
                            {
                                left = mc.Arguments[0];
                                right = mc.Arguments[1];
                            }
                        }
                    }

                    // Both operands are written as values, so a predicate on either side is
                    // wrapped by WriteValue.
                    WriteValue(left);
                    sb.Append(StringTable.GetString(0));
                    sb.Append(op);
                    sb.Append(StringTable.GetString(0));
                    WriteValue(right);
                    break;
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Divide:
                case ExpressionType.Modulo:
                case ExpressionType.ExclusiveOr:
                    WriteValue(left);
                    sb.Append(StringTable.GetString(0));
                    sb.Append(op);
                    sb.Append(StringTable.GetString(0));
                    WriteValue(right);
                    break;
                // Shift operators write the left operand, the shift text and the right operand,
                // with their own closing entry 150 inside the outer pair, so two closings follow.
                case ExpressionType.LeftShift:
                    WriteValue(left);
                    sb.Append(StringTable.GetString(2502));
                    WriteValue(right);
                    sb.Append(StringTable.GetString(150));
                    break;
                case ExpressionType.RightShift:
                    WriteValue(left);
                    sb.Append(StringTable.GetString(2474));
                    WriteValue(right);
                    sb.Append(StringTable.GetString(150));
                    break;
                default:
                    throw new NotSupportedException(string.Format(StringTable.GetString(2530), b.NodeType));
            }
            sb.Append(StringTable.GetString(150));
            return b;
        }

        /// <summary>
        /// Maps decimal method names to operator text for the infix form in VisitMethodCall. An
        /// unknown name yields null, which appends nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetOperator(string methodName)
        {
            if (methodName == StringTable.GetString(1256))
                return StringTable.GetString(2618);
            if (methodName == StringTable.GetString(1266))
                return StringTable.GetString(1426);
            if (methodName == StringTable.GetString(1286))
                return StringTable.GetString(2624);
            if (methodName == StringTable.GetString(1306))
                return StringTable.GetString(2630);
            if (methodName == StringTable.GetString(1344))
                return StringTable.GetString(1426);
            if (methodName == StringTable.GetString(1322))
                return StringTable.GetString(2636);
            return null;
        }

        /// <summary>
        /// Operator text for VisitUnary. Not uses different text depending on whether its operand
        /// is boolean. Unlisted node types get an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetOperator(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                    return StringTable.GetString(1426);
                case ExpressionType.UnaryPlus:
                    return StringTable.GetString(2618);
                case ExpressionType.Not:
                    return IsBoolean(u.Operand.Type) ? StringTable.GetString(2648) : StringTable.GetString(2642);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Operator text for VisitBinary. And and Or choose between two texts by the left operand's
        /// type, matching the branch that VisitBinary takes. Unlisted node types get an empty
        /// string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetOperator(BinaryExpression b)
        {
            switch (b.NodeType)
            {
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                    return StringTable.GetString(2618);
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    return IsBoolean(b.Left.Type) ? StringTable.GetString(2658) : StringTable.GetString(2364);
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return IsBoolean(b.Left.Type) ? StringTable.GetString(2668) : StringTable.GetString(2390);
                case ExpressionType.Equal:
                    return StringTable.GetString(2676);
                case ExpressionType.NotEqual:
                    return StringTable.GetString(2682);
                case ExpressionType.LessThan:
                    return StringTable.GetString(2690);
                case ExpressionType.LessThanOrEqual:
                    return StringTable.GetString(2696);
                case ExpressionType.GreaterThan:
                    return StringTable.GetString(2704);
                case ExpressionType.GreaterThanOrEqual:
                    return StringTable.GetString(2710);
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                    return StringTable.GetString(2624);
                case ExpressionType.Divide:
                    return StringTable.GetString(2630);
                case ExpressionType.Modulo:
                    return StringTable.GetString(2636);
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    return StringTable.GetString(1426);
                case ExpressionType.ExclusiveOr:
                    return StringTable.GetString(2718);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Both bool and nullable bool count as boolean, so a bool? result takes the condition
        /// paths.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsBoolean(Type type)
        {
            return type == typeof(bool) || type == typeof(bool?);
        }

        /// <summary>
        /// Tells whether a node already yields a truth value. Logical, Not and method-call nodes
        /// count only when typed as boolean. Comparisons and the Exists, In, IsNull and Between
        /// nodes always count. WriteCondition and WriteValue use this to decide whether to add
        /// text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsPredicate(Expression expr)
        {
            switch (expr.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return IsBoolean(expr.Type);
                case ExpressionType.Not:
                    return IsBoolean(expr.Type);
                case ExpressionType.Call:
                    return IsBoolean(expr.Type);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case (ExpressionType)DbExpressionType.Exists:
                case (ExpressionType)DbExpressionType.In:
                case (ExpressionType)DbExpressionType.IsNull:
                case (ExpressionType)DbExpressionType.Between:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes a node where a condition is required. A non-predicate, such as a boolean column,
        /// is followed by entry 2724 to turn the value into a condition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Expression WriteCondition(Expression expr)
        {
            Visit(expr);
            if (!IsPredicate(expr))
                sb.Append(StringTable.GetString(2724));
            return expr;
        }

        /// <summary>
        /// Writes a node where a value is required. A predicate is enclosed between entries 2738
        /// and 2764 so that a comparison can stand in for a value. Anything else is written as it
        /// is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Expression WriteValue(Expression expr)
        {
            if (IsPredicate(expr))
            {
                sb.Append(StringTable.GetString(2738));
                Visit(expr);
                sb.Append(StringTable.GetString(2764));
            }
            else
            {
                Visit(expr);
            }
            return expr;
        }

        /// <summary>
        /// A predicate test produces one multi-branch form. Each conditional nested in the false
        /// branch adds another test and value pair after entry 2848 instead of opening a new form.
        /// The last false branch, if any, follows entry 2864. For example, a ? x : b ? y : z writes
        /// two test and value pairs, then z.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitConditional(ConditionalExpression c)
        {
            if (IsPredicate(c.Test))
            {
                sb.Append(StringTable.GetString(2806));
                WriteCondition(c.Test);
                sb.Append(StringTable.GetString(2832));
                WriteValue(c.IfTrue);
                Expression ifFalse = c.IfFalse;
                while (ifFalse != null && ifFalse.NodeType == ExpressionType.Conditional)
                {
                    var nested = (ConditionalExpression)ifFalse;
                    sb.Append(StringTable.GetString(2848));
                    WriteCondition(nested.Test);
                    sb.Append(StringTable.GetString(2832));
                    WriteValue(nested.IfTrue);
                    ifFalse = nested.IfFalse;
                }
                if (ifFalse != null)
                {
                    sb.Append(StringTable.GetString(2864));
                    WriteValue(ifFalse);
                }
                sb.Append(StringTable.GetString(2880));
            }
            else
            {
                // A test that is not a predicate is written as a value after entry 2894, followed
                // by the false branch and then the true branch.
                sb.Append(StringTable.GetString(2894));
                WriteValue(c.Test);
                sb.Append(StringTable.GetString(2910));
                WriteValue(c.IfFalse);
                sb.Append(StringTable.GetString(2864));
                WriteValue(c.IfTrue);
                sb.Append(StringTable.GetString(2880));
            }
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitConstant(ConstantExpression c)
        {
            WriteLiteral(c.Value);
            return c;
        }

        /// <summary>
        /// Writes null as entry 2940 and a bool as 1 or 0. A string is quoted, with each quote
        /// inside it doubled. An enum writes its value as an int, and any other Object-typed value
        /// throws. All other type codes, such as numbers and DateTime, are appended with their
        /// ToString text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void WriteLiteral(object value)
        {
            if (value == null)
            {
                sb.Append(StringTable.GetString(2940));
                return;
            }

            // An enum reads as the type code of its underlying type, so it is sent to the Object case.
            switch (value.GetType().IsEnum ? TypeCode.Object : Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean:
                    sb.Append((bool)value ? 1 : 0);
                    break;
                case TypeCode.String:
                    string quote = StringTable.GetString(1756);
                    sb.Append(quote);
                    sb.Append(((string)value).Replace(quote, quote + quote));
                    sb.Append(quote);
                    break;
                case TypeCode.Object:
                    if (!value.GetType().IsEnum)
                        throw new NotSupportedException(string.Format(StringTable.GetString(2952), value));
                    // Convert.ChangeType turns the enum into its numeric value as an int.
                    sb.Append(Convert.ChangeType(value, typeof(int)));
                    break;
                default:
                    sb.Append(value);
                    break;
            }
        }

        /// <summary>
        /// Reuses the name already given to an alias, or makes a new one from entry 3034 and the
        /// number of names so far. The first alias gets suffix 0, the next 1, and so on, so names
        /// depend on the order in which aliases are first met in the walk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetAliasName(TableAlias alias)
        {
            string name;
            if (!aliases.TryGetValue(alias, out name))
            {
                name = StringTable.GetString(3034) + aliases.Count;
                aliases.Add(alias, name);
            }
            return name;
        }

        /// <summary>
        /// A column with an alias gets its alias name and entry 3040 before the column name.
        /// Without an alias only the bare name is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitColumn(ColumnExpression column)
        {
            if (column.Alias != null)
            {
                sb.Append(GetAliasName(column.Alias));
                sb.Append(StringTable.GetString(3040));
            }
            MappingMetaData.Create(column.Type);
            sb.Append(column.Name);
            return column;
        }

        /// <summary>
        /// Only a projection whose projector is a single column is supported. Its source is written
        /// between entries 920 and 150, starting on a new line one level deeper. The depth is
        /// restored after the closing text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitProjection(ProjectionExpression proj)
        {
            if (!(proj.Projector is ColumnExpression))
                throw new NotSupportedException(StringTable.GetString(3046));

            sb.Append(StringTable.GetString(920));
            AppendNewLine(WriteMode.Inner);
            Visit(proj.Source);
            sb.Append(StringTable.GetString(150));
            Indent(WriteMode.Outer);
            return proj;
        }

        /// <summary>
        /// Writes the clauses of a select in a fixed order: columns, FROM source, WHERE, grouping,
        /// ordering, then the Take text and the paging text. Each clause after the column list
        /// starts on a new line at the current depth. A Between in Where marked Skip is not written
        /// as a condition; it supplies the paging bounds used at the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitSelect(SelectExpression select)
        {
            sb.Append(StringTable.GetString(3152));
            if (select.IsDistinct)
                sb.Append(StringTable.GetString(3170));

            // Row-number columns are skipped. After each value, the column name is added as an
            // alias only when the name is set and differs from the name of the column written, so
            // a plain column keeps its own name.
            if (select.Columns.Count > 0)
            {
                for (int i = 0, n = select.Columns.Count; i < n; i++)
                {
                    ColumnDeclaration column = select.Columns[i];
                    if (column.Expression is RowNumberExpression)
                        continue;
                    if (i > 0)
                        sb.Append(StringTable.GetString(1098));
                    var c = WriteValue(column.Expression) as ColumnExpression;
                    if (string.IsNullOrEmpty(column.Name))
                        continue;
                    if (c == null || c.Name != column.Name)
                    {
                        sb.Append(StringTable.GetString(0));
                        sb.Append(column.Name);
                    }
                }
            }
            else
            {
                // A select with no columns writes entry 3208, and also entry 3222 when it sits
                // inside a source.
                sb.Append(StringTable.GetString(3208));
                if (isNested)
                    sb.Append(StringTable.GetString(3222));
            }

            if (select.From != null)
            {
                AppendNewLine(WriteMode.Same);
                sb.Append(StringTable.GetString(3240));
                // VisitSource sets isNested while the source is written and restores the old value
                // afterwards.
                VisitSource(select.From);
            }

            if (select.Where != null)
            {
                var between = select.Where as BetweenExpression;
                if (between == null || !between.Skip)
                {
                    AppendNewLine(WriteMode.Same);
                    sb.Append(StringTable.GetString(3254));
                    WriteCondition(select.Where);
                }
            }

            if (select.GroupBy != null && select.GroupBy.Count > 0)
            {
                AppendNewLine(WriteMode.Same);
                sb.Append(StringTable.GetString(3318));
                for (int i = 0, n = select.GroupBy.Count; i < n; i++)
                {
                    if (i > 0)
                        sb.Append(StringTable.GetString(1098));
                    WriteValue(select.GroupBy[i]);
                }
            }

            if (select.OrderBy != null && select.OrderBy.Count > 0)
            {
                AppendNewLine(WriteMode.Same);
                sb.Append(StringTable.GetString(3340));
                for (int i = 0, n = select.OrderBy.Count; i < n; i++)
                {
                    OrderExpression order = select.OrderBy[i];
                    if (i > 0)
                        sb.Append(StringTable.GetString(1098));
                    WriteValue(order.Expression);
                    // Any order type other than Ascending writes entry 3362 after the expression.
                    if (order.OrderType != OrderType.Ascending)
                        sb.Append(StringTable.GetString(3362));
                }
            }

            // Take is put into format 5266 as its ToString text.
            if (select.Take != null)
                sb.Append(string.Format(StringTable.GetString(5266), select.Take));

            // Paging bounds become a start offset and a count: start is the lower bound minus one,
            // and the count is the upper bound minus that start. For example, bounds 11 and 20
            // give start 10 and count 10, which are put into format 5296.
            var page = select.Where as BetweenExpression;
            if (page != null && page.Skip)
            {
                // The paging bounds must be BinaryExpression nodes that
                // ExpressionEvaluator.EvaluateToInt can reduce to ints.
                int start = ExpressionEvaluator.EvaluateToInt((BinaryExpression)page.Lower);
                int end = ExpressionEvaluator.EvaluateToInt((BinaryExpression)page.Upper);
                start--;
                end -= start;
                sb.Append(string.Format(StringTable.GetString(5296), start, end));
            }

            return select;
        }

        /// <summary>
        /// Writes a FROM source. A table writes its name, entry 5330 and its alias name. A nested
        /// select is enclosed between entries 920 and 150 on deeper lines, followed by its alias,
        /// and the depth is then restored. Joins go to VisitJoin, and any other node type throws. A
        /// select nested more deeply still sees isNested as true, because each inner call saves and
        /// restores true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitSource(Expression source)
        {
            bool saveIsNested = isNested;
            isNested = true;
            switch ((DbExpressionType)source.NodeType)
            {
                case DbExpressionType.Table:
                    var table = (TableExpression)source;
                    sb.Append(table.Name);
                    sb.Append(StringTable.GetString(5330));
                    sb.Append(GetAliasName(table.Alias));
                    break;
                case DbExpressionType.Select:
                    var select = (SelectExpression)source;
                    sb.Append(StringTable.GetString(920));
                    AppendNewLine(WriteMode.Inner);
                    Visit(select);
                    AppendNewLine(WriteMode.Same);
                    sb.Append(StringTable.GetString(150));
                    sb.Append(StringTable.GetString(5330));
                    sb.Append(GetAliasName(select.Alias));
                    Indent(WriteMode.Outer);
                    break;
                case DbExpressionType.Join:
                    VisitJoin((JoinExpression)source);
                    break;
                default:
                    throw new InvalidOperationException(StringTable.GetString(3376));
            }
            isNested = saveIsNested;
            return source;
        }

        /// <summary>
        /// Writes the left source, a new line, the join text for the join type, then the right
        /// source. Join types not listed write no join text. A condition goes on a deeper line
        /// after entry 3586, and the depth is restored after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitJoin(JoinExpression join)
        {
            VisitSource(join.Left);
            AppendNewLine(WriteMode.Same);
            switch (join.Join)
            {
                case JoinType.InnerJoin:
                    sb.Append(StringTable.GetString(3442));
                    break;
                case JoinType.LeftOuterJoin:
                    sb.Append(StringTable.GetString(3468));
                    break;
                case JoinType.RightOuterJoin:
                    sb.Append(StringTable.GetString(3494));
                    break;
                case JoinType.CrossJoin:
                    sb.Append(StringTable.GetString(3522));
                    break;
                case JoinType.CrossApply:
                    sb.Append(StringTable.GetString(3550));
                    break;
            }
            VisitSource(join.Right);
            if (join.Condition != null)
            {
                AppendNewLine(WriteMode.Inner);
                sb.Append(StringTable.GetString(3586));
                WriteCondition(join.Condition);
                Indent(WriteMode.Outer);
            }
            return join;
        }

        /// <summary>
        /// Aggregate function names by aggregate type; any other type throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetAggregateName(AggregateType aggregateType)
        {
            switch (aggregateType)
            {
                case AggregateType.Count:
                    return StringTable.GetString(3596);
                case AggregateType.Sum:
                    return StringTable.GetString(3610);
                case AggregateType.Min:
                    return StringTable.GetString(3620);
                case AggregateType.Max:
                    return StringTable.GetString(3630);
                case AggregateType.Avg:
                    return StringTable.GetString(3640);
                default:
                    throw new Exception(string.Format(StringTable.GetString(3650), aggregateType));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RequiresAsterisk(AggregateType aggregateType)
        {
            return aggregateType == AggregateType.Count;
        }

        /// <summary>
        /// Writes the aggregate name, opening entry 920, the distinct marker when set, the argument
        /// as a value, and closing entry 150. Count with no argument writes entry 2624 in place of
        /// one. Other aggregates with no argument write nothing between the opening and closing
        /// entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitAggregate(AggregateExpression aggregate)
        {
            sb.Append(GetAggregateName(aggregate.AggregateType));
            sb.Append(StringTable.GetString(920));
            if (aggregate.IsDistinct)
                sb.Append(StringTable.GetString(3170));
            if (aggregate.Argument != null)
                WriteValue(aggregate.Argument);
            else if (RequiresAsterisk(aggregate.AggregateType))
                sb.Append(StringTable.GetString(2624));
            sb.Append(StringTable.GetString(150));
            return aggregate;
        }

        /// <summary>
        /// The operand is written as a value, followed by entry 2414, the same suffix VisitBinary
        /// writes for a comparison with a null constant.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitIsNull(IsNullExpression isnull)
        {
            WriteValue(isnull.Expression);
            sb.Append(StringTable.GetString(2414));
            return isnull;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitBetween(BetweenExpression between)
        {
            // Paging betweens write nothing here; VisitSelect writes them as paging text instead.
            if (between.Skip)
                return between;

            WriteValue(between.Expression);
            sb.Append(StringTable.GetString(3758));
            WriteValue(between.Lower);
            sb.Append(StringTable.GetString(3744));
            WriteValue(between.Upper);
            return between;
        }

        /// <summary>
        /// Row-number nodes write nothing, and VisitSelect also skips columns that hold one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitRowNumber(RowNumberExpression rowNumber)
        {
            return rowNumber;
        }

        /// <summary>
        /// A scalar subquery has the same layout as a nested source: the inner select on deeper
        /// lines between entries 920 and 150, with the depth restored afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitScalar(ScalarExpression subquery)
        {
            sb.Append(StringTable.GetString(920));
            AppendNewLine(WriteMode.Inner);
            Visit(subquery.Select);
            AppendNewLine(WriteMode.Same);
            sb.Append(StringTable.GetString(150));
            Indent(WriteMode.Outer);
            return subquery;
        }

        /// <summary>
        /// Same layout as VisitScalar, with entry 3780 as the opening text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitExists(ExistsExpression exists)
        {
            sb.Append(StringTable.GetString(3780));
            AppendNewLine(WriteMode.Inner);
            Visit(exists.Select);
            AppendNewLine(WriteMode.Same);
            sb.Append(StringTable.GetString(150));
            Indent(WriteMode.Outer);
            return exists;
        }

        /// <summary>
        /// Writes the tested value and entry 3798, then either a subquery on deeper lines or the
        /// value list separated by 1098, each closed by 150. With neither a select nor values, only
        /// the value and entry 3798 are written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitIn(InExpression @in)
        {
            WriteValue(@in.Expression);
            sb.Append(StringTable.GetString(3798));
            if (@in.Select != null)
            {
                AppendNewLine(WriteMode.Inner);
                Visit(@in.Select);
                AppendNewLine(WriteMode.Same);
                sb.Append(StringTable.GetString(150));
                Indent(WriteMode.Outer);
            }
            else if (@in.Values != null)
            {
                for (int i = 0, n = @in.Values.Count; i < n; i++)
                {
                    if (i > 0)
                        sb.Append(StringTable.GetString(1098));
                    WriteValue(@in.Values[i]);
                }
                sb.Append(StringTable.GetString(150));
            }
            return @in;
        }

        /// <summary>
        /// Writes only a parameter reference made of entry 5976 and the name. The value itself is
        /// not written into the text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override Expression VisitNamedValue(NamedValueExpression value)
        {
            sb.Append(StringTable.GetString(5976) + value.Name);
            return value;
        }
    }
}
