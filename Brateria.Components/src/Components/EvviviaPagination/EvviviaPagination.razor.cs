using System.Globalization;

using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaPagination;

/// <summary>
/// Page navigation for a result set.
/// </summary>
/// <remarks>
/// The consumer owns the data and reacts to <see cref="PageChanged"/>, so the component stays a
/// pure navigation control. Direct page jumps use a combobox, for example to go straight to page 12
/// of 40; it only appears when there are more pages than the pager can show as buttons. The page
/// size select lets the consumer offer a per-page choice.
/// </remarks>
public partial class EvviviaPagination
{
    /// <summary>
    /// Compared by reference, so the size options are rebuilt only when a different list instance
    /// is passed. Changing the same list in place keeps the old options.
    /// </summary>
    private IReadOnlyList<int>? _optionsBuiltForPageSizes;

    /// <summary>
    /// Raised when the consumer should show a different page.
    /// </summary>
    [Parameter] public EventCallback<int> PageChanged { get; set; }

    /// <summary>
    /// The current page, 1-based.
    /// </summary>
    [Parameter] public int Page { get; set; } = 1;

    /// <summary>
    /// The total number of pages.
    /// </summary>
    [Parameter, EditorRequired] public int PageCount { get; set; }

    /// <summary>
    /// The total number of items, so the control can show which slice of the set is on screen.
    /// </summary>
    [Parameter] public int? TotalItems { get; set; }

    /// <summary>
    /// How many numbered buttons sit either side of the current page.
    /// </summary>
    [Parameter] public int NeighbourCount { get; set; } = 2;

    /// <summary>
    /// The current page size, for the page size select.
    /// </summary>
    /// <remarks>
    /// When <see cref="PageSizeOptions"/> is set, the pager shows a select the user can change.
    /// The consumer owns the number of rows actually fetched and reacts to
    /// <see cref="PageSizeChanged"/>.
    /// </remarks>
    [Parameter] public int? PageSize { get; set; }

    /// <summary>
    /// The page sizes the user may choose from.
    /// </summary>
    [Parameter] public IReadOnlyList<int>? PageSizeOptions { get; set; }

    /// <summary>
    /// Raised when the user picks another page size.
    /// </summary>
    [Parameter] public EventCallback<int> PageSizeChanged { get; set; }

    /// <summary>
    /// Label for the navigation landmark.
    /// </summary>
    [Parameter] public string AriaLabel { get; set; } = "Paginering";

    /// <summary>
    /// Accessible label of the previous page button.
    /// </summary>
    [Parameter] public string PreviousLabel { get; set; } = "Vorige pagina";

    /// <summary>
    /// Accessible label of the next page button.
    /// </summary>
    [Parameter] public string NextLabel { get; set; } = "Volgende pagina";

    /// <summary>
    /// Label of the page buttons and the jump field, as in "Pagina 12".
    /// </summary>
    [Parameter] public string PageLabel { get; set; } = "Pagina";

    /// <summary>
    /// The word between current page and page count.
    /// </summary>
    [Parameter] public string OfLabel { get; set; } = "van";

    /// <summary>
    /// Label of the jump-to-page select.
    /// </summary>
    [Parameter] public string JumpLabel { get; set; } = "Ga naar pagina";

    /// <summary>
    /// Text shown by the jump-to-page select when nothing matches.
    /// </summary>
    [Parameter] public string NoSuchPageText { get; set; } = "Geen pagina met dat nummer";

    /// <summary>
    /// Label of the page size select.
    /// </summary>
    [Parameter] public string PageSizeLabel { get; set; } = "Per pagina";

    /// <summary>
    /// Additional CSS classes appended to the root element.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    private IReadOnlyList<EvviviaOption<int>> PageOptions { get; set; } = [];

    private IReadOnlyList<EvviviaOption<int>> PageSizeOptionList { get; set; } = [];

    /// <summary>
    /// -1 makes the first parameter pass build the page options. Any count below 1 yields the empty
    /// list the property already starts with.
    /// </summary>
    private int _optionsBuiltForPageCount = -1;

