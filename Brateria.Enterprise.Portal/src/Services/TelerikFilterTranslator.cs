using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brateria.Enterprise.Portal.Pages;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Translates Telerik filter and sort descriptors into typed FilterCondition and
    /// SortCondition objects. Every column is resolved through MemberFieldMap.
    /// A filter that is not translatable (unknown member, unsupported operator, or empty
    /// value) is skipped.
    /// </summary>
    public static class TelerikFilterTranslator
    {
        // Telerik member name (the column field the grid emits) to FilterCondition.Fields.
        private static readonly Dictionary<string, FilterCondition.Fields> MemberFieldMap =
            new Dictionary<string, FilterCondition.Fields>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["ProcessId"] = FilterCondition.Fields.ProcessId,
                ["ProcessTag1"] = FilterCondition.Fields.ProcessTag1,
                ["ProcessTag2"] = FilterCondition.Fields.ProcessTag2,
                ["ProcessTag3"] = FilterCondition.Fields.ProcessTag3,
                ["ProcessTag4"] = FilterCondition.Fields.ProcessTag4,
                ["ProcessTag5"] = FilterCondition.Fields.ProcessTag5,
                ["ExternalProcessNote"] = FilterCondition.Fields.Note,
                ["Account"] = FilterCondition.Fields.Account,
                ["Workflow"] = FilterCondition.Fields.Workflow,
                ["User"] = FilterCondition.Fields.User,
                ["ProcessTagDescription"] = FilterCondition.Fields.ProcessTagDesc,
                ["AccessLabel"] = FilterCondition.Fields.AccessLabel,
                ["Priority"] = FilterCondition.Fields.Priority,
                ["ImportObjectType"] = FilterCondition.Fields.ImportObjectType,
                ["DateCreated"] = FilterCondition.Fields.DateCreated,
                ["ActivityStateString"] = FilterCondition.Fields.ActivityState,
                ["TypeString"] = FilterCondition.Fields.TypeString,
            };

        /// <summary>
        /// Translates a list of Telerik IFilterDescriptors into a list of conditions.
        /// For a CompositeFilterDescriptor whose operator is Or, the first two usable
        /// children are combined: the second becomes the first's OrCondition. Otherwise
        /// all usable children are added. When allowedMembers is non-null, any filter whose
        /// member is absent from the set is dropped.
        /// </summary>
        public static List<FilterCondition> ToFilterConditions(
            IEnumerable<IFilterDescriptor> filters,
            ISet<string> allowedMembers = null)
        {
            var results = new List<FilterCondition>();
            if (filters == null) return results;

            foreach (var descriptor in filters)
            {
                if (descriptor is CompositeFilterDescriptor composite)
                {
                    // Only direct FilterDescriptor children are read, so nested composites are
                    // dropped. Unusable or untranslatable children are removed before counting, so
                    // the Or pairing below uses the first two survivors.
                    var children = (composite.FilterDescriptors ?? new FilterDescriptorCollection())
                        .OfType<FilterDescriptor>()
                        .Where(d => IsUsable(d, allowedMembers))
                        .Select(ToCondition)
                        .Where(c => c != null)
                        .ToList();
                    if (children.Count == 0) continue;

                    // An Or with three or more usable children keeps only the first two. An Or
                    // with one usable child is added on its own. Any other operator adds the
                    // children as separate conditions.
                    if (children.Count >= 2
                        && composite.LogicalOperator == FilterCompositionLogicalOperator.Or)
                    {
                        children[0].OrCondition = children[1];
                        results.Add(children[0]);
                    }
                    else
                    {
                        results.AddRange(children);
                    }
                }
                else if (descriptor is FilterDescriptor single && IsUsable(single, allowedMembers))
                {
                    var translated = ToCondition(single);
                    if (translated != null) results.Add(translated);
                }
            }

            return results;
        }

        /// <summary>
        /// Translates a list of Telerik SortDescriptors into a list of SortConditions.
        /// Members not in MemberFieldMap are silently dropped, as are members absent from
        /// a non-null allowedMembers set.
        /// </summary>
        public static List<SortCondition> ToSortConditions(
            IEnumerable<SortDescriptor> sorts,
            ISet<string> allowedMembers = null)
        {
            var results = new List<SortCondition>();
            if (sorts == null) return results;

            foreach (var sort in sorts)
            {
                if (sort == null || string.IsNullOrWhiteSpace(sort.Member)) continue;
                // A member must be mapped and, when a set is given, also allowed. Both lookups
                // ignore case only if allowedMembers itself does.
                if (!MemberFieldMap.TryGetValue(sort.Member, out var field)) continue;
                if (allowedMembers != null && !allowedMembers.Contains(sort.Member)) continue;
                // Any direction other than Descending sorts ascending.
                results.Add(new SortCondition(field, sort.SortDirection == ListSortDirection.Descending));
            }

            return results;
        }

        private static bool IsUsable(FilterDescriptor descriptor, ISet<string> allowedMembers)
        {
            // This also rejects a null descriptor, since ?. yields null.
            if (descriptor?.Value == null) return false;
            if (string.IsNullOrWhiteSpace(descriptor.Member)) return false;
            if (descriptor.Value is string s && string.IsNullOrWhiteSpace(s)) return false;
            // ToCondition indexes MemberFieldMap directly and depends on this check to avoid a
            // KeyNotFoundException.
            if (!MemberFieldMap.ContainsKey(descriptor.Member)) return false;
            if (allowedMembers != null && !allowedMembers.Contains(descriptor.Member)) return false;
            return true;
        }

        private static FilterCondition ToCondition(FilterDescriptor descriptor)
        {
            // Precondition: IsUsable has already passed for this descriptor.
            var field = MemberFieldMap[descriptor.Member];
            var op = descriptor.Operator switch
            {
                FilterOperator.Contains => FilterCondition.Conditions.Contains,
                FilterOperator.StartsWith => FilterCondition.Conditions.StartsWith,
                FilterOperator.EndsWith => FilterCondition.Conditions.EndsWith,
                FilterOperator.IsGreaterThanOrEqualTo => FilterCondition.Conditions.GreaterOrEqual,
                FilterOperator.IsLessThanOrEqualTo => FilterCondition.Conditions.LessOrEqual,
                FilterOperator.IsEqualTo => FilterCondition.Conditions.Equal,
                FilterOperator.IsNotEqualTo => FilterCondition.Conditions.NotEqual,
                _ => (FilterCondition.Conditions?)null,
            };
            // Operators outside the seven above, such as strict IsLessThan or IsGreaterThan, make
            // the filter untranslatable.
            if (op == null) return null;

            // A DateTime is emitted as ISO 8601; any other value as invariant text.
            object raw = descriptor.Value;
            // Invariant culture keeps server parsing independent of the user's locale. For
            // example, a double 1.5 becomes "1.5", never "1,5".
            string value = raw is System.DateTime dt
                ? dt.ToString("o", CultureInfo.InvariantCulture)
                : System.Convert.ToString(descriptor.Value, CultureInfo.InvariantCulture);
            // Non-string values pass IsUsable unchecked, and their text may still come out blank.
            if (string.IsNullOrWhiteSpace(value)) return null;

            return new FilterCondition(field, value, op.Value);
        }
    }
}
