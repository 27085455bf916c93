using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZENSANIA.Data.Linq
{
    /// <summary>
    /// Visits a query tree of standard and database expressions, dispatching on the node type.
    /// Each default visits the node's parts and returns the node.
    /// </summary>
    public abstract class DbExpressionVisitor
    {
        /// <summary>
        /// Dispatches the node to the visit method of its node type.
        /// </summary>
        protected virtual Expression Visit(Expression exp)
        {
            if (exp == null)
                return null;
            switch (exp.NodeType)
            {
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.UnaryPlus:
                case ExpressionType.Not:
                    return VisitUnary((UnaryExpression)exp);
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Coalesce:
                case ExpressionType.Divide:
                case ExpressionType.Equal:
                case ExpressionType.ExclusiveOr:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LeftShift:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.Modulo:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.NotEqual:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.Power:
                case ExpressionType.RightShift:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                    return VisitBinary((BinaryExpression)exp);
                case ExpressionType.Call:
                    return VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Conditional:
                    return VisitConditional((ConditionalExpression)exp);
                case ExpressionType.Constant:
                    return VisitConstant((ConstantExpression)exp);
                case ExpressionType.MemberAccess:
                    return VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.New:
                    return VisitNew((NewExpression)exp);
                case (ExpressionType)DbExpressionType.Table:
                    return VisitTable((TableExpression)exp);
                case (ExpressionType)DbExpressionType.Column:
                    return VisitColumn((ColumnExpression)exp);
                case (ExpressionType)DbExpressionType.Select:
                    return VisitSelect((SelectExpression)exp);
                case (ExpressionType)DbExpressionType.Projection:
                    return VisitProjection((ProjectionExpression)exp);
                case (ExpressionType)DbExpressionType.Join:
                    return VisitJoin((JoinExpression)exp);
                case (ExpressionType)DbExpressionType.Aggregate:
                    return VisitAggregate((AggregateExpression)exp);
                case (ExpressionType)DbExpressionType.Scalar:
                    return VisitScalar((ScalarExpression)exp);
                case (ExpressionType)DbExpressionType.Exists:
                    return VisitExists((ExistsExpression)exp);
                case (ExpressionType)DbExpressionType.In:
                    return VisitIn((InExpression)exp);
                case (ExpressionType)DbExpressionType.IsNull:
                    return VisitIsNull((IsNullExpression)exp);
                case (ExpressionType)DbExpressionType.Between:
                    return VisitBetween((BetweenExpression)exp);
                case (ExpressionType)DbExpressionType.RowNumber:
                    return VisitRowNumber((RowNumberExpression)exp);
                case (ExpressionType)DbExpressionType.NamedValue:
                    return VisitNamedValue((NamedValueExpression)exp);
                default:
                    throw new NotSupportedException("Unhandled expression type: " + exp.NodeType);
            }
        }

        /// <summary>
        /// Visits each expression of the list, if there is one.
        /// </summary>
        private void VisitAll(IEnumerable<Expression> expressions)
        {
            if (expressions == null)
                return;
            foreach (Expression expression in expressions)
                Visit(expression);
        }

        /// <summary>
        /// Visits the member's object.
        /// </summary>
        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            Visit(m.Expression);
            return m;
        }

        /// <summary>
        /// Visits the call's object and arguments.
        /// </summary>
        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            Visit(m.Object);
            VisitAll(m.Arguments);
            return m;
        }

        /// <summary>
        /// Visits the constructor's arguments.
        /// </summary>
        protected virtual NewExpression VisitNew(NewExpression nex)
        {
            VisitAll(nex.Arguments);
            return nex;
        }

        /// <summary>
        /// Visits the operand.
        /// </summary>
        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            Visit(u.Operand);
            return u;
        }

        /// <summary>
        /// Visits both operands.
        /// </summary>
        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            Visit(b.Left);
            Visit(b.Right);
            return b;
        }

        /// <summary>
        /// Visits the test and both branches.
        /// </summary>
        protected virtual Expression VisitConditional(ConditionalExpression c)
        {
            Visit(c.Test);
            Visit(c.IfTrue);
            Visit(c.IfFalse);
            return c;
        }

        /// <summary>
        /// Returns the constant.
        /// </summary>
        protected virtual Expression VisitConstant(ConstantExpression c)
        {
            return c;
        }

        /// <summary>
        /// Returns the table.
        /// </summary>
        protected virtual Expression VisitTable(TableExpression table)
        {
            return table;
        }

        /// <summary>
        /// Returns the column.
        /// </summary>
        protected virtual Expression VisitColumn(ColumnExpression column)
        {
            return column;
        }

        /// <summary>
        /// Visits the source and the projector.
        /// </summary>
        protected virtual Expression VisitProjection(ProjectionExpression proj)
        {
            Visit(proj.Source);
            Visit(proj.Projector);
            return proj;
        }

        /// <summary>
        /// Visits the columns, source, filter, grouping, ordering and take.
        /// </summary>
        protected virtual Expression VisitSelect(SelectExpression select)
        {
            foreach (ColumnDeclaration column in select.Columns)
                Visit(column.Expression);
            if (select.From != null)
                VisitSource(select.From);
            Visit(select.Where);
            VisitAll(select.GroupBy);
            if (select.OrderBy != null)
            {
                foreach (OrderExpression order in select.OrderBy)
                    Visit(order.Expression);
            }
            Visit(select.Take);
            return select;
        }

        /// <summary>
        /// Visits a source of a select.
        /// </summary>
        protected virtual Expression VisitSource(Expression source)
        {
            return Visit(source);
        }

        /// <summary>
        /// Visits both sources and the condition.
        /// </summary>
        protected virtual Expression VisitJoin(JoinExpression join)
        {
            VisitSource(join.Left);
            VisitSource(join.Right);
            Visit(join.Condition);
            return join;
        }

        /// <summary>
        /// Visits the argument.
        /// </summary>
        protected virtual Expression VisitAggregate(AggregateExpression aggregate)
        {
            Visit(aggregate.Argument);
            return aggregate;
        }

        /// <summary>
        /// Visits the value tested.
        /// </summary>
        protected virtual Expression VisitIsNull(IsNullExpression isnull)
        {
            Visit(isnull.Expression);
            return isnull;
        }

        /// <summary>
        /// Visits the value and both bounds.
        /// </summary>
        protected virtual Expression VisitBetween(BetweenExpression between)
        {
            Visit(between.Expression);
            Visit(between.Lower);
            Visit(between.Upper);
            return between;
        }

        /// <summary>
        /// Returns the row number.
        /// </summary>
        protected virtual Expression VisitRowNumber(RowNumberExpression rowNumber)
        {
            return rowNumber;
        }

        /// <summary>
        /// Visits the subquery.
        /// </summary>
        protected virtual Expression VisitScalar(ScalarExpression subquery)
        {
            Visit(subquery.Select);
            return subquery;
        }

        /// <summary>
        /// Visits the subquery.
        /// </summary>
        protected virtual Expression VisitExists(ExistsExpression exists)
        {
            Visit(exists.Select);
            return exists;
        }

        /// <summary>
        /// Visits the value tested and the subquery or values.
        /// </summary>
        protected virtual Expression VisitIn(InExpression @in)
        {
            Visit(@in.Expression);
            Visit(@in.Select);
            VisitAll(@in.Values);
            return @in;
        }

        /// <summary>
        /// Visits the value.
        /// </summary>
        protected virtual Expression VisitNamedValue(NamedValueExpression value)
        {
            Visit(value.Value);
            return value;
        }
    }
}
