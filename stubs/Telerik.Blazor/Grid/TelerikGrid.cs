// Stand-in for Telerik UI for Blazor: TelerikGrid drawn as a plain HTML table. Paging, sorting, filtering and
// grouping of Data run through Telerik.DataSource (ToDataSourceResult); with OnRead the page hands the rows.
// Editing (inline and in cell), selection, command buttons, the filter row and filter menus, and the grid
// state work as the portal uses them. Column resizing and reordering by drag are not offered.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Telerik.Blazor.Components
{
    public class TelerikGrid<TItem> : ComponentBase, ITelerikGrid, IDisposable
    {
        private readonly List<GridColumnBase> _columns = new();
        private GridState<TItem> _state = new();
        private GridPagerSettings _pager;
        private List<TItem> _rows = new();
        private int _total;
        private int _page = 1;
        private int _pageSize = 10;
        private int? _lastPageParameter;
        private int? _lastPageSizeParameter;
        private bool _initialized;
        private GridColumn _openFilterMenu;
        private readonly Dictionary<string, CompositeFilterDescriptor> _columnFilters = new();
        private List<TItem> _selected = new();
        private string _editField;
        private Task _saving = Task.CompletedTask;

        [Inject] private IServiceProvider Services { get; set; }

        [Parameter] public IEnumerable<TItem> Data { get; set; }

        /// <summary>When set, the grid asks the page for each page of rows instead of reading Data.</summary>
        [Parameter] public EventCallback<GridReadEventArgs> OnRead { get; set; }

        [Parameter] public RenderFragment GridColumns { get; set; }
        [Parameter] public RenderFragment GridSettings { get; set; }
        [Parameter] public RenderFragment GridToolBarTemplate { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        [Parameter] public bool Pageable { get; set; }
        [Parameter] public int Page { get; set; } = 1;
        [Parameter] public EventCallback<int> PageChanged { get; set; }
        [Parameter] public int PageSize { get; set; } = 10;
        [Parameter] public EventCallback<int> PageSizeChanged { get; set; }
        [Parameter] public bool Sortable { get; set; }
        /// <summary>
        /// Read nowhere in this stub, so no group panel is drawn and groups come only from the grid
        /// state. In Telerik, Groupable shows a panel that column headers can be dragged onto to
        /// group by them.
        /// </summary>
        [Parameter] public bool Groupable { get; set; }
        [Parameter] public GridFilterMode FilterMode { get; set; } = GridFilterMode.None;
        [Parameter] public GridEditMode EditMode { get; set; } = GridEditMode.None;
        [Parameter] public GridSelectionMode SelectionMode { get; set; } = GridSelectionMode.None;

        [Parameter] public IEnumerable<TItem> SelectedItems { get; set; }
        [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
        [Parameter] public EventCallback<IEnumerable<TItem>> OnSelect { get; set; }

        [Parameter] public EventCallback<GridCommandEventArgs> OnEdit { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnUpdate { get; set; }
        [Parameter] public EventCallback<GridCommandEventArgs> OnCreate { get; set; }
        [Parameter] public EventCallback<GridRowClickEventArgs> OnRowClick { get; set; }
        [Parameter] public EventCallback<GridRowClickEventArgs> OnRowContextMenu { get; set; }
        [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateInit { get; set; }
        [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateChanged { get; set; }

        /// <summary>Raised with the rows of the page each time the grid has (re)loaded them.</summary>
        [Parameter] public EventCallback<IEnumerable<TItem>> OnDataBound { get; set; }

        [Parameter] public string Height { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public string Class { get; set; }

        /// <summary>Kept for the markup; the plain table has no drag resizing, reordering or column menu.</summary>
        [Parameter] public bool Resizable { get; set; }
        [Parameter] public bool Reorderable { get; set; }
        [Parameter] public bool ShowColumnMenu { get; set; }
        /// <summary>
        /// Read nowhere in this stub, so there is no keyboard navigation between cells. In Telerik,
        /// Navigable turns that navigation on.
        /// </summary>
        [Parameter] public bool Navigable { get; set; }
        [Parameter] public bool TabStop { get; set; } = true;

        [Parameter(CaptureUnmatchedValues = true)]
        public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }

        // ─── Public API ──────────────────────────────────────────────────────────

        /// <summary>A copy of the current state.</summary>
        public GridState<TItem> GetState() => CopyState(_state);

        /// <summary>Takes over filters, sorts, groups, columns, page and edit rows from the state, and reloads.</summary>
        public async Task SetStateAsync(GridState<TItem> state)
        {
            _state = CopyState(state ?? new GridState<TItem>());
            _columnFilters.Clear();
            if (state?.Page is int page)
            {
                _page = page;
            }
            if (state?.PageSize is int pageSize)
            {
                _pageSize = pageSize;
            }
            _editField = null;
            await LoadAsync();
            StateHasChanged();
        }

        /// <summary>Reads the rows again (calls OnRead, or reprocesses Data).</summary>
        public void Rebind()
        {
            _ = InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }

        public void Refresh() => StateHasChanged();

        /// <summary>Lets go of the columns and rows; the portal calls it when its page goes away.</summary>
        public void Dispose()
        {
            _columns.Clear();
            _rows = new List<TItem>();
            _selected = new List<TItem>();
        }

        // ─── Column registration ─────────────────────────────────────────────────

        void ITelerikGrid.AddColumn(GridColumnBase column)
        {
            _columns.Add(column);
            StateHasChanged();
        }

        void ITelerikGrid.RemoveColumn(GridColumnBase column)
        {
            if (_columns.Remove(column))
            {
                StateHasChanged();
            }
        }

        void ITelerikGrid.SetPagerSettings(GridPagerSettings settings)
        {
            if (_pager != settings)
            {
                _pager = settings;
                StateHasChanged();
            }
        }

        // ─── Lifecycle ───────────────────────────────────────────────────────────

        protected override async Task OnInitializedAsync()
        {
            _page = Page > 0 ? Page : 1;
            _pageSize = PageSize;
            _lastPageParameter = Page;
            _lastPageSizeParameter = PageSize;
            _selected = SelectedItems?.ToList() ?? new List<TItem>();

            var init = new GridStateEventArgs<TItem> { GridState = new GridState<TItem>() };
            await OnStateInit.InvokeAsync(init);
            if (init.GridState != null)
            {
                _state = CopyState(init.GridState);
                _page = init.GridState.Page ?? _page;
                _pageSize = init.GridState.PageSize ?? _pageSize;
            }
            await LoadAsync();
            _initialized = true;
        }

        protected override void OnParametersSet()
        {
            if (!_initialized)
            {
                return;
            }
            // A bound Page or PageSize that the page changed is taken over.
            if (Page != _lastPageParameter)
            {
                _lastPageParameter = Page;
                _page = Page > 0 ? Page : 1;
            }
            if (PageSize != _lastPageSizeParameter)
            {
                _lastPageSizeParameter = PageSize;
                _pageSize = PageSize;
            }
            if (SelectedItems != null && !ReferenceEquals(SelectedItems, _selected))
            {
                _selected = SelectedItems.ToList();
            }
            // Data may change in place, so the page is worked out again on every render. OnRead grids
            // read only on init, on the user's changes and on Rebind.
            if (!OnRead.HasDelegate)
            {
                Process();
            }
        }

        private DataSourceRequest BuildRequest() => new()
        {
            Page = _page,
            PageSize = Pageable ? _pageSize : 0,
            Filters = _state.FilterDescriptors.ToList(),
            Sorts = _state.SortDescriptors.ToList(),
            Groups = _state.GroupDescriptors.ToList()
        };

        private void Process()
        {
            var result = (Data ?? Enumerable.Empty<TItem>()).ToDataSourceResult(BuildRequest());
            _rows = result.Data.Cast<TItem>().ToList();
            _total = result.Total;
        }

        private async Task LoadAsync()
        {
            if (OnRead.HasDelegate)
            {
                var args = new GridReadEventArgs(BuildRequest());
                await OnRead.InvokeAsync(args);
                _rows = args.Data?.Cast<TItem>().ToList() ?? new List<TItem>();
                _total = args.Total;
            }
            else
            {
                Process();
            }
            await OnDataBound.InvokeAsync(_rows);
        }

        private async Task StateChangedAsync(string propertyName)
        {
            await LoadAsync();
            await OnStateChanged.InvokeAsync(new GridStateEventArgs<TItem> { GridState = GetState(), PropertyName = propertyName });
        }

        private static GridState<TItem> CopyState(GridState<TItem> state) => new()
        {
            FilterDescriptors = state.FilterDescriptors?.ToList() ?? new List<IFilterDescriptor>(),
            SortDescriptors = state.SortDescriptors?.ToList() ?? new List<SortDescriptor>(),
            GroupDescriptors = state.GroupDescriptors?.ToList() ?? new List<GroupDescriptor>(),
            ColumnStates = state.ColumnStates?.ToList() ?? new List<GridColumnState>(),
            Page = state.Page,
            PageSize = state.PageSize,
            EditItem = state.EditItem,
            OriginalEditItem = state.OriginalEditItem,
            InsertedItem = state.InsertedItem,
            SelectedItems = state.SelectedItems?.ToList() ?? new List<TItem>()
        };

        // ─── Columns, as shown ───────────────────────────────────────────────────

        /// <summary>The visible columns in display order, each with its declaration index.</summary>
        private List<(GridColumnBase Column, string Width)> ShownColumns()
        {
            var states = _state.ColumnStates.ToList();
            return _columns
                .Select((column, index) => (column, state: index < states.Count ? states[index] : null, index))
                .Where(c => (c.state?.Visible ?? c.column.Visible ?? true) && (c.column.Visible ?? true || c.state?.Visible == true))
                .OrderBy(c => c.state?.Index ?? c.index)
                .ThenBy(c => c.index)
                .Select(c => (c.column, c.state?.Width ?? c.column.Width))
                .ToList();
        }

        private Type FieldType(GridColumn column)
        {
            if (column.FieldType != null)
            {
                return column.FieldType;
            }
            try
            {
                return MemberPath.TypeOf(typeof(TItem), column.Field);
            }
            catch (ArgumentException)
            {
                return typeof(string);
            }
        }

        // ─── Paging and sorting ──────────────────────────────────────────────────

        private int PageCount => _pageSize > 0 ? Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize)) : 1;

        private async Task GoToPageAsync(int page)
        {
            page = Math.Clamp(page, 1, PageCount);
            if (page == _page)
            {
                return;
            }
            _page = page;
            _lastPageParameter = page;
            await PageChanged.InvokeAsync(page);
            await StateChangedAsync(nameof(GridState<TItem>.Page));
        }

        private async Task ChangePageSizeAsync(ChangeEventArgs args)
        {
            var text = args.Value?.ToString();
            _pageSize = int.TryParse(text, out var size) ? size : Math.Max(_total, 1);
            _lastPageSizeParameter = _pageSize;
            _page = 1;
            await PageSizeChanged.InvokeAsync(_pageSize);
            await PageChanged.InvokeAsync(1);
            await StateChangedAsync(nameof(GridState<TItem>.PageSize));
        }

        private SortDescriptor SortOf(string field) =>
            _state.SortDescriptors.FirstOrDefault(s => string.Equals(s.Member, field, StringComparison.Ordinal));

        /// <summary>A header click cycles the column through ascending, descending and unsorted.</summary>
        private async Task SortAsync(GridColumn column)
        {
            var current = SortOf(column.Field);
            _state.SortDescriptors = new List<SortDescriptor>();
            if (current == null)
            {
                _state.SortDescriptors.Add(new SortDescriptor(column.Field, ListSortDirection.Ascending));
            }
            else if (current.SortDirection == ListSortDirection.Ascending)
            {
                _state.SortDescriptors.Add(new SortDescriptor(column.Field, ListSortDirection.Descending));
            }
            await StateChangedAsync(nameof(GridState<TItem>.SortDescriptors));
        }

        // ─── Filtering ───────────────────────────────────────────────────────────

        /// <summary>
        /// The column's composite filter: the one handed to its filter template before (whatever members the page put
        /// in it), else the one in the state for the column's member, else a new empty one (added to the state once applied).
        /// </summary>
        private CompositeFilterDescriptor FilterOf(GridColumn column)
        {
            if (_columnFilters.TryGetValue(column.Field, out var known))
            {
                return known;
            }
            var found = _state.FilterDescriptors.OfType<CompositeFilterDescriptor>().FirstOrDefault(composite =>
            {
                var members = composite.FilterDescriptors.OfType<FilterDescriptor>().Select(f => f.Member).Distinct().ToList();
                return members.Count == 1 && members[0] == column.Field;
            });
            if (found == null)
            {
                found = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.And };
                found.FilterDescriptors.Add(new FilterDescriptor
                {
                    Member = column.Field,
                    MemberType = FieldType(column),
                    Operator = DefaultOperator(column)
                });
            }
            _columnFilters[column.Field] = found;
            return found;
        }

        private FilterOperator DefaultOperator(GridColumn column) =>
            column.DefaultFilterOperator ?? (FieldType(column) == typeof(string) ? FilterOperator.Contains : FilterOperator.IsEqualTo);

        private async Task ApplyFilterAsync(CompositeFilterDescriptor composite)
        {
            if (!_state.FilterDescriptors.Contains(composite))
            {
                _state.FilterDescriptors.Add(composite);
            }
            _page = 1;
            _openFilterMenu = null;
            await StateChangedAsync(nameof(GridState<TItem>.FilterDescriptors));
        }

        private async Task ClearFilterAsync(CompositeFilterDescriptor composite)
        {
            _state.FilterDescriptors.Remove(composite);
            foreach (var descriptor in composite.FilterDescriptors.OfType<FilterDescriptor>())
            {
                descriptor.Value = null;
            }
            _page = 1;
            _openFilterMenu = null;
            await StateChangedAsync(nameof(GridState<TItem>.FilterDescriptors));
        }

        /// <summary>The built-in filter cell: one value, the column's default operator.</summary>
        private Task FilterCellChangedAsync(GridColumn column, CompositeFilterDescriptor composite, object text)
        {
            var value = text?.ToString();
            var descriptor = composite.FilterDescriptors.OfType<FilterDescriptor>().First();
            if (string.IsNullOrEmpty(value))
            {
                return ClearFilterAsync(composite);
            }
            var type = FieldType(column);
            try
            {
                descriptor.Value = type == typeof(string) || descriptor.Operator is FilterOperator.Contains or FilterOperator.StartsWith or FilterOperator.EndsWith
                    ? value
                    : FilterDescriptor.ConvertValue(value, type);
            }
            catch (FormatException)
            {
                // A value the column type cannot hold matches nothing rather than everything.
                descriptor.Operator = FilterOperator.IsEqualTo;
                descriptor.Value = value;
            }
            return ApplyFilterAsync(composite);
        }

        // ─── Selection ───────────────────────────────────────────────────────────

        private bool IsSelected(TItem item) => _selected.Contains(item);

        private async Task SelectAsync(List<TItem> selection)
        {
            _selected = selection;
            SelectedItems = selection;
            await SelectedItemsChanged.InvokeAsync(selection);
            await OnSelect.InvokeAsync(selection);
        }

        private Task ToggleSelectionAsync(TItem item)
        {
            var selection = SelectionMode == GridSelectionMode.Multiple ? _selected.ToList() : new List<TItem>();
            if (!selection.Remove(item))
            {
                selection.Add(item);
            }
            return SelectAsync(selection);
        }

        private async Task RowClickAsync(TItem item, MouseEventArgs args)
        {
            await OnRowClick.InvokeAsync(new GridRowClickEventArgs(item, args));
            if (SelectionMode == GridSelectionMode.None || IsEditing(item))
            {
                return;
            }
            if (SelectionMode == GridSelectionMode.Multiple && (args.CtrlKey || args.MetaKey))
            {
                await ToggleSelectionAsync(item);
            }
            else
            {
                await SelectAsync(new List<TItem> { item });
            }
        }

        // ─── Editing and commands ────────────────────────────────────────────────

        private bool IsEditing(TItem item) =>
            _state.EditItem != null && EqualityComparer<TItem>.Default.Equals(_state.OriginalEditItem, item);

        private async Task<bool> BeginEditAsync(TItem item, string field)
        {
            var args = new GridCommandEventArgs(item) { Field = field };
            await OnEdit.InvokeAsync(args);
            if (args.IsCancelled)
            {
                return false;
            }
            _state.InsertedItem = default;
            _state.OriginalEditItem = item;
            _state.EditItem = ItemCopy.Of(item);
            _editField = field;
            return true;
        }

        private void EndEdit()
        {
            _state.EditItem = default;
            _state.OriginalEditItem = default;
            _state.InsertedItem = default;
            _editField = null;
        }

        /// <summary>
        /// Hands the row in edit to OnCreate or OnUpdate. A cell's focus-out and the Save click that caused it both come here:
        /// the later one waits for the save that runs, and then finds nothing in edit.
        /// </summary>
        private async Task SaveAsync()
        {
            while (!_saving.IsCompleted)
            {
                await _saving;
            }
            if (_state.InsertedItem == null && _state.EditItem == null)
            {
                return;
            }
            _saving = SaveRowAsync();
            await _saving;
        }

        private async Task SaveRowAsync()
        {
            var inserted = _state.InsertedItem;
            var isNew = inserted != null;
            var args = new GridCommandEventArgs(isNew ? inserted : _state.EditItem) { IsNew = isNew, Field = _editField };
            if (isNew)
            {
                await OnCreate.InvokeAsync(args);
            }
            else
            {
                await OnUpdate.InvokeAsync(args);
            }
            if (!args.IsCancelled)
            {
                EndEdit();
                await LoadAsync();
            }
        }

        private async Task ExecuteAsync(GridCommandButton button, object row)
        {
            var item = row is TItem typed ? typed : default;
            var args = new GridCommandEventArgs(row) { IsNew = row != null && EqualityComparer<TItem>.Default.Equals(item, _state.InsertedItem) };
            await button.OnClick.InvokeAsync(args);
            if (args.IsCancelled)
            {
                return;
            }
            switch (button.Command)
            {
                // This stub raises no OnAdd and goes straight to a new row. Telerik raises OnAdd
                // for the Add command before the new row opens.
                case "Add":
                    EndEdit();
                    _state.InsertedItem = Activator.CreateInstance<TItem>();
                    break;
                case "Edit":
                    await BeginEditAsync(item, null);
                    break;
                case "Save":
                    await SaveAsync();
                    break;
                // This stub raises no OnCancel and just drops the edit. Telerik raises OnCancel
                // for the Cancel command.
                case "Cancel":
                    EndEdit();
                    break;
                // This stub raises no OnDelete. A row goes away only if the button's own OnClick
                // handler removes it from the data, and the reload then shows that. Telerik raises
                // OnDelete for the Delete command.
                case "Delete":
                    await LoadAsync();
                    break;
            }
            StateHasChanged();
        }

        private async Task CellClickAsync(TItem item, GridColumn column)
        {
            // Every cell of an inserted row is in edit already: a click from cell to cell keeps it an insert.
            if (EditMode != GridEditMode.Incell || !column.Editable || string.IsNullOrEmpty(column.Field) || (IsEditing(item) && _editField == column.Field)
                || (_state.InsertedItem != null && EqualityComparer<TItem>.Default.Equals(item, _state.InsertedItem)))
            {
                return;
            }
            // A row put in edit by its Edit command has no cell open yet: nothing was changed, so nothing is saved.
            if (_state.EditItem != null && _editField != null)
            {
                await SaveAsync();
            }
            await BeginEditAsync(item, column.Field);
        }

        private async Task CellFocusOutAsync()
        {
            if (EditMode == GridEditMode.Incell && _state.EditItem != null)
            {
                await SaveAsync();
            }
        }

        private static void SetMember(object target, string member, object value)
        {
            var parts = member.Split('.');
            for (var i = 0; i < parts.Length - 1 && target != null; i++)
            {
                target = target.GetType().GetProperty(parts[i])?.GetValue(target);
            }
            var property = target?.GetType().GetProperty(parts[^1]);
            if (property == null || !property.CanWrite)
            {
                return;
            }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object converted;
            if (value is string s && s.Length == 0 && type != typeof(string))
            {
                converted = null;
            }
            else
            {
                try
                {
                    converted = FilterDescriptor.ConvertValue(value, property.PropertyType);
                }
                catch (FormatException)
                {
                    return;
                }
            }
            property.SetValue(target, converted);
        }

        // ─── Rendering ───────────────────────────────────────────────────────────

        private string Text(string key, string fallback) => Messages.Get(Services, key, fallback);

        private string FormatValue(GridColumn column, object item)
        {
            var value = MemberPath.Read(item, column.Field);
            if (value == null)
            {
                return string.Empty;
            }
            return string.IsNullOrEmpty(column.DisplayFormat)
                ? Convert.ToString(value, CultureInfo.CurrentCulture)
                : string.Format(CultureInfo.CurrentCulture, column.DisplayFormat, value);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The columns and settings register themselves; they draw nothing.
            builder.OpenComponent<CascadingValue<ITelerikGrid>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, GridSettings);
                b.AddContent(1, GridColumns);
                b.AddContent(2, ChildContent);
            }));
            builder.CloseComponent();

            var style = string.Join(" ", new[] { Height != null ? $"height: {Height};" : null, Width != null ? $"width: {Width};" : null }.Where(s => s != null));
            builder.OpenElement(10, "div");
            builder.AddMultipleAttributes(11, AdditionalAttributes);
            builder.AddAttribute(12, "class", "k-grid telerik-grid " + Class);
            builder.AddAttribute(13, "style", style.Length == 0 ? null : style + " overflow: auto;");

            if (GridToolBarTemplate != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "k-toolbar k-grid-toolbar");
                RenderWithCommands(builder, 16, GridToolBarTemplate, new GridCommandContext { IsToolbar = true, Execute = b => ExecuteAsync(b, null) });
                builder.CloseElement();
            }

            var columns = ShownColumns();
            builder.OpenElement(20, "table");
            builder.AddAttribute(21, "class", "k-table k-grid-table");
            builder.AddAttribute(22, "role", "grid");
            builder.OpenElement(23, "colgroup");
            foreach (var (_, width) in columns)
            {
                builder.OpenElement(24, "col");
                builder.AddAttribute(25, "style", width != null && width != "auto" ? $"width: {width};" : null);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(30, "thead");
            builder.OpenElement(31, "tr");
            foreach (var (column, _) in columns)
            {
                builder.OpenRegion(32);
                RenderHeaderCell(builder, column);
                builder.CloseRegion();
            }
            builder.CloseElement();
            if (FilterMode == GridFilterMode.FilterRow)
            {
                builder.OpenElement(33, "tr");
                builder.AddAttribute(34, "class", "k-filter-row");
                foreach (var (column, _) in columns)
                {
                    builder.OpenRegion(35);
                    RenderFilterCell(builder, column);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(40, "tbody");
            if (_state.InsertedItem != null)
            {
                builder.OpenRegion(41);
                RenderRow(builder, columns, _state.InsertedItem, inserted: true);
                builder.CloseRegion();
            }
            var groups = _state.GroupDescriptors.Where(g => !string.IsNullOrEmpty(g.Member)).ToList();
            object[] previous = null;
            foreach (var item in _rows)
            {
                if (groups.Count > 0)
                {
                    var keys = groups.Select(g => MemberPath.Read(item, g.Member)).ToArray();
                    var from = previous == null ? 0 : Enumerable.Range(0, keys.Length).FirstOrDefault(i => !Equals(keys[i], previous[i]), keys.Length);
                    for (var level = from; level < keys.Length; level++)
                    {
                        builder.OpenRegion(42);
                        // These group rows have no expand or collapse control, so every group
                        // always shows its rows. Telerik's group rows can be collapsed.
                        RenderGroupHeader(builder, columns.Count, groups, level, keys, item);
                        builder.CloseRegion();
                    }
                    previous = keys;
                }
                builder.OpenRegion(43);
                RenderRow(builder, columns, item, inserted: false);
                builder.CloseRegion();
            }
            if (_rows.Count == 0 && _state.InsertedItem == null)
            {
                builder.OpenElement(44, "tr");
                builder.AddAttribute(45, "class", "k-grid-norecords");
                builder.OpenElement(46, "td");
                builder.AddAttribute(47, "colspan", Math.Max(columns.Count, 1));
                builder.AddContent(48, Text("Grid_NoRecords", "No records available."));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (Pageable)
            {
                RenderPager(builder);
            }
            builder.CloseElement();
        }

        private void RenderWithCommands(RenderTreeBuilder builder, int sequence, RenderFragment content, GridCommandContext context)
        {
            builder.OpenComponent<CascadingValue<GridCommandContext>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", context);
            builder.AddComponentParameter(sequence + 2, "ChildContent", content);
            builder.CloseComponent();
        }

        private void RenderHeaderCell(RenderTreeBuilder builder, GridColumnBase column)
        {
            builder.OpenElement(0, "th");
            builder.AddAttribute(1, "class", "k-header");
            var dataColumn = column as GridColumn;
            var sort = dataColumn?.Field != null ? SortOf(dataColumn.Field) : null;
            builder.AddAttribute(2, "aria-sort", sort == null ? null : sort.SortDirection == ListSortDirection.Ascending ? "ascending" : "descending");
            if (column is GridCheckboxColumn { SelectAll: true } && SelectionMode == GridSelectionMode.Multiple)
            {
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "type", "checkbox");
                builder.AddAttribute(5, "class", "k-checkbox");
                builder.AddAttribute(6, "checked", _rows.Count > 0 && _rows.All(IsSelected));
                builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
                    SelectAsync(args.Value is true ? _rows.ToList() : new List<TItem>())));
                builder.CloseElement();
            }
            else if (dataColumn?.HeaderTemplate != null)
            {
                builder.AddContent(42, dataColumn.HeaderTemplate);
            }
            else if (Sortable && dataColumn is { Sortable: true } && !string.IsNullOrEmpty(dataColumn.Field))
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", "k-link k-column-title");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => SortAsync(dataColumn)));
                builder.AddContent(12, column.Title ?? dataColumn.Field);
                if (sort != null)
                {
                    builder.OpenElement(13, "span");
                    builder.AddAttribute(14, "class", "k-sort-icon");
                    builder.AddAttribute(15, "aria-hidden", "true");
                    builder.AddContent(16, sort.SortDirection == ListSortDirection.Ascending ? " ▲" : " ▼");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "k-column-title");
                builder.AddContent(19, column.Title ?? dataColumn?.Field);
                builder.CloseElement();
            }

            if (FilterMode == GridFilterMode.FilterMenu && dataColumn is { Filterable: true } && !string.IsNullOrEmpty(dataColumn.Field))
            {
                var composite = FilterOf(dataColumn);
                var active = _state.FilterDescriptors.Contains(composite);
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", active ? "k-grid-filter-menu k-active" : "k-grid-filter-menu");
                builder.AddAttribute(23, "title", Text("Grid_Filter", "Filter"));
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, () => _openFilterMenu = _openFilterMenu == dataColumn ? null : dataColumn));
                builder.AddContent(25, "⛉");
                builder.CloseElement();
                if (_openFilterMenu == dataColumn)
                {
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "k-filter-menu k-popup");
                    if (dataColumn.FilterMenuTemplate != null)
                    {
                        builder.AddContent(28, dataColumn.FilterMenuTemplate(new FilterMenuTemplateContext(composite)));
                    }
                    else
                    {
                        RenderFilterInput(builder, 29, dataColumn, composite, applyOnChange: false);
                    }
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "k-actions");
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "type", "button");
                    builder.AddAttribute(34, "class", "k-button k-button-solid-primary");
                    builder.AddAttribute(35, "onclick", EventCallback.Factory.Create(this, () => ApplyFilterAsync(composite)));
                    builder.AddContent(36, Text("Grid_Filter", "Filter"));
                    builder.CloseElement();
                    builder.OpenElement(37, "button");
                    builder.AddAttribute(38, "type", "button");
                    builder.AddAttribute(39, "class", "k-button");
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create(this, () => ClearFilterAsync(composite)));
                    builder.AddContent(41, Text("Grid_ClearFilter", "Clear"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        private void RenderFilterCell(RenderTreeBuilder builder, GridColumnBase column)
        {
            builder.OpenElement(0, "td");
            if (column is GridColumn { Filterable: true } dataColumn && !string.IsNullOrEmpty(dataColumn.Field))
            {
                var composite = FilterOf(dataColumn);
                if (dataColumn.FilterCellTemplate != null)
                {
                    builder.AddContent(1, dataColumn.FilterCellTemplate(new FilterCellTemplateContext(composite,
                        () => InvokeAsync(async () => { await ApplyFilterAsync(composite); StateHasChanged(); }),
                        () => InvokeAsync(async () => { await ClearFilterAsync(composite); StateHasChanged(); }))));
                }
                else
                {
                    RenderFilterInput(builder, 2, dataColumn, composite, applyOnChange: true);
                }
            }
            builder.CloseElement();
        }

        /// <summary>One value box for the column's first descriptor; in the filter row a change applies it at once.</summary>
        private void RenderFilterInput(RenderTreeBuilder builder, int sequence, GridColumn column, CompositeFilterDescriptor composite, bool applyOnChange)
        {
            // This stub has no operator picker, so the operator is whatever the descriptor already
            // holds. Telerik's filter row and filter menu let the user choose the operator from a
            // list.
            var descriptor = composite.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault();
            builder.OpenElement(sequence, "input");
            builder.AddAttribute(sequence + 1, "class", "k-input k-textbox");
            builder.AddAttribute(sequence + 2, "type", "text");
            builder.AddAttribute(sequence + 3, "aria-label", (column.Title ?? column.Field) + " " + Text("Grid_Filter", "Filter"));
            builder.AddAttribute(sequence + 4, "value", Convert.ToString(descriptor?.Value, CultureInfo.CurrentCulture));
            builder.AddAttribute(sequence + 5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
            {
                if (applyOnChange)
                {
                    return FilterCellChangedAsync(column, composite, args.Value);
                }
                if (descriptor != null)
                {
                    var text = args.Value?.ToString();
                    var type = FieldType(column);
                    descriptor.Value = string.IsNullOrEmpty(text) || type == typeof(string) ? text : FilterDescriptor.ConvertValue(text, type);
                }
                return Task.CompletedTask;
            }));
            builder.CloseElement();
        }

        private void RenderGroupHeader(RenderTreeBuilder builder, int span, List<GroupDescriptor> groups, int level, object[] keys, TItem first)
        {
            var member = groups[level].Member;
            var column = _columns.OfType<GridColumn>().FirstOrDefault(c => c.Field == member);
            var items = _rows.Where(row => Enumerable.Range(0, level + 1).All(i => Equals(MemberPath.Read(row, groups[i].Member), keys[i]))).Cast<object>().ToList();
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", "k-grouping-row");
            builder.OpenElement(2, "td");
            builder.AddAttribute(3, "colspan", Math.Max(span, 1));
            builder.AddAttribute(4, "style", $"padding-left: {level * 1.5 + 0.5}em;");
            if (column?.GroupHeaderTemplate != null)
            {
                builder.AddContent(5, column.GroupHeaderTemplate(new GridGroupHeaderTemplateContext { Field = member, Value = keys[level], Items = items }));
            }
            else
            {
                builder.AddContent(6, $"{column?.Title ?? member}: {keys[level]}");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderRow(RenderTreeBuilder builder, List<(GridColumnBase Column, string Width)> columns, TItem item, bool inserted)
        {
            var editing = inserted || IsEditing(item);
            var shown = inserted ? item : editing ? _state.EditItem : item;
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", string.Join(" ", new[] { "k-master-row", IsSelected(item) ? "k-selected" : null, editing ? "k-grid-edit-row" : null }.Where(c => c != null)));
            builder.AddAttribute(2, "aria-selected", SelectionMode == GridSelectionMode.None ? null : IsSelected(item) ? "true" : "false");
            if (!inserted)
            {
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, args => RowClickAsync(item, args)));
                if (OnRowContextMenu.HasDelegate)
                {
                    builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, args =>
                        OnRowContextMenu.InvokeAsync(new GridRowClickEventArgs(item, args))));
                    builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
                }
            }
            foreach (var (column, _) in columns)
            {
                builder.OpenRegion(6);
                RenderCell(builder, column, item, shown, editing);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        private void RenderCell(RenderTreeBuilder builder, GridColumnBase column, TItem item, TItem shown, bool editing)
        {
            builder.OpenElement(0, "td");
            switch (column)
            {
                case GridCheckboxColumn:
                    builder.OpenElement(1, "input");
                    builder.AddAttribute(2, "type", "checkbox");
                    builder.AddAttribute(3, "class", "k-checkbox");
                    builder.AddAttribute(4, "checked", IsSelected(item));
                    builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSelectionAsync(item)));
                    builder.AddEventStopPropagationAttribute(6, "onclick", true);
                    builder.CloseElement();
                    break;
                case GridCommandColumn commands:
                    builder.AddAttribute(7, "class", "k-command-cell");
                    if (commands.ChildContent != null)
                    {
                        RenderWithCommands(builder, 8, commands.ChildContent(shown), new GridCommandContext
                        {
                            Item = shown,
                            InEdit = editing,
                            Execute = b => ExecuteAsync(b, b.Command == "Edit" || b.Command == "Delete" ? item : (object)shown)
                        });
                    }
                    break;
                case GridColumn dataColumn:
                    var cellEditing = editing && dataColumn.Editable && !string.IsNullOrEmpty(dataColumn.Field)
                        && (EditMode != GridEditMode.Incell || _state.InsertedItem != null || _editField == dataColumn.Field);
                    if (EditMode == GridEditMode.Incell && dataColumn.Editable)
                    {
                        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CellClickAsync(item, dataColumn)));
                        if (cellEditing)
                        {
                            builder.AddAttribute(13, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, CellFocusOutAsync));
                        }
                    }
                    if (cellEditing)
                    {
                        builder.AddAttribute(14, "class", "k-edit-cell");
                        if (dataColumn.EditorTemplate != null)
                        {
                            builder.AddContent(15, dataColumn.EditorTemplate(shown));
                        }
                        else
                        {
                            RenderEditor(builder, dataColumn, shown);
                        }
                    }
                    else if (dataColumn.Template != null)
                    {
                        builder.AddContent(16, dataColumn.Template(shown));
                    }
                    else if (!string.IsNullOrEmpty(dataColumn.Field))
                    {
                        builder.AddContent(17, FormatValue(dataColumn, shown));
                    }
                    break;
            }
            builder.CloseElement();
        }

        /// <summary>The built-in editor: a checkbox for bool, a number, date or text box otherwise.</summary>
        private void RenderEditor(RenderTreeBuilder builder, GridColumn column, TItem target)
        {
            var type = Nullable.GetUnderlyingType(FieldType(column)) ?? FieldType(column);
            var value = MemberPath.Read(target, column.Field);
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "class", type == typeof(bool) ? "k-checkbox" : "k-input k-textbox");
            if (type == typeof(bool))
            {
                builder.AddAttribute(22, "type", "checkbox");
                builder.AddAttribute(23, "checked", value is true);
            }
            else
            {
                var number = type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(decimal) || type == typeof(double) || type == typeof(float);
                builder.AddAttribute(24, "type", number ? "number" : type == typeof(DateTime) ? "datetime-local" : "text");
                builder.AddAttribute(25, "value", value is DateTime date ? date.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SetMember(target, column.Field, args.Value)));
            builder.CloseElement();
        }

        private void RenderPager(RenderTreeBuilder builder)
        {
            var count = PageCount;
            var buttons = Math.Max(1, _pager?.ButtonCount ?? 10);
            var first = Math.Max(1, Math.Min(_page - (buttons - 1) / 2, count - buttons + 1));
            var last = Math.Min(count, first + buttons - 1);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-pager k-grid-pager");
            builder.AddAttribute(2, "role", "navigation");
            RenderPagerButton(builder, 3, "«", Text("Pager_FirstPage", "Go to the first page"), 1, _page > 1);
            RenderPagerButton(builder, 4, "‹", Text("Pager_PreviousPage", "Go to the previous page"), _page - 1, _page > 1);
            if (_pager?.InputType == PagerInputType.Input)
            {
                builder.OpenElement(5, "input");
                builder.AddAttribute(6, "type", "number");
                builder.AddAttribute(7, "class", "k-input k-pager-input");
                builder.AddAttribute(8, "min", 1);
                builder.AddAttribute(9, "max", count);
                builder.AddAttribute(10, "value", _page);
                builder.AddAttribute(11, "aria-label", Text("Pager_Page", "Page"));
                builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
                    int.TryParse(args.Value?.ToString(), out var page) ? GoToPageAsync(page) : Task.CompletedTask));
                builder.CloseElement();
                builder.AddContent(13, $" {Text("Pager_Of", "of")} {count}");
            }
            else
            {
                for (var page = first; page <= last; page++)
                {
                    var target = page;
                    builder.OpenElement(14, "button");
                    builder.AddAttribute(15, "type", "button");
                    builder.AddAttribute(16, "class", page == _page ? "k-button k-selected" : "k-button");
                    builder.AddAttribute(17, "aria-current", page == _page ? "page" : null);
                    builder.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, () => GoToPageAsync(target)));
                    builder.AddContent(19, page);
                    builder.CloseElement();
                }
            }
            RenderPagerButton(builder, 20, "›", Text("Pager_NextPage", "Go to the next page"), _page + 1, _page < count);
            RenderPagerButton(builder, 21, "»", Text("Pager_LastPage", "Go to the last page"), count, _page < count);

            if (_pager?.PageSizes is { Count: > 0 } sizes)
            {
                builder.OpenElement(22, "select");
                builder.AddAttribute(23, "class", "k-pager-sizes");
                builder.AddAttribute(24, "aria-label", Text("Pager_ItemsPerPage", "items per page"));
                builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangePageSizeAsync));
                foreach (var size in sizes)
                {
                    builder.OpenElement(26, "option");
                    builder.AddAttribute(27, "value", size?.ToString(CultureInfo.InvariantCulture) ?? "all");
                    builder.AddAttribute(28, "selected", size == _pageSize);
                    builder.AddContent(29, size?.ToString(CultureInfo.CurrentCulture) ?? Text("Pager_All", "All"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "k-pager-info");
            var from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            var to = Math.Min(_total, _page * _pageSize);
            builder.AddContent(32, $"{from} - {to} {Text("Pager_Of", "of")} {_total} {Text("Pager_Items", "items")}");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderPagerButton(RenderTreeBuilder builder, int sequence, string text, string label, int page, bool enabled)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "k-button k-pager-nav");
            builder.AddAttribute(3, "aria-label", label);
            builder.AddAttribute(4, "title", label);
            builder.AddAttribute(5, "disabled", !enabled);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => GoToPageAsync(page)));
            builder.AddContent(7, text);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
