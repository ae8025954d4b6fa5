/*
 * Runs a Blazor page that lists external processes in a Telerik grid, with paging, filtering and
 * sorting done outside the grid, and a right-click menu for actions on the selected rows. On first
 * render it loads the user's claims in a short-lived service scope and refuses users without
 * Monitor view rights. It then builds a MonitorListViewModel whose callbacks point back into this
 * component, loads the column set and builds the menu. The grid pulls each page through ReadItems.
 * Menu actions and searches work through the view model and then rebind the grid.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Monitor.MainViewModels;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages;

public partial class MonitorListModel : CompBaseWithGrid<MonitorList>
{
    #region Parameters and Properties (syncronised between here and the .razor file)

    /// <summary>
    /// The state column shows ActivityStateString, the name of the state, so each state is offered
    /// once by that name.
    /// </summary>
    protected List<SelectFilterOption> StatusFilterOptions =>
        Enum.GetValues<ActivityStates>().Distinct().Select(state => new SelectFilterOption(state.ToString(), state.ToString())).ToList();

    /// <summary>
    /// ScopeFactory has two uses: it resolves SecurityService in a scope that is disposed right
    /// away, and it is handed to the view model so that the view model can create scopes of its
    /// own.
    /// </summary>
    [Inject] IServiceScopeFactory ScopeFactory { get; set; }
    [Inject] NavigationManager NavigationManager { get; set; }
    [Inject] ModalService ModalService { get; set; }
    [Inject] SpinnerService SpinnerService { get; set; }
    [Inject] RefreshDisplayService RefreshDisplayService { get; set; }
    [Inject] IStringLocalizer<MonitorList> L { get; set; }
    [Inject] IJSRuntime JSRuntime { get; set; }
    /// <summary>
    /// Bound from the q query parameter, which UpdateSearchUrl writes, so reloading the page
    /// restores the last search; it is copied into the view model only on first render.
    /// </summary>
    [SupplyParameterFromQuery(Name = "q")] public string QueryFilter { get; set; }
    [CascadingParameter] Task<AuthenticationState> AuthenticationStateTask { get; set; }

    protected List<int?> PageSizes { get; set; } = new() { 15, 30, 50 };
    protected int PageSize { get; set; } = 15;
    protected int CurrentPage { get; set; } = 1;
    protected override string StateStorageKey => "MonitorListStorageKey";
    /// <summary>
    /// Starts from the base mapping and adds column 17, the access-labels column from
    /// GetAvailableColumns, mapped to the AccessLabel member so that column can be filtered.
    /// </summary>
    protected override Dictionary<int, string> FilterableColumnMembers
    {
        get
        {
            var properties = base.FilterableColumnMembers;
            properties[17] = "AccessLabel";
            return properties;
        }
    }

    /// <summary>
    /// Same addition as FilterableColumnMembers, so the access-labels column can also be sorted.
    /// </summary>
    protected override Dictionary<int, string> SortableColumnMembers
    {
        get
        {
            var properties = base.SortableColumnMembers;
            properties[17] = "AccessLabel";
            return properties;
        }
    }

    protected internal MonitorListViewModel ViewModel { get; set; }

    /// <summary>
    /// The numbers are column ids, and the overrides above and LoadColumnsAsync rely on them.
    /// Headers 2–6 and 13 come from the ProcessTags configuration section, so a missing key gives a
    /// null header. Column 17 uses a literal header instead of a localized one.
    /// </summary>
    protected List<GridColumnOption> GetAvailableColumns()
    {
        return new List<GridColumnOption>
        {
            new GridColumnOption(0, Localize["List_Id"]),
            new GridColumnOption(1, Localize["List_Activity"]),
            new GridColumnOption(2, Configuration.GetSection("ProcessTags:ProcessTag1").Value),
            new GridColumnOption(3, Configuration.GetSection("ProcessTags:ProcessTag2").Value),
            new GridColumnOption(4, Configuration.GetSection("ProcessTags:ProcessTag3").Value),
            new GridColumnOption(5, Configuration.GetSection("ProcessTags:ProcessTag4").Value),
            new GridColumnOption(6, Configuration.GetSection("ProcessTags:ProcessTag5").Value),
            new GridColumnOption(7, Localize["List_Note"]),
            new GridColumnOption(8, Localize["List_Account"]),
            new GridColumnOption(9, Localize["List_Flow"]),
            new GridColumnOption(10, Localize["List_User"]),
            new GridColumnOption(11, Localize["List_Priority"]),
            new GridColumnOption(12, Localize["List_NbrDocs"]),
            new GridColumnOption(13, Configuration.GetSection("ProcessTags:ProcessTagDesc").Value),
            new GridColumnOption(14, Localize["List_ImportObjectType"]),
            new GridColumnOption(15, Localize["List_CreationDate"]),
            new GridColumnOption(16, Localize["List_ActivityState"]),
            new GridColumnOption(17, "Accesslabels")
        };
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // All setup runs once. Until it finishes, ViewModel, Columns and MenuItems are still
            // unset.
            if (firstRender)
            {
                var authState = await AuthenticationStateTask;
                var user = authState.User;
                // The scope, and the SecurityService taken from it, live only for this block.
                // Anything needed later goes to the view model through ScopeFactory.
                using (var scope = ScopeFactory.CreateScope())
                {
                    var securityService = scope.ServiceProvider.GetService<SecurityService>();
                    var claimsGroup = await securityService.LoadClaims(user);
                    // This exception is thrown inside the try, so the catch clauses below handle
                    // it. Whether it propagates or is only logged depends on
                    // IsRequiredDefaultColumnsConfigurationError.
                    if (!claimsGroup.HasModuleView(Modules.Monitor))
                        throw new UnauthorizedAccessException();

                    // Falls back to 0 when the claims carry no user.
                    UserId = claimsGroup.User?.Id ?? 0;

                    // Each callback adapts the view model's argument order to this component's
                    // methods. For example, SendMessageAction receives (title, message,
                    // parameters) but calls SendMessage(message, parameters, title), and LogError
                    // moves the exception to the front.
                    ViewModel = new MonitorListViewModel(claimsGroup, ModalService, ScopeFactory, Configuration)
                    {
                        SpinnerService = SpinnerService,
                        StateHasChanged = () => StateHasChanged(),
                        RefreshCollectionAction = () => RefreshCollection(),
                        SendMessageAction = (title, message, parameters) => SendMessage(message, parameters, title),
                        SendErrorAction = (title, message, parameters) => SendError(message, parameters, title),
                        LogInfo = (message, parameters) => LogInfo(message, parameters),
                        LogError = (message, parameters, exception) => LogError(exception, message, parameters),
                        LogDebug = (message, parameters) => LogDebug(message, parameters),
                        Localize = Localize,
                    };
                }

                Columns = await LoadColumnsAsync(GetAvailableColumns());

                // Must run before the first right-click, because OnContextMenu indexes into
                // MenuItems.
                InitializeContextMenu();

                // Only a non-blank q value replaces the search text.
                if (!string.IsNullOrWhiteSpace(QueryFilter)) ViewModel.SearchText = QueryFilter;
                // Needed because the first render finished before ViewModel and Columns were
                // assigned.
                await InvokeAsync(() => { StateHasChanged(); });
            }
        }
        catch (Exception reason) when (IsRequiredDefaultColumnsConfigurationError(reason))
        {
            // Configuration errors in the required default columns are logged and rethrown.
            LogError(reason, "Error initializing MonitorList");
            throw;
        }
        catch (Exception reason)
        {
            // Any other failure is only logged, which can leave the page partly initialized.
            LogError(reason, "Error initializing MonitorList");
        }
    }

    /// <summary>
    /// Handles the grid's read request. The requested page and page size, plus the translated
    /// filters and sorts, go to the view model. The returned total drives the pager and the items
    /// fill the current page.
    /// </summary>
    public async Task ReadItems(GridReadEventArgs args)
    {
        int page = args.Request.Page;
        int pageSize = args.Request.PageSize;

        try
        {
            // Extraire les filtres et tris depuis Telerik
            List<FilterCondition> filters = TranslateGridFilters(args);
            List<SortCondition> sorts = TranslateGridSorts(args);

            PagedResult<ExternalProcessInfo> result = await ViewModel.RefreshCollection(page, pageSize, filters, sorts);

            args.Total = result.TotalRecords;
            args.Data = result.Items;
            StateHasChanged();
        }
        catch (Exception reason)
        {
            // On failure args.Data is never set, so the grid receives no rows for this request.
            LogError(reason, "Error loading MonitorList page");
        }
    }

    #endregion

    #region Context Menu

    public List<ContextMenuItem> MenuItems { get; set; }
    protected TelerikContextMenu<ContextMenuItem> TheContextMenu { get; set; }
    protected ExternalProcessInfo LastClickedItem { get; set; }

    /// <summary>
    /// A right-click keeps an existing multi-selection when the clicked row belongs to it;
    /// otherwise it selects just that row. Items are then enabled by index, and the indices must
    /// match InitializeContextMenu: 0 reprocess, 1 remove, 3 change state, 4 priority, 6 rollback,
    /// 8 log, 9 history, 11 force deletion. Indices 2, 5 and 7 are separators.
    /// </summary>
    protected async Task OnContextMenu(GridRowClickEventArgs args)
    {
        if (args.Item is ExternalProcessInfo item)
        {
            if (!ViewModel.SelectedItems.Contains(item))
            {
                // On fait seulement une nouvelle sélection si l'item n'est pas déjà dans la sélection
                ViewModel.SelectedItems = new List<ExternalProcessInfo> { item };
                await InvokeAsync(StateHasChanged);
            }

            var items = ViewModel.SelectedItems.ToList();
            // True unless exactly one row is selected. For example, three selected rows disable
            // rollback, log and history.
            bool noSel = items.Count != 1;
            bool noItems = !items.Any();
            // A single Processed, Error or Validating row in the selection blocks most actions.
            bool hasSpecial = items.Any(p => p.ProcessState is ProcessStates.Processed or ProcessStates.Error
                                             or ProcessStates.Validating);
            // Every row must match the first row's process state, activity state and activity
            // name. For example, two rows in the same activity, one Ready and one Reserved,
            // disable Change state.
            bool hasSameStates = items.Any() && items.All(p =>
                p.ProcessState == items[0].ProcessState && p.ActivityState == items[0].ActivityState &&
                p.ActivityName.Equals(items[0].ActivityName));
            MenuItems[0].Disabled = noItems || hasSpecial;
            MenuItems[1].Disabled = noItems || hasSpecial;
            MenuItems[2].Disabled = noItems || hasSpecial;
            MenuItems[3].Disabled = noItems || !hasSameStates;
            MenuItems[4].Disabled = noItems || hasSpecial;
            MenuItems[5].Disabled = noItems || hasSpecial;
            MenuItems[7].Disabled = noItems || hasSpecial;
            MenuItems[11].Disabled = noItems;

            MenuItems[6].Disabled = noItems || noSel || hasSpecial; // Rollback
            MenuItems[8].Disabled = noItems || noSel; // Logs
            MenuItems[9].Disabled = noItems || noSel; // History
            // The Reserved, Missing and Processing entries require every row to be
            // WorkflowPending. The Ready entry follows only its parent's state.
            bool hasOtherProcessState = items.Any(p => p.ProcessState != ProcessStates.WorkflowPending);
            MenuItems[3].Items[1].Disabled = hasOtherProcessState;
            MenuItems[3].Items[2].Disabled = hasOtherProcessState;
            MenuItems[3].Items[3].Disabled = hasOtherProcessState;

            // The rollback submenu is rebuilt on each right-click for the single selected item,
            // under the same condition that enables it. Each entry encodes "ROLLBACK||name||id"
            // for ContextMenuClickHandler.
            if (!noItems && !noSel && !hasSpecial)
            {
                var steps = await ViewModel.LoadRollbackSteps(item.ProcessId);
                MenuItems[6].Items.Clear();
                foreach (ProcessStep step in steps)
                    MenuItems[6].Items.Add(new ContextMenuItem
                        { CommandName = "ROLLBACK||" + step.ActivityName + "||" + step.Id, Text = step.ActivityName });
            }

            var e = args.EventArgs as MouseEventArgs;
            // The menu opens at the pointer only when the event carries mouse coordinates.
            if (e != null) await TheContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }
    }

    /// <summary>
    /// Remembers the clicked row and enables item 0 only for a special row, then opens the menu at
    /// the given point.
    /// </summary>
    protected async Task InitializeMenu(ExternalProcessInfo clickedItem, bool isSpecial, double x, double y)
    {
        LastClickedItem = clickedItem;
        MenuItems[0].Disabled = !isSpecial;
        await TheContextMenu.ShowAsync(x, y);
    }

    /// <summary>
    /// Each handler first calls InitializeContextEvent, so it acts on the grid's current selection.
    /// </summary>
    protected void OnContextReprocess()
    {
        var model = InitializeContextEvent();
        model.RemoveAndReprocess();
    }

    protected void OnContextRemove()
    {
        var model = InitializeContextEvent();
        model.RemoveAndDelete();
    }

    protected void OnContextRemoveAndMoveToFolder()
    {
    }

    protected async Task OnContextChangeState(ActivityStates state)
    {
        var model = InitializeContextEvent();
        await model.ChangeState(state);
    }

    protected void OnContextRollbackToActivity(string activityName, int activityId)
    {
        var model = InitializeContextEvent();
        model.ChangeActivity(activityName, activityId);
    }

    protected async Task OnContextChangePriority(int priority)
    {
        var model = InitializeContextEvent();
        await model.ChangePriority(priority);
    }

    /// <summary>
    /// Declared async void so it fits the Action delegate. The menu invokes it without awaiting.
    /// </summary>
    protected async void OnContextShowLog()
    {
        var model = InitializeContextEvent();
        await model.DownloadLog(JSRuntime);
    }

    protected async void OnContextShowHistory()
    {
        var model = InitializeContextEvent();
        await model.ShowHistory();
    }

    protected void OnContextForceDeletion()
    {
        var model = InitializeContextEvent();
        model.ForceDeletion();
    }

    /// <summary>
    /// The order of Add calls fixes the indices used in OnContextMenu, so inserting or removing an
    /// entry means updating those indices. The rollback submenu starts empty and is filled on
    /// right-click. Priorities offered are 1 through 9.
    /// </summary>
    void InitializeContextMenu()
    {
        MenuItems = new List<ContextMenuItem>();
        MenuItems.Add(new ContextMenuItem
            { Text = L["Activity_Reprocess"], Icon = "information", Action = OnContextReprocess });
        MenuItems.Add(new ContextMenuItem { Text = L["Activity_Remove"], Icon = "delete", Action = OnContextRemove });
        MenuItems.Add(new ContextMenuItem { Separator = true });

        MenuItems.Add(new ContextMenuItem
        {
            Text = L["Activity_ChangeState"], Icon = "information",
            Items = new List<ContextMenuItem>
            {
                new ContextMenuItem
                    { Text = ActivityStates.Ready.ToString(), Action = async () => { await OnContextChangeState(ActivityStates.Ready); } },
                new ContextMenuItem
                    { Text = ActivityStates.Reserved.ToString(), Action = async () => { await OnContextChangeState(ActivityStates.Reserved); } },
                new ContextMenuItem
                    { Text = ActivityStates.Missing.ToString(), Action = async () => { await OnContextChangeState(ActivityStates.Missing); } },
                new ContextMenuItem
                    { Text = ActivityStates.Processing.ToString(), Action = async () => { await OnContextChangeState(ActivityStates.Processing); } }
            }
        });

        MenuItems.Add(new ContextMenuItem
        {
            Text = L["Activity_ChangePriority"], Icon = "delete",
            Items = new List<ContextMenuItem>
            {
                new ContextMenuItem { Text = "1", Action = async () => { await OnContextChangePriority(1); } },
                new ContextMenuItem { Text = "2", Action = async () => { await OnContextChangePriority(2); } },
                new ContextMenuItem { Text = "3", Action = async () => { await OnContextChangePriority(3); } },
                new ContextMenuItem { Text = "4", Action = async () => { await OnContextChangePriority(4); } },
                new ContextMenuItem { Text = "5", Action = async () => { await OnContextChangePriority(5); } },
                new ContextMenuItem { Text = "6", Action = async () => { await OnContextChangePriority(6); } },
                new ContextMenuItem { Text = "7", Action = async () => { await OnContextChangePriority(7); } },
                new ContextMenuItem { Text = "8", Action = async () => { await OnContextChangePriority(8); } },
                new ContextMenuItem { Text = "9", Action = async () => { await OnContextChangePriority(9); } }
            }
        });
        MenuItems.Add(new ContextMenuItem { Separator = true });

        MenuItems.Add(new ContextMenuItem
            { Text = L["Activity_Rollback"], Icon = "delete", Items = new List<ContextMenuItem>() });
        MenuItems.Add(new ContextMenuItem { Separator = true });
        MenuItems.Add(new ContextMenuItem
            { Text = L["Activity_ShowLog"], Icon = "information", Action = OnContextShowLog });
        MenuItems.Add(new ContextMenuItem
            { Text = L["Activity_ShowHistory"], Icon = "information", Action = OnContextShowHistory });
        MenuItems.Add(new ContextMenuItem { Separator = true });
        MenuItems.Add(new ContextMenuItem
            { Text = L["Activity_ForceDeletion"], Icon = "information", Action = OnContextForceDeletion });
    }

    /// <summary>
    /// Overwrites the view model's selection with the grid's selected rows before any action runs.
    /// </summary>
    MonitorListViewModel InitializeContextEvent()
    {
        ViewModel.SelectedItems = theGridReference.SelectedItems;
        return ViewModel;
    }

    /// <summary>
    /// Entries with an Action are invoked without being awaited. Rollback entries are parsed
    /// instead; for example, "ROLLBACK||Validate||42" becomes "Validate||42", which splits into
    /// ["Validate", "42"] and rolls back to activity Validate with id 42. Separators and parent
    /// entries have neither, so clicking them does nothing.
    /// </summary>
    protected async Task ContextMenuClickHandler(ContextMenuItem item)
    {
        if (item.Action != null)
        {
            item.Action.Invoke();
        }
        else if (item.CommandName != null && item.CommandName.StartsWith("ROLLBACK"))
        {
            string[] splitCommand = item.CommandName.Replace("ROLLBACK||", "").Split("||");
            OnContextRollbackToActivity(splitCommand[0], int.Parse(splitCommand[1]));
        }
    }

    #endregion

    #region Search

    /// <summary>
    /// Only Enter triggers a search. It resets CurrentPage to 1, writes the text to the URL and
    /// rebinds, so the grid reads again through ReadItems.
    /// </summary>
    protected void SearchKeyDown(KeyboardEventArgs args)
    {
        if (args.Key.Equals("Enter"))
        {
            CurrentPage = 1;
            UpdateSearchUrl(ViewModel?.SearchText);
            theGridReference.Rebind();
        }
    }

    /// <summary>
    /// Given to the view model as RefreshCollectionAction, so changes made there reload the grid
    /// data.
    /// </summary>
    protected void RefreshCollection()
    {
        theGridReference.Rebind();
    }

    /// <summary>
    /// Navigates without a reload and replaces the current history entry. Blank text drops the
    /// query string; otherwise the text is escaped, so "a b" becomes "?q=a%20b".
    /// </summary>
    void UpdateSearchUrl(string? searchText)
    {
        // Get base absolute URL
        var baseUri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        string basePath = baseUri.GetLeftPart(UriPartial.Path);

        if (string.IsNullOrWhiteSpace(searchText))
            // Clear query string → page d'origine
            NavigationManager.NavigateTo(basePath, false, true);
        else
        {
            string query = $"?q={Uri.EscapeDataString(searchText)}";
            NavigationManager.NavigateTo(basePath + query, false, true);
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Runs only once: the base is disposed first, then the view model is disposed and references
    /// are dropped. isDisposed is set only when disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (isDisposed) return;
        base.Dispose(disposing);
        if (disposing)
        {
            RefreshDisplayService = null;
            MenuItems?.Clear();
            MenuItems = null;
            ViewModel?.Dispose();
            ViewModel = null;
            JSRuntime = null;
            SpinnerService = null;
            ModalService = null;
            isDisposed = true;
        }
    }

    #endregion
}

/// <summary>
/// A menu entry does one of four things: runs an Action directly, carries a CommandName for
/// rollback entries, holds child Items as a submenu, or acts as a Separator.
/// </summary>
public class ContextMenuItem
{
    public string Text { get; set; }
    public string CommandName { get; set; }
    public string Icon { get; set; }
    public bool Disabled { get; set; }
    public bool Separator { get; set; }
    public List<ContextMenuItem> Items { get; set; }
    public Action Action { get; set; }
}
