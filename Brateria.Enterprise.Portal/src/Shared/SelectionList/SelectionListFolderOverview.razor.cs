/*
 * Renders a paged folder browser for selection-list validation and lets the user start validating
 * a folder together with its subfolders. The browse position, filters, search text, page number
 * and a one-time message are kept in the injected SelectionListSession, so they are still there
 * when the user leaves the page and comes back. The component itself holds only the last loaded
 * result, the inventory and collection lists, and some busy flags. Every filter change, breadcrumb
 * click, pager click and search change writes to the session and then calls Read, which cancels
 * any earlier read so that only the newest result is shown. Start claims a document through the
 * session and navigates to it, Refresh asks for a recount subject to a cooldown, and Dispose
 * cancels all work tied to the component's lifetime.
 */
using Brateria.Enterprise.Portal.Services.SelectionList;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaAlert;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaSpinner;
using Brateria.Components.Styles;

namespace Brateria.Enterprise.Portal.Shared.SelectionList;

/// <summary>
/// Requires an authenticated user, and every service call also receives the user from the cascaded
/// authentication state.
/// </summary>
[Authorize]
public class SelectionListFolderOverview : ComponentBase, IDisposable
{
    /// <summary>
    /// PageCount and the row range shown in the pager are both derived from this value, but the
    /// pager's literal "25 per pagina" text repeats the number and does not follow it if it
    /// changes.
    /// </summary>
    private const int PageSize = 25;
    /// <summary>
    /// Added as an empty attribute to every element built in code so that scoped styles match. The
    /// same token is also written by hand inside every literal markup string, so both must be
    /// changed together.
    /// </summary>
    private const string Scope = "b-grj82qpbaf";

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private SelectionListSession Session { get; set; } = default!;
    [Inject] private SelectionListOverviewService Overview { get; set; } = default!;
    [Inject] private SelectionListAccessService Access { get; set; } = default!;

    /// <summary>
    /// Awaited afresh in each handler to get the current user. The null-forgiving operator assumes
    /// that an authentication state is cascaded from above.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Inventories that the user's roles allow. When this list is empty, the stats, panel and
    /// update footer are not rendered at all.
    /// </summary>
    private IReadOnlyList<SelectionListInventoryChoice> _inventories = [];
    /// <summary>
    /// Options for the collection dropdown. The list is replaced after each successful read and
    /// cleared when the inventory changes, so options from another inventory are never offered.
    /// </summary>
    private IReadOnlyList<FolderOverviewCollection> _collections = [];
    /// <summary>
    /// Result of the latest completed read. It is set to null while a read runs, which hides the
    /// table and pager and makes the stats show dashes.
    /// </summary>
    private FolderBrowseResult? _data;
    private string? _error;
    /// <summary>
    /// Informational text, taken once from Session.Message on initialisation or set by Refresh and
    /// Start.
    /// </summary>
    private string? _message;
    /// <summary>
    /// _loaded separates "no inventories" from "not loaded yet". _claiming disables navigation
    /// while a document is being claimed. _cooling keeps Refresh disabled until the cooldown timer
    /// ends.
    /// </summary>
    private bool _loading, _loaded, _claiming, _cooling;
    /// <summary>
    /// Cancelled in Dispose. The read and search sources are linked to it, and the other awaits use
    /// its token, so leaving the page cancels pending reads, debounces, claims and cooldown timers.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Source of the read in flight. It is used to cancel that read when a newer one starts, and in
    /// Read's finally block to tell whether this read is still the current one.
    /// </summary>
    private CancellationTokenSource? _read;
    /// <summary>
    /// Source of the pending search debounce. Folder, collection and inventory changes cancel it so
    /// that a late debounce does not start another read.
    /// </summary>
    private CancellationTokenSource? _search;

    /// <summary>
    /// Example: a Total of 51 gives ceil(51 / 25) = 3 pages. A Total of 0, or no data at all, still
    /// gives 1, so the pager always has a page and its next button is disabled.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling((_data?.Total ?? 0) / (double)PageSize));

    /// <summary>
    /// The render tree is written by hand, so each sequence number must stay fixed to its source
    /// position for the diff to match frames. Regions reset the numbering, which lets each helper
    /// start again at 0 without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "sl-overview");
        builder.AddAttribute(2, Scope);

        builder.OpenRegion(3);
        RenderHeading(builder);
        builder.CloseRegion();

