/*
 * Code-behind for the batch validation page. On first render it builds the batch view model and
 * gives it callbacks for partial refresh, field focus and localized toasts. It then loads the
 * batch named by Path and, when a document process exists, selects the first document and sets up
 * the JS canvas. Later the view model requests refreshes by ViewRegions, and UpdateView maps each
 * one to a canvas call, a child notification, a full rerender or a deferred AfterRenderAction. The
 * next OnAfterRenderAsync performs that action once and redraws the canvas. Dispose tears down the
 * canvas, the interop helper and the view model.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using Microsoft.Extensions.Localization;

using Microsoft.JSInterop;

using Brateria.Enterprise.ValidationPreview.Data;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.ValidationPreview.Pages.Validation.Components;
using Brateria.Enterprise.ValidationPreview.Services;

namespace Brateria.Enterprise.ValidationPreview.Pages;

public class ValidationBatchModel : CompBase<ValidationBatch>
{
    #region components
    [Inject] protected IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private ModalService ModalService { get; set; } = null!;
    [Inject] private SpinnerService SpinnerService { get; set; } = null!;
    /// <summary>
    /// Route value handed to LoadBatch on first render.
    /// </summary>
    [Parameter] public string Path { get; set; } = "";

    /// <summary>
    /// UpdateView notifies these children so that only their part rerenders.
    /// </summary>
    protected FieldsContainer FieldsContainer { get; set; } = null!;

    protected ImageToolbarV ImageToolbar { get; set; } = null!;
    protected DocumentsContainer DocumentsContainer { get; set; } = null!;
    protected ImageOverlayV ImageOverlay { get; set; } = null!;
    protected PagesContainer PagesContainer { get; set; } = null!;
    protected LookupDialog LookupDialog { get; set; } = null!;
    #endregion components

    private JsInteropValidation JsInterop { get; set; } = null!;

    public IEnumerable<BaseViewModel> Documents { get; set; } = null!;

    protected internal ValidationBatchViewModel ViewModel { get; set; } = null!;
    protected internal ImageViewerViewModel ImgVm => ViewModel?.ImageViewerViewModel!;

    private AfterRenderActions AfterRenderAction { get; set; } = AfterRenderActions.None;
    public enum FieldsLocations { Left, Top, Right, Bottom }

    protected string ClassCollapseActions = "";
    /// <summary>
    /// Empty when there are no tabs, the actions menu is collapsed or the selected tab is narrower
    /// than 300. Example: a TabWidth of 420 gives "flex: 0 0 420px".
    /// </summary>
    protected string FieldsWidthStyle
    {
        get
        {
            if (ViewModel?.FieldsViewModel?.Tabs == null || !ViewModel.IsActionsMenuExpanded || ViewModel.FieldsViewModel.Tabs[ViewModel.FieldsViewModel.SelectedTabIndex].TabWidth < 300)
                return "";
            return "flex: 0 0 " + ViewModel.FieldsViewModel.Tabs[ViewModel.FieldsViewModel.SelectedTabIndex].TabWidth + "px";
        }
    }
    /// <summary>
    /// Changing the panel width changes the canvas area, so a canvas resize is scheduled for after
    /// the next render.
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
                // The view model is built only once, even if first render repeats for an instance
                // that already has one.
                if (ViewModel == null)
                {
                    ViewModel = new ValidationBatchViewModel(ModalService, SpinnerService)
                    {
                        StateHasChanged = region => UpdateView(region),
                        MoveToField = (field) => MoveToField(field),
                        SendMessageAction = (title, message, parameters) => SendMessage(message, parameters, title),
                        SendErrorAction = (title, message, parameters) => SendError(message, parameters, title),
                        Localize = Localize
                    };

                    // When loading fails, the page rerenders to show that state and the JS canvas
                    // setup is skipped.
                    if (!(await ViewModel.LoadBatch(Path)))
                    {
                        StateHasChanged();
                        return;
                    }
                    if (ViewModel.DocProcess != null)
                    {
                        // An empty document list throws here and ends in the catch below with an
                        // error toast.
                        ViewModel.CurrentDocument = ViewModel.Documents.First()!;
                        JsInterop = new JsInteropValidation(JSRuntime);

                        // Events are wired before the canvas is initialized, then the Image region
                        // draws the image and its zones.
                        await JsInterop.CallLoadEventsHelper(ViewModel);
                        await JsInterop.CallInitalizeCanvasHelper(ViewModel);
                        ViewModel.StateHasChanged(ViewRegions.Image);

                    }
                }
                StateHasChanged();
                return;
            }
            else
            {
                // On later renders a pending action runs once and is reset to None, so it does not
                // repeat on the next render.
                switch (ViewModel.AfterRenderAction)
                {
                    case AfterRenderActions.FocusSelectedField:

                        if (ViewModel.FieldsViewModel.SelectedField != null)
                            await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + ViewModel.FieldsViewModel.SelectedField.Name);

                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ResizeCanvas:
                        await JSRuntime.InvokeVoidAsync("refreshCanvasSize");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                    case AfterRenderActions.ActiveDocIntoView:
                        await JSRuntime.InvokeVoidAsync("scrollToSelectedItem");
                        ViewModel.AfterRenderAction = AfterRenderActions.None;
                        break;
                }

                // The canvas is redrawn after every render except the first.
                await JSRuntime.InvokeVoidAsync("renderCanvas", null);
            }
        }
        catch (Exception ex)
        {
            // Rendering errors are logged and shown as a localized toast instead of propagating.
            LogError(ex, "Error rendering page", null);
            SendError("Message_Error_View_Update");
        }
    }


    #region StateHasChanged ViewRegion
    private async Task UpdateView(ViewRegions region)
    {
        try
        {
            var imgViewer = ViewModel?.ImageViewerViewModel;
            // Without an image viewer model no region is handled at all.
            if (imgViewer != null)
            {
                switch (region)
                {

                    // These regions need no work in this page.
                    case ViewRegions.Actions:
                    case ViewRegions.ActiveSearchResultIntoView:
                    case ViewRegions.ActiveZoneIntoView:
                    case ViewRegions.ImageOverlay:
                        break;
                    case ViewRegions.All:
                        StateHasChanged();
                        break;
                    case ViewRegions.Zones:
                        // Zone moving is always locked from this page, while the header type,
                        // selection mode and contrast come from the view models.
                        await JSRuntime.InvokeVoidAsync("refreshCanvasZones", new ZonesCollection { Zones = imgViewer.Zones, IsZoneMoveLocked = true, ZoneHeaderType = imgViewer.ZoneHeaderType, IsModeSelection = imgViewer.IsMouseSelection, IsHighContrast = ViewModel.IsEnableHighContrast });
                        break;
                    case ViewRegions.Image:
                        // A new image invalidates the zones and the toolbar, so both are refreshed
                        // right after it.
                        await JSRuntime.InvokeVoidAsync("refreshCanvasImage", imgViewer.CurrentImageBase64, imgViewer.ImageWidth, imgViewer.ImageHeight, imgViewer.ZoomingMode);

                        await UpdateView(ViewRegions.Zones);
                        await ImageToolbar?.NotifyStateHasChanged()!;

                        break;
                    case ViewRegions.ActiveDocIntoView:
                        // Scrolling needs the rendered list, so it is deferred to
                        // OnAfterRenderAsync.
                        ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                        break;

                    case ViewRegions.Documents:
                        await DocumentsContainer?.NotifyStateHasChanged()!;
                        // After the list refreshes, the active document is scrolled into view on
                        // the next render.
                        ViewModel.AfterRenderAction = AfterRenderActions.ActiveDocIntoView;
                        break;

                    case ViewRegions.Fields:
                        await FieldsContainer?.NotifyStateHasChanged()!;
                        break;
                    case ViewRegions.ZoomToSelectedField:
                        await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomFocus");
                        break;
                    case ViewRegions.Dialogs:
                        StateHasChanged();
                        break;
                    case ViewRegions.LookupDialog:
                        await LookupDialog?.NotifyStateHasChanged()!;
                        break;

                }
            }
        }
        catch (OperationCanceledException)
        {
            //canceled.. nothing to do..
        }
        catch (Exception ex)
        {
            LogError(ex, "Error updating view", null);
            SendError("Message_Error_View_Update");
        }
    }
    #endregion StateHasChanged

    /// <summary>
    /// Serves as the view model's MoveToField callback. If the field is on another tab, that tab is
    /// selected and the page rerenders before JS focuses the input by element id "#" plus the field
    /// name.
    /// </summary>
    private async void MoveToField(FieldBaseViewModel? field)
    {
        try
        {
            if (field != null && ViewModel != null)
            {
                if (ViewModel.FieldsViewModel.SelectedTabIndex != field.TabIndex)
                {
                    ViewModel.FieldsViewModel.SelectedTabIndex = field.TabIndex;
                    StateHasChanged();
                }
                await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#" + field.Name);
            }
        }
        catch (Exception ex)
        {

        }
    }

    #region Buttons
    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        // Only Enter and NumpadEnter reach the view model, and a null ViewModel is ignored.
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            ViewModel?.EnterKeyPressed();
        }
    }

    protected void OnMenuItemDoc_Click()
    {
        StateHasChanged();
    }

    protected void OnMenuItemPage_Click()
    {
        StateHasChanged();
    }
    #endregion Buttons
    protected override void Dispose(bool disposing)
    {
        // isDisposed is set at the end, so repeated calls return here.
        if (isDisposed) return;
        // Base cleanup runs first, and the page-specific cleanup below runs only on the Dispose()
        // path.
        base.Dispose(disposing);
        if (!disposing) return;

        Toaster.Clear();
        JSRuntime.InvokeVoidAsync("disposeCanvas");

        FieldsContainer = null!;
        ImageToolbar = null!;
        DocumentsContainer = null!;
        Documents = null!;
        JsInterop?.Dispose();

        // The view model is disposed after the interop helper and then released with the injected
        // services.
        ViewModel?.Dispose();
        ViewModel = null!;

        JSRuntime = null!;
        ModalService = null!;
        SpinnerService = null!;

        isDisposed = true;
    }
}
