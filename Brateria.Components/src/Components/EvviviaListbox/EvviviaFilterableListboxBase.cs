using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaListbox;

/// <summary>
/// The part of a listbox host shared by every host that filters its options
/// from a text input.
/// </summary>
/// <remarks>
/// <para>
/// Sits between <see cref="EvviviaListboxHostBase{TValue}"/> and the hosts that
/// filter their options and offer a clear action.
/// </para>
/// <para>
/// The filter work lives here rather than being repeated in each host.
/// </para>
/// </remarks>
public abstract class EvviviaFilterableListboxBase<TValue> : EvviviaListboxHostBase<TValue>
{
    private string _query = string.Empty;
    /// <summary>
    /// Set only by HandleInputAsync and cleared by ResetQuery. Text placed by prefill therefore
    /// never filters.
    /// </summary>
    private bool _queryIsUserInput;

    [Parameter]
    public EvviviaListboxFilter Filter { get; set; }

    [Parameter]
    public bool Clearable { get; set; } = true;

    /// <summary>Hint text while nothing has been typed yet.</summary>
    [Parameter]
    public string PromptText { get; set; } = "Typ om te zoeken";

    /// <summary>Raised with the current filter text. The host binds this to load options.</summary>
    [Parameter]
    public EventCallback<string> QueryChanged { get; set; }

    /// <summary>What has been typed, unfiltered.</summary>
    protected string RawQuery => _query;

    /// <summary>
    /// Whether the typed text is a genuine user entry. Prefilling with the
    /// current value is not. Checked by the filter in
    /// <see cref="EvviviaListboxHostBase{TValue}.VisibleOptions"/>, and exposed so a
    /// host does not have to repeat the rule.
    /// </summary>
    protected bool QueryIsUserInput => _queryIsUserInput;

    /// <summary>What the filter actually compares against; empty when it should not be.</summary>
    protected virtual string QueryText => _query;

    /// <summary>
    /// Checks all options, not only the visible ones, so the clear button stays available when the
    /// selected option is filtered out.
    /// </summary>
    protected bool HasSelection => Options.Any(IsSelected);

    /// <summary>
    /// For example, an enabled, clearable listbox with no selection and typed text "a" shows the
    /// clear button; disabling it hides the button.
    /// </summary>
    protected bool ShowClear => Clearable && !IsDisabled && (HasSelection || QueryText.Length > 0);

    /// <summary>
    /// Prompt while nothing has been typed and no filter applies, the default
    /// text otherwise.
    /// </summary>
    protected string ResolvedEmptyText =>
        Filter == EvviviaListboxFilter.None && QueryText.Length == 0 ? PromptText : EmptyText;

    /// <summary>
    /// A filtered listbox does not type-ahead: letters belong to the search text.
    /// </summary>
    protected override bool UsesTypeAhead => false;

    /// <summary>
    /// A filterable listbox leaves Space to its search input.
    /// </summary>
    protected override bool SpaceSelects => false;

    protected override IReadOnlyList<EvviviaOption<TValue>> VisibleOptions
    {
        get
        {
            // Only real user input filters. Filtering on a prefilled current
            // value would leave exactly one visible option.
            if (Filter == EvviviaListboxFilter.None || !_queryIsUserInput || _query.Length == 0)
                return Options;

            // Case-insensitive in the current culture. For example, "ams" matches "Amsterdam"
            // under StartsWith, and "dam" matches it only under Contains.
            var comparison = StringComparison.CurrentCultureIgnoreCase;

            // Any filter other than StartsWith, apart from None handled above, compares with
            // Contains.
            return Filter == EvviviaListboxFilter.StartsWith
                ? Options.Where(o => o.Label.StartsWith(_query, comparison)).ToList()
                : Options.Where(o => o.Label.Contains(_query, comparison)).ToList();
        }
    }

    protected async Task HandleInputAsync(ChangeEventArgs args)
    {
        // A null value becomes empty, which shows every option again.
        _query = args.Value?.ToString() ?? string.Empty;
        _queryIsUserInput = true;

        // The first keystroke opens the list. While it is already open, the changed list resets
        // the active option to the first enabled one.
        if (!IsOpen) await OpenAsync();
        else SetActiveIndex(FirstEnabledIndex());

        // Raised after opening, so the host loads options for a list that is already shown.
        await QueryChanged.InvokeAsync(_query);
    }

    /// <summary>Clear button: drops the selection and the filter together.</summary>
    protected async Task ClearAsync()
    {
        // The host receives an empty query, so it can reload the unfiltered options.
        ResetQuery();
        await ClearSelectionAsync();
        await QueryChanged.InvokeAsync(string.Empty);
    }

    protected void ResetQuery()
    {
        _query = string.Empty;
        // The query no longer counts as user input, so a later prefill does not filter.
        _queryIsUserInput = false;
    }

    /// <summary>What the clear button does to the selection, in the host's own shape.</summary>
    protected abstract Task ClearSelectionAsync();
}