        // The error and info alerts can both appear at once. _error is cleared at the start of
        // each read and each claim.
        if (_error != null)
        {
            builder.OpenComponent<EvviviaAlert>(4);
            builder.AddComponentParameter(5, "Status", EvviviaStatus.Error);
            builder.AddComponentParameter(6, "Title", "Bronnen laden");
            builder.AddComponentParameter(7, "Text", _error);
            builder.CloseComponent();
        }

        if (_message != null)
        {
            builder.OpenComponent<EvviviaAlert>(8);
            builder.AddComponentParameter(9, "Status", EvviviaStatus.Info);
            builder.AddComponentParameter(10, "Title", "Werkvoorraad");
            builder.AddComponentParameter(11, "Text", _message);
            builder.CloseComponent();
        }

        // Guarded by _loaded so the empty notice does not flash before the inventory list arrives,
        // and stays hidden when loading that list failed.
        if (_loaded && _inventories.Count == 0)
            builder.AddMarkupContent(12, "<p role=\"status\" b-grj82qpbaf>Er zijn geen inventories beschikbaar voor jouw rollen.</p>");

        // Everything below needs a selected inventory, and OnInitializedAsync only sets a
        // non-empty inventory id when this list has entries.
        if (_inventories.Count > 0)
        {
            builder.OpenRegion(13);
            RenderStats(builder);
            builder.CloseRegion();

            builder.OpenRegion(14);
            RenderPanel(builder);
            builder.CloseRegion();

            builder.OpenRegion(15);
            RenderUpdated(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderHeading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sl-heading");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, "<div b-grj82qpbaf><h1 b-grj82qpbaf>Bronnen</h1><p b-grj82qpbaf>Open een map om verder te navigeren. Valideer een map inclusief alle submappen.</p></div>");
        builder.OpenComponent<EvviviaButton>(4);
        // During the cooldown the button shows a waiting text. It is also disabled while loading
        // or claiming, and when there is no inventory.
        builder.AddComponentParameter(5, "ButtonText", _cooling ? "Even wachten…" : "Vernieuwen");
        builder.AddComponentParameter(6, "Variant", EvviviaVariant.Primary);
        builder.AddComponentParameter(7, "Disabled", _loading || _claiming || _cooling || _inventories.Count == 0);
        builder.AddComponentParameter(8, "OnButtonClick", EventCallback.Factory.Create(this, Refresh));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Totals cover the current folder and its subfolders. While _data is null, each value reaches
    /// Number as null and shows as a dash.
    /// </summary>
    private void RenderStats(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sl-stats");
        builder.AddAttribute(2, "aria-label", "Documenten in deze map en submappen");
        builder.AddAttribute(3, Scope);

        builder.OpenRegion(4);
        RenderStat(builder, "sl-ready", _data?.Totals.Ready, "Klaar voor validatie");
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderStat(builder, "sl-processing", _data?.Totals.Processing, "In validatie");
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderStat(builder, "sl-completed", _data?.Totals.Completed, "Gevalideerd");
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// dot picks the colour class, using the same class names as the segments of each row's
    /// progress bar.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, string dot, long? value, string label)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, Scope);
        builder.AddMarkupContent(2, $"<span class=\"sl-dot {dot}\" b-grj82qpbaf></span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, Scope);
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, Scope);
        builder.AddContent(7, Number(value));
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, Scope);
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sl-panel");
        // aria-busy needs lowercase "true" or "false", but bool.ToString returns "True" or
        // "False", hence the ToLowerInvariant call.
        builder.AddAttribute(2, "aria-busy", _loading.ToString().ToLowerInvariant());
        builder.AddAttribute(3, Scope);

        builder.OpenRegion(4);
        RenderFilters(builder);
        builder.CloseRegion();

        builder.AddMarkupContent(5, "<p class=\"sl-search-help\" id=\"sl-search-help\" b-grj82qpbaf>Bij 1–2 tekens zoeken we op het begin van de mapnaam; vanaf 3 tekens ook midden in de naam.</p>");

        builder.OpenRegion(6);
        RenderLocation(builder);
        builder.CloseRegion();

        // While loading, only the spinner is shown. When the last result has Initialized set to
        // false, a note asks the user to refresh later, but the table below is still drawn.
        if (_loading)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sl-status");
            builder.AddAttribute(9, Scope);
            builder.OpenComponent<EvviviaSpinner>(10);
            builder.AddComponentParameter(11, "Label", "Mappen laden");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_data is { Initialized: false })
        {
            builder.AddMarkupContent(12, "<p class=\"sl-status\" role=\"status\" b-grj82qpbaf>De maptellingen worden opgebouwd. Klik later op Vernieuwen om de bijgewerkte tellingen te laden.</p>");
        }

        if (!_loading && _data != null)
        {
            builder.OpenRegion(13);
            RenderTable(builder, _data);
            builder.CloseRegion();

            // When counts are not initialised, the empty-result notice is suppressed because the
            // build note above already explains the missing rows. Otherwise the wording depends on
            // whether a search is active.
            if (_data.Items.Count == 0 && _data.Initialized)
            {
                builder.OpenElement(14, "p");
                builder.AddAttribute(15, "class", "sl-status");
                builder.AddAttribute(16, "role", "status");
                builder.AddAttribute(17, Scope);
                builder.AddContent(18, string.IsNullOrWhiteSpace(Session.Search)
                    ? "Geen submappen met validatiedocumenten gevonden."
                    : "Geen mappen gevonden voor deze zoekopdracht.");
                builder.CloseElement();
            }

            builder.OpenRegion(19);
            RenderPager(builder, _data);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sl-filters");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "sl-search");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, "<span class=\"sr-only\" b-grj82qpbaf>Zoek een map</span>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "search");
        builder.AddAttribute(9, "maxlength", "256");
        // The placeholder reflects the search scope: all sources at the root, the current folder
        // once one is open.
        builder.AddAttribute(10, "placeholder", Session.BrowseFolderId is null ? "Zoek in alle bronnen" : "Zoek binnen deze map");
        builder.AddAttribute(11, "value", Session.Search);
        // oninput fires on every keystroke, and SearchChanged debounces it. The value is rebound
        // from Session.Search on each render, so the typed text must be stored there straight
        // away.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.AddAttribute(13, "disabled", _claiming);
        builder.AddAttribute(14, "aria-describedby", "sl-search-help");
        builder.AddAttribute(15, Scope);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, "Collectie");
        builder.OpenElement(19, "select");
        // With a null CollectionId the value attribute is omitted, so the first option, "Alle
        // collecties", appears selected.
        builder.AddAttribute(20, "value", (object?)Session.CollectionId);
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CollectionChanged));
        builder.AddAttribute(22, "disabled", _claiming);
        builder.AddAttribute(23, Scope);
        builder.OpenElement(24, "option");
        // This option carries a value attribute with no number in it, so long.TryParse in
        // CollectionChanged fails and CollectionId becomes null.
        builder.AddAttribute(25, "value");
        builder.AddAttribute(26, Scope);
        builder.AddContent(27, "Alle collecties");
        builder.CloseElement();
        foreach (var collection in _collections)
        {
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value", (object)collection.Id);
            builder.AddAttribute(30, Scope);
            builder.AddContent(31, collection.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, Scope);
        builder.AddContent(34, "Inventory");
        builder.OpenElement(35, "select");
        // Unlike the collection filter there is no "all" option here; a concrete inventory id is
        // always required for reading.
        builder.AddAttribute(36, "value", (object)Session.InventoryId);
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, InventoryChanged));
        builder.AddAttribute(38, "disabled", _claiming);
        builder.AddAttribute(39, Scope);
        foreach (var inventory in _inventories)
        {
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", (object)inventory.Id);
            builder.AddAttribute(42, Scope);
            builder.AddContent(43, inventory.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderLocation(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "sl-location");
        builder.AddAttribute(2, "aria-label", "Locatie");
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "sl-up");
        // Going up is only possible inside a folder, because at the root BrowseFolderId is null.
        builder.AddAttribute(6, "disabled", _loading || _claiming || Session.BrowseFolderId is null);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Up));
        builder.AddAttribute(8, "aria-label", "Eén niveau omhoog");
        builder.AddAttribute(9, Scope);
        builder.AddMarkupContent(10, "←");
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "sl-crumbs");
        builder.AddAttribute(13, Scope);
        builder.OpenElement(14, "button");
        // The root crumb calls Open(null), which returns to all sources and clears the search.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null)));
        builder.AddAttribute(16, "disabled", _claiming);
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, "Alle bronnen");
        builder.CloseElement();
        if (_data != null)
        {
            foreach (var crumb in _data.Breadcrumbs)
            {
                builder.AddMarkupContent(19, "<span aria-hidden=\"true\" b-grj82qpbaf>›</span>");
                // The crumb for the current folder is rendered as plain text marked with
                // aria-current. Every other crumb becomes a button that opens that folder.
                if (crumb.Id == Session.BrowseFolderId)
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "aria-current", "location");
                    builder.AddAttribute(22, Scope);
                    builder.AddContent(23, crumb.Name);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(24, "button");
                    // Each lambda captures its own crumb, because a foreach variable is fresh on
                    // every iteration.
                    builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(crumb.Id)));
                    builder.AddAttribute(26, "disabled", _claiming);
                    builder.AddAttribute(27, Scope);
                    builder.AddContent(28, crumb.Name);
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();

        // The pattern copies the current id into a local, so the click handler starts the claim on
        // the folder that was shown at render time. At the root there is no such button, and
        // validation can only start from a table row.
        if (Session.BrowseFolderId is { } current)
        {
            builder.OpenComponent<EvviviaButton>(29);
            builder.AddComponentParameter(30, "ButtonText", "Deze map valideren");
            builder.AddComponentParameter(31, "Variant", EvviviaVariant.Primary);
            builder.AddComponentParameter(32, "OnButtonClick", EventCallback.Factory.Create(this, () => Start(current)));
            builder.AddComponentParameter(33, "Disabled", _claiming || _loading);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder, FolderBrowseResult data)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sl-table-scroll");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, Scope);
        builder.AddMarkupContent(5, "<caption class=\"sr-only\" b-grj82qpbaf>Mappen voor selectielijstvalidatie, inclusief submappen</caption>");
        builder.AddMarkupContent(6, "<thead b-grj82qpbaf><tr b-grj82qpbaf><th scope=\"col\" b-grj82qpbaf>Map</th><th scope=\"col\" b-grj82qpbaf>Collectie</th><th scope=\"col\" b-grj82qpbaf>Voortgang</th><th scope=\"col\" b-grj82qpbaf>Actie</th></tr></thead>");
        builder.OpenElement(7, "tbody");
        builder.AddAttribute(8, Scope);
        foreach (var row in data.Items)
        {
            builder.OpenElement(9, "tr");
            // Keying rows by folder id lets the diff match rows by identity when the page content
            // shifts, rather than rewriting them by position.
            builder.SetKey(row.Id);
            builder.AddAttribute(10, Scope);

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, Scope);
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sl-folder-cell");
            builder.AddAttribute(15, Scope);
            builder.AddMarkupContent(16, "<svg class=\"sl-folder-icon\" aria-hidden=\"true\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" b-grj82qpbaf><path d=\"M3 7V5a1 1 0 0 1 1-1h5l2 3h9a1 1 0 0 1 1 1v11a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V7Z\" b-grj82qpbaf></path></svg>");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, Scope);
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "sl-folder-name");
            builder.AddAttribute(21, "title", row.Path);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(row.Id)));
            builder.AddAttribute(23, "disabled", _claiming);
            builder.AddAttribute(24, Scope);
            builder.AddContent(25, row.Name);
            builder.AddContent(26, " ");
            builder.AddMarkupContent(27, "<span aria-hidden=\"true\" b-grj82qpbaf>›</span>");
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "sl-folder-info");
            builder.AddAttribute(30, "title", row.Path);
            builder.AddAttribute(31, Scope);
            // Without a search, the second line shows subfolder and document counts. With a search
            // active, it shows the full path so that a match can be located.
            builder.AddContent(32, string.IsNullOrWhiteSpace(Session.Search)
                ? $"{row.Children:N0} submappen · {row.Total:N0} documenten"
                : row.Path);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "td");
            builder.AddAttribute(34, Scope);
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "sl-collection");
            builder.AddAttribute(37, Scope);
            builder.AddContent(38, row.Collection);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "td");
            builder.AddAttribute(40, Scope);
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "sl-progress");
            builder.AddAttribute(43, "role", "img");
            builder.AddAttribute(44, "aria-label", $"{row.Completed:N0} van {row.Total:N0} gevalideerd");
            builder.AddAttribute(45, Scope);
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "sl-completed");
            // Example: 30 completed out of 120 gives "width:25%". The three segments fill the
            // whole bar only when Ready, Processing and Completed add up to Total.
            builder.AddAttribute(48, "style", Width(row.Completed, row.Total));
            builder.AddAttribute(49, Scope);
            builder.CloseElement();
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "sl-processing");
            builder.AddAttribute(52, "style", Width(row.Processing, row.Total));
            builder.AddAttribute(53, Scope);
            builder.CloseElement();
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "sl-ready");
            builder.AddAttribute(56, "style", Width(row.Ready, row.Total));
            builder.AddAttribute(57, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "sl-progress-labels");
            builder.AddAttribute(60, Scope);
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, Scope);
            builder.AddContent(63, row.Ready.ToString("N0"));
            builder.AddContent(64, " klaar");
            builder.CloseElement();
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, Scope);
            builder.AddContent(67, row.Processing.ToString("N0"));
            builder.AddContent(68, " in validatie");
            builder.CloseElement();
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, Scope);
            builder.AddContent(71, row.Completed.ToString("N0"));
            builder.AddContent(72, " gevalideerd");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(73, "td");
            builder.AddAttribute(74, Scope);
            builder.OpenComponent<EvviviaButton>(75);
            builder.AddComponentParameter(76, "ButtonText", "Valideren");
            builder.AddComponentParameter(77, "Variant", EvviviaVariant.Secondary);
            builder.AddComponentParameter(78, "Size", Size.Small);
            // Each row's button captures that row's id and claims from that folder and its
            // subfolders, using the collection filter currently set.
            builder.AddComponentParameter(79, "OnButtonClick", EventCallback.Factory.Create(this, () => Start(row.Id)));
            builder.AddComponentParameter(80, "Disabled", _claiming);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder builder, FolderBrowseResult data)
    {
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "sl-pager");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, Scope);
        // Shows the rows on this page. Page 3 with a Total of 51 shows 51–51, and a Total of 0
        // shows 0–0.
        builder.AddContent(5, data.Total == 0 ? 0 : (data.Page - 1) * PageSize + 1);
        builder.AddMarkupContent(6, "–");
        builder.AddContent(7, Math.Min(data.Page * PageSize, data.Total));
        builder.AddContent(8, " van ");
        builder.AddContent(9, data.Total.ToString("N0"));
        builder.AddContent(10, " ");
        builder.AddMarkupContent(11, "<span class=\"sl-page-size\" b-grj82qpbaf>25 per pagina</span>");
        builder.CloseElement();

        builder.OpenElement(12, "nav");
        builder.AddAttribute(13, "aria-label", "Paginering");
        builder.AddAttribute(14, Scope);

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "disabled", data.Page <= 1 || _claiming);
        // Reads _data when clicked rather than when rendered. The button is disabled on page 1, so
        // the page asked for never drops below 1.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(_data!.Page - 1)));
        builder.AddAttribute(18, "aria-label", "Vorige pagina");
        builder.AddAttribute(19, Scope);
        builder.AddMarkupContent(20, "‹");
        builder.CloseElement();

        foreach (var page in PageNumbers())
        {
            // PageNumbers yields 0 as a gap marker, and each gap is rendered as an ellipsis rather
            // than a button.
            if (page == 0)
            {
                builder.AddMarkupContent(21, "<span b-grj82qpbaf>…</span>");
                continue;
            }

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", page == data.Page ? "sl-current-page" : null);
            builder.AddAttribute(24, "aria-current", page == data.Page ? "page" : null);
            // The page value is captured per iteration, so each button asks for its own page.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(page)));
            builder.AddAttribute(26, "disabled", _claiming);
            builder.AddAttribute(27, Scope);
            builder.AddContent(28, page);
            builder.CloseElement();
        }

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "disabled", data.Page >= PageCount || _claiming);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(_data!.Page + 1)));
        builder.AddAttribute(32, "aria-label", "Volgende pagina");
        builder.AddAttribute(33, Scope);
        builder.AddMarkupContent(34, "›");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUpdated(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "sl-updated");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, Scope);
        if (_data?.CalculatedAt is { } calculated)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, Scope);
            builder.AddContent(6, "Tellingen bijgewerkt t/m ");
            // CalculatedAt is treated as UTC whatever its Kind, and shown in the local time zone
            // of the process running this component.
            builder.AddContent(7, DateTime.SpecifyKind(calculated, DateTimeKind.Utc).ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss"));
            builder.AddContent(8, ". ");
            builder.CloseElement();
        }
        // Updating is shown on its own, so this note can appear even when CalculatedAt is missing.
        if (_data?.Updating ?? false)
            builder.AddMarkupContent(9, "<span b-grj82qpbaf>Nieuwe wijzigingen worden nog verwerkt. </span>");
        builder.AddMarkupContent(10, "Het overzicht ververst alleen na een actie. Bij valideren wordt de actuele werkvoorraad gebruikt.");
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Session.ResetSkipped();
        // Session.Message is a one-shot hand-over: it is copied and then cleared, so it appears on
        // this visit only.
        _message = Session.Message;
        Session.Message = null;
        try
        {
            _inventories = await Access.ListAsync((await AuthenticationStateTask!).User, _lifetime.Token);
            // When the stored inventory is not among the allowed ones, the first allowed one is
            // used instead, and the folder, collection and search belonging to the old inventory
            // are reset. An empty list leaves Guid.Empty, and nothing is read.
            if (!_inventories.Any(x => x.Id == Session.InventoryId))
            {
                Session.InventoryId = _inventories.FirstOrDefault()?.Id ?? Guid.Empty;
                Session.BrowseFolderId = null;
                Session.CollectionId = null;
                Session.Search = "";
            }

            _loaded = true;
            // Read catches its own failures, so only errors from the inventory listing reach the
            // general catch below.
            if (Session.InventoryId != Guid.Empty) await Read();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            _error = "De beschikbare inventories konden niet worden geladen.";
        }
    }

    private async Task Read()
    {
        // Cancelling the previous read means its late result is dropped. Linking to _lifetime also
        // cancels this read when the component is disposed.
        _read?.Cancel();
        var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _read = pending;
        _loading = true;
        _error = null;
        // Clearing _data hides the table and pager and resets the stats while the read runs.
        _data = null;
        try
        {
            var result = await Overview.ReadAsync(
                (await AuthenticationStateTask!).User,
                new(Session.InventoryId, Session.BrowseFolderId, Session.CollectionId, Session.Search, Session.OverviewPage),
                pending.Token);
            // The service may return even though a newer read or disposal has cancelled this one,
            // and a stale result must not overwrite the current state.
            if (pending.IsCancellationRequested) return;
            _data = result;
            _collections = result.Collections;
            // Stores the page that the result reports, so later reads ask for that page rather
            // than the one originally requested.
            Session.OverviewPage = result.Page;
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            if (!pending.IsCancellationRequested) _error = "Je hebt geen toegang meer tot deze map of inventory.";
        }
        catch (Exception)
        {
            if (!pending.IsCancellationRequested) _error = "De mappen konden niet worden geladen. Probeer opnieuw.";
        }
        finally
        {
            // Only the current read clears the loading flag. An older read that finishes after a
            // newer one started must neither end the spinner nor drop the newer source.
            if (ReferenceEquals(_read, pending))
            {
                _loading = false;
                _read = null;
            }
            pending.Dispose();
        }
    }

    private async Task Open(long? folder)
    {
        // Cancelling a pending debounce stops it from starting a later read that would cancel the
        // one started here.
        _search?.Cancel();
        Session.BrowseFolderId = folder;
        Session.Search = "";
        await Read();
    }

    private Task Up()
        => Open(_data?.Breadcrumbs.Where(x => x.Id != Session.BrowseFolderId).LastOrDefault()?.Id);

    private async Task ChangePage(int page)
    {
        // Only the page changes here; the folder, collection and search stay as they are.
        Session.OverviewPage = page;
        await Read();
    }

    private async Task InventoryChanged(ChangeEventArgs args)
    {
        _search?.Cancel();
        // Awaited before InventoryId is overwritten, so the session still refers to the old
        // inventory while it releases.
        await Session.ReleaseAsync(_lifetime.Token);
        Session.InventoryId = Guid.Parse(args.Value!.ToString()!);
        Session.CollectionId = null;
        Session.BrowseFolderId = null;
        Session.Search = "";
        // Clearing the old collections ensures the dropdown shows no options from the previous
        // inventory until the new read returns its own.
        _collections = [];
        await Read();
    }

    private async Task CollectionChanged(ChangeEventArgs args)
    {
        _search?.Cancel();
        // An empty or non-numeric value, such as the one from the "Alle collecties" option,
        // becomes null.
        Session.CollectionId = long.TryParse(args.Value?.ToString(), out var id) ? id : null;
        await Read();
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // Each keystroke cancels the previous debounce and the read in flight, so only the last
        // text typed is searched, 300 ms after typing stops.
        _search?.Cancel();
        _read?.Cancel();
        var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _search = pending;
        // Stored before the delay so that re-renders keep showing the typed text in the input.
        Session.Search = args.Value?.ToString() ?? "";
        try
        {
            await Task.Delay(300, pending.Token);
            await Read();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Same ownership check as in Read: only the current debounce clears _search, and every
            // pending source is disposed.
            if (ReferenceEquals(_search, pending)) _search = null;
            pending.Dispose();
        }
    }

    private async Task Refresh()
    {
        // Ignores clicks during the cooldown or a read, in case the disabled state has not yet
        // reached the browser.
        if (_cooling || _loading) return;
        _cooling = true;
        try
        {
            // A positive remaining time means the refresh was refused and tells how long to wait.
            // Zero or less means it was accepted.
            var remaining = await Overview.TryRefreshAsync((await AuthenticationStateTask!).User, Session.InventoryId, _lifetime.Token);
            // Cooldown is not awaited, so this handler goes on while the timer runs. Example: a
            // remaining time of 12 s keeps the button disabled for 12 s and shows the wait message
            // without reading; an accepted refresh cools for 20 s and reads straight away.
            Cooldown(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromSeconds(20));
            if (remaining > TimeSpan.Zero)
            {
                _message = "Wacht even voordat je opnieuw vernieuwt (minimaal 20 seconden).";
                return;
            }
            _message = null;
            await Read();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Only on failure is the cooldown dropped at once, so the user can retry immediately.
            _cooling = false;
            _error = "Vernieuwen is niet gelukt. Probeer opnieuw.";
        }
    }

    private async Task Cooldown(TimeSpan duration)
    {
        try
        {
            // When the timer ends, the continuation runs outside any event handler. It therefore
            // switches to the renderer's context through InvokeAsync and re-renders explicitly, or
            // the button would stay disabled.
            await Task.Delay(duration, _lifetime.Token);
            await InvokeAsync(() =>
            {
                _cooling = false;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task Start(long folder)
    {
        // Blocks a second claim while one is running; the buttons are disabled as well.
        if (_claiming) return;
        _claiming = true;
        _error = null;
        _message = null;
        try
        {
            var attempt = await Session.StartAsync(
                (await AuthenticationStateTask!).User,
                new(Session.InventoryId, folder, Session.CollectionId),
                _lifetime.Token);
            if (attempt.Claim is { } claim)
            {
                // The route is built from the ids in the returned claim, and navigation stays on
                // the client side without a full page load.
                Navigation.NavigateTo($"selectionlists/{claim.InventoryId}/{claim.FolderId}/{claim.DocumentId}", false);
                return;
            }
            // No claim means there is no free document in this folder tree within the chosen
            // collection.
            _message = "Er zijn op dit moment geen vrije documenten in deze map en submappen binnen de gekozen collectie.";
        }
        catch (UnauthorizedAccessException)
        {
            _error = "Je hebt geen toegang meer tot deze map.";
        }
        catch (Exception)
        {
            _error = "Er kon geen document worden geopend. Vernieuw het overzicht en probeer opnieuw.";
        }
        finally
        {
            // Cleared on every outcome, so the buttons enable again after an error or an empty
            // result.
            _claiming = false;
        }
    }

    private IEnumerable<int> PageNumbers()
    {
        var previous = 0;
        foreach (var page in new[] { 1, 2, (_data?.Page ?? 1) - 1, _data?.Page ?? 1, (_data?.Page ?? 1) + 1, PageCount - 1, PageCount }
            .Where(x => x > 0 && x <= PageCount).Distinct().Order())
        {
            if (previous > 0 && page - previous > 1) yield return 0;
            yield return page;
            previous = page;
        }
    }

    /// <summary>
    /// Formats with thousands separators, and shows an em dash while no totals are loaded.
    /// </summary>
    private static string Number(long? value) => value?.ToString("N0") ?? "—";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign in CSS. For example, 1 of 3 gives
    /// "width:33.333%", and a total of 0 gives "width:0%" instead of dividing by zero.
    /// </summary>
    private static string Width(long value, long total) =>
        $"width:{(total == 0 ? 0 : value * 100d / total).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Cancels the lifetime first, which also reaches the linked read and search sources. Those
    /// sources are disposed by their own finally blocks.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        _read?.Cancel();
        _search?.Cancel();
        _lifetime.Dispose();
    }
}