    /// <summary>
    /// The upper bound is at least 1, so Math.Clamp never sees min &gt; max when PageCount is 0 or
    /// negative. With 0 pages the current page reads as 1.
    /// </summary>
    private int CurrentPage => Math.Clamp(Page, 1, Math.Max(PageCount, 1));

    // The select only clutters an already short pager, so it appears just when it
    // adds something over the neighbour buttons.
    private bool ShowsJump => PageCount > Neighbours.Count;

    private bool ShowsPageSize => PageSizeOptions is { Count: > 0 };

    /// <summary>
    /// Falls back to the first offered size, or 0 when no sizes are offered. Only the select uses
    /// this value; the summary does not.
    /// </summary>
    private int EffectivePageSize => PageSize ?? (PageSizeOptions is { Count: > 0 } options ? options[0] : 0);

    // Only rendered when the page size is known, so the summary never guesses.
    private string? Summary
    {
        get
        {
            // Only an explicit PageSize counts here, not the select's fallback. Without an item
            // total or a positive size there is no summary.
            if (TotalItems is null || PageSize is not { } pageSize || pageSize <= 0)
            {
                return null;
            }

            int total = TotalItems.Value;
            // A negative total also prints "0 van 0".
            if (total <= 0)
            {
                return "0 van 0";
            }

            // Page 3 at 25 per page with 60 items gives first 51, last min(75, 60) = 60, so "51–60
            // van 60".
            int first = ((CurrentPage - 1) * pageSize) + 1;
            int last = Math.Min(CurrentPage * pageSize, total);

            return $"{first}–{last} van {total}";
        }
    }

    // The window of pages shown as buttons: the current page with its neighbours,
    // clipped to the real page count.
    private IReadOnlyList<int> Neighbours
    {
        get
        {
            // Without this guard a negative count would give Enumerable.Range a negative length,
            // and it would throw.
            if (PageCount < 1)
            {
                return [];
            }

            // A negative spread counts as 0. The window is clipped, not shifted, so edge pages
            // show fewer buttons: page 1 of 10 with 2 neighbours gives 1–3, page 5 gives 3–7.
            int spread = Math.Max(0, NeighbourCount);
            int first = Math.Max(1, CurrentPage - spread);
            int last = Math.Min(PageCount, CurrentPage + spread);

            return Enumerable.Range(first, last - first + 1).ToList();
        }
    }

    private string CssClass =>
        string.Join(" ", new[] { "evvivia-pagination", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// The option lists are cached against their inputs, so renders with unchanged parameters reuse
    /// them; 40 pages build 40 options once.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_optionsBuiltForPageCount != PageCount)
        {
            _optionsBuiltForPageCount = PageCount;
            PageOptions = PageCount < 1
                ? []
                : [.. Enumerable.Range(1, PageCount).Select(ToOption)];
        }

        if (_optionsBuiltForPageSizes != PageSizeOptions)
        {
            _optionsBuiltForPageSizes = PageSizeOptions;
            PageSizeOptionList = PageSizeOptions is null
                ? []
                : [.. PageSizeOptions.Select(ToOption)];
        }
    }

    private static EvviviaOption<int> ToOption(int value) =>
        new(value, value.ToString(CultureInfo.CurrentCulture));

    private Task GoToPreviousAsync() => GoToAsync(CurrentPage - 1);

    private Task GoToNextAsync() => GoToAsync(CurrentPage + 1);

    private async Task GoToAsync(int page)
    {
        // Out-of-range requests snap to the nearest valid page. Landing on the current page raises
        // nothing, which covers the current page's own button.
        int target = Math.Clamp(page, 1, Math.Max(PageCount, 1));
        if (target == CurrentPage)
        {
            return;
        }

        // Set locally so the pager moves at once; the consumer's next Page value overrides it.
        Page = target;
        await PageChanged.InvokeAsync(target);
    }

    private async Task ChangePageSizeAsync(int size)
    {
        // While PageSize is null, picking the first offered size matches the fallback and raises
        // no event.
        if (size == EffectivePageSize)
        {
            return;
        }

        PageSize = size;
        await PageSizeChanged.InvokeAsync(size);
    }
}
