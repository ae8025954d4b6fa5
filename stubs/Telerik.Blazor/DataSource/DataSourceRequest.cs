// Stand-in for Telerik.DataSource (Telerik UI for Blazor): the request a data-bound component hands to OnRead,
// and its result.
using System.Collections;

namespace Telerik.DataSource
{
    public class DataSourceRequest
    {
        /// <summary>1-based page.</summary>
        public int Page { get; set; } = 1;

        /// <summary>Rows per page; 0 means no paging.</summary>
        public int PageSize { get; set; }

        public int Skip => Page > 0 && PageSize > 0 ? (Page - 1) * PageSize : 0;

        public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
        public IList<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();
    }

    public class DataSourceResult
    {
        /// <summary>The rows of the requested page, ordered by the groups first, then by the sorts.</summary>
        public IEnumerable Data { get; set; }

        /// <summary>The number of rows that pass the filters, over all pages.</summary>
        public int Total { get; set; }
    }
}
