// Stand-in for Telerik UI for Blazor: what the grid hands to the filter and group templates.
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    /// <summary>A column's filter in the filter row: the column's composite descriptor, applied or cleared by the grid.</summary>
    public class FilterCellTemplateContext
    {
        private readonly Func<Task> _filter;
        private readonly Func<Task> _clear;

        internal FilterCellTemplateContext(CompositeFilterDescriptor filterDescriptor, Func<Task> filter, Func<Task> clear)
        {
            FilterDescriptor = filterDescriptor;
            _filter = filter;
            _clear = clear;
        }

        public CompositeFilterDescriptor FilterDescriptor { get; }

        /// <summary>Applies FilterDescriptor to the grid.</summary>
        public Task FilterAsync() => _filter();

        /// <summary>Empties FilterDescriptor and shows every row again.</summary>
        public Task ClearFilterAsync() => _clear();
    }

    /// <summary>A column's filter menu: the column's composite descriptor, which the menu's Filter button applies.</summary>
    public class FilterMenuTemplateContext
    {
        internal FilterMenuTemplateContext(CompositeFilterDescriptor filterDescriptor)
        {
            FilterDescriptor = filterDescriptor;
        }

        public CompositeFilterDescriptor FilterDescriptor { get; }
    }

    /// <summary>One group of rows.</summary>
    public class GridGroupTemplateContext
    {
        /// <summary>The member the rows are grouped by.</summary>
        public string Field { get; internal set; }

        /// <summary>The group's value of that member.</summary>
        public object Value { get; internal set; }

        /// <summary>The group's rows on the current page.</summary>
        public IEnumerable<object> Items { get; internal set; }
    }

    /// <summary>What a column's GroupHeaderTemplate gets.</summary>
    public class GridGroupHeaderTemplateContext : GridGroupTemplateContext
    {
    }
}
