/*
 * Code-behind for a Blazor page that validates one batch. On first render it loads the user's
 * claims, builds a ValidationBatchViewModel from the route parameters, loads the batch and sets up
 * the canvas through JavaScript interop. The view model calls back into the page through delegates
 * set when it is built, chiefly StateHasChanged with a ViewRegions value, which UpdateView maps to
 * a full re-render, a child component refresh or a JavaScript canvas call. Work that must wait for
 * the DOM is queued in ViewModel.AfterRenderAction and carried out on the next non-first render,
 * after which it is reset to None. Dispose releases the interop helper and the view model and
 * clears the page's references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Pages.Components;
using Brateria.Enterprise.Portal.Pages.Validation.Components;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Pages
{
    public class ValidationBatchModel : CompBase<ZoneSelectionBatch>
    {
        [Inject] IServiceScopeFactory ScopeFactory { get; set; }
        [Inject] protected IJSRuntime JSRuntime { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }
        [Inject] ModalService ModalService { get; set; }
        [Inject] SpinnerService SpinnerService { get; set; }
        [Inject] ProjectManager ProjectManager { get; set; }
        [Inject] Microsoft.EntityFrameworkCore.IDbContextFactory<Brateria.Enterprise.Structures.DbContexts.SqlDbContext> SqlDbContextFactory { get; set; }
        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }
        [Parameter] public string ProcessId { get; set; }
        /// <summary>
        /// The filter is cleaned by CleanBatchFilter before it goes into the view model, but the
        /// raw value is used when navigating back to the batch collection at "/" + Filter.
        /// </summary>
        [Parameter] public string Filter { get; set; }

        /// <summary>
        /// These child component references let UpdateView refresh only its part of the page; each
        /// may be null, hence the null-conditional calls on them.
        /// </summary>
        protected FieldsContainer FieldsContainer { get; set; }
        protected ImageToolbarV ImageToolbar { get; set; }
        protected DocumentsContainer DocumentsContainer { get; set; }
        protected ImageOverlayV ImageOverlay { get; set; }
        protected PagesContainer PagesContainer { get; set; }
        protected LookupDialog LookupDialog { get; set; }
        /// <summary>
        /// Created only after a batch loads with a DocProcess, and disposed in Dispose.
        /// </summary>
        private JsInteropValidation JsInterop { get; set; }
        public IEnumerable<BaseViewModel> Documents { get; set; }
        protected internal ValidationBatchViewModel ViewModel { get; set; }
        /// <summary>
        /// Shortcut to the image viewer state; it is null while ViewModel is null.
        /// </summary>
        protected internal ImageViewerViewModel ImgVm => ViewModel?.ImageViewerViewModel;
        /// <summary>
        /// CSS class for the actions panel: empty when the panel is expanded and "collapsed"
        /// otherwise, kept in step by ToggleActionsMenuCollapse.
        /// </summary>
        protected string ClassCollapseActions = "";
        /// <summary>
        /// Inline flex style that fixes the fields panel to the selected tab's width, e.g. a
        /// TabWidth of 350 gives "flex: 0 0 350px". It is empty when there are no tabs, when the
        /// actions menu is collapsed or when the width is under 300, which leaves the default
        /// layout.
        /// </summary>
        protected string FieldsWidthStyle
        {
            get
            {
                if (ViewModel?.FieldsViewModel?.Tabs == null)
                {
                    return "";
                }
                if (!ViewModel.IsActionsMenuExpanded)
                {
                    return "";
                }
                if (ViewModel.FieldsViewModel.Tabs[ViewModel.FieldsViewModel.SelectedTabIndex].TabWidth < 300)
                {
                    return "";
                }
                return "flex: 0 0 " + ViewModel.FieldsViewModel.Tabs[ViewModel.FieldsViewModel.SelectedTabIndex].TabWidth.ToString() + "px";
            }
        }

        /// <summary>
        /// Flips the actions menu, updates its CSS class and queues a canvas resize, so the canvas
        /// is resized once the new layout has rendered.
        /// </summary>
        public void ToggleActionsMenuCollapse()
        {
            ViewModel.IsActionsMenuExpanded = !ViewModel.IsActionsMenuExpanded;
            ClassCollapseActions = ViewModel.IsActionsMenuExpanded ? "" : "collapsed";
            ViewModel.AfterRenderAction = AfterRenderActions.ResizeCanvas;
        }

        /// <summary>
        /// Handles both the one-time setup and the deferred DOM work. Any exception anywhere in it
        /// is swallowed, so a failure leaves the page without a loaded batch instead of
        /// propagating.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Claims come from a SecurityService resolved in a short-lived scope, which is
                    // disposed when this block ends.
                    ClaimsPrincipal principal = (await AuthenticationStateTask).User;
                    using (var scope = ScopeFactory.CreateScope())
                    {
                        var securityService = scope.ServiceProvider.GetService<SecurityService>();
                        var claims = await securityService.LoadClaims(principal);

                        // Setup runs only when no view model exists yet; without a
                        // NavigationManager it returns before building one.
                        if (ViewModel == null)
                        {
                            if (NavigationManager == null)
                            {
                                return;
                            }
                            var filters = CleanBatchFilter(Filter);
                            // The delegates set here are how the view model reaches the page:
                            // region refreshes, field focus, navigation back, user messages and
                            // localization.
                            this.ViewModel = new ValidationBatchViewModel(cg: claims,
                                                                          modalService: ModalService,
                                                                          spinnerService: SpinnerService,
                                                                          scopeFactory: ScopeFactory,
                                                                          sqlDbContextFactory: SqlDbContextFactory,
                                                                          projectManager: ProjectManager,
                                                                          filter: filters)
                            {
                                StateHasChanged = async (ViewRegions region) =>
                                {
                                    await UpdateView(region);
                                },
                                MoveToField = (FieldBaseViewModel field) =>
                                {
                                    MoveToField(field);
                                },
                                NavigateToBatchCollection = () =>
                                {
                                    NavigationManager?.NavigateTo("/" + Filter, false, false);
                                },
                                SendMessageAction = (title, message, parameters) =>
                                {
                                    SendMessage(message, parameters, title);
                                },
                                SendErrorAction = (title, message, parameters) =>
                                {
                                    SendError(message, parameters, title);
                                },
                                Localize = this.Localize
                            };
                            // int.Parse throws on a non-numeric ProcessId, and the outer catch
                            // swallows that exception.
                            await ViewModel.LoadBatch(int.Parse(ProcessId));
                            // Canvas events and the canvas are set up only when the batch loaded a
                            // DocProcess, in that order. The first image is then pushed through
                            // ViewModel.StateHasChanged(ViewRegions.Image), which routes to
                            // UpdateView.
                            if (ViewModel?.DocProcess != null)
                            {
                                JsInterop = new JsInteropValidation(JSRuntime);
                                await JsInterop.CallLoadEventsHelper(ViewModel);
                                await JsInterop.CallInitalizeCanvasHelper(ViewModel);
                                ViewModel.StateHasChanged(ViewRegions.Image);
                            }
                        }

                        // This re-render runs even when the view model already existed. It makes
                        // the next call take the non-first branch, which draws the canvas.
                        this.StateHasChanged();
                    }
                }
                else
                {
                    // Each queued action runs once and is then reset to None, so later renders do
                    // not repeat it. If ViewModel is null here, the access throws and the outer
                    // catch ignores it.
                    switch (ViewModel.AfterRenderAction)
                    {
                        case AfterRenderActions.FocusSelectedField:
                            {
                                if (ViewModel.FieldsViewModel.SelectedField != null)
                                {
                                    // Focus goes to the element whose id equals the selected
                                    // field's Name.
                                    await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + ViewModel.FieldsViewModel.SelectedField.Name);
                                }
                                ViewModel.AfterRenderAction = AfterRenderActions.None;
                                break;
                            }
                        case AfterRenderActions.ResizeCanvas:
                            {
                                await JSRuntime.InvokeVoidAsync("refreshCanvasSize");
                                ViewModel.AfterRenderAction = AfterRenderActions.None;
                                break;
                            }
                        case AfterRenderActions.ActiveDocIntoView:
                            {
                                await JSRuntime.InvokeVoidAsync("scrollToSelectedItem");
                                ViewModel.AfterRenderAction = AfterRenderActions.None;
                                break;
                            }
                    }

                    // The canvas is redrawn after every non-first render, whatever action ran
                    // before it.
                    await this.JSRuntime.InvokeVoidAsync("renderCanvas", null);
                }
            }
            catch (Exception)
            {
                // just eat it
            }
        }
        /// <summary>
        /// Maps a region reported by the view model to the narrowest refresh: a whole-page
        /// StateHasChanged, a child's NotifyStateHasChanged, or a JavaScript canvas call. Nothing
        /// happens while ImageViewerViewModel is null. Actions, ImageOverlay,
        /// ActiveSearchResultIntoView and ActiveZoneIntoView do nothing here.
        /// </summary>
        private async Task UpdateView(ViewRegions region)
        {
            try
            {
                var vm = ViewModel?.ImageViewerViewModel;
                if (vm != null)
                {
                    switch (region)
                    {
                        case ViewRegions.All:
                            {
                                this.StateHasChanged();
                                break;
                            }
                        case ViewRegions.Actions:
                            {
                                break;
                            }
                        case ViewRegions.Zones:
                            {
                                // Zones go to JavaScript as one ZonesCollection with moving
                                // locked, along with the header type, the selection mode and the
                                // high-contrast flag.
                                await this.JSRuntime.InvokeVoidAsync("refreshCanvasZones",
                                    new ZonesCollection()
                                    {
                                        Zones = vm.Zones.ToList(),
                                        IsZoneMoveLocked = true,
                                        ZoneHeaderType = vm.ZoneHeaderType,
                                        IsModeSelection = vm.IsMouseSelection,
                                        IsHighContrast = ViewModel.IsEnableHighContrast
                                    });
                                break;
                            }
                        case ViewRegions.Image:
                            {
                                // An image refresh always cascades: after the new image reaches
                                // the canvas, the zones are redrawn on it and the toolbar is
                                // refreshed.
                                await this.JSRuntime.InvokeVoidAsync("refreshCanvasImage",
                                    vm.CurrentImageBase64,
                                    vm.ImageWidth,
                                    vm.ImageHeight,
                                    vm.ZoomingMode);
                                await UpdateView(ViewRegions.Zones);
                                await ImageToolbar?.NotifyStateHasChanged();
                                break;
                            }
                        case ViewRegions.ImageOverlay:
                            {
                                break;
                            }
                        // Scrolling has to wait for the updated DOM, so it is only queued here for
                        // OnAfterRenderAsync.
                        case ViewRegions.ActiveDocIntoView:
                            {
                                ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                                break;
                            }

                        case ViewRegions.Documents:
                            {
                                // After the document list refreshes, the active document is queued
                                // to be scrolled into view on the next render.
                                await DocumentsContainer?.NotifyStateHasChanged();
                                ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                                break;
                            }

                        case ViewRegions.ActiveSearchResultIntoView:
                            {
                                break;
                            }
                        case ViewRegions.Fields:
                            {
                                try
                                {
                                    if (FieldsContainer?.NotifyStateHasChanged() != null)
                                    {
                                        await FieldsContainer?.NotifyStateHasChanged();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex, "Error updating view");
                                }
                                break;
                            }
                        case ViewRegions.ActiveZoneIntoView:
                            {
                                break;
                            }
                        case ViewRegions.Dialogs:
                            this.StateHasChanged();
                            break;
                        case ViewRegions.LookupDialog:
                            await LookupDialog?.NotifyStateHasChanged();
                            break;
                        // Zoom errors are only logged; the user-facing error of the outer catch is
                        // not sent.
                        case ViewRegions.ZoomToSelectedField:
                            try
                            {
                                await this.JSRuntime.InvokeVoidAsync("canvasFunctions.zoomPageWidthToZone");
                            }
                            catch (Exception ex)
                            {
                                                        LogError(ex, "Error updating view");
                            }
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // just eat it
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the process id and reported to the user by
                // message key.
                LogError(ex, "Error updating view");
                SendError("Message_Error_View_Update");
            }
        }
        /// <summary>
        /// Declared async void to fit the synchronous MoveToField delegate, so its exceptions
        /// cannot reach the caller and are swallowed here. A tab change triggers a re-render before
        /// the focus call. Table fields are focused by IdName, all other fields by Name.
        /// </summary>
        private async void MoveToField(FieldBaseViewModel field)
        {
            try
            {
                if (field != null && ViewModel != null)
                {
                    if (ViewModel.FieldsViewModel.SelectedTabIndex != field.TabIndex)
                    {
                        ViewModel.FieldsViewModel.SelectedTabIndex = field.TabIndex;
                        this.StateHasChanged();
                    }
                    if (field is FieldTableFieldViewModel tabFwld)
                    {
                        await this.JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + tabFwld.IdName);
                        return;
                    }
                    await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + field.Name);
                }
            }
            catch (Exception)
            {
                // just eat it
            }
        }
        /// <summary>
        /// Forwards Enter and numpad Enter to the view model; it returns true whatever the key.
        /// </summary>
        public async Task<bool> HandleBtnEnterKey(KeyboardEventArgs e)
        {
            if (e.Code == "Enter" || e.Code == "NumpadEnter")
            {
                await ViewModel?.EnterKeyPressed();
            }
            return true;
        }
        /// <summary>
        /// Menu clicks only re-render the page.
        /// </summary>
        protected void OnMenuItemDoc_Click()
        {
            this.StateHasChanged();
        }
        protected void OnMenuItemPage_Click()
        {
            this.StateHasChanged();
        }
        /// <summary>
        /// The isDisposed flag makes repeat calls return early, but it is set only on the disposing
        /// path. That path clears toasts, asks JavaScript to dispose the canvas without awaiting,
        /// disposes the interop helper and the view model, and nulls the page's references.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.isDisposed)
            {
                return;
            }
            LogInformation($"Dispose ValidationBatch {disposing}");
            base.Dispose(disposing);
            if (disposing)
            {
                Toaster?.Clear();
                this.JSRuntime?.InvokeVoidAsync("disposeCanvas");
                FieldsContainer = null;
                ImageToolbar = null;
                DocumentsContainer = null;
                Documents = null;
                JsInterop?.Dispose();
                ViewModel?.Dispose();
                ViewModel = null;
                JSRuntime = null;
                ModalService = null;
                SpinnerService = null;
                NavigationManager = null;
                SqlDbContextFactory = null;
                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Prefixes every message with the process id as a structured property. The doubled braces
        /// make the interpolated string keep a literal placeholder, so "Error updating view"
        /// becomes "[PID:{ProcessId}] Error updating view", and Serilog fills it from ProcessId. A
        /// null exception is logged without an exception.
        /// </summary>
        internal void LogError(Exception ex, string messageTemplate)
        {
            if (ex != null)
            {
                Log.Error(ex, $"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
                return;
            }
            Log.Error($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
        }

        /// <summary>
        /// Uses the same process id prefix for information messages.
        /// </summary>
        internal void LogInformation(string messageTemplate)
            => Log.Information($"[PID:{{ProcessId}}] {messageTemplate}", ProcessId);
    }
}
