/*
 * Runs the Blazor zone-selection page for one or more processes. On the first render it loads the
 * user's claims, builds a ZoneSelectionBatchViewModel, loads the batch and starts the JavaScript
 * canvas. The view model calls back into the page through delegates assigned here, and its
 * StateHasChanged delegate goes to UpdateView, which maps each ViewRegions value to a canvas
 * script call, a child component refresh or a scroll request. Scroll and resize requests are
 * stored in the view model's AfterRenderAction, and OnAfterRenderAsync carries them out after the
 * next render before redrawing the canvas. The page also turns a batch filter string into
 * FilterCondition records, handles the Enter key and tears down the canvas and view model on
 * dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.ZoneSelection.StructureViewModels;
using Brateria.Enterprise.Portal.Pages.Components;
using Brateria.Enterprise.Portal.Pages.ZoneSelection.Components;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// Page state lives in ViewModel, which is assigned during the first render, so members that use
/// ViewModel! assume that render has already run.
/// </summary>
public class ZoneSelectionBatchModel(): CompBase<ZoneSelectionBatch>
{
    #region Properties

    /// <summary>
    /// One parsed term of a batch filter: the field name it targets, the lowercased value, and
    /// whether the field must equal or differ from that value.
    /// </summary>
    public class FilterCondition(string fieldName, string value, FilterCondition.Conditions condition)
    {
        public string FieldName { get; set; } = fieldName;
        public string Value { get; set; } = value;
        public Conditions Condition { get; set; } = condition;

        /// <summary>
        /// None marks a free-text term with no field sign, which is filed under the "all" field.
        /// Equal comes from '=' and NotEqual from '!'.
        /// </summary>
        public enum Conditions
        {
            None,
            Equal,
            NotEqual
        }
    }

    #endregion

    #region Dependencies

    [Inject]
    private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    [Inject]
    protected IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ModalService ModalService { get; set; } = default!;

    [Inject]
    private ZipHandlingService ZipHandlingService { get; set; } = default!;

    [Inject]
    private SpinnerService SpinnerService { get; set; } = default!;

    [Inject]
    protected IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private ProjectManager ProjectManager { get; set; } = default!;

    [Inject]
    private IDbContextFactory<SqlDbContext> SqlDbContextFactory { get; set; } = default!;

    /// <summary>
    /// Awaited with a null-forgiving operator on the first render, so the page needs an
    /// authentication state cascaded from above it.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    #endregion

    #region Parameters

    /// <summary>
    /// Parsed with int.Parse, so a value that is not a number throws during the first render and
    /// the outer catch reports it.
    /// </summary>
    [Parameter]
    public string? ProcessId { get; set; }

    /// <summary>
    /// Only "dossiermanager", in any letter case, switches the page to the multi-process load path.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "app")]
    public string? App { get; set; }

    /// <summary>
    /// Dash-separated process ids; for example "12-15-20" becomes [12, 15, 20].
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "processIds")]
    public string? ProcessIds { get; set; }

    /// <summary>
    /// Read only by NavigateToDossierManager, and followed only when it passes the configured host
    /// check.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "returnurl")]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// When present, this takes priority over ProcessIds and ProcessId. It must parse as a Guid,
    /// because Guid.Parse throws on anything else.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "groupId")]
    public string? GroupId { get; set; }

    /// <summary>
    /// A value that does not parse as a Guid is ignored, and the page moves to the next field
    /// instead of a comment.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "commentId")]
    public string? CommentId { get; set; }

    #endregion

    #region Component References

    protected ActionsContainer ActionsContainer { get; set; } = null!;

    protected ImageToolbarZ ImageToolbar { get; set; } = null!;

    protected ImageOverlayZ ImageOverlay { get; set; } = null!;

    protected DocumentsContainer DocumentsContainer { get; set; } = null!;

    /// <summary>
    /// Stays null until the first render. Whether it is set decides which path ResetCanvas takes.
    /// </summary>
    private JsInteropZoneSelection? JsInterop { get; set; }
    public IEnumerable<BaseViewModel>? Documents { get; set; }
    protected TelerikGrid<TreeDocumentViewModelZ>? OverviewGridReference;

    #endregion

    #region ViewModel/Service Properties

    internal ZoneSelectionBatchViewModel? ViewModel { get; set; }

    /// <summary>
    /// Shortcut to the image viewer model. It is null whenever ViewModel is null.
    /// </summary>
    protected internal ImageViewerViewModelZ? ImgVm => ViewModel?.ImageViewerViewModel;

    #endregion

    #region UI State

    /// <summary>
    /// Flips the actions menu between expanded and collapsed and sets the CSS class that the markup
    /// binds to.
    /// </summary>
    public void ToggleActionsMenuCollapse()
    {
        ViewModel!.IsActionsMenuExpanded = !ViewModel.IsActionsMenuExpanded;
        ClassCollapseActions = ViewModel.IsActionsMenuExpanded ? "" : "collapsed";

        // Calculate the number of lines for each SelectionZone's ReadonlyTextarea
        ViewModel.ImageViewerViewModel.RefreshActions();

        // The resize is deferred so that refreshCanvasSize runs in OnAfterRenderAsync, after the
        // markup with the new class has rendered.
        ViewModel.AfterRenderAction = AfterRenderActions.ResizeCanvas;
    }

    #endregion

    #region Lifecycle/Render

    /// <summary>
    /// Rebuilds the canvas, then pushes a full image refresh. Failures are logged only, with no
    /// message to the user.
    /// </summary>
    public async Task ResetCanvas()
    {
        try
        {
            if (JsInterop != null)
            {
                // An existing interop object is reused, and the script re-initialises the canvas
                // against its reference.
                await JSRuntime.InvokeVoidAsync("resetAndReinitializeCanvas", JsInterop.GetObjRef());
            }
            else
            {
                // With no interop object, the old canvas is disposed, and after a 200 ms pause a
                // new interop object is created and initialised.
                await JSRuntime.InvokeVoidAsync("disposeCanvas");

                await Task.Delay(200);

                JsInterop = new(JSRuntime);

                await JsInterop.CallInitalizeCanvasHelper(ViewModel!);
            }

            // This 300 ms pause comes before the redraw of image and zones.
            await Task.Delay(300);

            if (ViewModel?.ImageViewerViewModel != null)
            {
                ViewModel.StateHasChanged.Invoke(ViewRegions.Image);
            }

            LogInformation("Canvas successfully reset and reinitialized");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error resetting canvas");
        }
    }

    /// <summary>
    /// Either "" or "collapsed", as set by ToggleActionsMenuCollapse.
    /// </summary>
    protected string ClassCollapseActions = "";

    /// <summary>
    /// JS interop is only available after rendering. The first render therefore loads claims and
    /// the batch and sets up the canvas. Any exception in here is logged and reported to the user,
    /// and leaves the page unloaded.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                var authState = await AuthenticationStateTask!;

                var principal = authState.User;

                // The scope lives until the end of the first-render block, so SecurityService and
                // IMonitorService are only resolved and used inside it.
                using var scope = ScopeFactory.CreateScope();

                var service = scope.ServiceProvider.GetService<SecurityService>();

                var claims = await service!.LoadClaims(principal);

                // The view model is built only once. Later first-render calls with a view model
                // already present skip loading.
                if (ViewModel == null && NavigationManager != null)
                {
                    // The delegates wire the view model back to the page: view updates go through
                    // UpdateView, messages go through SendMessage and SendError, and two delegates
                    // handle navigation.
                    ViewModel = new ZoneSelectionBatchViewModel(claims, ModalService, SpinnerService, ScopeFactory, SqlDbContextFactory, App?.Equals("dossiermanager", StringComparison.OrdinalIgnoreCase) ?? false, Configuration.GetValue<string>("DossierManager:ApiUrl"), Configuration.GetValue<string>("DossierManager:ApiKey"), ZipHandlingService)
                    {
                        StateHasChanged = async region => await UpdateView(region),
                        NavigateToBatchCollection = () => NavigationManager?.NavigateTo("", false, false),
                        NavigateToDossierManager = () =>
                        {
                            try
                            {
                                // ReturnUrl is followed only if it is non-empty and its host is on
                                // the list from configuration. Otherwise a non-empty value is
                                // logged as blocked, and the user goes to
                                // DossierManager:PortalUrl.
                                var dossierHosts = SafeRedirect.GetDossierManagerAllowedHosts(Configuration);
                                if (!string.IsNullOrEmpty(ReturnUrl) && SafeRedirect.IsAllowed(ReturnUrl, dossierHosts))
                                {
                                    NavigationManager?.NavigateTo(ReturnUrl, false, false);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(ReturnUrl))
                                        LogError(null, $"Blocked open redirect to untrusted returnurl: {ReturnUrl}");
                                    NavigationManager?.NavigateTo(Configuration.GetValue<string>("DossierManager:PortalUrl"), false, false);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError(ex, $"Error navigating to returnurl: {ex.Message}");
                            }
                        },
                        SendMessageAction = (title, message, parameters) => SendMessage(message, parameters, title),
                        SendErrorAction = (title, message, parameters) => SendError(message, parameters, title),
                        Localize = Localize
                    };
                    // A single listing service is shared by ExtrapolateDossier and
                    // DeleteFieldDossier in both load paths.
                    var bwListingService = new Brateria.Enterprise.Activities.ZoneSelection.BwListing.BwListingService(new Brateria.Enterprise.Core.FieldPopulator());
                    if (ViewModel.IsOriginDossierManager)
                    {
                        List<int>? processIds;
                        // The process ids come from one of three sources, in this order: the
                        // group's processes, the dash list in ProcessIds, and finally ProcessId
                        // alone. For example, ProcessIds "7-9" gives [7, 9], while an empty
                        // ProcessIds with ProcessId "7" gives [7].
                        if (!string.IsNullOrWhiteSpace(GroupId))
                        {
                            var monitorService = scope.ServiceProvider.GetService<IMonitorService>();
                            processIds = await monitorService!.GetAllProcessesbyGroupId(claims!, Guid.Parse(GroupId));
                        }
                        else
                        {
                            processIds = ProcessIds?.Split("-").Select(int.Parse).ToList();
                            if (processIds == null || !processIds.Any())
                                processIds = [int.Parse(ProcessId!)];
                        }

                        // The canvas is set up even when loading fails, but the list-change steps
                        // and field navigation run only after a successful load.
                        var isBatchLoaded = await ViewModel.LoadBatchMulti(processIds);
                        JsInterop = new(JSRuntime);
                        await JsInterop.CallLoadEventsHelper(ViewModel);
                        await JsInterop.CallInitalizeCanvasHelper(ViewModel!);
                        if (isBatchLoaded)
                        {
                            // The change list is cleared first, so the dialog appears only if the
                            // two following calls leave entries in it.
                            ViewModel.TempBwListChanges.Clear();
                            await ViewModel.ExtrapolateDossier(bwListingService);
                            ViewModel.DeleteFieldDossier(bwListingService);
                            if (ViewModel.TempBwListChanges.Any())
                                ViewModel.ShowBwListingChangesDialog();
                        }
                        else
                        {
                            // On a failed multi load, the page re-renders and returns here, so no
                            // field or comment is selected.
                            StateHasChanged();
                            return;
                        }
                    }
                    else
                    {
                        // In this path no load result is checked, and the list-change steps always
                        // run.
                        await ViewModel.LoadBatch(int.Parse(ProcessId!));

                        JsInterop = new(JSRuntime);

                        await JsInterop.CallLoadEventsHelper(ViewModel);

                        await JsInterop.CallInitalizeCanvasHelper(ViewModel!);

                        ViewModel.TempBwListChanges.Clear();
                        await ViewModel.ExtrapolateDossier(bwListingService);
                        ViewModel.DeleteFieldDossier(bwListingService);
                        if (ViewModel.TempBwListChanges.Any())
                            ViewModel.ShowBwListingChangesDialog();
                    }

                    // Field or comment navigation runs only when a process document is loaded.
                    if (ViewModel.DocProcess != null)
                    {
                        // Before moving to the comment, the canvas is reset and the page waits on
                        // waitForCanvasReady, which is given 3000, so the comment is selected on a
                        // canvas that is ready.
                        if (CommentId != null && Guid.TryParse(CommentId, out Guid commentGuid))
                        {
                            await ResetCanvas();

                            await JSRuntime.InvokeAsync<bool>("waitForCanvasReady", 3000);

                            ViewModel.MoveToComment(commentGuid);
                        }
                        else
                        {
                            await ViewModel.FieldsViewModel.MoveToNextField();
                        }

                        // This forces an image and zone redraw for the selected field or comment.
                        ViewModel.StateHasChanged.Invoke(ViewRegions.Image);
                    }

                    StateHasChanged();
                }
            }
            else
            {
                // AfterRenderAction is a one-shot request. Each handled case resets it to None, so
                // its scroll or resize runs after just one render.
                switch (ViewModel!.AfterRenderAction)
                {
                    case AfterRenderActions.ResizeCanvas:
                        await JSRuntime.InvokeVoidAsync("refreshCanvasSize");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ActiveDocIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollToSelectedItem");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ActiveSearchResultIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollActiveSearchResultIntoView");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ActiveZoneIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollActiveZoneIntoView");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    // These two actions need no script here and are only cleared.
                    case AfterRenderActions.FocusSelectedField:
                    case AfterRenderActions.RefreshLookup:
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.None:
                        break;
                    default:
                        // An unknown action throws, and the catch logs and reports it. In that case
                        // renderCanvas is skipped for this render.
                        throw new ArgumentOutOfRangeException();
                }

                // Every later render ends by redrawing the canvas, unless an unknown action threw
                // above.
                await JSRuntime.InvokeVoidAsync("renderCanvas", null);
            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error loading batch page");
            SendError("Message_Error_View_Update");
        }
    }

    /// <summary>
    /// Carries out a view-model request for one region. Some regions call canvas scripts or refresh
    /// child components at once, while the scroll regions only set AfterRenderAction, which runs
    /// after the next render.
    /// </summary>
    private async Task UpdateView(ViewRegions region)
    {
        try
        {
            var vm = ViewModel?.ImageViewerViewModel;
            if (vm == null) return;

            switch (region)
            {
                case ViewRegions.Image:
                    // The image refresh sends the image data, its size, the zoom mode and the
                    // position of the current document in the document list.
                    await JSRuntime.InvokeVoidAsync("refreshCanvasImage", vm.CurrentImageBase64, vm.ImageWidth, vm.ImageHeight, vm.ZoomingMode, ViewModel!.Documents.IndexOf(ViewModel.CurrentDocument));

                    // Zones are redrawn after every image refresh, so a new image never shows the
                    // overlay from the previous one.
                    await UpdateView(ViewRegions.Zones);

                    ImageToolbar?.NotifyStateHasChanged();
                    ImageOverlay?.NotifyStateHasChanged();
                    ActionsContainer?.NotifyStateHasChanged();
                    break;

                case ViewRegions.Zones:
                    await JSRuntime!.InvokeVoidAsync("refreshCanvasZones", new object[2]
                    {
                        new ZonesCollection
                        {
                            // In Preview header mode, only zones whose description value is
                            // visible are sent to the canvas. In the other modes, all zones are
                            // sent. Page comment zones go along as the second argument.
                            Zones = vm.ZoneHeaderType != ZoneHeaderTypes.Preview
                                ? [..vm.Zones]
                                : vm.Zones.Where(p => p.GetDescriptionValueVisibility()),
                            ZoneHeaderType = vm.ZoneHeaderType,
                            IsModeSelection = vm.IsMouseSelection,
                            IsHighContrast = ViewModel!.IsEnableHighContrast
                        },
                        new PageCommentCollection
                        {
                            Zones = [..vm.PageCommentZones],
                            IsHighContrast = ViewModel.IsEnableHighContrast
                        }
                    });
                    break;

                case ViewRegions.Actions:
                    ActionsContainer?.NotifyStateHasChanged();
                    break;

                case ViewRegions.ActiveDocIntoView:
                    ViewModel!.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                    break;

                case ViewRegions.ActiveSearchResultIntoView:
                    ViewModel!.AfterRenderAction = AfterRenderActions.ActiveSearchResultIntoView;
                    break;

                case ViewRegions.ActiveZoneIntoView:
                    ViewModel!.AfterRenderAction = AfterRenderActions.ActiveZoneIntoView;
                    break;

                case ViewRegions.ImageOverlay:
                    await JSRuntime!.InvokeVoidAsync("focusInputFromBlazor", "#btnzoomfullpage");

                    ImageOverlay?.NotifyStateHasChanged();
                    break;

                // The document list is refreshed first, and the active document is then scheduled
                // to scroll into view after the render.
                case ViewRegions.Documents:
                    await DocumentsContainer!.NotifyStateHasChanged();
                    ViewModel!.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                    break;

                case ViewRegions.Dialogs:
                    StateHasChanged();
                    break;

                case ViewRegions.All:
                    StateHasChanged();
                    break;

                case ViewRegions.ZoomToSelectedField:
                    await JSRuntime.InvokeVoidAsync("zoomFocusWhenSelectionReady");

                    break;

                case ViewRegions.Canvas:
                    await ResetCanvas();
                    break;

                // An unknown region is caught below, so it is logged and reported to the user.
                default:
                    throw new ArgumentOutOfRangeException(nameof(region), region, null);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignored
        }
        catch (JSDisconnectedException)
        {
            // Ignored
        }
        catch (Exception ex)
        {
            LogError(ex, "Error updating view");
            SendError("Message_Error_View_Update");
        }
    }

    #endregion

    #region UI Event Handlers

    /// <summary>
    /// Turns a user filter such as "Order=DESC&amp;user=Bob&amp;foo" into conditions. That example
    /// yields order=desc, user=bob (Equal) and all=foo (None). Any exception stops parsing and
    /// returns the conditions gathered so far.
    /// </summary>
    protected List<FilterCondition> CleanBatchFilter(string filter)
    {
        List<FilterCondition> conditions = new();

        try
        {
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // This order check uses the raw lowercased text, so it is added before the
                // sanitising regex runs.
                if (filter.ToLower().Contains("order=desc"))
                {
                    conditions.Add(new FilterCondition("order", "desc", FilterCondition.Conditions.Equal));
                }

                // Remove all characters other than letters, numbers, space, and the specified symbols
                Regex regex = new("[^a-zA-Z0-9 =&!.@àéèùëêç-]");
                // Values end up lowercased, and characters outside the allowed set are dropped.
                // For example, "note=a<b>" becomes "note=ab".
                string cleanedString = regex.Replace(filter.ToLower(), "");

                // '&' separates terms, and empty terms such as "a&&b" are skipped.
                var items = cleanedString.Split("&", StringSplitOptions.RemoveEmptyEntries);

                List<string> authorizedFieldNames = new()
                {
                    "all",
                    "activityname",
                    "processtag1",
                    "processtag2",
                    "processtag3",
                    "processtag4",
                    "processtag5",
                    "note",
                    "account",
                    "workflow",
                    "processtagdesc",
                    "importobjecttype",
                    "activitystate",
                    "typestring",
                    "user",
                    "priority",
                    "app",
                    "processids"
                };

                foreach (var item in items)
                {
                    // A term with neither '=' nor '!' is a free-text search across all fields.
                    if (!item.Contains("=") && !item.Contains("!") && item.Trim().Any())
                    {
                        conditions.Add(new FilterCondition("all", item.Trim(), FilterCondition.Conditions.None));
                    }
                    else
                    {
                        // A term that contains '=' is Equal, even if it also has '!'. In that case
                        // splitting on both signs gives three tokens, and the term is skipped.
                        var condition = item.Contains("=") ? FilterCondition.Conditions.Equal : FilterCondition.Conditions.NotEqual;

                        var tokens = item.Trim().Split(['=', '!']);

                        // Terms with an empty value, such as "user=", add nothing.
                        if (tokens.Length == 2 && !string.IsNullOrWhiteSpace(tokens[1]))
                        {
                            if (authorizedFieldNames.Contains(tokens[0]))
                            {
                                conditions.Add(new FilterCondition(tokens[0].Trim(), tokens[1].Trim(), condition));
                            }
                            else
                            {
                                // A name that is not on the list is matched case-insensitively
                                // against the configured process tag label and the localized
                                // column labels. Each match maps the term to its internal field
                                // name.
                                if (Configuration.GetSection("ProcessTags:ProcessTagDesc").Value!.Equals(tokens[0],
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("processtagdesc", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_ActivityName"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("activityname", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_Id"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("processid", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_Note"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("note", tokens[1].Trim(), condition));
                                }

                                if (Localize["Account"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("account", tokens[1].Trim(), condition));
                                }

                                if (Localize["Workflow"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("workflow", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_ActivityState"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("activitystate", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_TypeString"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("typestring", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_User"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("user", tokens[1].Trim(), condition));
                                }

                                if (Localize["List_Priority"].Value.Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("priority", tokens[1].Trim(), condition));
                                }

                                if ("app".Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("app", tokens[1].Trim(), condition));
                                }

                                if ("processids".Equals(tokens[0], StringComparison.OrdinalIgnoreCase))
                                {
                                    conditions.Add(new FilterCondition("processid", tokens[1].Trim(), condition));
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return conditions;
    }

    #endregion

    #region Keyboard Handling

    /// <summary>
    /// Both the main Enter key and the numpad Enter key trigger the view model's Enter handling.
    /// </summary>
    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            ViewModel?.EnterKeyPressed();
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// The guard makes repeated disposal a no-op once isDisposed is set. The base class is disposed
    /// before the page's own cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (isDisposed) return;

        LogInformation($"Dispose ValidationBatch {disposing}");

        base.Dispose(disposing);

        // Managed cleanup runs only when called with disposing set to true.
        if (!disposing) return;

        Toaster?.Clear();
        // The disposeCanvas call is not awaited, so disposal does not wait for the script.
        JSRuntime?.InvokeVoidAsync("disposeCanvas");

        // References to the child components, the view model and the services are dropped once the
        // interop and the view model are disposed.
        ActionsContainer = null!;
        ImageToolbar = null!;
        ImageOverlay = null!;
        DocumentsContainer = null!;
        Documents = null;
        JsInterop?.Dispose();
        ViewModel?.Dispose();
        ViewModel = null;
        JSRuntime = null!;
        ModalService = null!;
        SpinnerService = null!;
        NavigationManager = null!;
        SqlDbContextFactory = null!;

        isDisposed = true;
    }

    #endregion

    #region Log

    /// <summary>
    /// Each entry is prefixed with a ProcessId property. The text of messageTemplate becomes part
    /// of the Serilog template, so any braces in it are read as placeholders.
    /// </summary>
    internal void LogError(Exception? ex, string messageTemplate)
    {
        // An exception is attached only when one is given. The blocked-redirect path passes null
        // and logs only the message.
        if (ex != null)
            Serilog.Log.Error(ex, $"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
        else
            Serilog.Log.Error($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
    }

    internal void LogInformation(string messageTemplate)
    {
        Serilog.Log.Information($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
    }

    #endregion
}
