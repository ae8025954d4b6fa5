using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// Stores a grid's filter descriptors as a user setting (JSON) and reads them back, keeping only filters on the members
    /// given (written from CompBaseWithGrid, its caller). Values are kept as text.
    /// </summary>
    public static class GridFilterStateSerializer
    {
        private sealed record StoredFilter(string Member, FilterOperator Operator, string Value);

        private sealed record StoredComposite(FilterCompositionLogicalOperator LogicalOperator, List<StoredFilter> Filters);

        /// <summary>
        /// Null when there is nothing to store, so the caller removes the setting.
        /// </summary>
        public static string Serialize(ICollection<IFilterDescriptor> descriptors)
        {
            var stored = new List<StoredComposite>();
            foreach (var descriptor in descriptors ?? Array.Empty<IFilterDescriptor>())
            {
                switch (descriptor)
                {
                    case CompositeFilterDescriptor composite:
                        var filters = composite.FilterDescriptors.OfType<FilterDescriptor>().Select(ToStored).ToList();
                        if (filters.Count > 0)
                        {
                            stored.Add(new StoredComposite(composite.LogicalOperator, filters));
                        }
                        break;
                    case FilterDescriptor filter:
                        stored.Add(new StoredComposite(FilterCompositionLogicalOperator.And, new List<StoredFilter> { ToStored(filter) }));
                        break;
                }
            }
            return stored.Count == 0 ? null : JsonSerializer.Serialize(stored);
        }

        /// <summary>
        /// An empty or unreadable setting gives no filters; a group with a member outside allowedMembers is left out.
        /// </summary>
        public static List<IFilterDescriptor> Deserialize(string stored, HashSet<string> allowedMembers)
        {
            var result = new List<IFilterDescriptor>();
            if (string.IsNullOrWhiteSpace(stored))
            {
                return result;
            }
            foreach (var group in JsonSerializer.Deserialize<List<StoredComposite>>(stored) ?? new List<StoredComposite>())
            {
                if (group?.Filters == null || group.Filters.Count == 0 || group.Filters.Any(f => f == null || !allowedMembers.Contains(f.Member ?? string.Empty)))
                {
                    continue;
                }
                var composite = new CompositeFilterDescriptor { LogicalOperator = group.LogicalOperator };
                composite.FilterDescriptors.AddRange(group.Filters.Select(f => (IFilterDescriptor)new FilterDescriptor(f.Member, f.Operator, f.Value)));
                result.Add(composite);
            }
            return result;
        }

        private static StoredFilter ToStored(FilterDescriptor filter)
        {
            return new StoredFilter(filter.Member, filter.Operator, filter.Value?.ToString());
        }
    }

    /// <summary>
    /// Stores a grid's sort descriptors as a user setting (JSON) and reads them back, keeping only sorts on the members
    /// given (written from CompBaseWithGrid, its caller).
    /// </summary>
    public static class GridSortStateSerializer
    {
        private sealed record StoredSort(string Member, ListSortDirection SortDirection);

        /// <summary>
        /// Null when there is nothing to store, so the caller removes the setting.
        /// </summary>
        public static string Serialize(ICollection<SortDescriptor> descriptors)
        {
            var stored = (descriptors ?? Array.Empty<SortDescriptor>()).Where(d => d != null).Select(d => new StoredSort(d.Member, d.SortDirection)).ToList();
            return stored.Count == 0 ? null : JsonSerializer.Serialize(stored);
        }

        /// <summary>
        /// An empty or unreadable setting gives no sorts; sorts on members outside allowedMembers are left out.
        /// </summary>
        public static List<SortDescriptor> Deserialize(string stored, HashSet<string> allowedMembers)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return new List<SortDescriptor>();
            }
            return (JsonSerializer.Deserialize<List<StoredSort>>(stored) ?? new List<StoredSort>())
                .Where(s => s != null && allowedMembers.Contains(s.Member ?? string.Empty))
                .Select(s => new SortDescriptor(s.Member, s.SortDirection))
                .ToList();
        }
    }
}
