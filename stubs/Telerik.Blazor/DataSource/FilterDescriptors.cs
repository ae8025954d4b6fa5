// Stand-in for Telerik.DataSource (Telerik UI for Blazor): the filter descriptors the portal builds and reads,
// turned into real LINQ expressions by CreateFilterExpression.
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace Telerik.DataSource
{
    /// <summary>
    /// This stub's enum has only nine operators. Telerik's also has ones such as DoesNotContain,
    /// IsNull, IsNotNull, IsEmpty and IsNotEmpty.
    /// </summary>
    public enum FilterOperator
    {
        IsLessThan,
        IsLessThanOrEqualTo,
        IsEqualTo,
        IsNotEqualTo,
        IsGreaterThanOrEqualTo,
        IsGreaterThan,
        StartsWith,
        EndsWith,
        Contains
    }

    public enum FilterCompositionLogicalOperator
    {
        And,
        Or
    }

    public interface IFilterDescriptor
    {
        /// <summary>The condition on <paramref name="instance"/>, or null when the descriptor filters nothing (no value yet).</summary>
        Expression CreateFilterExpression(Expression instance);
    }

    /// <summary>The common base of the single and the composite descriptor.</summary>
    public abstract class FilterDescriptorBase : IFilterDescriptor
    {
        public abstract Expression CreateFilterExpression(Expression instance);
    }

    public class FilterDescriptor : FilterDescriptorBase
    {
        public FilterDescriptor()
        {
        }

        public FilterDescriptor(string member, FilterOperator filterOperator, object value)
        {
            Member = member;
            Operator = filterOperator;
            Value = value;
        }

        public string Member { get; set; }
        public Type MemberType { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }

        public override Expression CreateFilterExpression(Expression instance)
        {
            // An empty filter cell or menu leaves the descriptor without a value: it filters nothing.
            if (string.IsNullOrEmpty(Member) || Value == null || Value is string { Length: 0 })
            {
                return null;
            }

            var member = MemberPath.Access(instance, Member);
            var type = member.Type;
            var text = Operator is FilterOperator.Contains or FilterOperator.StartsWith or FilterOperator.EndsWith;
            if (type == typeof(string) || text)
            {
                // Text comparison ignores case: both sides are lowered, a null member never matches.
                var asString = type == typeof(string) ? member : Expression.Call(member, typeof(object).GetMethod(nameof(ToString))!);
                var lowered = Expression.Call(asString, typeof(string).GetMethod(nameof(string.ToLowerInvariant), Type.EmptyTypes)!);
                var value = Expression.Constant(Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture)!.ToLowerInvariant());
                Expression test = Operator switch
                {
                    FilterOperator.Contains => Expression.Call(lowered, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!, value),
                    FilterOperator.StartsWith => Expression.Call(lowered, typeof(string).GetMethod(nameof(string.StartsWith), new[] { typeof(string) })!, value),
                    FilterOperator.EndsWith => Expression.Call(lowered, typeof(string).GetMethod(nameof(string.EndsWith), new[] { typeof(string) })!, value),
                    FilterOperator.IsEqualTo => Expression.Equal(lowered, value),
                    FilterOperator.IsNotEqualTo => Expression.NotEqual(lowered, value),
                    _ => Compare(Expression.Call(typeof(string).GetMethod(nameof(string.CompareOrdinal), new[] { typeof(string), typeof(string) })!, lowered, value), Expression.Constant(0))
                };
                var notNull = type.IsValueType && Nullable.GetUnderlyingType(type) == null
                    ? (Expression)Expression.Constant(true)
                    : Expression.NotEqual(member, Expression.Constant(null, type));
                return Operator == FilterOperator.IsNotEqualTo
                    ? Expression.OrElse(Expression.Not(notNull), test)
                    : Expression.AndAlso(notNull, test);
            }

            var constant = Expression.Constant(ConvertValue(Value, type), type);
            return Compare(member, constant);
        }

        private Expression Compare(Expression left, Expression right) => Operator switch
        {
            FilterOperator.IsEqualTo => Expression.Equal(left, right),
            FilterOperator.IsNotEqualTo => Expression.NotEqual(left, right),
            FilterOperator.IsLessThan => Expression.LessThan(left, right),
            FilterOperator.IsLessThanOrEqualTo => Expression.LessThanOrEqual(left, right),
            FilterOperator.IsGreaterThan => Expression.GreaterThan(left, right),
            FilterOperator.IsGreaterThanOrEqualTo => Expression.GreaterThanOrEqual(left, right),
            _ => throw new NotSupportedException($"Filter operator {Operator} on a {left.Type.Name} member.")
        };

        internal static object ConvertValue(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
            {
                return value;
            }
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (target.IsEnum)
            {
                return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(DateTime) && value is string date)
            {
                return DateTime.Parse(date, culture);
            }
            if (target == typeof(DateTimeOffset) && value is string offset)
            {
                return DateTimeOffset.Parse(offset, culture);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, culture)!);
            }
            return Convert.ChangeType(value, target, culture);
        }
    }

    public class FilterDescriptorCollection : Collection<IFilterDescriptor>
    {
        public void AddRange(IEnumerable<IFilterDescriptor> descriptors)
        {
            foreach (var descriptor in descriptors)
            {
                Add(descriptor);
            }
        }
    }

    public class CompositeFilterDescriptor : FilterDescriptorBase
    {
        private FilterDescriptorCollection _filterDescriptors = new FilterDescriptorCollection();

        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        public FilterDescriptorCollection FilterDescriptors
        {
            get => _filterDescriptors;
            set => _filterDescriptors = value ?? new FilterDescriptorCollection();
        }

        public override Expression CreateFilterExpression(Expression instance)
        {
            Expression result = null;
            foreach (var descriptor in FilterDescriptors)
            {
                var part = descriptor?.CreateFilterExpression(instance);
                if (part == null)
                {
                    continue;
                }
                result = result == null ? part
                    : LogicalOperator == FilterCompositionLogicalOperator.Or ? Expression.OrElse(result, part)
                    : Expression.AndAlso(result, part);
            }
            return result;
        }
    }

    internal static class MemberPath
    {
        /// <summary><c>x.A.B</c> for the member path "A.B".</summary>
        public static Expression Access(Expression instance, string member)
        {
            var expression = instance;
            foreach (var part in member.Split('.'))
            {
                expression = Expression.PropertyOrField(expression, part);
            }
            return expression;
        }

        public static Type TypeOf(Type type, string member)
        {
            var parameter = Expression.Parameter(type);
            return Access(parameter, member).Type;
        }

        public static object Read(object item, string member)
        {
            object current = item;
            foreach (var part in member.Split('.'))
            {
                if (current == null)
                {
                    return null;
                }
                var type = current.GetType();
                var property = type.GetProperty(part);
                current = property != null ? property.GetValue(current) : type.GetField(part)?.GetValue(current);
            }
            return current;
        }
    }
}
