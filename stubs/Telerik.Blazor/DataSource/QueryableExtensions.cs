// Stand-in for Telerik.DataSource.Extensions (Telerik UI for Blazor): ToDataSourceResult applies a
// DataSourceRequest (filters, groups, sorts, page) to a sequence with LINQ.
using System.Linq.Expressions;

namespace Telerik.DataSource.Extensions
{
    public static class QueryableExtensions
    {
        public static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> source, DataSourceRequest request) =>
            source.AsQueryable().ToDataSourceResult(request);

        public static DataSourceResult ToDataSourceResult<T>(this IQueryable<T> source, DataSourceRequest request)
        {
            var query = source.Where(request.Filters);
            var total = query.Count();
            // Here the groups only put the flat rows in order. Telerik's ToDataSourceResult, when
            // groups are set, returns the data as nested group objects instead.
            query = query.OrderBy(request.Groups.Cast<SortDescriptor>().Concat(request.Sorts));
            if (request.PageSize > 0)
            {
                query = query.Skip(request.Skip).Take(request.PageSize);
            }
            return new DataSourceResult { Data = query.ToList(), Total = total };
        }

        /// <summary>Keeps the items that pass every descriptor (the descriptors are joined with And).</summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, IEnumerable<IFilterDescriptor> filters)
        {
            if (filters == null)
            {
                return source;
            }
            var parameter = Expression.Parameter(typeof(T), "item");
            Expression body = null;
            foreach (var filter in filters)
            {
                var part = filter?.CreateFilterExpression(parameter);
                if (part != null)
                {
                    body = body == null ? part : Expression.AndAlso(body, part);
                }
            }
            return body == null ? source : source.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
        }

        /// <summary>Orders by each descriptor in turn; an empty member is skipped.</summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, IEnumerable<SortDescriptor> sorts)
        {
            var first = true;
            foreach (var sort in sorts ?? Enumerable.Empty<SortDescriptor>())
            {
                if (string.IsNullOrEmpty(sort?.Member))
                {
                    continue;
                }
                var parameter = Expression.Parameter(typeof(T), "item");
                var key = Expression.Lambda(MemberPath.Access(parameter, sort.Member), parameter);
                var descending = sort.SortDirection == ListSortDirection.Descending;
                var method = (first ? (descending ? "OrderByDescending" : "OrderBy") : (descending ? "ThenByDescending" : "ThenBy"));
                source = (IQueryable<T>)source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), key.ReturnType }, source.Expression, Expression.Quote(key)));
                first = false;
            }
            return source;
        }
    }
}
