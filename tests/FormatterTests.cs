/*
 * Checks the SQL formatter piece by piece: each test builds an expression tree by hand, formats
 * it, mostly with MySqlLanguage, and compares the result with text assembled from StringTable
 * pieces, NL line breaks and A alias names. Only piece ids are compared, so the tests pin down
 * which pieces appear, their order, the indentation depth and the alias numbering.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Resources;
using Xunit;
using ZENSANIA.Data.Linq;

namespace ZENSANIA.Data.Tests
{
    public class FormatterTests
    {
        private static readonly ColumnExpression Id = new ColumnExpression(typeof(int), null, "id");
        private static readonly ColumnExpression Name = new ColumnExpression(typeof(string), null, "name");
        private static readonly ColumnExpression Active = new ColumnExpression(typeof(bool), null, "active");

        // Expected text: an int is the StringTable piece of that id, a string stands as it is.
        private static string T(params object[] parts)
        {
            // Only an int turns into a piece, so numeric literals in the expected text, such as
            // "1", must be passed as strings.
            return string.Concat(parts.Select(p => p is int id ? StringTable.GetString(id) : (string)p));
        }

        private static string NL(int depth)
        {
            // Two copies of piece 0 per depth, matching the formatter's two padding units per
            // level; NL(1) is a line break plus four copies.
            return Environment.NewLine + string.Concat(Enumerable.Repeat(StringTable.GetString(0), depth * 2));
        }

        private static string A(int number)
        {
            // Aliases are piece 3034 plus a counter that starts at 0 for the first alias written
            // in each Format call.
            return StringTable.GetString(3034) + number;
        }

        private static string Format(Expression expression)
        {
            return new MySqlLanguage().Format(expression);
        }

        private static ColumnExpression Col(TableAlias alias, string name)
        {
            return new ColumnExpression(typeof(int), alias, name);
        }

        private static SelectExpression Select(Expression from, params ColumnDeclaration[] columns)
        {
            return new SelectExpression(new TableAlias(), columns, from, null, null, null, false, null);
        }

        private static SelectExpression Orders()
        {
            TableAlias b = new TableAlias();
            return Select(new TableExpression(b, "orders"), new ColumnDeclaration("id", Col(b, "id")));
        }

        [Fact]
        public void EachLanguageFormatsASelect()
        {
            TableAlias a = new TableAlias();
            SelectExpression select = new SelectExpression(new TableAlias(),
                new[] { new ColumnDeclaration("id", Col(a, "id")), new ColumnDeclaration("name", Col(a, "name")) },
                new TableExpression(a, "people"),
                Expression.GreaterThan(Col(a, "id"), new NamedValueExpression("p", Expression.Constant(1))),
                null, new[] { new OrderExpression(OrderType.Descending, Col(a, "name")) }, false, null);
            // Alias a is met first in the column list, so it becomes A(0); the outer select's
            // alias never appears, and the named value writes 5976 and "p", not the constant 1.
            string expected = T(3152, A(0), 3040, "id", 1098, A(0), 3040, "name",
                NL(0), 3240, "people", 5330, A(0),
                NL(0), 3254, 920, A(0), 3040, "id", 0, 2704, 0, 5976, "p", 150,
                NL(0), 3340, A(0), 3040, "name", 3362);
            Assert.Equal(expected, new MySqlLanguage().Format(select));
            Assert.Equal(expected, new PLSqlLanguage().Format(select));
            Assert.Equal(expected, new SqliteLanguage().Format(select));
        }

        [Fact]
        public void ColumnListNamesOnlyWhatDiffersAndAggregatesTakeTheirPieces()
        {
            TableAlias a = new TableAlias();
            SelectExpression select = new SelectExpression(new TableAlias(), new[]
            {
                new ColumnDeclaration("total", new AggregateExpression(typeof(int), AggregateType.Count, null, false)),
                new ColumnDeclaration("n", Col(a, "name")),
                new ColumnDeclaration("", Col(a, "id")),
                new ColumnDeclaration("flag", Expression.Equal(Col(a, "id"), Expression.Constant(1))),
                new ColumnDeclaration("rn", new RowNumberExpression())
            }, new TableExpression(a, "people"), null, null, null, true, null);
            // Distinct adds 3170 after 3152; a Count with no argument writes 2624 in its place, a
            // column declared under another name gets piece 0 and that name, the comparison is
            // wrapped in 2738 and 2764, and the rn column is left out entirely.
            Assert.Equal(T(3152, 3170, 3596, 920, 2624, 150, 0, "total", 1098, A(0), 3040, "name", 0, "n",
                1098, A(0), 3040, "id", 1098, 2738, 920, A(0), 3040, "id", 0, 2676, 0, "1", 150, 2764, 0, "flag",
                NL(0), 3240, "people", 5330, A(0)), Format(select));

            // A distinct Sum reuses piece 3170 before its argument.
            Assert.Equal(T(3610, 920, 3170, "id", 150), Format(new AggregateExpression(typeof(int), AggregateType.Sum, Id, true)));

            SelectExpression nested = Select(Select(new TableExpression(new TableAlias(), "people")));
            // Selects with no columns write 3208; the inner one is indented one level, and its
            // alias A(1) follows its close because its table took A(0) first.
            Assert.Equal(T(3152, 3208, NL(0), 3240, 920, NL(1), 3152, 3208, 3222, NL(1), 3240, "people", 5330, A(0),
                NL(1), 150, 5330, A(1)), Format(nested));
        }

        [Fact]
        public void JoinsNestedSelectsAndSubqueriesTakeAliasesInFirstUseOrderAndIndent()
        {
            TableAlias a = new TableAlias();
            SelectExpression orders = Orders();
            JoinExpression join = new JoinExpression(JoinType.InnerJoin, new TableExpression(a, "people"), orders,
                Expression.Equal(Col(a, "id"), Col(orders.Alias, "id")));
            // The table a is A(0); inside the joined subquery its table takes A(1) and the
            // subquery itself A(2) after it closes, and the join condition sits on a depth-1 line.
            Assert.Equal(T(3152, A(0), 3040, "name", NL(0), 3240, "people", 5330, A(0),
                NL(0), 3442, 920, NL(1), 3152, A(1), 3040, "id", NL(1), 3240, "orders", 5330, A(1), NL(1), 150, 5330, A(2),
                NL(1), 3586, 920, A(0), 3040, "id", 0, 2676, 0, A(2), 3040, "id", 150),
                Format(Select(join, new ColumnDeclaration("name", Col(a, "name")))));

            JoinExpression left = new JoinExpression(JoinType.LeftOuterJoin, new TableExpression(a, "people"), new TableExpression(new TableAlias(), "orders"), null);
            Assert.Equal(T(3152, 3208, NL(0), 3240, "people", 5330, A(0), NL(0), 3468, "orders", 5330, A(1)), Format(Select(left)));

            string inner = T(3152, A(0), 3040, "id", NL(1), 3240, "orders", 5330, A(0));
            // A projection over a column brackets its select, opening a depth-1 line but closing
            // on the same line; the inner table is A(0) again because numbering restarts per
            // Format call.
            Assert.Equal(T(920, NL(1), inner, 150), Format(new ProjectionExpression(Orders(), Col(null, "id"))));
            Assert.Throws<NotSupportedException>(() => Format(new ProjectionExpression(Orders(), Expression.Constant(1))));
            // Scalar, exists and in-subquery each close on a fresh depth-1 line, unlike the
            // projection above.
            Assert.Equal(T(920, NL(1), inner, NL(1), 150), Format(new ScalarExpression(typeof(int), Orders())));
            Assert.Equal(T(3780, NL(1), inner, NL(1), 150), Format(new ExistsExpression(Orders())));
            Assert.Equal(T("id", 3798, NL(1), inner, NL(1), 150), Format(new InExpression(Id, Orders())));
        }

        [Fact]
        public void GroupingOrderingTakeAndPagingComeLastInOrder()
        {
            TableAlias a = new TableAlias();
            BetweenExpression page = new BetweenExpression(new RowNumberExpression(),
                Expression.Add(Expression.Constant(10), Expression.Constant(1)), Expression.Add(Expression.Constant(15), Expression.Constant(5)), true);
            SelectExpression select = new SelectExpression(new TableAlias(), new[] { new ColumnDeclaration("id", Col(a, "id")) },
                new TableExpression(a, "people"), page, new Expression[] { Col(a, "name") },
                new[] { new OrderExpression(OrderType.Ascending, Col(a, "id")) }, false, Expression.Constant(10));
            // The row-number range in the where slot yields no where line; group-by 3318 and
            // order-by 3340 follow, then 5266 and 5296, with neither the bounds nor the take of 10
            // written as text.
            Assert.Equal(T(3152, A(0), 3040, "id", NL(0), 3240, "people", 5330, A(0), NL(0), 3318, A(0), 3040, "name",
                NL(0), 3340, A(0), 3040, "id", 5266, 5296), Format(select));

            SelectExpression filtered = new SelectExpression(new TableAlias(), new[] { new ColumnDeclaration("id", Col(a, "id")) },
                new TableExpression(a, "people"), new BetweenExpression(Col(a, "id"), Expression.Constant(1), Expression.Constant(5), false), null, null, false, null);
            // With the last flag false, a between on a plain column goes in the where line as the
            // column, 3758, the low bound, 3744 and the high bound.
            Assert.Equal(T(3152, A(0), 3040, "id", NL(0), 3240, "people", 5330, A(0), NL(0), 3254, A(0), 3040, "id", 3758, "1", 3744, "5"), Format(filtered));
        }

        [Fact]
        public void NullTestsInAndBetweenWriteTheirPieces()
        {
            // A comparison with a null constant on either side becomes a null test on the other
            // operand, in brackets, and a not-equal puts 2648 in front.
            Assert.Equal(T(920, "name", 2414, 150), Format(Expression.Equal(Name, Expression.Constant(null, typeof(string)))));
            Assert.Equal(T(920, "name", 2414, 150), Format(Expression.Equal(Expression.Constant(null, typeof(string)), Name)));
            Assert.Equal(T(920, 2648, 0, "name", 2414, 150), Format(Expression.NotEqual(Name, Expression.Constant(null, typeof(string)))));
            Assert.Equal(T("name", 2414), Format(new IsNullExpression(Name)));
            // Listed values are separated by 1098, the same piece that separates columns.
            Assert.Equal(T("id", 3798, "1", 1098, "2", 150),
                Format(new InExpression(Id, new Expression[] { Expression.Constant(1), Expression.Constant(2) })));
            Assert.Equal(T("id", 3758, "1", 3744, "5"),
                Format(new BetweenExpression(Id, Expression.Constant(1), Expression.Constant(5), false)));
        }

        [Fact]
        public void OperatorsStandBetweenOperandsAndConditionsGetTheirSuffix()
        {
            Assert.Equal(T(920, "id", 0, 2618, 0, "1", 150), Format(Expression.Add(Id, Expression.Constant(1))));
            // A bool column used as a condition gets suffix 2724; the comparison beside it does
            // not, and each binary node adds its own brackets with piece 0 around its operator.
            Assert.Equal(T(920, "active", 2724, 0, 2658, 0, 920, "id", 0, 2676, 0, "1", 150, 150),
                Format(Expression.AndAlso(Active, Expression.Equal(Id, Expression.Constant(1)))));
            Assert.Equal(T(2648, 0, "active", 2724), Format(Expression.Not(Active)));
            Assert.Equal(T(1426, "id"), Format(Expression.Negate(Id)));
            Assert.Equal("id", Format(Expression.Convert(Id, typeof(long))));
            // The conditional writes its test, then each branch after its own piece, closed by
            // 2880.
            Assert.Equal(T(2806, 920, "id", 0, 2676, 0, "1", 150, 2832, "1", 2864, "0", 2880),
                Format(Expression.Condition(Expression.Equal(Id, Expression.Constant(1)), Expression.Constant(1), Expression.Constant(0))));
        }

        [Fact]
        public void LiteralsAndUnsupportedNodes()
        {
            string quote = StringTable.GetString(1756);
            // A quote piece inside a string literal is doubled, and the literal is wrapped in that
            // piece.
            Assert.Equal(quote + "a" + quote + quote + "b" + quote, Format(Expression.Constant("a" + quote + "b")));
            Assert.Equal("1", Format(Expression.Constant(true)));
            Assert.Equal(T(2940), Format(Expression.Constant(null)));
            Assert.Equal("1", Format(Expression.Constant(DayOfWeek.Monday)));
            // Constants of other types and member access are not supported, and a bare parameter
            // fails with exactly Exception, since Assert.Throws does not accept subclasses.
            Assert.Throws<NotSupportedException>(() => Format(Expression.Constant(new object())));
            Assert.Throws<NotSupportedException>(() => Format(Expression.Property(Name, "Length")));
            Assert.Throws<Exception>(() => Format(Expression.Parameter(typeof(int))));
        }
    }
}
