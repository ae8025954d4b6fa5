/*
 * Builds LINQ expression-tree predicates for grid filtering: string matches guarded against null
 * with optional lower-casing, date lower and upper bounds, and an OR of two predicates over the
 * same row type. The results stay expression trees rather than compiled delegates. OrElse depends
 * on ParameterReplacer to rebind the right lambda's parameter, so the combined lambda has a single
 * parameter.
 */
using System;
using System.Linq.Expressions;
using Brateria.Enterprise.Portal.Pages;

namespace Brateria.Enterprise.Portal.Services;

internal static class FilterPredicateBuilder
{
    public static Expression<Func<T, bool>> OrElse<T>(
        Expression<Func<T, bool>> left,
        Expression<Func<T, bool>> right)
    {
        var parameter = left.Parameters[0];
        // The two lambdas have separate ParameterExpression instances. Without this rebinding, the
        // combined body would reference a parameter the new lambda does not declare, and compiling
        // or translating it would fail.
        var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);

        return Expression.Lambda<Func<T, bool>>(
            Expression.OrElse(left.Body, rightBody!),
            parameter);
    }

    public static Expression<Func<T, bool>> StringCondition<T>(
        Expression<Func<T, string?>> selector,
        FilterCondition.Conditions condition,
        string value,
        bool normalizeCase = true)
    {
#nullable disable
        // Every condition other than StartsWith and EndsWith, including ones unrelated to strings,
        // falls back to Contains.
        string method = condition switch
        {
            FilterCondition.Conditions.StartsWith => "StartsWith",
            FilterCondition.Conditions.EndsWith => "EndsWith",
            _ => "Contains"
        };

        ParameterExpression parameter = selector.Parameters[0];
        Expression body = selector.Body;
        // AndAlso short-circuits, so this null test keeps ToLower and the match method from being
        // evaluated on a null member.
        BinaryExpression notNull = Expression.NotEqual(body, Expression.Constant(null, typeof(string)));
        Expression normalizedBody = normalizeCase
            ? Expression.Call(body, nameof(string.ToLower), Type.EmptyTypes)
            : body;

        // The search text is lowered the same way as the member. A null value becomes an empty
        // string, so Contains then matches every non-null member.
        string normalizedValue = normalizeCase
            ? (value?.ToLower() ?? "")
            : (value ?? "");

        MethodCallExpression comparison = Expression.Call(
            normalizedBody,
            method,
            Type.EmptyTypes,
            Expression.Constant(normalizedValue));

        return Expression.Lambda<Func<T, bool>>(
            Expression.AndAlso(notNull, comparison),
            parameter);
#nullable restore
    }

    public static Expression<Func<T, bool>> DateCondition<T>(
        Expression<Func<T, DateTime?>> selector,
        FilterCondition.Conditions condition,
        DateTime value)
    {
        ParameterExpression parameter = selector.Parameters[0];
        Expression body = selector.Body;

        // Only GreaterOrEqual is treated as a lower bound. Every other condition becomes an upper
        // bound below.
        if (condition == FilterCondition.Conditions.GreaterOrEqual)
        {
            return Expression.Lambda<Func<T, bool>>(
                Expression.GreaterThanOrEqual(body, Expression.Constant(value, typeof(DateTime?))),
                parameter);
        }

        // A value at midnight is read as a whole day. Day D at 00:00 becomes "less than D+1 at
        // 00:00", so rows later on D still match. A value such as D at 14:30 keeps an inclusive
        // "less than or equal".
        Expression comparison = value.TimeOfDay == TimeSpan.Zero
            ? Expression.LessThan(body, Expression.Constant(value.AddDays(1), typeof(DateTime?)))
            : Expression.LessThanOrEqual(body, Expression.Constant(value, typeof(DateTime?)));

        return Expression.Lambda<Func<T, bool>>(comparison, parameter);
    }

    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Parameters are matched by instance identity, not by name, so only the right lambda's
            // own parameter is swapped.
            return ReferenceEquals(node, _from) ? _to : base.VisitParameter(node);
        }
    }
}
