/*
 * Code-behind for a Blazor page that reviews one batch of documents on an image canvas. On first
 * render it loads the user's claims, builds a DocReviewBatchViewModel, loads the batch for the
 * parsed ProcessId and sets up the JavaScript canvas. The view model is wired with callbacks into
 * the page, so that it can request redraws by region, move focus to a field, navigate away or show
 * messages. UpdateView maps each region to a child component refresh or a JavaScript canvas call.
 * Work that must wait for the DOM is queued as an AfterRenderAction flag, and each flag is run
 * once on the next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Pages.Components;
using Brateria.Enterprise.Portal.Pages.DocReview.Components;
using Brateria.Enterprise.Portal.Pages.Validation.Components;
using Brateria.Enterprise.Portal.Security;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
using Serilog;

namespace Brateria.Enterprise.Portal.Pages;

public partial class DocReviewBatchModel : CompBase<ZoneSelectionBatch>
{

    /// <summary>
    /// CSS class for the actions menu: empty while the menu is expanded, "collapsed" otherwise.
    /// </summary>
    protected string ClassCollapseActions = "";

    #region DI

    [Inject] private IServiceScopeFactory ScopeFactory { get; set; }
    [Inject] protected IJSRuntime JSRuntime { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ModalService ModalService { get; set; }
    [Inject] private SpinnerService SpinnerService { get; set; }
    [Inject] private ProjectManager ProjectManager { get; set; }
    [Inject] private IDbContextFactory<SqlDbContext> SqlDbContextFactory { get; set; }

    #endregion

    #region Cascaded Parameters

    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    #endregion

    #region Parameters

    [Parameter] public string ProcessId { get; set; }
    [Parameter] public string Filter { get; set; }

    #endregion

    protected ActionsContainerD ActionsContainer { get; set; }

    protected ImageToolbarD ImageToolbar { get; set; }

    protected DocumentsContainer DocumentsContainer { get; set; }

    protected ImageOverlayD ImageOverlay { get; set; }

    protected global::Brateria.Enterprise.Portal.Pages.PagesContainer PagesContainer { get; set; }

    private JsInteropDocReview JsInterop { get; set; }

    public IEnumerable<BaseViewModel> Documents { get; set; }

    protected DocReviewBatchViewModel ViewModel { get; set; }

    /// <summary>
    /// Null-propagating, so this yields null until the view model is built on first render.
    /// </summary>
    protected internal ImageViewerViewModelD ImgVm => ViewModel?.ImageViewerViewModel;
    private AfterRenderActions AfterRenderAction { get; set; }

    /// <summary>
    /// Only flips the flag and queues ResizeCanvas; the canvas is resized by OnAfterRenderAsync
    /// after the next render, once the menu's new layout is in the DOM.
    /// </summary>
    public void ToggleActionsMenuCollapse()
    {
        ViewModel.IsActionsMenuExpanded = !ViewModel.IsActionsMenuExpanded;

        ClassCollapseActions = ViewModel.IsActionsMenuExpanded ? "" : "collapsed";
        ViewModel.AfterRenderAction = AfterRenderActions.ResizeCanvas;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                // The cascaded authentication task supplies the current user whose claims are
                // loaded below.
                var principal = (await this.AuthenticationStateTask).User;

                // SecurityService is resolved from a scope made for this load, and the scope is
                // disposed as soon as the claims are loaded.
                using (var servicesScope = this.ScopeFactory.CreateScope())
                {
                    var securityService = servicesScope.ServiceProvider.GetService<SecurityService>();
                    var cg = await securityService.LoadClaims(principal);

                    // Guards against building the view model twice if a first render is repeated.
                    if (this.ViewModel == null)
                    {
                        if (this.NavigationManager is null)
                            return;

                        var filter = CleanBatchFilter(this.Filter);

                        // These callbacks let the view model drive the page: region redraws go to
                        // UpdateView, and navigation goes to "/" plus the raw Filter parameter,
                        // not the cleaned filter passed in here.
                        this.ViewModel = new DocReviewBatchViewModel(cg, this.ModalService, this.SpinnerService,
                            this.ScopeFactory, this.SqlDbContextFactory, this.ProjectManager, filter)
                        {

                            StateHasChanged = async (region) => { await UpdateView(region); }
                            ,
                            MoveToField = (field) => { MoveToField(field); }
                            ,
                            NavigateToBatchCollection = () =>
                            {
                                this.NavigationManager?.NavigateTo("/" + this.Filter);
                            }
                            ,
                            SendMessageAction = (title, message, parameters) =>
                            {
                                this.SendMessage(message, parameters, title);
                            }
                            ,
                            SendErrorAction = (title, message, parameters) =>
                            {
                                this.SendError(message, parameters, title);
                            }
                            ,
                            Localize = this.Localize
                        };

                        // int.Parse throws on a non-numeric ProcessId; the catch below logs that
                        // and shows the view-update error.
                        await this.ViewModel.LoadBatch(int.Parse(this.ProcessId));

                        // Canvas events and initialization run only when the batch produced a
                        // DocProcess, so a batch that fails to load leaves the canvas
                        // uninitialized.
                        if (this.ViewModel.DocProcess is not null)
                        {
                            this.JsInterop = new JsInteropDocReview(this.JSRuntime);
                            await this.JsInterop.CallLoadEventsHelper(this.ViewModel);
                            await this.JsInterop.CallInitalizeCanvasHelper(this.ViewModel);
                            // Sends the first page image and its zones to the freshly initialized
                            // canvas.
                            this.ViewModel.StateHasChanged(ViewRegions.Image);
                        }
                    }

                    // The first render ends here, so queued after-render actions and renderCanvas
                    // wait until the next render.
                    StateHasChanged();
                    return;
                }
            }

            // Each branch resets the flag to None, so a queued action runs once per request even
            // if the page renders again.
            if (this.ViewModel.AfterRenderAction == AfterRenderActions.FocusSelectedField)
            {
                // The field's Name is used as the element id in the CSS selector, e.g. a field
                // named Total gives "#Total".
                if (this.ViewModel.FieldsViewModel.SelectedField is not null)
                    await this.JSRuntime.InvokeVoidAsync("focusInputFromBlazor",
                        $"#{this.ViewModel.FieldsViewModel.SelectedField.Name}");

                this.ViewModel.AfterRenderAction = AfterRenderActions.None;
            }
            else if (this.ViewModel.AfterRenderAction == AfterRenderActions.ResizeCanvas)
            {
                await this.JSRuntime.InvokeVoidAsync("refreshCanvasSize");

                this.ViewModel.AfterRenderAction = AfterRenderActions.None;
            }
            else if (this.ViewModel.AfterRenderAction == AfterRenderActions.ActiveDocIntoView)
            {
                await this.JSRuntime.InvokeVoidAsync("scrollToSelectedItem", []);
                this.ViewModel.AfterRenderAction = AfterRenderActions.None;
            }

            // Runs on every later render that gets this far, after any queued action.
            await JSRuntime.InvokeVoidAsync("renderCanvas");
        }
        catch (Exception ex)
        {
            // The exception is logged with the process id, while the user only sees the localized
            // message key.
            this.LogError(ex, "Error loading batch view");
            this.SendError("Message_Error_View_Update");
        }
    }

    /// <summary>
    /// Always returns true; an OperationCanceledException is ignored silently, and any other
    /// exception is logged and reported to the user.
    /// </summary>
    private async Task<bool> UpdateView(ViewRegions region)
    {
        try
        {
            // Nothing is drawn until the image viewer model exists.
            if (this.ViewModel?.ImageViewerViewModel is null)
                return true;

            switch (region)
            {
                case ViewRegions.Fields:
                    if (this.ActionsContainer is not null)
                        this.ActionsContainer.NotifyStateHasChanged();
                    break;
                case ViewRegions.Image:
                    {
                        // The last argument is the index of the current document in Documents;
                        // IndexOf gives -1 if it is not in the list.
                        await this.JSRuntime.InvokeVoidAsync("refreshCanvasImage",
                            this.ViewModel.ImageViewerViewModel.CurrentImageBase64,
                            this.ViewModel.ImageViewerViewModel.ImageWidth,
                            this.ViewModel.ImageViewerViewModel.ImageHeight,
                            this.ViewModel.ImageViewerViewModel.ZoomingMode,
                            this.ViewModel.Documents.IndexOf(this.ViewModel.CurrentDocument));

                        // An image refresh also redraws the zones, because the new image replaces
                        // what the canvas shows, and then refreshes the toolbar.
                        await this.UpdateView(ViewRegions.Zones);

                        if (this.ImageToolbar is not null)
                            await this.ImageToolbar.NotifyStateHasChanged();

                        break;
                    }
                case ViewRegions.ActiveDocIntoView:
                    {
                        // Only queues the scroll; it happens in OnAfterRenderAsync and so needs a
                        // render to follow.
                        this.ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;

                        break;
                    }
                case ViewRegions.Documents:
                    {
                        if (this.DocumentsContainer is not null)
                            await this.DocumentsContainer.NotifyStateHasChanged();

                        // After the list redraws, the selected document is scrolled into view on
                        // the next render.
                        this.ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;

                        break;
                    }
                case ViewRegions.Dialogs:
                    // The view model also asks from the thread pool (the batch is loaded there), so the
                    // render goes through the renderer's dispatcher.
                    await this.InvokeAsync(this.StateHasChanged);
                    break;
                case ViewRegions.Zones:
                    // Zones are copied with ToList into a snapshot for the JavaScript call,
                    // together with the selection and contrast modes.
                    await this.JSRuntime.InvokeVoidAsync("refreshCanvasZones",
                        new ZonesCollection
                        {
                            Zones = this.ViewModel.ImageViewerViewModel.Zones.ToList(),
                            IsModeSelection = this.ViewModel.ImageViewerViewModel.IsMouseSelection,
                            IsHighContrast = this.ViewModel.IsEnableHighContrast
                        });
                    break;
                case ViewRegions.ZoomToSelectedField:
                    await this.JSRuntime.InvokeVoidAsync("canvasFunctions.zoomFocus", []);
                    break;
                case ViewRegions.All:
                    await this.InvokeAsync(this.StateHasChanged);
                    break;
                default:
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            this.LogError(ex, "Error updating view");
            this.SendError("Message_Error_View_Update");
        }

        return true;
    }

    /// <summary>
    /// The fire-and-forget signature matches the MoveToField callback given to the view model.
    /// </summary>
    private async void MoveToField(FieldBaseViewModel field)
    {
        try
        {
            if (field is null || this.ViewModel is null)
                return;

            // When the field sits on another tab, that tab is selected and the page re-rendered
            // before focus is requested.
            if (this.ViewModel.FieldsViewModel.SelectedTabIndex != field.TabIndex)
            {
                this.ViewModel.FieldsViewModel.SelectedTabIndex = field.TabIndex;
                this.StateHasChanged();
            }

            // Uses the same id-based selector as the FocusSelectedField after-render action.
            await this.JSRuntime.InvokeVoidAsync("focusInputFromBlazor", $"#{field.Name}");
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Both Enter and NumpadEnter forward to the view model; other keys are ignored, and the result
    /// is always true.
    /// </summary>
    public async Task<bool> HandleBtnEnterKey(KeyboardEventArgs e)
    {
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            await this.ViewModel?.EnterKeyPressed();
        }

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The isDisposed guard turns repeated calls into no-ops.
        if (this.isDisposed)
            return;

        this.LogInformation($"Dispose ValidationBatch {disposing}");

        base.Dispose(disposing);

        // With disposing false only the base cleanup runs, and isDisposed stays false, so a later
        // call with true still releases everything below.
        if (!disposing)
            return;

        this.Toaster?.Clear();
        // The JavaScript call is not awaited; the canvas teardown is started and left to finish on
        // its own.
        this.JSRuntime?.InvokeVoidAsync("disposeCanvas");

        this.ImageToolbar = null;
        this.DocumentsContainer = null;
        this.Documents = null;

        // The interop helper and the view model are disposed before their references are cleared.
        this.JsInterop?.Dispose();
        this.ViewModel?.Dispose();

        this.ViewModel = null;
        this.JSRuntime = null;
        this.ModalService = null;
        this.SpinnerService = null;
        this.NavigationManager = null;
        this.SqlDbContextFactory = null;

        this.isDisposed = true;
    }

    /// <summary>
    /// Prefixes the template with a ProcessId placeholder, so each entry carries the batch id as a
    /// structured property; a null exception logs the message alone.
    /// </summary>
    internal void LogError(Exception ex, string messageTemplate)
    {
        if (ex is not null)
            Log.Error(ex, "[PID:{ProcessId}] " + messageTemplate, this.ProcessId);
        else
            Log.Error("[PID:{ProcessId}] " + messageTemplate, this.ProcessId);
    }

    /// <summary>
    /// Uses the same process-id prefix as LogError.
    /// </summary>
    internal void LogInformation(string messageTemplate)
    {
        Log.Information("[PID:{ProcessId}] " + messageTemplate, this.ProcessId);
    }
    
}
