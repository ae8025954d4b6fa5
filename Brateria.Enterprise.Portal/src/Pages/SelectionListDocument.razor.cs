/*
 * Shows one claimed document for selection-list classification: a paged image viewer beside an
 * assessment panel with classification choices, a metadata form and markings. When the route
 * triple changes, OnParametersSetAsync resets all per-document state, checks that the route
 * matches Session.Active, loads the document through Documents, preselects the first candidate and
 * loads the first available page. Every edit goes through RunForm, which shares a one-slot
 * semaphore with Confirm and Move and re-checks the claim first. _confirmationId is a generation
 * token, renewed on each load and on lease loss, that async continuations and JS callbacks compare
 * against to drop stale results. A JS module attached after the first render sends shortcuts and
 * viewer positions back through the JSInvokable methods.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaAlert;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaDialog;
using Brateria.Components.Components.EvviviaDisclosure;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaNumberInput;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Components.EvviviaSpinner;
using Brateria.Components.Components.EvviviaTable;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Brateria.Enterprise.Portal.Shared;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Enterprise.Portal.Shared.SelectionList;
using System.Globalization;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// Both authorization attributes apply, so the user must be authenticated and must also satisfy the
/// AppSelectionListValidation policy. The route constraints reject URLs whose segments don't parse
/// as a Guid and two longs, so the parameters always arrive typed.
/// </summary>
[Authorize]
[Authorize(Policy = "AppSelectionListValidation")]
[Layout(typeof(MainLayoutValidation))]
[Route("/selectionlists/{InventoryId:guid}/{FolderId:long}/{DocumentId:long}")]
public class SelectionListDocument : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The three route values together identify the document; OnParametersSetAsync compares them as
    /// a triple with _loaded and only reloads when at least one differs.
    /// </summary>
    [Parameter] public Guid InventoryId { get; set; }
    [Parameter] public long FolderId { get; set; }
    [Parameter] public long DocumentId { get; set; }

    /// <summary>
    /// Awaited once per load in OnParametersSetAsync; the resulting principal is cached in _user
    /// and passed to every service call.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState> AuthenticationState { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Holds the active claim, its lease and the folder queue; its LeaseLost event is subscribed in
    /// OnInitialized and removed in DisposeAsync.
    /// </summary>
    [Inject] private SelectionListSession Session { get; set; } = null!;
    [Inject] private SelectionListConfirmationService Confirmation { get; set; } = null!;
    [Inject] private SelectionListDocumentService Documents { get; set; } = null!;

    /// <summary>
    /// Opening SVG tag shared by every toolbar icon; ToolbarButton appends the icon's paths and the
    /// closing tag.
    /// </summary>
    private const string ToolbarIconStart = "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">";

    /// <summary>
    /// Cancelled in DisposeAsync; its token goes to every service and semaphore call, and
    /// continuations also check IsCancellationRequested before touching state.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Capacity one, so RunForm, Confirm and Move run strictly one at a time and a form edit can't
    /// interleave with a save or a queue move.
    /// </summary>
    private readonly SemaphoreSlim _interaction = new(1, 1);
    private System.Security.Claims.ClaimsPrincipal _user = null!;
    private Services.SelectionList.SelectionListDocument? _document;
    /// <summary>
    /// Replaced with a fresh instance per document and passed by reference to SelectionListChoices,
    /// so choices made there land directly in this object.
    /// </summary>
    private SelectionListDecision _decision = new();
    /// <summary>
    /// Generation token; OnParametersSetAsync and Lost replace it, which makes any captured copy
    /// held by a pending task, rendered button or JS call stale.
    /// </summary>
    private Guid _confirmationId = Guid.NewGuid();
    private SelectionListChoices? _choices;
    /// <summary>
    /// Route triple of the document currently loaded; Move sets it to null so the next parameter
    /// set reloads even if the triple is unchanged.
    /// </summary>
    private (Guid Inventory, long Folder, long Document)? _loaded;
    private ElementReference _root;
    /// <summary>
    /// Imported JS module and the .NET handle it calls back on; both are created on first render
    /// and released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _shortcuts;
    private DotNetObjectReference<SelectionListDocument>? _reference;
    /// <summary>
    /// Page number to image source for pages fetched so far; a page appears in at most one of
    /// _images and _pageErrors at a time.
    /// </summary>
    private readonly Dictionary<int, string> _images = [];
    private readonly Dictionary<int, string> _pageErrors = [];
    /// <summary>
    /// Pages with a fetch in flight, so repeated requests for the same page from JS or ShowPage
    /// start only one download.
    /// </summary>
    private readonly HashSet<int> _loadingPages = [];
    private SelectionListLookup? _lookup;
    private string? _error;
    private bool _help;
    private bool _markOpen;
    /// <summary>
    /// Set by every successful RunForm; it drives the NavigationLock external prompt and the
    /// confirm dialog in CanLeave.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Set after a save, move or Back so the navigation that follows passes BeforeNavigation
    /// without a prompt or an extra release.
    /// </summary>
    private bool _allowNavigation;
    private bool _mdtoOpen = true;
    private int _page = 1;
    private double _zoom = 1;
    /// <summary>
    /// With _fit true the page is sized by _fitWidth (page width or whole page); with _fit false it
    /// is sized by _zoom.
    /// </summary>
    private bool _fit = true;
    private bool _fitWidth;
    private int _rotation;
    private bool _busy;
    /// <summary>
    /// True while Confirm or Move is working; it disables the form and footer, turns shortcuts off
    /// and makes RunForm refuse edits.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// True once a decision is saved; it hides the workspace and blocks further edits and page
    /// loads for this document.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// Only rendered inside the workspace, which requires _document to be set.
    /// </summary>
    private string RequiredSummary
    {
        get
        {
            // Counts visible required fields whose result exists, passes validation and has no
            // blank alternative; a valid result with no alternatives counts as complete because
            // All is true on an empty list. With four such fields and three complete, the text is
            // "verplicht 3/4".
            var required = _document!.Form.Settings.DocumentValFields.Where(f => f.IsRequired && f.IsVisible).ToList();
            var complete = required.Count(f =>
            {
                var result = _document.Form.Result(f.Name);
                return result is not null && result.IsValidationValid && result.Alternatives.All(a => !string.IsNullOrWhiteSpace(a.Value));
            });
            return $"verplicht {complete}/{required.Count}";
        }
    }

    private string MarkingSummary
    {
        get
        {
            // Labels of the set markings joined with a middle dot, nulls filtered out; Hotspot
            // plus Doubt gives "Hotspot · Twijfel" and no markings gives "geen".
            var active = string.Join(" · ", new[]
            {
                _decision.Markings.Hotspot ? "Hotspot" : null,
                _decision.Markings.LegalHold ? "Jur. blokkade" : null,
                _decision.Markings.Doubt ? "Twijfel" : null,
                _decision.Markings.Anonymize ? "Anonimiseren" : null,
                _decision.Markings.Publication ? "Woo-publicatie" : null
            }.Where(label => label is not null));
            return string.IsNullOrWhiteSpace(active) ? "geen" : active;
        }
    }

    /// <summary>
    /// Written to data-shortcuts and also checked by SelectionListShortcut, so shortcuts only work
    /// with a loaded, unsaved, idle document, no open dialog and an active claim. bool.ToString
    /// yields "True", hence the lowercasing.
    /// </summary>
    private string Shortcuts
        => (
            _document is not null &&
            !_saving &&
            !_busy &&
            !_saved &&
            _lookup is null &&
            !_help &&
            Session.Active is not null).ToString().ToLowerInvariant();

    /// <summary>
    /// Invariant culture keeps the decimal point in the CSS value; for example _zoom 1.25 gives
    /// "width:1000px". Whole-page fit takes the smaller of the available width and a width derived
    /// from the viewport height minus 190px, scaled by .707.
    /// </summary>
    private string PageStyle => _fit
        ? _fitWidth ? "width:calc(100% - 48px)" : "width:min(calc(100% - 48px),calc((100vh - 190px) * .707))"
        : $"width:{(800 * _zoom).ToString(CultureInfo.InvariantCulture)}px";

    /// <summary>
    /// Sequence numbers are fixed per call site; helper methods run inside their own regions, so
    /// each can start numbering from zero without clashing with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<link rel=\"stylesheet\" href=\"css/selectionListReview.css?v=polish-20261012\">");
        builder.OpenComponent<NavigationLock>(1);
        // External navigation (closing or reloading the tab) is only confirmed while there are
        // unsaved edits; internal navigation always passes through BeforeNavigation.
        builder.AddComponentParameter(2, "ConfirmExternalNavigation", _dirty && !_allowNavigation);
        builder.AddComponentParameter(3, "OnBeforeInternalNavigation", EventCallback.Factory.Create<LocationChangingContext>(this, BeforeNavigation));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "slv-review");
        builder.AddAttribute(6, "data-shortcuts", Shortcuts);
        // The JSInvokable methods receive a confirmation string and ignore calls whose value
        // doesn't parse to the current _confirmationId.
        builder.AddAttribute(7, "data-confirmation", _confirmationId);
        builder.AddAttribute(8, "data-viewer-key", _confirmationId);
        // _root is the element passed to every JS module call.
        builder.AddElementReferenceCapture(9, element => _root = element);

        builder.OpenRegion(10);
        RenderHeader(builder);
        builder.CloseRegion();

        // The page's own error takes precedence over the session error when both are set.
        if (_error is not null || Session.Error is not null)
        {
            builder.OpenComponent<EvviviaAlert>(11);
            builder.AddComponentParameter(12, "Status", EvviviaStatus.Error);
            builder.AddComponentParameter(13, "Title", "Beoordeling");
            builder.AddComponentParameter(14, "Text", _error ?? Session.Error);
            builder.CloseComponent();
        }

        // When this condition fails, the placeholder only appears without an error, so a failed
        // load shows the alert alone.
        if (_document is not null && Session.Active is not null && !_saved)
        {
            builder.OpenElement(15, "main");
            builder.AddAttribute(16, "class", "slv-workspace");
            builder.OpenRegion(17);
            RenderViewer(builder, _document);
            builder.CloseRegion();
            builder.OpenRegion(18);
            RenderAssessment(builder, _document);
            builder.CloseRegion();
            builder.CloseElement();
        }
        else if (_error is null && Session.Error is null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "slv-empty");
            builder.AddAttribute(21, "role", "status");
            builder.AddContent(22, _saved ? "De beoordeling is opgeslagen." : "Document laden…");
            builder.CloseElement();
        }

        builder.OpenRegion(23);
        RenderHelp(builder);
        builder.CloseRegion();

        // The lookup dialog exists in the tree only while a lookup is open; closing it means
        // setting _lookup to null.
        if (_lookup is not null)
        {
            builder.OpenRegion(24);
            RenderLookup(builder, _lookup);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The brand button runs Back, which may ask to discard edits before releasing the claim; the
    /// help button only opens the shortcut dialog.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "slv-header");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "slv-brand");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(6, "aria-label", "Terug naar folderoverzicht");
        builder.AddMarkupContent(7, "<img src=\"images/selection-list-logo.svg\" alt=\"BRATERIA\">");
        builder.CloseElement();
        builder.AddMarkupContent(8, "<span class=\"slv-header-divider\"></span>");
        builder.AddMarkupContent(9, "<strong>Selectielijstclassificatie</strong>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "slv-help");
        builder.AddAttribute(13, "aria-label", "Sneltoetsen tonen");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _help = true));
        builder.AddContent(15, "?");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The heading badges mirror _decision.Markings on every render. Below the toolbar, one page
    /// frame is rendered per available page, and each frame is in one of three states: loaded
    /// image, error with retry, or spinner. A page without an image or error shows the spinner
    /// whether or not a fetch has started; JS requests such pages through LoadViewerPage.
    /// </summary>
    private void RenderViewer(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "slv-viewer");
        builder.AddAttribute(2, "aria-label", "Document");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "slv-document-heading");
        builder.OpenComponent<SelectionListDocumentIcon>(5);
        builder.AddComponentParameter(6, "FileName", document.Metadata.FileName);
        builder.AddComponentParameter(7, "IsMail", document.Form.Document.OriginType is OriginTypes.Msg);
        builder.CloseComponent();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "slv-document-name");
        builder.OpenElement(10, "h1");
        builder.AddAttribute(11, "title", document.Metadata.Title);
        builder.AddContent(12, document.Metadata.Title);
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "slv-breadcrumb");
        builder.AddAttribute(15, "title", document.Metadata.Source + " / " + document.Metadata.FolderPath);
        builder.AddMarkupContent(16, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" aria-hidden=\"true\"><path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"></path></svg>");
        builder.OpenElement(17, "span");
        builder.AddContent(18, document.Metadata.Source);
        builder.AddContent(19, " › ");
        builder.AddContent(20, document.Metadata.FolderPath);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "slv-document-badges");
        var markings = _decision.Markings;
        if (markings.Hotspot)
        {
            builder.AddMarkupContent(23, "<span class=\"slv-badge\">Hotspot</span>");
        }
        if (markings.LegalHold)
        {
            builder.AddMarkupContent(24, "<span class=\"slv-badge\">Juridische blokkade</span>");
        }
        if (markings.Doubt)
        {
            builder.AddMarkupContent(25, "<span class=\"slv-badge\">Twijfel</span>");
        }
        if (markings.Anonymize)
        {
            builder.AddMarkupContent(26, "<span class=\"slv-badge\">Anonimiseren</span>");
        }
        if (markings.Publication)
        {
            builder.AddMarkupContent(27, "<span class=\"slv-badge\">Publicatie</span>");
        }
        builder.AddMarkupContent(28, "<span class=\"slv-status\">In beoordeling</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenRegion(29);
        RenderToolbar(builder, document);
        builder.CloseRegion();

        // Shown when only some pages were kept; navigation is limited to AvailablePages while
        // counters still use the full PageCount.
        if (document.HasLimitedPages)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "slv-page-availability");
            builder.AddAttribute(32, "role", "status");
            builder.AddContent(33, $"Alleen de bewaarde pagina’s zijn beschikbaar ({document.AvailablePages.Count} van {document.PageCount}). De PDF is niet bewaard.");
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "slv-image-area");
        builder.AddAttribute(36, "tabindex", "0");
        builder.AddAttribute(37, "aria-label", "Documentpagina’s; sleep om te verschuiven");
        foreach (var number in document.AvailablePages)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "slv-page");
            builder.AddAttribute(40, "data-page", number);
            // Mirrors the three sizing modes of PageStyle: "width", "page" or "zoom".
            builder.AddAttribute(41, "data-fit", _fit ? _fitWidth ? "width" : "page" : "zoom");
            builder.AddAttribute(42, "data-rotation", _rotation);
            builder.AddAttribute(43, "style", PageStyle);
            if (_images.TryGetValue(number, out var source))
            {
                builder.OpenElement(44, "img");
                builder.AddAttribute(45, "src", source);
                builder.AddAttribute(46, "alt", $"Pagina {number} van {document.PageCount}");
                builder.AddAttribute(47, "draggable", "false");
                // Fires when the browser can't display a source that the server did deliver;
                // PageDeliveryFailed turns the frame into the error state.
                builder.AddAttribute(48, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => PageDeliveryFailed(number)));
                builder.CloseElement();
            }
            else if (_pageErrors.TryGetValue(number, out var pageError))
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "slv-page-placeholder");
                builder.AddAttribute(51, "role", "alert");
                builder.AddContent(52, pageError);
                builder.OpenComponent<EvviviaButton>(53);
                builder.AddComponentParameter(54, "ButtonText", "Opnieuw proberen");
                builder.AddComponentParameter(55, "Variant", EvviviaVariant.Secondary);
                // RetryPage clears the error first, because LoadViewerPage skips pages that
                // already have one.
                builder.AddComponentParameter(56, "OnButtonClick", EventCallback.Factory.Create(this, () => RetryPage(number)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "slv-page-placeholder");
                builder.AddAttribute(59, "role", "status");
                builder.OpenComponent<EvviviaSpinner>(60);
                builder.AddComponentParameter(61, "Label", $"Pagina {number} laden…");
                builder.CloseComponent();
                builder.AddContent(62, $"Pagina {number} laden…");
                builder.CloseElement();
            }
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "slv-page-caption");
            builder.AddContent(65, $"{number} / {document.PageCount}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Navigation buttons are bounded by FirstPage and LastPage, the first and last available
    /// pages, not 1 and PageCount. The number input allows 1 to PageCount, but ShowPage rejects
    /// numbers missing from AvailablePages with an error, and a cleared input (null) is ignored.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slv-toolbar");
        builder.AddAttribute(2, "role", "toolbar");
        builder.AddAttribute(3, "aria-label", "Documentweergave");

        ToolbarButton(builder, 4, "Eerste pagina", false, _page <= FirstPage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPage(FirstPage)),
            "<path d=\"M12 17l-5-5 5-5M18 17l-5-5 5-5\"></path>");
        ToolbarButton(builder, 5, "Vorige pagina", true, _page <= FirstPage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjacentPage(-1)),
            "<path d=\"M15 18l-6-6 6-6\"></path>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "slv-page-counter");
        builder.OpenComponent<EvviviaNumberInput<int?>>(8);
        builder.AddComponentParameter(9, "Value", (int?)_page);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => value.HasValue ? ShowPage(value.Value) : Task.CompletedTask));
        builder.AddComponentParameter(11, "Min", (decimal?)1m);
        builder.AddComponentParameter(12, "Max", (decimal?)document.PageCount);
        builder.AddComponentParameter(13, "AriaLabel", "Paginanummer");
        builder.CloseComponent();
        builder.AddMarkupContent(14, "<span>/</span>");
        builder.OpenElement(15, "span");
        builder.AddContent(16, document.PageCount);
        builder.CloseElement();
        builder.CloseElement();

        ToolbarButton(builder, 17, "Volgende pagina", true, _page >= LastPage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AdjacentPage(1)),
            "<path d=\"M9 18l6-6-6-6\"></path>");
        ToolbarButton(builder, 18, "Laatste pagina", false, _page >= LastPage,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPage(LastPage)),
            "<path d=\"M6 17l5-5-5-5M12 17l5-5-5-5\"></path>");
        builder.AddMarkupContent(19, "<i></i>");
        ToolbarButton(builder, 20, "Inzoomen", false, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Zoom(1.25)),
            "<circle cx=\"10.5\" cy=\"10.5\" r=\"6\"></circle><path d=\"M15 15l5 5\"></path><path d=\"M8 10.5h5M10.5 8v5\"></path>");
        ToolbarButton(builder, 21, "Uitzoomen", false, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Zoom(.8)),
            "<circle cx=\"10.5\" cy=\"10.5\" r=\"6\"></circle><path d=\"M15 15l5 5\"></path><path d=\"M8 10.5h5\"></path>");
        builder.OpenElement(22, "span");
        // Shows "Breedte" or "Passend" in fit mode, otherwise the zoom as a percentage, for
        // example 1.5625 becomes "156%".
        builder.AddContent(23, _fit ? _fitWidth ? "Breedte" : "Passend" : (_zoom * 100).ToString("0") + "%");
        builder.CloseElement();
        // Both fit buttons leave _zoom untouched, so zooming again continues from the last zoom
        // value.
        ToolbarButton(builder, 24, "Hele pagina", true, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _fit = true;
                _fitWidth = false;
            }),
            "<path d=\"M4 9V4h5M15 4h5v5M20 15v5h-5M9 20H4v-5M4 4l5 5M20 4l-5 5M20 20l-5-5M4 20l5-5\"></path>");
        ToolbarButton(builder, 25, "Paginabreedte", false, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _fit = true;
                _fitWidth = true;
            }),
            "<path d=\"M3 12h18M7 8l-4 4 4 4M17 8l4 4-4 4\"></path>");
        builder.AddMarkupContent(26, "<i></i>");
        // Adding 270 modulo 360 turns a quarter to the left: 0 becomes 270, then 180. The right
        // turn adds 90: 270 becomes 0.
        ToolbarButton(builder, 27, "Linksom draaien", false, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _rotation = (_rotation + 270) % 360),
            "<path d=\"M4 4v5h5\"></path><path d=\"M4.5 9A8 8 0 1 1 6 16\"></path>");
        ToolbarButton(builder, 28, "Rechtsom draaien", false, false,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _rotation = (_rotation + 90) % 360),
            "<path d=\"M20 4v5h-5\"></path><path d=\"M19.5 9A8 8 0 1 0 18 16\"></path>");

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives each button its own sequence scope, so buttons share internal numbering.
    /// typed only controls whether type="button" is emitted. A false disabled value leaves the
    /// attribute out of the rendered button.
    /// </summary>
    private static void ToolbarButton(RenderTreeBuilder builder, int sequence, string title, bool typed, bool disabled, EventCallback<MouseEventArgs> onClick, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        if (typed)
        {
            builder.AddAttribute(1, "type", "button");
        }
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, "aria-label", title);
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddAttribute(5, "onclick", onClick);
        builder.AddMarkupContent(6, ToolbarIconStart + icon + "</svg>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// SelectionListChoices gets the shared _decision and the RunForm delegate, so its edits follow
    /// the same claim check and serialisation as this page's fields. Its captured reference lets
    /// shortcuts open and close the catalog tree and pick candidates. The fieldset's disabled
    /// attribute disables every native control inside while saving.
    /// </summary>
    private void RenderAssessment(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "slv-assessment");
        builder.AddAttribute(2, "aria-label", "Beoordeling");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "slv-assessment-scroll");
        builder.OpenComponent<SelectionListChoices>(5);
        builder.AddComponentParameter(6, "Document", document);
        builder.AddComponentParameter(7, "Decision", _decision);
        builder.AddComponentParameter(8, "Run", (Func<Action, Task>)RunForm);
        builder.AddComponentParameter(9, "Disabled", _saving);
        builder.AddComponentReferenceCapture(10, component => _choices = (SelectionListChoices)component);
        builder.CloseComponent();
        builder.OpenElement(11, "fieldset");
        builder.AddAttribute(12, "disabled", _saving);
        builder.AddAttribute(13, "class", "slv-form");
        builder.OpenRegion(14);
        RenderMetadata(builder, document);
        builder.CloseRegion();
        builder.OpenRegion(15);
        RenderMarkings(builder, document);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseElement();

        // Captured at render time, so a click on a button rendered for an earlier document or
        // lease carries the old token and Confirm ignores it.
        var renderedConfirmation = _confirmationId;
        builder.OpenElement(16, "footer");
        builder.AddAttribute(17, "class", "slv-footer");
        builder.OpenComponent<EvviviaButton>(18);
        builder.AddComponentParameter(19, "ButtonText", "Overslaan");
        builder.AddComponentParameter(20, "Variant", EvviviaVariant.Secondary);
        builder.AddComponentParameter(21, "Disabled", _saving);
        // Skipping passes skip as true, which bypasses the unsaved-changes prompt in Move.
        builder.AddComponentParameter(22, "OnButtonClick", EventCallback.Factory.Create(this, () => Move(true)));
        builder.CloseComponent();
        builder.OpenComponent<EvviviaButton>(23);
        builder.AddComponentParameter(24, "ButtonText", "Vastleggen en volgende");
        builder.AddComponentParameter(25, "IsLoading", _saving);
        builder.AddComponentParameter(26, "OnButtonClick", EventCallback.Factory.Create(this, () => Confirm(renderedConfirmation)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// step and title are written as raw markup, while detail is added as encoded text; the callers
    /// here pass literal step and title strings.
    /// </summary>
    private static void DisclosureHeading(RenderTreeBuilder builder, string step, string title, string detail)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "slv-disclosure-heading");
        builder.AddMarkupContent(2, $"<span class=\"slv-step\">{step}</span><span>{title}</span>");
        builder.OpenElement(3, "small");
        builder.AddContent(4, detail);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One SelectionListFormItems is rendered per template tab; all of them share the same form,
    /// RunForm and lookup callback. The summary calls RequiredSummary on each render, so the count
    /// follows the edits. A form-level error appears below the tabs, followed by a nested technical
    /// section.
    /// </summary>
    private void RenderMetadata(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        builder.OpenComponent<EvviviaDisclosure>(0);
        builder.AddComponentParameter(1, "Class", "slv-section slv-mdto");
        builder.AddComponentParameter(2, "Open", _mdtoOpen);
        builder.AddComponentParameter(3, "OpenChanged", EventCallback.Factory.Create<bool>(this, open => _mdtoOpen = open));
        builder.AddAttribute(4, "Summary", (RenderFragment)(summary => DisclosureHeading(summary, "3", "MDTO-metadata", RequiredSummary)));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var tab in document.Form.Settings.DocumentTemplate.Tabs)
            {
                content.OpenComponent<SelectionListFormItems>(0);
                content.AddComponentParameter(1, "Form", document.Form);
                content.AddComponentParameter(2, "Items", tab.Items);
                content.AddComponentParameter(3, "Widths", tab.ColWidths);
                content.AddComponentParameter(4, "Run", (Func<Action, Task>)RunForm);
                content.AddComponentParameter(5, "Lookup", EventCallback.Factory.Create<SelectionListLookup>(this, OpenLookup));
                content.CloseComponent();
            }
            if (document.Form.Error is not null)
            {
                content.OpenElement(6, "p");
                content.AddAttribute(7, "role", "alert");
                content.AddAttribute(8, "class", "slv-error");
                content.AddContent(9, document.Form.Error);
                content.CloseElement();
            }
            content.OpenComponent<EvviviaDisclosure>(10);
            content.AddComponentParameter(11, "Class", "slv-technical");
            content.AddComponentParameter(12, "Title", "Bestand (technisch)");
            content.AddAttribute(13, "ChildContent", (RenderFragment)(technical => RenderTechnical(technical, document)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Format shows the content type with the extension in brackets, falls back to the extension
    /// alone, and otherwise shows "Niet beschikbaar". Size uses decimal megabytes and Dutch
    /// separators: 2345678 bytes becomes "2,3 MB · 2.345.678 bytes".
    /// </summary>
    private static void RenderTechnical(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        var metadata = document.Metadata;
        var dutch = CultureInfo.GetCultureInfo("nl-NL");
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "slv-values");
        builder.AddMarkupContent(2, "<dt>Bestandsformaat</dt>");
        builder.OpenElement(3, "dd");
        if (!string.IsNullOrWhiteSpace(metadata.ContentType))
        {
            builder.AddContent(4, metadata.ContentType);
            if (!string.IsNullOrWhiteSpace(metadata.Extension))
            {
                builder.AddContent(5, $" ({metadata.Extension})");
            }
        }
        else
        {
            builder.AddContent(6, string.IsNullOrEmpty(metadata.Extension) ? "Niet beschikbaar" : metadata.Extension);
        }
        builder.CloseElement();
        builder.AddMarkupContent(7, "<dt>Omvang</dt>");
        builder.OpenElement(8, "dd");
        builder.AddContent(9, $"{((decimal)metadata.FileSize / 1000000m).ToString("N1", dutch)} MB · {metadata.FileSize.ToString("N0", dutch)} bytes");
        builder.CloseElement();
        builder.AddMarkupContent(10, "<dt>Checksum</dt>");
        builder.OpenElement(11, "dd");
        builder.AddContent(12, string.IsNullOrEmpty(metadata.Checksum) ? "Niet beschikbaar" : "SHA-256 " + metadata.Checksum);
        builder.CloseElement();
        builder.AddMarkupContent(13, "<dt>Identificatie</dt>");
        builder.OpenElement(14, "dd");
        builder.AddContent(15, $"{document.Claim.DocumentId} - bron {metadata.InventoryName}");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The fields are only built while the section is open; ToggleMark opens it, so a shortcut
    /// toggle also reveals what changed.
    /// </summary>
    private void RenderMarkings(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        builder.OpenComponent<EvviviaDisclosure>(0);
        builder.AddComponentParameter(1, "Class", "slv-section slv-markings");
        builder.AddComponentParameter(2, "Open", _markOpen);
        builder.AddComponentParameter(3, "OpenChanged", EventCallback.Factory.Create<bool>(this, open => _markOpen = open));
        builder.AddAttribute(4, "Summary", (RenderFragment)(summary => DisclosureHeading(summary, "4", "Aanmerken", MarkingSummary)));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            if (_markOpen)
            {
                RenderMarkingFields(content, document);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Row indices 0 to 4 match the switch in ToggleMark. Each row's extra fields appear only while
    /// its marking is on. Turning a marking off hides those fields, but any code or explanation
    /// entered stays in _decision.Markings.
    /// </summary>
    private void RenderMarkingFields(RenderTreeBuilder builder, Services.SelectionList.SelectionListDocument document)
    {
        var markings = _decision.Markings;

        MarkingRow(builder, 0, 0, markings.Hotspot, "Hotspot / uitzondering", "H");
        if (markings.Hotspot)
        {
            OutcomeField(builder, 1, "Soort hotspot", document.Profile.Hotspots, markings.HotspotCode,
                code => _decision.Markings.HotspotCode = code, "Kies een hotspot…");
            // The explanation becomes a required field only when the selected hotspot code belongs
            // to an outcome flagged RequiresExplanation.
            if (document.Profile.Hotspots.Any(o => o.Code == _decision.Markings.HotspotCode && o.RequiresExplanation))
            {
                builder.OpenComponent<EvviviaField>(2);
                builder.AddComponentParameter(3, "Label", "Toelichting");
                builder.AddComponentParameter(4, "Required", true);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<EvviviaTextInput>(0);
                    field.AddComponentParameter(1, "Multiline", true);
                    field.AddComponentParameter(2, "MaxLength", (int?)4000);
                    field.AddComponentParameter(3, "Value", _decision.Markings.HotspotExplanation);
                    // UpdateOn Change commits text when the input changes rather than on each
                    // keystroke, and each commit goes through RunForm and therefore through a
                    // claim check.
                    field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RunForm(() => _decision.Markings.HotspotExplanation = value)));
                    field.AddComponentParameter(5, "UpdateOn", EvviviaUpdateOn.Change);
                    field.AddComponentParameter(6, "Disabled", _saving);
                    field.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        MarkingRow(builder, 6, 1, markings.LegalHold, "Juridische blokkade", null);
        if (markings.LegalHold)
        {
            builder.OpenComponent<EvviviaField>(7);
            builder.AddComponentParameter(8, "Label", "Toelichting juridische blokkade");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<EvviviaTextInput>(0);
                field.AddComponentParameter(1, "MaxLength", (int?)4000);
                field.AddComponentParameter(2, "Placeholder", "bijv. beroep aanhangig");
                field.AddComponentParameter(3, "Value", _decision.Markings.LegalHoldExplanation);
                field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => RunForm(() => _decision.Markings.LegalHoldExplanation = value)));
                field.AddComponentParameter(5, "UpdateOn", EvviviaUpdateOn.Change);
                field.AddComponentParameter(6, "Disabled", _saving);
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        MarkingRow(builder, 10, 2, markings.Doubt, "Twijfel", "T");

        MarkingRow(builder, 11, 3, markings.Anonymize, "Anonimiseren", null);
        if (markings.Anonymize)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "slv-mark-note");
            // Without a configured anonymization step, the note says the marking is stored as an
            // output field.
            builder.AddContent(14, string.IsNullOrEmpty(document.Profile.AnonymizationProcessStepName)
                ? "Wordt bij vastleggen als uitvoerveld opgeslagen."
                : "Na vastleggen naar processtap: " + document.Profile.AnonymizationProcessStepName + ".");
            builder.CloseElement();
        }

        MarkingRow(builder, 15, 4, markings.Publication, "Publicatie (Woo)", "P");
        if (markings.Publication)
        {
            OutcomeField(builder, 16, "Woo-informatiecategorie", document.Profile.PublicationCategories, markings.PublicationCode,
                code => _decision.Markings.PublicationCode = code, "Kies een categorie…");
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "slv-mark-note");
            // The follow-up note names the publication step when one is configured and states that
            // anonymization takes precedence when both markings apply.
            builder.AddContent(19, string.IsNullOrEmpty(document.Profile.PublicationProcessStepName)
                ? "Wordt bij vastleggen als uitvoerveld opgeslagen."
                : "Vervolgstap: " + document.Profile.PublicationProcessStepName + ". Anonimiseren gaat voor wanneer beide routes van toepassing zijn.");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The checkbox's reported value is ignored; ToggleMark flips the current _decision value
    /// instead, so the row and the shortcut keys change state the same way. key only adds a visual
    /// hint.
    /// </summary>
    private void MarkingRow(RenderTreeBuilder builder, int sequence, int index, bool value, string label, string? key)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slv-mark-row");
        builder.OpenComponent<EvviviaCheckbox>(2);
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, _ => ToggleMark(index)));
        builder.AddComponentParameter(5, "Label", label);
        builder.AddComponentParameter(6, "Disabled", _saving);
        builder.CloseComponent();
        if (key is not null)
        {
            builder.AddMarkupContent(7, $"<kbd aria-hidden=\"true\">{key}</kbd>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Options come from each outcome's Code and Label; the selected code is written through assign
    /// inside RunForm, so the choice is refused without a valid claim.
    /// </summary>
    private void OutcomeField(RenderTreeBuilder builder, int sequence, string label, IEnumerable<SelectionListOtherOutcome> outcomes, string? value, Action<string> assign, string placeholder)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EvviviaField>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<EvviviaSelect<string>>(0);
            field.AddComponentParameter(1, "Options", PortalOptions.From(outcomes, item => item.Code, item => item.Label));
            field.AddComponentParameter(2, "Value", value);
            field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, selected => RunForm(() => assign(selected))));
            field.AddComponentParameter(4, "Placeholder", placeholder);
            field.AddComponentParameter(5, "Disabled", _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The dialog always stays in the tree; _help opens it, and both the close button and the
    /// dialog's own close flow set it back.
    /// </summary>
    private void RenderHelp(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EvviviaDialog>(0);
        builder.AddComponentParameter(1, "Title", "Sneltoetsen");
        builder.AddComponentParameter(2, "Open", _help);
        builder.AddComponentParameter(3, "OpenChanged", EventCallback.Factory.Create<bool>(this, open => _help = open));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(0, "<dl class=\"slv-values\"><dt>1 · 2 · 3</dt><dd>Classificatievoorstel kiezen</dd><dt>N</dt><dd>Zoeken in catalogus</dd><dt>H · T · P</dt><dd>Hotspot · twijfel · publicatie</dd><dt>Enter</dt><dd>Vastleggen en volgende</dd><dt>← · →</dt><dd>Vorig · volgend document</dd><dt>Esc</dt><dd>Venster sluiten</dd><dt>?</dt><dd>Deze hulp</dd></dl>");
            content.AddMarkupContent(1, "<p>Sneltoetsen zijn uitgeschakeld tijdens het invullen van velden.</p>");
        }));
        builder.AddAttribute(5, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<EvviviaButton>(0);
            actions.AddComponentParameter(1, "ButtonText", "Sluiten");
            actions.AddComponentParameter(2, "Variant", EvviviaVariant.Secondary);
            actions.AddComponentParameter(3, "OnButtonClick", EventCallback.Factory.Create(this, () => _help = false));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Open is fixed at true because this dialog is only rendered while _lookup is set; any close
    /// sets _lookup to null. Searches must contain an entry for every column name, since it is
    /// indexed directly.
    /// </summary>
    private void RenderLookup(RenderTreeBuilder builder, SelectionListLookup lookup)
    {
        builder.OpenComponent<EvviviaWorkspaceDialog>(0);
        builder.AddComponentParameter(1, "Open", true);
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, open =>
        {
            if (!open)
            {
                _lookup = null;
            }
        }));
        builder.AddComponentParameter(3, "Title", lookup.Button.DialogTitle);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            foreach (var column in lookup.Columns)
            {
                content.OpenComponent<EvviviaField>(0);
                content.AddComponentParameter(1, "Label", column.DisplayName);
                content.AddAttribute(2, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<EvviviaTextInput>(0);
                    field.AddComponentParameter(1, "UpdateOn", EvviviaUpdateOn.Change);
                    field.AddComponentParameter(2, "Value", lookup.Searches[column.Name]);
                    field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _lookup!.Searches[column.Name] = value));
                    field.CloseComponent();
                }));
                content.CloseComponent();
            }

            content.OpenComponent<EvviviaButton>(3);
            content.AddComponentParameter(4, "ButtonText", "Zoeken");
            // Searching goes through RunForm, so it needs a valid claim and counts as an edit that
            // sets _dirty.
            content.AddComponentParameter(5, "OnButtonClick", EventCallback.Factory.Create(this, () => RunForm(() => _lookup!.Search())));
            content.AddComponentParameter(6, "Variant", EvviviaVariant.Primary);
            content.CloseComponent();
            content.OpenComponent<EvviviaButton>(7);
            content.AddComponentParameter(8, "ButtonText", "Sluiten");
            content.AddComponentParameter(9, "OnButtonClick", EventCallback.Factory.Create(this, () => _lookup = null));
            content.AddComponentParameter(10, "Variant", EvviviaVariant.Secondary);
            content.CloseComponent();
            content.AddMarkupContent(11, "<p>Maximaal 100 resultaten; verfijn de zoekwaarden indien nodig.</p>");

            content.OpenComponent<EvviviaTable>(12);
            content.AddComponentParameter(13, "Caption", "Zoekresultaten");
            content.AddComponentParameter(14, "HasActionColumn", true);
            content.AddAttribute(15, "ChildContent", (RenderFragment)(table =>
            {
                table.OpenElement(0, "thead");
                table.OpenElement(1, "tr");
                foreach (var column in lookup.Columns)
                {
                    table.OpenElement(2, "th");
                    table.AddContent(3, column.DisplayName);
                    table.CloseElement();
                }
                table.AddMarkupContent(4, "<th>Kiezen</th>");
                table.CloseElement();
                table.CloseElement();
                table.OpenElement(5, "tbody");
                for (var i = 0; i < lookup.Rows.Count; i++)
                {
                    // Copy of the loop counter; without it every Kiezen callback would capture i
                    // after the loop and pass Rows.Count.
                    var index = i;
                    var row = lookup.Rows[i];
                    table.OpenElement(6, "tr");
                    foreach (var column in lookup.Columns)
                    {
                        table.OpenElement(7, "td");
                        // A row without a value for the column shows an empty cell.
                        table.AddContent(8, row.GetValueOrDefault(column.Name));
                        table.CloseElement();
                    }
                    table.OpenElement(9, "td");
                    table.OpenComponent<EvviviaButton>(10);
                    table.AddComponentParameter(11, "ButtonText", "Kiezen");
                    table.AddComponentParameter(12, "OnButtonClick", EventCallback.Factory.Create(this, () => ChooseLookup(index)));
                    table.AddComponentParameter(13, "Variant", EvviviaVariant.Primary);
                    table.CloseComponent();
                    table.CloseElement();
                    table.CloseElement();
                }
                table.CloseElement();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lost renews the token and clears the document when the session loses its lease; DisposeAsync
    /// removes the subscription.
    /// </summary>
    protected override void OnInitialized()
        => Session.LeaseLost += Lost;

    /// <summary>
    /// Blazor calls this on every parameter set, so the triple comparison prevents reloading the
    /// same document on each parent render.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_loaded == (InventoryId, FolderId, DocumentId))
        {
            return;
        }

        _loaded = (InventoryId, FolderId, DocumentId);
        _document = null;
        _images.Clear();
        _pageErrors.Clear();
        _loadingPages.Clear();
        _lookup = null;
        _error = null;
        // Everything tied to the previous document is reset before the first await, so nothing
        // from it is rendered once loading starts.
        _saved = _saving = _busy = false;
        _decision = new SelectionListDecision();
        _confirmationId = Guid.NewGuid();
        _page = 1;
        _dirty = _allowNavigation = false;
        _rotation = 0;
        _zoom = 1;
        _fit = true;
        // If a newer parameter set or a lease loss renews the token during the await, this load
        // stops here and leaves the newer state alone.
        var expected = _confirmationId;
        _user = (await AuthenticationState).User;
        if (expected != _confirmationId || _lifetime.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // The route must name the document the session has claimed; a direct URL to an
            // unclaimed document raises an error whose message appears in the alert.
            var claim = Session.Active ?? throw new InvalidOperationException("Open dit document vanuit de folderwerkbak om het te claimen.");
            if (claim.InventoryId != InventoryId || claim.FolderId != FolderId || claim.DocumentId != DocumentId)
            {
                throw new InvalidOperationException("Open dit document vanuit de folderwerkbak om het te claimen.");
            }
            var document = await Documents.LoadAsync(_user, claim, _lifetime.Token);
            if (expected != _confirmationId || _lifetime.IsCancellationRequested)
            {
                return;
            }
            _document = document;
            // Preselects the first candidate. The subclass is filled when the process has exactly
            // one subprocess, and the valuation rule when evaluation yields exactly one rule.
            // Single throws if the candidate's class key isn't in the catalog, which ends up in
            // _error.
            var first = _document.Candidates.FirstOrDefault();
            if (first is not null)
            {
                _decision.ClassKey = first.ClassKey;
                _decision.SubclassKey = first.SubclassKey;
                var process = _document.Catalog.Processes.Single(p => p.ProcessKey == first.ClassKey);
                if (string.IsNullOrEmpty(_decision.SubclassKey) && process.Subprocesses.Count == 1)
                {
                    _decision.SubclassKey = process.Subprocesses[0].SubprocessKey;
                }
                var evaluation = SelectionListDecisionRules.Evaluate(_document.Catalog, _decision);
                if (evaluation.Error is null && evaluation.Rules.Count == 1)
                {
                    _decision.ValuationRuleId = evaluation.Rules[0].RuleId;
                }
            }
            // An empty AvailablePages list throws here, and the message lands in _error.
            await ShowPage(_document.AvailablePages[0]);
        }
        catch (Exception exception)
        {
            // Errors from a superseded load are dropped so they don't overwrite the current
            // document's state.
            if (expected == _confirmationId)
            {
                _error = exception.Message;
            }
        }
    }

    /// <summary>
    /// Waits on the shared semaphore and returns silently if the component is disposed first.
    /// Inside, edits are refused after a save, during a save, without a document or for a stale
    /// token. RequireAsync confirms the claim is still held before the action runs; if it throws,
    /// the action is skipped and its message is shown. Only a completed action sets _dirty and
    /// clears _error.
    /// </summary>
    private async Task RunForm(Action action)
    {
        var expected = _confirmationId;
        try
        {
            await _interaction.WaitAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            if (_saved || _saving || _document is null || expected != _confirmationId)
            {
                return;
            }
            await Documents.RequireAsync(_user, _document.Claim, _lifetime.Token);
            if (expected != _confirmationId || _lifetime.IsCancellationRequested)
            {
                return;
            }
            action();
            _dirty = true;
            _error = null;
        }
        catch (Exception exception)
        {
            if (expected == _confirmationId)
            {
                _error = exception.Message;
            }
        }
        finally
        {
            // Reached only after a successful wait, so each release matches one acquisition.
            _interaction.Release();
        }
    }

    /// <summary>
    /// The module import and attach run once; syncViewer runs after every render so the JS viewer
    /// follows new page frames and sizing attributes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _shortcuts = await JS.InvokeAsync<IJSObjectReference>("import", "./js/selectionListValidation.js?v=claim-files-1");
            _reference = DotNetObjectReference.Create(this);
            await _shortcuts.InvokeVoidAsync("attach", _root, _reference);
        }
        if (_shortcuts is not null)
        {
            await _shortcuts.InvokeVoidAsync("syncViewer", _root);
        }
    }

    /// <summary>
    /// Called by the JS module. Escape is accepted even while shortcuts are off, so an open dialog
    /// can still be closed; every other key requires Shortcuts to be "true". A confirmation token
    /// that doesn't match the current _confirmationId discards the call.
    /// </summary>
    [JSInvokable]
    public Task SelectionListShortcut(string key, string confirmation)
    {
        if (Shortcuts != "true" && key != "Escape" ||
            !Guid.TryParse(confirmation, out var id) ||
            id != _confirmationId)
        {
            return Task.CompletedTask;
        }
        // InvokeAsync runs the handling on the component's dispatcher, so state changes and the
        // final StateHasChanged happen where rendering expects them.
        return InvokeAsync(async () =>
        {
            if (key == "Escape")
            {
                _help = false;
                _lookup = null;
                _choices?.CloseTree();
            }
            else if (key == "?")
            {
                _help = true;
            }
            else if (key == "n" && _choices is not null)
            {
                await _choices.ToggleTree();
            }
            else if (key == "h")
            {
                await ToggleMark(0);
            }
            else if (key == "t")
            {
                await ToggleMark(2);
            }
            else if (key == "p")
            {
                await ToggleMark(4);
            }
            else if (key == "ArrowLeft")
            {
                // Arrow keys pass skip as false, so unsaved edits trigger the confirm dialog in
                // Move before leaving.
                await Move(false, previous: true);
            }
            else if (key == "ArrowRight")
            {
                await Move(false);
            }
            else if (key == "Enter")
            {
                await Confirm(id);
            }
            else if (int.TryParse(key, out var number) && _choices is not null)
            {
                await _choices.PickCandidate(number - 1);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// expected comes either from the footer button's render-time capture or from a shortcut, and
    /// must still equal the current token.
    /// </summary>
    private async Task Confirm(Guid expected)
    {
        try
        {
            await _interaction.WaitAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            if (_saved || _saving || _busy || _document is null || expected != _confirmationId)
            {
                return;
            }
            // Keeps the document and decision as they are now, so a reset during the awaits below
            // can't change what is saved.
            var document = _document;
            var decision = _decision;
            _saving = true;
            _error = null;
            // Renders once so the loading state shows before the save awaits.
            StateHasChanged();
            await Session.ConfirmAsync(async claim =>
            {
                // Session supplies its current claim; if its token differs from the one this
                // document was loaded with, the save is refused.
                if (claim.Token != document.Claim.Token)
                {
                    throw new InvalidOperationException("De documentclaim is gewijzigd.");
                }
                await Confirmation.ConfirmAsync(_user, document, decision, expected, _lifetime.Token);
            }, _lifetime.Token);
            // If the lease was lost during the save, the page stays as Lost left it.
            if (expected != _confirmationId || _lifetime.IsCancellationRequested)
            {
                return;
            }
            _saved = true;
            _dirty = false;
            // Lets the navigation below pass BeforeNavigation without a prompt or a claim release;
            // the claim is handled by NextAsync.
            _allowNavigation = true;
            _images.Clear();
            // Claims the next document in the same inventory and folder. Navigating to the same
            // route template updates the parameters, and the new triple triggers a full reload.
            var attempt = await Session.NextAsync(_user, InventoryId, FolderId, _lifetime.Token);
            if (attempt.Claim is { } claim)
            {
                Navigation.NavigateTo($"selectionlists/{InventoryId}/{claim.FolderId}/{claim.DocumentId}");
            }
            else
            {
                Session.Message = attempt.OthersProcessing
                    ? "De beoordeling is opgeslagen. Andere documenten in deze folder zijn in validatie."
                    : "De beoordeling is opgeslagen. Alle beschikbare documenten in deze folder zijn verwerkt.";
                Navigation.NavigateTo("selectionlists");
            }
        }
        catch (Exception exception)
        {
            if (expected == _confirmationId)
            {
                // Once _saved is set, an error can only come from claiming or opening the next
                // document, so the message says the decision is stored.
                _error = _saved
                    ? "De beoordeling is opgeslagen, maar het volgende document kon niet worden geopend. " + exception.Message
                    : exception.Message;
            }
        }
        finally
        {
            // Only the current generation clears _saving; a new document has already reset it.
            if (expected == _confirmationId)
            {
                _saving = false;
            }
            _interaction.Release();
        }
    }

    /// <summary>
    /// Rejects pages that weren't kept and leaves _page unchanged. Otherwise it starts the page
    /// load and then asks the JS viewer to scroll to it.
    /// </summary>
    private async Task ShowPage(int page)
    {
        if (_document is null)
        {
            return;
        }
        if (!_document.AvailablePages.Contains(page))
        {
            _error = "Deze pagina is niet bewaard. Kies een pagina binnen het beschikbare paginabereik.";
            return;
        }
        _page = page;
        await LoadViewerPage(page, _confirmationId.ToString());
        if (_shortcuts is not null)
        {
            await _shortcuts.InvokeVoidAsync("goToPage", _root, page);
        }
    }

    [JSInvokable]
    public async Task LoadViewerPage(int page, string confirmation)
    {
        // Every condition must pass. _loadingPages.Add both checks and registers the page, so a
        // second request for a page already in flight returns here.
        if (!Guid.TryParse(confirmation, out var expected) ||
            expected != _confirmationId ||
            _document is null ||
            _saved ||
            !_document.AvailablePages.Contains(page) ||
            _images.ContainsKey(page) ||
            _pageErrors.ContainsKey(page) ||
            !_loadingPages.Add(page))
        {
            return;
        }
        // Keeps the document reference so the fetch uses the claim it started with.
        var document = _document;
        try
        {
            var source = await Documents.PageAsync(_user, document.Claim, page, _lifetime.Token);
            if (expected == _confirmationId && !_lifetime.IsCancellationRequested)
            {
                _images[page] = source;
                // Results can arrive after an await off the dispatcher, so the re-render goes
                // through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (expected == _confirmationId)
            {
                _pageErrors[page] = exception.Message;
                await InvokeAsync(StateHasChanged);
            }
        }
        finally
        {
            // A reset clears _loadingPages, so a stale call must not remove an entry that a newer
            // load added for the same page number.
            if (expected == _confirmationId)
            {
                _loadingPages.Remove(page);
            }
        }
    }

    /// <summary>
    /// Dropping the image source and recording an error lets RetryPage fetch the page again.
    /// </summary>
    private void PageDeliveryFailed(int page)
    {
        _images.Remove(page);
        _pageErrors[page] = "De pagina kon niet worden geladen. Probeer opnieuw; uw wijzigingen blijven behouden.";
    }

    /// <summary>
    /// Clearing the error first is needed because LoadViewerPage skips pages listed in _pageErrors.
    /// </summary>
    private Task RetryPage(int page)
    {
        _pageErrors.Remove(page);
        return LoadViewerPage(page, _confirmationId.ToString());
    }

    /// <summary>
    /// 1 is only the fallback when no document is loaded.
    /// </summary>
    private int FirstPage => _document?.AvailablePages[0] ?? 1;
    private int LastPage => _document?.AvailablePages[^1] ?? 1;

    /// <summary>
    /// Picks the nearest available page in the given direction and falls back to the boundary. With
    /// available pages 1, 2, 5, 9 and _page 5, previous gives 2 and next gives 9; from 9, next
    /// falls back to LastPage 9.
    /// </summary>
    private Task AdjacentPage(int direction)
    {
        var pages = _document!.AvailablePages;
        var target = direction < 0
            ? pages.LastOrDefault(p => p < _page, FirstPage)
            : pages.FirstOrDefault(p => p > _page, LastPage);
        return ShowPage(target);
    }

    /// <summary>
    /// The JS viewer reports the page currently in view; this only updates the counter, while
    /// fetching is requested separately through LoadViewerPage.
    /// </summary>
    [JSInvokable]
    public Task ViewerPageChanged(int page, string confirmation)
        => InvokeAsync(() =>
        {
            if (confirmation == _confirmationId.ToString() && _document?.AvailablePages.Contains(page) == true)
            {
                _page = page;
                StateHasChanged();
            }
        });

    private Task PageChanged(ChangeEventArgs args)
        => int.TryParse(args.Value?.ToString(), out var page) ? ShowPage(page) : Task.CompletedTask;

    /// <summary>
    /// Leaves fit mode and clamps between 25% and 400%. Starting from 3.5, zooming in gives 4.375,
    /// which is clamped to 4.
    /// </summary>
    private void Zoom(double factor)
    {
        _fit = false;
        _zoom = Math.Clamp(_zoom * factor, .25, 4);
    }

    private void OpenLookup(SelectionListLookup lookup) => _lookup = lookup;

    /// <summary>
    /// The dialog closes only when the selection leaves no error; a refused claim keeps the dialog
    /// open with its message.
    /// </summary>
    private async Task ChooseLookup(int index)
    {
        await RunForm(() => _lookup!.Select(index));
        if (_error is null)
        {
            _lookup = null;
        }
    }

    /// <summary>
    /// Runs through RunForm, so toggling a marking needs a valid claim and marks the page dirty.
    /// Indices match the rows in RenderMarkingFields: 0 hotspot, 1 legal hold, 2 doubt, 3
    /// anonymize, 4 publication.
    /// </summary>
    private Task ToggleMark(int index)
        => RunForm(() =>
        {
            _markOpen = true;
            var markings = _decision.Markings;
            switch (index)
            {
                case 0: markings.Hotspot = !markings.Hotspot; break;
                case 1: markings.LegalHold = !markings.LegalHold; break;
                case 2: markings.Doubt = !markings.Doubt; break;
                case 3: markings.Anonymize = !markings.Anonymize; break;
                case 4: markings.Publication = !markings.Publication; break;
            }
        });

    /// <summary>
    /// The browser confirm dialog only appears when there are unsaved edits.
    /// </summary>
    private async Task<bool> CanLeave()
        => !_dirty || await JS.InvokeAsync<bool>("confirm", "De wijzigingen zijn nog niet vastgelegd. Wil je ze verwerpen en doorgaan?");

    /// <summary>
    /// Runs for internal navigation only. Navigation is blocked while saving or when the user keeps
    /// the edits. Otherwise the claim is released before leaving. The two exception types listed
    /// are ignored so the navigation continues; any other exception propagates.
    /// </summary>
    private async Task BeforeNavigation(LocationChangingContext context)
    {
        if (_allowNavigation)
        {
            return;
        }
        if (_saving || await CanLeave() == false)
        {
            context.PreventNavigation();
            return;
        }
        try
        {
            await Session.ReleaseAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
        }
        _dirty = false;
    }

    /// <summary>
    /// Follows the same prompt-and-release order as BeforeNavigation, then sets _allowNavigation so
    /// that handler doesn't prompt or release a second time. It also resets the session's skipped
    /// documents before returning to the overview.
    /// </summary>
    private async Task Back()
    {
        if (_saving || await CanLeave() == false)
        {
            return;
        }
        try
        {
            await Session.ReleaseAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
        }
        _dirty = false;
        _allowNavigation = true;
        Session.ResetSkipped();
        Navigation.NavigateTo("selectionlists");
    }

    /// <summary>
    /// A skip passes no prompt because the edits are discarded by design; Previous and Next via the
    /// arrow keys prompt first. Both the first checks and the ones after the semaphore wait are
    /// needed, because another operation can finish in between.
    /// </summary>
    private async Task Move(bool skip, bool previous = false)
    {
        if (_saving || _document is null || (!skip && await CanLeave() == false))
        {
            return;
        }
        var expected = _confirmationId;
        await _interaction.WaitAsync(_lifetime.Token);
        try
        {
            if (expected != _confirmationId || _saving || _document is null)
            {
                return;
            }
            _saving = true;
            var attempt = await Session.MoveAsync(skip, previous, _lifetime.Token);
            _dirty = false;
            _allowNavigation = true;
            // Forces a reload even when MoveAsync returns the document already shown, because the
            // triple would otherwise match _loaded.
            _loaded = null;
            if (attempt.Claim is { } claim)
            {
                Navigation.NavigateTo($"selectionlists/{InventoryId}/{claim.FolderId}/{claim.DocumentId}");
            }
            else
            {
                Session.Message = "Geen andere beschikbare documenten. Overgeslagen documenten blijven klaar voor validatie.";
                Navigation.NavigateTo("selectionlists");
            }
        }
        catch (Exception exception)
        {
            _error = exception.Message;
        }
        finally
        {
            // Cleared unconditionally; when navigation succeeded, the reload resets it again
            // anyway.
            _saving = false;
            _interaction.Release();
        }
    }

    /// <summary>
    /// The session raises this event outside the render flow, so the update runs through
    /// InvokeAsync. The new token invalidates pending loads, saves, rendered buttons and JS
    /// callbacks, and clearing _document hides the workspace and makes RunForm and Confirm refuse
    /// work.
    /// </summary>
    private void Lost()
        => InvokeAsync(() =>
        {
            _confirmationId = Guid.NewGuid();
            _document = null;
            _images.Clear();
            _lookup = null;
            StateHasChanged();
        });

    /// <summary>
    /// Cancelling first stops service calls and semaphore waits that are still pending before the
    /// JS handle and token source are released. JSDisconnectedException is ignored because the
    /// browser connection may already be gone when the component is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Session.LeaseLost -= Lost;
        _lifetime.Cancel();
        if (_shortcuts is not null)
        {
            try
            {
                await _shortcuts.InvokeVoidAsync("detach", _root);
                await _shortcuts.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
        _reference?.Dispose();
        _lifetime.Dispose();
    }
}
