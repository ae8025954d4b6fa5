using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Interop;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaListbox;

/// <summary>
/// Shared engine for listbox-shaped selection controls: a focusable combobox or
/// button that opens an anchored, non modal panel of options. It holds the open
/// state, the roving <c>aria-activedescendant</c> focus, type ahead matching,
/// the per instance ID block, and the anchoring lifecycle.
///
/// It deliberately does not render. Every pattern specific element (the toggle,
/// its role and aria wiring, how the chosen value is written back, and what the
/// rendered label shows) is left to the derived host. State the engine cannot
/// describe about an option's value goes through <see cref="IsSelected"/> and
/// <see cref="ChooseAsync"/>.
/// </summary>
/// <typeparam name="TValue">The type of the option value.</typeparam>
public abstract class EvviviaListboxHostBase<TValue> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Holds the keystrokes typed so far; Append returns the whole prefix that TypeAheadAsync
    /// matches against option labels. It is one per instance, so two pickers never share a prefix.
    /// </summary>
    private readonly EvviviaTypeAhead _typeAhead = new();

    /// <summary>
    /// This is created on the first open and reused by later opens. It is disposed only in
    /// DisposeAsync, because the outside click listener calls CloseFromOutside through it.
    /// </summary>
    private DotNetObjectReference<EvviviaListboxHostBase<TValue>>? _selfRef;
    private IJSObjectReference? _outsideCloseHandle;
    private IJSObjectReference? _panelHandle;
    /// <summary>
    /// Set by SetActiveIndex and cleared after the next render. The active option's element must
    /// exist in the DOM before it can be scrolled into view.
    /// </summary>
    private bool _shouldReposition;

    /// <summary>
    /// The caller's option set, in display order.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<EvviviaOption<TValue>> Options { get; set; } = [];

    /// <summary>The text shown on an empty panel.</summary>
    [Parameter]
    public string EmptyText { get; set; } = "Geen resultaten";

    /// <summary>Disables the control, for a host not wrapped in an <see cref="EvviviaField"/> that supplies its own disabled state.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Whether the option list is still being loaded. Hosts over a filtered
    /// source set it while a reply has not come back yet.
    /// </summary>
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>The context of the surrounding <see cref="EvviviaField"/>, if any.</summary>
    [CascadingParameter]
    protected EvviviaFieldContext? Field { get; set; }

    /// <summary>An accessible name where no visible label is given.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>Extra CSS classes for the host.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Raised when the panel opens or closes.</summary>
    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Every attribute landing on the host's outer div, including <c>aria-*</c>
    /// and <c>data-*</c>. A reserved name the host owns is rejected by
    /// <see cref="GuardedAttributes"/> instead of overriding silently.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; set; }

    /// <summary>The caller's additional attributes, checked against the reserved set.</summary>
    protected IReadOnlyDictionary<string, object?>? GuardedAttributes =>
        EvviviaAttributes.Guard(AdditionalAttributes, ComponentName, ReservedAttributes);

    // Strips a generic arity suffix so diagnostics name the concrete component.
    private string ComponentName => GetType().Name.Split('`', 2)[0];

    /// <summary>The attributes a derived host owns outright and will not let a caller override.</summary>
    protected abstract IReadOnlyList<string> ReservedAttributes { get; }

    /// <summary>The outer element the panel is anchored to.</summary>
    protected ElementReference RootElement { get; set; }

    /// <summary>The panel element holding the options.</summary>
    protected ElementReference PanelElement { get; set; }

    [Inject]
    protected EvviviaPopoverInterop Popover { get; set; } = null!;

    /// <summary>Whether the panel is open. Exposed for tests and for derived hosts.</summary>
    protected bool IsOpen { get; private set; }

    /// <summary>The index of the option holding both selection and keyboard focus, or -1.</summary>
    protected int ActiveIndex { get; private set; } = -1;

    // The trigger and every option build on this prefix, so the roving focus is
    // scoped per instance.
    /// <summary>The per instance ID prefix every id in the host builds from.</summary>
    protected string BaseId { get; } = $"evvivia-listbox-{Guid.NewGuid():N}";

    // State from the nearest EvviviaField, resolved in one place instead of
    // matching the context at every attribute site.
    private EvviviaFieldWiring Wiring => EvviviaFieldWiring.Resolve(Field, BaseId, AriaLabel, Disabled);

    /// <summary>The element id a trigger renders under.</summary>
    protected string ControlId => Wiring.ControlId;

    /// <summary>The element id the panel renders under.</summary>
    protected string PanelId => $"{BaseId}-listbox";

    /// <summary>Whether the control is disabled, directly or through an <see cref="EvviviaField"/>.</summary>
    protected bool IsDisabled => Wiring.IsDisabled;

    // The id of a visible EvviviaField label that names the control, if any.
    protected string? FieldLabelledBy => Wiring.LabelledBy;

    // The accessible name the trigger carries when no visible field label names it.
    protected string? EffectiveAriaLabel => Wiring.AriaLabel;

    // The field's description ids for the control's aria-describedby.
    protected string? FieldDescribedBy => Wiring.DescribedBy;

    protected string? FieldAriaInvalid => Wiring.AriaInvalid;
    protected string? FieldAriaRequired => Wiring.AriaRequired;

    // Whether the surrounding field is marked Required.
    protected bool FieldIsRequired => Wiring.IsRequired;

    /// <summary>
    /// The range check matters because a filtering host can shrink VisibleOptions while ActiveIndex
    /// still holds an index into the old list.
    /// </summary>
    protected string? ActiveOptionId => ActiveIndex < 0 || ActiveIndex >= VisibleOptions.Count ? null : OptionId(ActiveIndex);

    /// <summary>
    /// The options the user sees, in display order. Defaults to <see cref="Options"/>; a filtering host overrides it.
    /// </summary>
    protected virtual IReadOnlyList<EvviviaOption<TValue>> VisibleOptions => Options;

    /// <summary>
    /// Whether keyboard input searches the option list of its own. On by default;
    /// a host whose trigger is a text input sets it off, so typed characters reach
    /// the underlying field instead.
    /// </summary>
    protected virtual bool UsesTypeAhead => true;

    /// <summary>
    /// Whether Space activates the active option. A host can set this off so
    /// Space is not handled by the engine.
    /// </summary>
    protected virtual bool SpaceSelects => true;

    /// <summary>
    /// Whether choosing an option closes the panel. A multi-select host sets this
    /// off so the panel stays open for several picks.
    /// </summary>
    protected virtual bool ClosesOnSelect => true;

    /// <summary>The DOM id of the option at <paramref name="index"/>, addressed by the trigger's <c>aria-activedescendant</c>.</summary>
    protected string OptionId(int index) => $"{BaseId}-option-{index}";

    /// <summary>
    /// First option matching <see cref="IsSelected"/>, falling back to the first
    /// enabled one. Seeded when the panel opens, so the user starts on an option
    /// rather than a blank highlight.
    /// </summary>
    protected virtual int InitialActiveIndex()
    {
        // With options [A disabled, B, C] and C selected, this gives 2. With nothing selected it
        // falls back to 1, the first enabled option.
        var match = VisibleOptions.ToList().FindIndex(IsSelected);
        return match >= 0 ? match : FirstEnabledIndex();
    }

    /// <summary>Index of the first selectable option, or -1 when every option is disabled.</summary>
    protected int FirstEnabledIndex()
    {
        for (var i = 0; i < VisibleOptions.Count; i++)
        {
            if (VisibleOptions[i].Disabled is false)
                return i;
        }

        return -1;
    }

    /// <summary>Index of the last selectable option, or -1 when every option is disabled.</summary>
    protected int LastEnabledIndex()
    {
        for (var i = VisibleOptions.Count - 1; i >= 0; i--)
        {
            if (VisibleOptions[i].Disabled is false)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Engine moves go through here so the next render scrolls the new option into view.
    /// </summary>
    protected void SetActiveIndex(int index)
    {
        ActiveIndex = index;
        _shouldReposition = true;
    }

    protected async Task OpenAsync()
    {
        // Opening twice would raise OpenChanged again and reseed the active option.
        if (IsOpen || IsDisabled)
            return;

        IsOpen = true;
        // IsOpen is set before seeding, and OpenChanged fires last, so a listener sees an open
        // panel with its active option already chosen.
        SetActiveIndex(InitialActiveIndex());
        await OpenChanged.InvokeAsync(true);
    }

    protected async Task CloseAsync()
    {
        if (IsOpen is false)
            return;

        IsOpen = false;
        // Assigned directly rather than through SetActiveIndex, so closing queues no scroll. The
        // next open reseeds it.
        ActiveIndex = -1;

        // The outside listener and panel handles are gone before the parent hears of the close.
        await ReleaseHandlesAsync();
        await OpenChanged.InvokeAsync(false);
    }

    protected Task ToggleAsync() => IsOpen ? CloseAsync() : OpenAsync();

    /// <summary>Invoked by the JavaScript outside click listener when a click lands beyond the component.</summary>
    [JSInvokable]
    public async Task CloseFromOutside()
    {
        // The JS listener can fire after a keyboard close already ran. The call arrives from JS
        // and not from a Blazor event, so StateHasChanged is needed to render the close.
        if (IsOpen is false)
            return;

        await CloseAsync();
        StateHasChanged();
    }

    /// <summary>
    /// The keydown contract. Derived hosts call it after intercepting any key it
    /// does not own.
    /// </summary>
    protected virtual async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        // A disabled control ignores every key, Escape and Tab included.
        if (IsDisabled)
            return;

        switch (args.Key)
        {
            // On a closed panel the arrow only opens it and seeds the active option; it does not
            // also move.
            case "ArrowDown":
                if (IsOpen is false)
                    await OpenAsync();
                else
                    MoveActive(1);

                break;
            case "ArrowUp":
                if (IsOpen is false)
                    await OpenAsync();
                else
                    MoveActive(-1);

                break;
            // Home and End do nothing while closed. When every option is disabled they set -1,
            // leaving no active option.
            case "Home":
                if (IsOpen)
                    SetActiveIndex(FirstEnabledIndex());

                break;
            case "End":
                if (IsOpen)
                    SetActiveIndex(LastEnabledIndex());

                break;
            case "Enter":
                if (IsOpen)
                    await ChooseActiveAsync();
                else
                    await OpenAsync();

                break;
            case " ":
            case "Spacebar":
                // With SpaceSelects off, Space is ignored whether the panel is open or closed.
                if (SpaceSelects is false)
                    return;

                if (IsOpen)
                    await ChooseActiveAsync();
                else
                    await OpenAsync();

                break;
            case "Escape":
                await CloseAsync();
                break;
            // Tab closes without committing the active option.
            case "Tab":
                await CloseAsync();
                break;
            default:
                if (UsesTypeAhead && EvviviaTypeAhead.IsSearchKey(args.Key))
                    await TypeAheadAsync(args.Key);

                break;
        }
    }

    /// <summary>
    /// Steps past disabled options and stops at either end without wrapping. With 4 options, active
    /// 1, options 2 and 3 disabled and delta +1, it tries 2, then 3, then hits 4 and leaves the
    /// active index at 1. From -1 with delta -1 it stops at once.
    /// </summary>
    private void MoveActive(int delta)
    {
        if (VisibleOptions.Count == 0)
            return;

        var next = ActiveIndex;
        for (var i = 0; i < VisibleOptions.Count; i++)
        {
            next += delta;
            if (next < 0 || next >= VisibleOptions.Count)
                return;

            if (VisibleOptions[next].Disabled is false)
            {
                SetActiveIndex(next);
                return;
            }
        }
    }

    private async Task TypeAheadAsync(string key)
    {
        var prefix = _typeAhead.Append(key);

        // StartsWith rather than Contains: the accumulated keystrokes pick the
        // first enabled option whose label begins with them.
        var match = VisibleOptions
            .Select((option, index) => (option, index))
            .Where(x => x.option.Disabled is false)
            .FirstOrDefault(x => x.option.Label.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase));

        // With no match, FirstOrDefault yields a default tuple whose option is null. The keystroke
        // stays in the prefix and the panel is untouched.
        if (match.option is null)
            return;

        // Opening first lets OpenAsync seed its initial index, which the match then overrides.
        if (IsOpen is false)
            await OpenAsync();

        SetActiveIndex(match.index);
    }

    protected async Task ChooseActiveAsync()
    {
        if (ActiveIndex < 0 || ActiveIndex >= VisibleOptions.Count)
            return;

        await ChooseOptionAsync(VisibleOptions[ActiveIndex]);
    }

    protected async Task ChooseOptionAsync(EvviviaOption<TValue> option)
    {
        // Checked again here because a click can pass an option straight in, bypassing the
        // keyboard paths.
        if (option.Disabled || IsDisabled)
            return;

        // The host commits the value before the panel closes and OpenChanged(false) fires.
        await ChooseAsync(option);

        if (ClosesOnSelect)
            await CloseAsync();
    }

    /// <summary>Whether an option is the current choice. Drives the chosen row's visual state and <c>aria-selected</c>.</summary>
    protected abstract bool IsSelected(EvviviaOption<TValue> item);

    /// <summary>
    /// Commits an option. Single-select hosts write the value back to a parent
    /// binding; a multi-select host toggles an accumulated set and keeps the
    /// panel open.
    /// </summary>
    /// <param name="item">The chosen option.</param>
    protected abstract Task ChooseAsync(EvviviaOption<TValue> item);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A null handle marks "not yet attached". Element references are only populated after a
        // render, so attaching happens here once per open.
        if (IsOpen && _outsideCloseHandle is null)
        {
            _selfRef ??= DotNetObjectReference.Create(this);
            _outsideCloseHandle = await Popover.AttachOutsideCloseAsync(RootElement, _selfRef);
            _panelHandle = await Popover.OpenPanelAsync(RootElement, PanelElement);
        }

        if (IsOpen && _shouldReposition)
        {
            _shouldReposition = false;
            if (ActiveOptionId is { } activeId)
                await Popover.ScrollOptionIntoViewAsync(PanelElement, activeId);
        }
    }

    private async Task ReleaseHandlesAsync()
    {
        // Drop the fields before releasing so a render that interleaves with
        // the awaits cannot observe a released handle; the local copies are what
        // get disposed.
        var panelHandle = _panelHandle;
        var outsideCloseHandle = _outsideCloseHandle;
        _outsideCloseHandle = null;
        _panelHandle = null;

        await EvviviaHandle.ReleaseAsync(panelHandle);
        await EvviviaHandle.ReleaseAsync(outsideCloseHandle);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The listener holding _selfRef is released before _selfRef itself is disposed.
        await ReleaseHandlesAsync();
        _selfRef?.Dispose();
        GC.SuppressFinalize(this);
    }

    protected static readonly IReadOnlyList<string> ReservedOnFilterInput =
    [
        // Attributes the filter input sets itself; a caller's copy would
        // override the host's own wiring.
        "id", "class", "type", "role", "autocomplete",
        "placeholder", "value", "disabled", "required",
        "aria-autocomplete", "aria-expanded", "aria-controls", "aria-activedescendant",
        "aria-label", "aria-labelledby", "aria-describedby", "aria-invalid",
    ];
}
