/*
 * Code-behind for the overview page, which shows a paged grid of external process items. On first
 * render it loads the user's claims. A user who cannot view the Overview module but can view
 * Monitor is sent to the monitor list. Otherwise it builds the OverviewViewModel, fills the search
 * text from the "q" query value, loads the grid columns and subscribes to the refresh service's
 * ticks. The grid's read handler ReadItems passes page, filters and sorts to the view model.
 * RefreshCollection rebinds the grid, which makes it read its data again; search, downloads and
 * refresh ticks all go through it. Dispose removes the tick subscription and releases the view
 * model and services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Overview;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
namespace Brateria.Enterprise.Portal.Pages;

public class IndexModel : CompBaseWithGrid<Index>
{
    /// <summary>
    /// UI culture captured at first render; HandleRefreshCollection makes it current while a
    /// tick-driven refresh runs, so localized text matches what the user first saw.
    /// </summary>
    private CultureInfo _uiCulture;
    /// <summary>
    /// Set while a tick refresh is in progress, so a tick that arrives meanwhile is dropped instead
    /// of starting an overlapping refresh.
    /// </summary>
    private bool _isRefreshing;
    #region Injections
    [Inject]
    private IServiceScopeFactory ScopeFactory { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private SpinnerService SpinnerService { get; set; }

    [Inject]
    private ModalService ModalService { get; set; }

    [Inject]
    private ZipHandlingService ZipHandlingService { get; set; }
    
    [Inject]
    private RefreshDisplayService RefreshDisplayService { get; set; }
    
    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    #endregion

    #region Parameters
    [Parameter] public string Filter { get; set; }
    /// <summary>
    /// Bound from the "q" query string, which UpdateSearchUrl writes, so a search is restored from
    /// the URL on reload.
    /// </summary>
    [SupplyParameterFromQuery(Name = "q")] public string QueryFilter { get; set; }

    [Inject]
    private IStringLocalizer<MonitorList> L { get; set; }

    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; }
    #endregion

    /// <summary>
    /// Blazor rendering override function
    /// Initializes the view model and the available columns for the Overview
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Setup runs only once; later renders skip the whole block.
            if (firstRender)
            {
                _uiCulture = CultureInfo.CurrentUICulture;

                var authState = await AuthenticationStateTask;
                var authentificationUser = authState.User;
                
                // SecurityService is resolved from a scope that is disposed when this block ends.
                using var scope = ScopeFactory.CreateScope();
                var securityService = scope.ServiceProvider.GetService<SecurityService>();
                var _claimsGroup = await securityService.LoadClaims(authentificationUser);
                // The redirect happens only when Overview is not viewable and Monitor is; a user
                // with neither module still has the page built below.
                if (_claimsGroup.HasModuleView(Modules.Overview) == false)
                {
                    if (_claimsGroup.HasModuleView(Modules.Monitor))
                    {
                        NavigationManager.NavigateTo($"monitorlist");
                        return;
                    }
                }

                // Claims without a user record give UserId 0.
                UserId = _claimsGroup.User?.Id ?? 0;

                // The view model gets callbacks to re-render, report messages and errors, and
                // localize text, so it can update the page without a reference to it.
                Action stateHasChangedAction = this.StateHasChanged;
                ViewModel = new OverviewViewModel(_claimsGroup, ModalService, ScopeFactory, ZipHandlingService, this.Configuration)
                {
                    SpinnerService = SpinnerService, StateHasChanged = stateHasChangedAction,
                    SendMessageAction = SendMessage,
                    SendErrorAction = SendError,
                    Localize = Localize
                };
                // The search text is set before columns load and the grid first reads, so the
                // first read already uses the URL filter.
                if (!string.IsNullOrWhiteSpace(QueryFilter))
                    ViewModel.SearchText = QueryFilter;

                // The full option list from GetAvailableColumns is passed through
                // LoadColumnsAsync, and the result becomes the grid's columns.
                var columns = await LoadColumnsAsync(GetAvailableColumns());
                Columns = columns;

                await InvokeAsync(StateHasChanged);

                // Refresh the grid on every refresh tick to keep data fresh
                var refreshService = RefreshDisplayService;
                if (refreshService is not null)
                {
                    // Dispose removes this handler. Without that, the service would keep calling
                    // into a disposed page.
                    refreshService.OnRefreshTick += HandleRefreshCollection;
                }
            }
        }
        catch (Exception ex)
        {
            // Log general exception
            LogError(ex, "Error initializing Overview");

            // Other initialization errors are only logged; a default-columns configuration error
            // is rethrown so it reaches the framework.
            if (IsRequiredDefaultColumnsConfigurationError(ex))
                throw;
        }
    }

    /// <summary>
    /// Grid read handler. For example, page 2 with page size 15 is passed to the view model
    /// together with the translated grid filters and sorts. The returned total drives the pager,
    /// and the items fill the current page. On failure the error is logged and args keep no data.
    /// </summary>
    public async Task ReadItems(GridReadEventArgs args)
    {
        var page = args.Request.Page;
        var pageSize = args.Request.PageSize;
        try
        {
            // Get all grid-related filters
            var filters = TranslateGridFilters(args);
            var sorts = TranslateGridSorts(args);
            
            var result = await ViewModel.RefreshCollection(page, pageSize, filters, sorts);

            args.Total = result.TotalRecords;
            args.Data = result.Items;

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            LogError(ex, "Error reading Overview items");
        }
    }



    #region Properties

    /// <summary>
    /// Key under which the base class stores this grid's state, separate from other grids.
    /// </summary>
    protected override string StateStorageKey => "OverviewStorageKey";
    /// <summary>
    /// Ids 0 to 18 match the GridColumns values. The headers for ids 2 to 6 come from the
    /// configuration keys ProcessTags:ProcessTag1 to ProcessTag5, so a missing key gives a null
    /// header.
    /// </summary>
    protected List<GridColumnOption> GetAvailableColumns()
    {
        return new List<GridColumnOption>
        {
            new GridColumnOption(0, Localize["List_Id"]),
            new GridColumnOption(1, Localize["List_ActivityName"]),
            new GridColumnOption(2, Configuration.GetSection("ProcessTags:ProcessTag1").Value),
            new GridColumnOption(3, Configuration.GetSection("ProcessTags:ProcessTag2").Value),
            new GridColumnOption(4, Configuration.GetSection("ProcessTags:ProcessTag3").Value),
            new GridColumnOption(5, Configuration.GetSection("ProcessTags:ProcessTag4").Value),
            new GridColumnOption(6, Configuration.GetSection("ProcessTags:ProcessTag5").Value),
            new GridColumnOption(7, Localize["List_Note"]),
            new GridColumnOption(8, Localize["Account"]),
            new GridColumnOption(9, Localize["Workflow"]),
            new GridColumnOption(10, Localize["List_User"]),
            new GridColumnOption(11, Localize["List_Priority"]),
            new GridColumnOption(12, Localize["List_NbrDocs"]),
            new GridColumnOption(13, Localize["List_Description"]),
            new GridColumnOption(14, Localize["List_ObjectType"]),
            new GridColumnOption(15, Localize["List_CreationDate"]),
            new GridColumnOption(16, Localize["List_ActivityState"]),
            new GridColumnOption(17, Localize["List_TypeString"]),
            new GridColumnOption(18, Localize["List_UserCreation"])
        };
    }

    /// <summary>
    /// The column ids of GetAvailableColumns, as the page's grid switches on them.
    /// </summary>
    protected enum GridColumns
    {
        Id = 0,
        ActivityName = 1,
        ProcessTag1 = 2,
        ProcessTag2 = 3,
        ProcessTag3 = 4,
        ProcessTag4 = 5,
        ProcessTag5 = 6,
        ExternalProcessNote = 7,
        Account = 8,
        Workflow = 9,
        User = 10,
        Priority = 11,
        NumberOfDocumentsString = 12,
        ProcessTagDescription = 13,
        ImportTypeString = 14,
        Created = 15,
        Status = 16,
        TypeString = 17,
        UserCreation = 18
    }

    /// <summary>
    /// Built fresh on each access. Distinct merges keys that localize to the same text into one
    /// option, and each option uses its displayed text as its value as well.
    /// </summary>
    protected List<SelectFilterOption> StatusFilterOptions =>
        new[]
            {
                "Activity_Status_Processing1", "Activity_Status_Processing2", "Activity_Status_Processing3",
                "Activity_Status_Imported", "Activity_Status_Error", "Activity_Status_Completed",
                "ModuleZoneSelection_Ready", "ModuleZoneSelection_Suspended", "ModuleValidation", "ModuleDocReview"
            }
            .Select(key => Localize[key].Value)
            .Distinct()
            .Select(text => new SelectFilterOption(text, text))
            .ToList();
    #endregion

    #region Methods

    /// <summary>
    /// Called on each refresh tick of the refresh display service.
    /// Refreshes the grid on the circuit thread, using the UI culture captured at first render.
    /// </summary>
    private async void HandleRefreshCollection()
    {
        if (_isRefreshing)
            return;

        try
        {
            // The flag is set inside try, so finally clears it even when the refresh throws.
            _isRefreshing = true;

            // The current culture is saved so it can be put back after the refresh has run under
            // the captured UI culture.
            var originalCulture = CultureInfo.CurrentCulture;
            var originalUiCulture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentCulture = _uiCulture ?? originalCulture;
            CultureInfo.CurrentUICulture = _uiCulture ?? originalUiCulture;

            // Marshal onto the circuit thread for both grid operations
            await InvokeAsync(RefreshCollection);
            
            // Update UI
            await InvokeAsync(StateHasChanged);

            // The thread's culture is restored once both marshalled calls have completed.
            CultureInfo.CurrentCulture = originalCulture;
            CultureInfo.CurrentUICulture = originalUiCulture;
        }
        catch
        {
            // Service-driven event — swallow exceptions so they don't surface as an unhandled crash.
        }
        finally
        {
            // Clearing the flag here lets later ticks refresh again even after a swallowed
            // exception.
            _isRefreshing = false;
        }
    }


    protected OverviewViewModel ViewModel { get; set; }

    /// <summary>
    /// On Enter, paging restarts at page 1, the search text is written into the URL, and the grid
    /// is rebound.
    /// </summary>
    protected void SearchKeyDown(KeyboardEventArgs args)
    {
        if (args.Key.Equals("Enter"))
        {
            // Reset to first page
            CurrentPage = 1;
            UpdateSearchUrl(ViewModel?.SearchText);
            RefreshCollection();
        }
    }
    
    /// <summary>
    /// Does nothing after disposal, or before the view model and grid reference exist, because a
    /// tick or key press can arrive at those times.
    /// </summary>
    protected void RefreshCollection()
    {
        // Do not continue if the object has been disposed
        if (isDisposed || ViewModel == null || theGridReference == null)
            return;

        // refresh the grid when the datasource has changed
        theGridReference.Rebind();
    }

    /// <summary>
    /// replace: true updates the address without adding a history entry. An empty search drops "q";
    /// "a b" becomes "?q=a%20b".
    /// </summary>
    private void UpdateSearchUrl(string searchText)
    {
        var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
        var baseUri = uri.GetLeftPart(UriPartial.Path);
        if (string.IsNullOrWhiteSpace(searchText))
        {
            NavigationManager.NavigateTo(baseUri, forceLoad: false, replace: true);
        }
        else
        {
            NavigationManager.NavigateTo(baseUri + "?q=" + Uri.EscapeDataString(searchText), forceLoad: false, replace: true);
        }
    }

    protected void NavToBatchImport()
    {
        NavigationManager?.NavigateTo("ImportBatch");
    }

    /// <summary>
    /// Only items in the Processed state open. The module and plain variant of each activity type
    /// share one route with the process id, and any other type throws.
    /// </summary>
    protected void LoadBatch(ExternalProcessInfo item)
    {
        if (item?.ProcessState == ProcessStates.Processed)
        {
            switch (item.ActivityType)
            {
                case ActivityTypes.ModuleZoneSelection:
                case ActivityTypes.ZoneSelection:
                    {
                        NavigationManager.NavigateTo($"zoneselection/{item.ProcessId}");
                        break;
                    }
                case ActivityTypes.ModuleValidation:
                case ActivityTypes.Validation:
                    {
                        NavigationManager.NavigateTo($"validation/{item.ProcessId}");
                        break;
                    }
                case ActivityTypes.ModuleDocReview:
                case ActivityTypes.DocReview:
                    {
                        NavigationManager.NavigateTo($"docreview/{item.ProcessId}");
                        break;
                    }
                default:
                    throw new Exception("Unhandled activity type");
            }
        }
    }

    /// <summary>
    /// The grid is rebound and true is returned even when item is null.
    /// </summary>
    protected bool DownloadBatchResult(ExternalProcessInfo item)
    {
        if (item != null)
        {
            ViewModel.DownloadBatchResult(item, JSRuntime);
        }
        RefreshCollection();
        return true;
    }
    #endregion

    #region Page Size

    /// <summary>
    /// Page sizes offered by the grid; 15 matches the default PageSize.
    /// </summary>
    protected List<int?> PageSizes { get; set; } = new List<int?> { 15, 30, 50 };

    protected int PageSize { get; set; } = 15;
    #endregion

    #region Page Number
    protected int CurrentPage { get; set; } = 1;
    #endregion

    #region IDisposable Support
    /// <summary>
    /// The isDisposed check makes repeat calls return at once. The flag is set only when disposing
    /// is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (isDisposed)
            return;
        LogInfo("Dispose Overview");
        base.Dispose(disposing);
        if (disposing)
        {
            // The handler is removed before the service reference is cleared, which needs the
            // reference to still be set.
            RefreshDisplayService.OnRefreshTick -= HandleRefreshCollection;
            RefreshDisplayService = null;
            Toaster.Clear();
            ViewModel?.Dispose();
            ViewModel = null;
            SpinnerService = null;
            ModalService = null;
            NavigationManager = null;
            isDisposed = true;
        }
    }

    /// <summary>
    /// Adapts the view model's (title, message, parameters) order to the base class overload's
    /// (message, parameters, title).
    /// </summary>
    private void SendMessage(string title, string message, string[] parameters)
    {
        SendMessage(message, parameters, title);
    }

    /// <summary>
    /// The same argument reordering for errors.
    /// </summary>
    private void SendError(string title, string message, string[] parameters)
    {
        SendError(message, parameters, title);
    }
    #endregion

}
