using System;
using System.Globalization;
using System.Linq.Expressions;

namespace ExpressionEvaluation
{
    /// <summary>
    /// Reduces expressions to their values.
    /// </summary>
    public static class ExpressionEvaluator
    {
        /// <summary>
        /// Returns the constant's value as text.
        /// </summary>
        public static string ConstantToString(ConstantExpression constant)
        {
            return Convert.ToString(constant.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Evaluates the expression and returns its value as an int.
        /// </summary>
        public static int EvaluateToInt(BinaryExpression expression)
        {
            return Convert.ToInt32(Expression.Lambda(expression).Compile().DynamicInvoke(), CultureInfo.InvariantCulture);
        }
    }
}
