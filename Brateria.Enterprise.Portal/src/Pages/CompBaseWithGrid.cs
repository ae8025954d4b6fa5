/*
 * Supplies a reusable base for Blazor pages that show a Telerik grid of external processes,
 * keeping each user's column layout, filters and sorts in per-user settings. A derived page
 * supplies StateStorageKey, from which the grid key and the "Grid.{key}.Columns/Filters/Sorts"
 * setting names are derived; default columns come from the "DefaultColumns:{key}" configuration
 * entry. Columns should be loaded with LoadColumnsAsync before the grid raises OnStateInit,
 * because restored filters and sorts, like translated read requests, are limited to members whose
 * column id is currently in Columns. OnGridStateChanged writes filter or sort changes back to
 * settings as they happen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Common;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Pages
{
    public abstract class CompBaseWithGrid<TLocalize> : CompBase<TLocalize> where TLocalize : BaseComponent
    {

        /// <summary>
        /// Set by the page's markup; ResetState needs it to push a fresh state into the rendered
        /// grid.
        /// </summary>
        protected TelerikGrid<ExternalProcessInfo> theGridReference;

        protected abstract string StateStorageKey { get; }

        [Inject]
        private LocalStorage LocalStorage { get; set; }
        [Inject]
        protected IUserSettingsService UserSettingsService { get; set; }

        private GridState<ExternalProcessInfo> OrgState { get; set; }

        protected internal int UserId { get; set; }

        /// <summary>
        /// Ordered list of visible column ids; every member-visibility lookup below reads it, so it
        /// must hold the user's layout before state restore or data reads.
        /// </summary>
        protected List<int> Columns { get; set; } = new();

        protected string ColumnLayoutKey
        {
            get
            {
                // For example, Columns [0, 2, 8] gives "0,2,8".
                return string.Join(",", Columns);
            }
        }

        protected string GridKey
        {
            get
            {
                // Replace removes every occurrence, so a key "ListStorageKey" gives "List" and the
                // settings "Grid.List.Columns", "Grid.List.Filters" and "Grid.List.Sorts".
                return StateStorageKey.Replace("StorageKey", "");
            }
        }

        protected string ColumnsSettingName => $"Grid.{GridKey}.Columns";

        protected string FiltersSettingName => $"Grid.{GridKey}.Filters";

        protected string SortsSettingName => $"Grid.{GridKey}.Sorts";

        /// <summary>
        /// Maps grid column ids to ExternalProcessInfo property names; ids absent here (1, 11, 12,
        /// 14, 17) cannot be filtered. A new dictionary is built on each access, and derived pages
        /// may override it.
        /// </summary>
        protected virtual Dictionary<int, string> FilterableColumnMembers => new Dictionary<int, string>
        {
            [0] = nameof(ExternalProcessInfo.ProcessId),
            [2] = nameof(ExternalProcessInfo.ProcessTag1),
            [3] = nameof(ExternalProcessInfo.ProcessTag2),
            [4] = nameof(ExternalProcessInfo.ProcessTag3),
            [5] = nameof(ExternalProcessInfo.ProcessTag4),
            [6] = nameof(ExternalProcessInfo.ProcessTag5),
            [7] = nameof(ExternalProcessInfo.ExternalProcessNote),
            [8] = nameof(ExternalProcessInfo.Account),
            [9] = nameof(ExternalProcessInfo.Workflow),
            [10] = nameof(ExternalProcessInfo.User),
            [13] = nameof(ExternalProcessInfo.ProcessTagDescription),
            [15] = nameof(ExternalProcessInfo.DateCreated),
            [16] = nameof(ExternalProcessInfo.ActivityStateString),
        };

        /// <summary>
        /// Same mapping for sorting, which also allows Priority (11), ImportObjectType (14) and
        /// TypeString (17).
        /// </summary>
        protected virtual Dictionary<int, string> SortableColumnMembers => new Dictionary<int, string>
        {
            [0] = nameof(ExternalProcessInfo.ProcessId),
            [2] = nameof(ExternalProcessInfo.ProcessTag1),
            [3] = nameof(ExternalProcessInfo.ProcessTag2),
            [4] = nameof(ExternalProcessInfo.ProcessTag3),
            [5] = nameof(ExternalProcessInfo.ProcessTag4),
            [6] = nameof(ExternalProcessInfo.ProcessTag5),
            [7] = nameof(ExternalProcessInfo.ExternalProcessNote),
            [8] = nameof(ExternalProcessInfo.Account),
            [9] = nameof(ExternalProcessInfo.Workflow),
            [10] = nameof(ExternalProcessInfo.User),
            [11] = nameof(ExternalProcessInfo.Priority),
            [13] = nameof(ExternalProcessInfo.ProcessTagDescription),
            [14] = nameof(ExternalProcessInfo.ImportObjectType),
            [15] = nameof(ExternalProcessInfo.DateCreated),
            [16] = nameof(ExternalProcessInfo.ActivityStateString),
            [17] = nameof(ExternalProcessInfo.TypeString),
        };

        protected HashSet<string> VisibleFilterableMembers()
        {
            // Keeps only members whose column is shown, compared case-insensitively, so hidden
            // columns cannot carry filters into a query or a restored state.
            return FilterableColumnMembers
                .Where(kv => Columns.Contains(kv.Key))
                .Select(kv => kv.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        protected HashSet<string> VisibleSortableMembers()
        {
            return SortableColumnMembers
                .Where(kv => Columns.Contains(kv.Key))
                .Select(kv => kv.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        protected List<FilterCondition> TranslateGridFilters(GridReadEventArgs args)
        {
            // Null-conditional access passes null filters to the translator when the event or
            // request is missing.
            return TelerikFilterTranslator.ToFilterConditions(args?.Request?.Filters, VisibleFilterableMembers());
        }

        protected List<SortCondition> TranslateGridSorts(GridReadEventArgs args)
        {
            return TelerikFilterTranslator.ToSortConditions(args?.Request?.Sorts, VisibleSortableMembers());
        }

        protected async Task<List<int>> LoadColumnsAsync(IEnumerable<GridColumnOption> availableColumns)
        {
            // Computed outside the try, so a missing or malformed DefaultColumns configuration
            // throws to the caller instead of being swallowed.
            var defaults = GetDefaultColumns();
            try
            {
                var stored = await UserSettingsService.GetAsync(UserId, ColumnsSettingName);
                if (string.IsNullOrWhiteSpace(stored))
                {
                    return defaults;
                }

                // Stored ids are checked against the columns the page actually offers.
                var validColumnIds = availableColumns.Select(c => c.Id).ToHashSet();
                var columns = new List<int>();
                foreach (var raw in stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Skips non-numeric, unknown and repeated ids. For example, stored "0, 2, x,
                    // 2, 99" with available ids {0, 2, 3} yields [0, 2].
                    if (int.TryParse(raw, out var id) && validColumnIds.Contains(id) && !columns.Contains(id))
                    {
                        columns.Add(id);
                    }
                }

                // If nothing valid survives, the configured defaults are used.
                return columns.Count > 0 ? columns : defaults;
            }
            catch (Exception)
            {
                return defaults;
            }
        }

        protected async Task ApplyUserColumnsAsync(List<int> columns)
        {
            Columns = columns;
            // Stored with ", " separators; LoadColumnsAsync trims entries, so this reads back
            // unchanged.
            await UserSettingsService.SetAsync(UserId, ColumnsSettingName, string.Join(", ", columns));
            // InvokeAsync marshals the re-render onto the component's dispatcher, since this may
            // be called from outside it.
            await InvokeAsync(StateHasChanged);
        }

        protected async Task ResetUserColumnsAsync()
        {
            // Removing the setting makes the next LoadColumnsAsync return the defaults as well.
            await UserSettingsService.RemoveAsync(UserId, ColumnsSettingName);
            Columns = GetDefaultColumns();
            await InvokeAsync(StateHasChanged);
        }

        protected List<int> GetDefaultColumns()
        {
            // Configuration key is "DefaultColumns:{key}", for example "DefaultColumns:List" for a
            // key "ListStorageKey".
            var storageBase = StateStorageKey.Replace("StorageKey", "");
            var settingName = $"DefaultColumns:{storageBase}";
            var section = Configuration.GetSection(settingName);
            var values = section.Value;

            if (string.IsNullOrWhiteSpace(values))
            {
                // The message prefix is what IsRequiredDefaultColumnsConfigurationError matches
                // on, so changing its wording breaks that check.
                throw new InvalidOperationException(
                    $"Required configuration '{settingName}' is missing or empty. Add a comma-separated list of grid column ids to appsettings.json. Example: \"{settingName}\": \"0, 2, 3, 8, 9, 13, 16, 7, 10, 12, 17, 15\".");
            }

            var requestedColumns = new List<int>();
            // Entries are trimmed and empty ones dropped, so "0, 2,,3" parses to [0, 2, 3]; unlike
            // user settings, one non-numeric entry fails the whole value.
            foreach (var entry in values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!int.TryParse(entry, out var columnId))
                {
                    throw new InvalidOperationException(
                        $"Required configuration '{settingName}' contains invalid column id '{entry}'. Use only comma-separated numeric column ids. Current value: '{values}'.");
                }

                requestedColumns.Add(columnId);
            }

            // Reached for a value made only of commas and spaces, such as ", ,", which passes the
            // whitespace check but leaves no entries.
            if (requestedColumns.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Required configuration '{settingName}' does not contain any column ids. Current value: '{values}'.");
            }

            // Duplicates are dropped keeping first-occurrence order, for example "3, 0, 3" gives
            // [3, 0].
            return requestedColumns.Distinct().ToList();
        }

        protected static bool IsRequiredDefaultColumnsConfigurationError(Exception ex)
        {
            // Recognizes only the exceptions thrown by GetDefaultColumns, by type and by the
            // ordinal start of their message.
            return ex is InvalidOperationException && ex.Message.StartsWith("Required configuration 'DefaultColumns:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs when the grid builds its initial state; stored filters and sorts replace the grid's
        /// own only when at least one survives deserialization against the visible members.
        /// </summary>
        protected async Task OnStateInit(GridStateEventArgs<ExternalProcessInfo> args)
        {
            try
            {
                // Filters and sorts are read as two separate settings, so one can be restored
                // while the other is absent.
                var storedFilters = await UserSettingsService.GetAsync(UserId, FiltersSettingName);
                var filters = GridFilterStateSerializer.Deserialize(storedFilters, VisibleFilterableMembers());
                if (filters.Count > 0)
                {
                    args.GridState.FilterDescriptors = filters;
                }

                var storedSorts = await UserSettingsService.GetAsync(UserId, SortsSettingName);
                var sorts = GridSortStateSerializer.Deserialize(storedSorts, VisibleSortableMembers());
                if (sorts.Count > 0)
                {
                    args.GridState.SortDescriptors = sorts;
                }
            }
            catch (Exception) 
            {

            }
        }

        /// <summary>
        /// Persists only filter or sort changes, chosen by the changed property's name; other state
        /// changes such as paging are not saved.
        /// </summary>
        protected async Task OnGridStateChanged(GridStateEventArgs<ExternalProcessInfo> args)
        {
            try
            {
                if (string.Equals(args.PropertyName, nameof(GridState<ExternalProcessInfo>.FilterDescriptors), StringComparison.Ordinal))
                {
                    var serializedFilters = GridFilterStateSerializer.Serialize(args.GridState.FilterDescriptors);
                    // A null serialization removes the setting, so the next OnStateInit finds
                    // nothing and keeps the grid's initial filters.
                    if (serializedFilters == null)
                    {
                        await UserSettingsService.RemoveAsync(UserId, FiltersSettingName);
                    }
                    else
                    {
                        await UserSettingsService.SetAsync(UserId, FiltersSettingName, serializedFilters);
                    }
                }
                else if (string.Equals(args.PropertyName, nameof(GridState<ExternalProcessInfo>.SortDescriptors), StringComparison.Ordinal))
                {
                    // Sorts follow the same rule as filters, being removed when they serialize to
                    // null.
                    var serializedSorts = GridSortStateSerializer.Serialize(args.GridState.SortDescriptors);
                    if (serializedSorts == null)
                    {
                        await UserSettingsService.RemoveAsync(UserId, SortsSettingName);
                    }
                    else
                    {
                        await UserSettingsService.SetAsync(UserId, SortsSettingName, serializedSorts);
                    }
                }
            }
            catch (Exception) 
            {

            }
        }

        protected async Task SaveState()
        {
            // Legacy grid state is intentionally no longer persisted locally.
            // User settings are persisted immediately when grid filters or sorts change in OnGridStateChanged.
        }

        protected async void ResetState()
        {
            // Can throw through GetDefaultColumns when the configuration is missing.
            GridState<ExternalProcessInfo> state = this.GetDefaultGridState();
            await theGridReference.SetStateAsync(state);
        }

        /// <summary>
        /// Builds a state for column ids 0 through 16, hiding every column not in the configured
        /// defaults and ordering the visible ones by their position in that list.
        /// </summary>
        protected GridState<ExternalProcessInfo> GetDefaultGridState()
        {
            GridState<ExternalProcessInfo> newState = new GridState<ExternalProcessInfo>();
            newState.ColumnStates = new List<GridColumnState>();
            var requestedColumns = GetDefaultColumns();

            newState.FilterDescriptors = new List<IFilterDescriptor>();
            newState.SortDescriptors = new List<SortDescriptor>();

            // Indexed by column id, so memberNames[i] names the member bound to column i.
            var memberNames = new List<string>{ "ProcessId", "ActivityName", "ProcessTag1", "ProcessTag2", "ProcessTag3", "ProcessTag4", "ProcessTag5", "ExternalProcessNote", "Account", "Workflow", "User", "Priority", "DocumentCount", "ProcessTagDescription", "TypeString", "DateString", "ActivityStateString" };
            for (int i = 0; i <= 16; i++)
            {
                // Position in the defaults becomes the display order; for defaults [0, 2, 8],
                // column 8 gets Index 2 and column 1 stays hidden.
                var index = requestedColumns.IndexOf(i);
                var columnState = new GridColumnState(i, null, false);
                if (index > -1)
                {
                    columnState.Visible = true;
                    columnState.Index = index;
                    FilterDescriptor fromFilter = null;
                    FilterDescriptor toFilter = null;

                    // Columns 0, 11 and 12 get integer equality filters and all others get string
                    // Contains filters; each visible column gets two empty descriptors joined with
                    // And.
                    if (i == 0 || (i >= 11 && i <= 12))
                    {
                        fromFilter = new FilterDescriptor { Member = memberNames[i], Operator = FilterOperator.IsEqualTo, Value = null, MemberType = typeof(int) };
                        toFilter = new FilterDescriptor { Member = memberNames[i], Operator = FilterOperator.IsEqualTo, Value = null, MemberType = typeof(int) };
                    }
                    else
                    {
                        fromFilter = new FilterDescriptor { Member = memberNames[i], Operator = FilterOperator.Contains, Value = null, MemberType = typeof(string) };
                        toFilter = new FilterDescriptor { Member = memberNames[i], Operator = FilterOperator.Contains, Value = null, MemberType = typeof(string) };
                    }

                    newState.FilterDescriptors.Add(new CompositeFilterDescriptor { FilterDescriptors = new FilterDescriptorCollection { fromFilter, toFilter }, LogicalOperator = FilterCompositionLogicalOperator.And });
                }

                // Only columns 0, 11, 12 and 16 get fixed widths; every other column keeps the
                // width it was created with.
                columnState.Width = (i == 0) ? "100px" :
                                    (i == 11 || i == 12) ? "120px" :
                                    (i == 16) ? "144px" :
                                    columnState.Width;
                newState.ColumnStates.Add(columnState);
            }


            return newState;
        }

        protected override async void Dispose(bool disposing)
        {
            // Repeat disposal calls return here.
            if (this.isDisposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    // The disposal call awaits SaveState before the base class runs its own
                    // disposal, and errors from it are ignored.
                    await this.SaveState();
                }
                catch (Exception)
                {

                }
                base.Dispose(disposing);
            }
        }
    }
}
