using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZENSANIA.Data.Linq
{
    /// <summary>
    /// Node types of the database expressions, numbered above those of <see cref="ExpressionType"/>.
    /// </summary>
    public enum DbExpressionType
    {
        Table = 1000,
        Column,
        Select,
        Projection,
        Join,
        Aggregate,
        Scalar,
        Exists,
        In,
        AggregateSubquery,
        IsNull,
        Between,
        RowNumber,
        NamedValue
    }

    /// <summary>
    /// Kinds of join.
    /// </summary>
    public enum JoinType
    {
        InnerJoin,
        LeftOuterJoin,
        RightOuterJoin,
        CrossJoin,
        CrossApply
    }

    /// <summary>
    /// Directions of an ordering.
    /// </summary>
    public enum OrderType
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// Aggregate functions.
    /// </summary>
    public enum AggregateType
    {
        Count,
        Sum,
        Min,
        Max,
        Avg
    }

    /// <summary>
    /// Base of the database expressions: an expression whose node type is a <see cref="DbExpressionType"/> value.
    /// </summary>
    public abstract class DbExpression : Expression
    {
        private readonly DbExpressionType nodeType;
        private readonly Type type;

        /// <summary>
        /// Creates a node of the given node type and value type.
        /// </summary>
        protected DbExpression(DbExpressionType nodeType, Type type)
        {
            this.nodeType = nodeType;
            this.type = type;
        }

        /// <summary>
        /// The node type, a <see cref="DbExpressionType"/> value.
        /// </summary>
        public override ExpressionType NodeType
        {
            get { return (ExpressionType)nodeType; }
        }

        /// <summary>
        /// The type of the node's value.
        /// </summary>
        public override Type Type
        {
            get { return type; }
        }
    }

    /// <summary>
    /// Identifies a table or subquery; the formatter names it in first-use order.
    /// </summary>
    public class TableAlias
    {
    }

    /// <summary>
    /// A table with its alias.
    /// </summary>
    public class TableExpression : DbExpression
    {
        /// <summary>
        /// Creates a table node.
        /// </summary>
        public TableExpression(TableAlias alias, string name)
            : base(DbExpressionType.Table, typeof(void))
        {
            Alias = alias;
            Name = name;
        }

        /// <summary>
        /// The table's alias.
        /// </summary>
        public TableAlias Alias { get; }

        /// <summary>
        /// The table's name.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// A column of an aliased source.
    /// </summary>
    public class ColumnExpression : DbExpression
    {
        /// <summary>
        /// Creates a column node of the given value type.
        /// </summary>
        public ColumnExpression(Type type, TableAlias alias, string name)
            : base(DbExpressionType.Column, type)
        {
            Alias = alias;
            Name = name;
        }

        /// <summary>
        /// The alias of the column's source, or null.
        /// </summary>
        public TableAlias Alias { get; }

        /// <summary>
        /// The column's name.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// A column that a select declares: its name and value.
    /// </summary>
    public class ColumnDeclaration
    {
        /// <summary>
        /// Creates a column declaration.
        /// </summary>
        public ColumnDeclaration(string name, Expression expression)
        {
            Name = name;
            Expression = expression;
        }

        /// <summary>
        /// The declared name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The declared value.
        /// </summary>
        public Expression Expression { get; }
    }

    /// <summary>
    /// An ordering of a select.
    /// </summary>
    public class OrderExpression
    {
        /// <summary>
        /// Creates an ordering.
        /// </summary>
        public OrderExpression(OrderType orderType, Expression expression)
        {
            OrderType = orderType;
            Expression = expression;
        }

        /// <summary>
        /// The direction.
        /// </summary>
        public OrderType OrderType { get; }

        /// <summary>
        /// The value ordered by.
        /// </summary>
        public Expression Expression { get; }
    }

    /// <summary>
    /// A select with its columns, source, filter, grouping, ordering and take.
    /// </summary>
    public class SelectExpression : DbExpression
    {
        /// <summary>
        /// Creates a select node; where, groupBy, orderBy and take may be null.
        /// </summary>
        public SelectExpression(TableAlias alias, IList<ColumnDeclaration> columns, Expression from, Expression where,
            IList<Expression> groupBy, IList<OrderExpression> orderBy, bool isDistinct, Expression take)
            : base(DbExpressionType.Select, typeof(void))
        {
            Alias = alias;
            Columns = columns;
            From = from;
            Where = where;
            GroupBy = groupBy;
            OrderBy = orderBy;
            IsDistinct = isDistinct;
            Take = take;
        }

        /// <summary>
        /// The select's alias.
        /// </summary>
        public TableAlias Alias { get; }

        /// <summary>
        /// The declared columns.
        /// </summary>
        public IList<ColumnDeclaration> Columns { get; }

        /// <summary>
        /// The source: a table, a select or a join.
        /// </summary>
        public Expression From { get; }

        /// <summary>
        /// The filter.
        /// </summary>
        public Expression Where { get; }

        /// <summary>
        /// The grouping values.
        /// </summary>
        public IList<Expression> GroupBy { get; }

        /// <summary>
        /// The orderings.
        /// </summary>
        public IList<OrderExpression> OrderBy { get; }

        /// <summary>
        /// Whether only distinct rows are selected.
        /// </summary>
        public bool IsDistinct { get; }

        /// <summary>
        /// The number of rows to take.
        /// </summary>
        public Expression Take { get; }
    }

    /// <summary>
    /// A select and the value projected from its rows.
    /// </summary>
    public class ProjectionExpression : DbExpression
    {
        /// <summary>
        /// Creates a projection node.
        /// </summary>
        public ProjectionExpression(SelectExpression source, Expression projector)
            : base(DbExpressionType.Projection, projector.Type)
        {
            Source = source;
            Projector = projector;
        }

        /// <summary>
        /// The select projected from.
        /// </summary>
        public SelectExpression Source { get; }

        /// <summary>
        /// The projected value.
        /// </summary>
        public Expression Projector { get; }
    }

    /// <summary>
    /// A join of two sources.
    /// </summary>
    public class JoinExpression : DbExpression
    {
        /// <summary>
        /// Creates a join node; the condition may be null.
        /// </summary>
        public JoinExpression(JoinType joinType, Expression left, Expression right, Expression condition)
            : base(DbExpressionType.Join, typeof(void))
        {
            Join = joinType;
            Left = left;
            Right = right;
            Condition = condition;
        }

        /// <summary>
        /// The kind of join.
        /// </summary>
        public JoinType Join { get; }

        /// <summary>
        /// The left source.
        /// </summary>
        public Expression Left { get; }

        /// <summary>
        /// The right source.
        /// </summary>
        public Expression Right { get; }

        /// <summary>
        /// The join condition.
        /// </summary>
        public new Expression Condition { get; }
    }

    /// <summary>
    /// An aggregate function over an argument.
    /// </summary>
    public class AggregateExpression : DbExpression
    {
        /// <summary>
        /// Creates an aggregate node; the argument may be null.
        /// </summary>
        public AggregateExpression(Type type, AggregateType aggregateType, Expression argument, bool isDistinct)
            : base(DbExpressionType.Aggregate, type)
        {
            AggregateType = aggregateType;
            Argument = argument;
            IsDistinct = isDistinct;
        }

        /// <summary>
        /// The function.
        /// </summary>
        public AggregateType AggregateType { get; }

        /// <summary>
        /// The argument.
        /// </summary>
        public Expression Argument { get; }

        /// <summary>
        /// Whether only distinct values are aggregated.
        /// </summary>
        public bool IsDistinct { get; }
    }

    /// <summary>
    /// A select that yields one value.
    /// </summary>
    public class ScalarExpression : DbExpression
    {
        /// <summary>
        /// Creates a scalar subquery node of the given value type.
        /// </summary>
        public ScalarExpression(Type type, SelectExpression select)
            : base(DbExpressionType.Scalar, type)
        {
            Select = select;
        }

        /// <summary>
        /// The subquery.
        /// </summary>
        public SelectExpression Select { get; }
    }

    /// <summary>
    /// A test that a select yields rows.
    /// </summary>
    public class ExistsExpression : DbExpression
    {
        /// <summary>
        /// Creates an exists node.
        /// </summary>
        public ExistsExpression(SelectExpression select)
            : base(DbExpressionType.Exists, typeof(bool))
        {
            Select = select;
        }

        /// <summary>
        /// The subquery.
        /// </summary>
        public SelectExpression Select { get; }
    }

    /// <summary>
    /// A test that a value is among the values or the rows of a select.
    /// </summary>
    public class InExpression : DbExpression
    {
        /// <summary>
        /// Creates an in node over a subquery.
        /// </summary>
        public InExpression(Expression expression, SelectExpression select)
            : base(DbExpressionType.In, typeof(bool))
        {
            Expression = expression;
            Select = select;
        }

        /// <summary>
        /// Creates an in node over a list of values.
        /// </summary>
        public InExpression(Expression expression, IList<Expression> values)
            : base(DbExpressionType.In, typeof(bool))
        {
            Expression = expression;
            Values = values;
        }

        /// <summary>
        /// The value tested.
        /// </summary>
        public Expression Expression { get; }

        /// <summary>
        /// The subquery, or null.
        /// </summary>
        public SelectExpression Select { get; }

        /// <summary>
        /// The values, or null.
        /// </summary>
        public IList<Expression> Values { get; }
    }

    /// <summary>
    /// A test that a value is null.
    /// </summary>
    public class IsNullExpression : DbExpression
    {
        /// <summary>
        /// Creates an is-null node.
        /// </summary>
        public IsNullExpression(Expression expression)
            : base(DbExpressionType.IsNull, typeof(bool))
        {
            Expression = expression;
        }

        /// <summary>
        /// The value tested.
        /// </summary>
        public Expression Expression { get; }
    }

    /// <summary>
    /// A test that a value lies between two bounds, or with <see cref="Skip"/> the bounds of a page.
    /// </summary>
    public class BetweenExpression : DbExpression
    {
        /// <summary>
        /// Creates a between node; <paramref name="skip"/> marks paging bounds.
        /// </summary>
        public BetweenExpression(Expression expression, Expression lower, Expression upper, bool skip)
            : base(DbExpressionType.Between, typeof(bool))
        {
            Expression = expression;
            Lower = lower;
            Upper = upper;
            Skip = skip;
        }

        /// <summary>
        /// The value tested.
        /// </summary>
        public Expression Expression { get; }

        /// <summary>
        /// The lower bound.
        /// </summary>
        public Expression Lower { get; }

        /// <summary>
        /// The upper bound.
        /// </summary>
        public Expression Upper { get; }

        /// <summary>
        /// Whether the bounds are those of a page rather than a filter.
        /// </summary>
        public bool Skip { get; }
    }

    /// <summary>
    /// The number of a row.
    /// </summary>
    public class RowNumberExpression : DbExpression
    {
        /// <summary>
        /// Creates a row-number node.
        /// </summary>
        public RowNumberExpression()
            : base(DbExpressionType.RowNumber, typeof(int))
        {
        }
    }

    /// <summary>
    /// A value passed as a named parameter.
    /// </summary>
    public class NamedValueExpression : DbExpression
    {
        /// <summary>
        /// Creates a named value node.
        /// </summary>
        public NamedValueExpression(string name, Expression value)
            : base(DbExpressionType.NamedValue, value.Type)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The parameter's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The value; the formatter may replace it.
        /// </summary>
        public Expression Value { get; set; }
    }
}
