using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTabs;

/// <summary>
/// Segmented controls with keyboard navigation.
/// </summary>
/// <remarks>
/// <para>
/// Implement the requirements for a
/// <see href="https://www.w3.org/WAI/ARIA/apg/patterns/tabs/">tabs widget</see>.
/// </para>
/// </remarks>
public class EvviviaTabs : ComponentBase
{
    /// <summary>
    /// Registration order sets each tab's index, which is used in the element ids and in
    /// SelectedIndex.
    /// </summary>
    private readonly List<EvviviaTab> _tabs = [];
    /// <summary>
    /// Filled during render by element reference capture, and read only to move browser focus to
    /// the tab that keyboard navigation focused.
    /// </summary>
    private readonly Dictionary<EvviviaTab, ElementReference> _tabButtons = [];
    private EvviviaTab? _selected;
    private EvviviaTab? _focused;
    /// <summary>
    /// Only keyboard navigation sets this, so a click or a parameter change never moves browser
    /// focus.
    /// </summary>
    private bool _focusPending;

    /// <summary>
    /// A new Guid for each instance keeps the ids of several tab sets on one page apart.
    /// </summary>
    private string BaseId { get; } = $"evvivia-tabs-{Guid.NewGuid():N}";

    /// <summary>
    /// Gets or sets the tab panels and their headers.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets the accessible label.
    /// </summary>
    /// <remarks>
    /// Must describe the purpose of the tab list, such as "Onderwerpselectie".
    /// </remarks>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Gets or sets the word after the count in the screen reader label.
    /// </summary>
    [Parameter]
    public string CountSuffix { get; set; } = "items";

    internal IReadOnlyList<EvviviaTab> Tabs => _tabs;

    /// <summary>
    /// Gets or sets the index of the selected tab (0-based).
    /// </summary>
    [Parameter]
    public int SelectedIndex { get; set; }

    [Parameter]
    public EventCallback<int> SelectedIndexChanged { get; set; }

    /// <summary>
    /// Gets or sets the activation model for keyboard focus.
    /// </summary>
    /// <remarks>
    /// <see cref="TabActivation.Automatic"/> or <see cref="TabActivation.Manual"/> with Enter
    /// or Space.
    /// </remarks>
    [Parameter]
    public TabActivation Activation { get; set; }

    /// <summary>
    /// Gets or sets the unselected tabs.
    /// </summary>
    /// <remarks>
    /// <see cref="TabPanelRendering.KeepAlive"/> keeps the state when the tab is not selected.
    /// </remarks>
    [Parameter]
    public TabPanelRendering PanelRendering { get; set; }

    /// <summary>
    /// Gets or sets additional CSS classes on the container.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    private string CssClass => string.Join(
        " ",
        new[] { "evvivia-tabs", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    internal void Register(EvviviaTab tab)
    {
        _tabs.Add(tab);
        // The first enabled tab to register becomes both selected and the focus target, until the
        // enabled tab at SelectedIndex registers; a disabled tab that registers earlier is passed over.
        if (!tab.Disabled && (_selected is null || _tabs.Count - 1 == SelectedIndex))
        {
            var previous = _selected;
            _selected = tab;
            _focused = tab;
            previous?.Refresh();
        }
        // The tab list is rendered by this component, so it has to re-render to show the new
        // button.
        StateHasChanged();
    }

    internal void Unregister(EvviviaTab tab)
    {
        _tabs.Remove(tab);
        _tabButtons.Remove(tab);
        if (_selected == tab)
        {
            // Falls back to the first enabled tab that remains, or null when none is left.
            _selected = _tabs.Find(t => !t.Disabled);
            _focused = _selected;
            RefreshPanels();
            StateHasChanged();
        }
        else if (_focused == tab)
        {
            _focused = _selected;
        }
    }

    internal bool IsSelected(EvviviaTab tab) => _selected == tab;

    internal bool KeepsPanels => PanelRendering == TabPanelRendering.KeepAlive;

    /// <summary>
    /// Ids come from the current position, so removing a tab renumbers the tabs after it. For
    /// example, the third tab gets "evvivia-tabs-…-tab-2".
    /// </summary>
    internal string TabId(EvviviaTab tab) => $"{BaseId}-tab-{_tabs.IndexOf(tab)}";

    internal string PanelId(EvviviaTab tab) => $"{BaseId}-panel-{_tabs.IndexOf(tab)}";

    /// <summary>
    /// Roving tabindex: only this tab gets tabindex 0. It falls back to the selected tab when
    /// nothing has focus.
    /// </summary>
    private bool IsFocusTarget(EvviviaTab tab) => (_focused ?? _selected) == tab;

    protected override void OnParametersSet()
    {
        // An index that is out of range or points to a disabled tab is ignored and the current
        // selection stays. Comparing with _selected avoids refreshing the panels when the index
        // has not changed.
        if (SelectedIndex >= 0 &&
            SelectedIndex < _tabs.Count &&
            _tabs[SelectedIndex] is { Disabled: false } tab &&
            tab != _selected)
        {
            _selected = tab;
            _focused = tab;
            RefreshPanels();
        }
    }

    /// <summary>
    /// Moves keyboard focus to the focused tab after a render caused by keyboard navigation.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusPending)
        {
            return;
        }

        // The flag is cleared before the await, so a render that happens during focusing does not
        // focus a second time.
        _focusPending = false;
        if (_focused is not null && _tabButtons.TryGetValue(_focused, out var target))
        {
            await target.FocusAsync();
        }
    }

    private async Task SelectAsync(EvviviaTab tab)
    {
        if (tab.Disabled)
        {
            return;
        }
        // Focus follows the tab even when it is already selected, so the tabindex 0 moves to the
        // tab that was clicked.
        _focused = tab;
        if (_selected == tab)
        {
            return;
        }
        _selected = tab;
        RefreshPanels();
        var index = _tabs.IndexOf(tab);
        // The local copy is updated so the next render is correct before the parent binds the new
        // value back.
        SelectedIndex = index;
        await SelectedIndexChanged.InvokeAsync(index);
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "ArrowRight":
                await MoveFocusAsync(1);
                break;

            case "ArrowLeft":
                await MoveFocusAsync(-1);
                break;

            case "Home":
                await MoveFocusToAsync(FirstEnabled());
                break;

            case "End":
                await MoveFocusToAsync(LastEnabled());
                break;

            case "Enter":
            case " ":
                // In Automatic mode the arrow keys already select, so Enter and Space do nothing.
                if (Activation == TabActivation.Manual && _focused is not null)
                {
                    await SelectAsync(_focused);
                }
                break;
        }
    }

    /// <summary>
    /// Skips disabled tabs; wraps around. Without an enabled tab nothing happens.
    /// </summary>
    private async Task MoveFocusAsync(int step)
    {
        var origin = _focused ?? _selected;
        if (origin is null)
        {
            return;
        }

        var index = _tabs.IndexOf(origin);
        // At most Count attempts, so when every tab is disabled the loop ends without moving.
        for (var attempt = 0; attempt < _tabs.Count; attempt++)
        {
            // Adding Count keeps the value non-negative when moving left: index 0, step -1, Count
            // 4 gives 3.
            index = (index + step + _tabs.Count) % _tabs.Count;
            if (!_tabs[index].Disabled)
            {
                await MoveFocusToAsync(_tabs[index]);
                return;
            }
        }
    }

    private async Task MoveFocusToAsync(EvviviaTab? tab)
    {
        if (tab is null || tab.Disabled)
        {
            return;
        }
        _focused = tab;
        _focusPending = true;
        if (Activation == TabActivation.Automatic)
        {
            await SelectAsync(tab);
        }
    }

    private EvviviaTab? FirstEnabled() => _tabs.Find(t => !t.Disabled);

    private EvviviaTab? LastEnabled() => _tabs.FindLast(t => !t.Disabled);

    private void RefreshPanels()
    {
        foreach (var tab in _tabs)
        {
            tab.Refresh();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "role", "tablist");
        builder.AddAttribute(4, "class", "evvivia-tabs__list");
        builder.AddAttribute(5, "aria-label", AriaLabel);
        builder.AddAttribute(6, "aria-orientation", "horizontal");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        foreach (var tab in Tabs)
        {
            var current = tab;
            var selected = IsSelected(current);
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "role", "tab");
            builder.AddAttribute(11, "class", "evvivia-tabs__tab");
            builder.AddAttribute(12, "id", TabId(current));
            builder.AddAttribute(13, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(14, "aria-controls", PanelId(current));
            // A null value leaves the attribute out, so enabled tabs carry no aria-disabled.
            builder.AddAttribute(15, "aria-disabled", current.Disabled ? "true" : null);
            builder.AddAttribute(16, "disabled", current.Disabled);
            builder.AddAttribute(17, "tabindex", IsFocusTarget(current) ? 0 : -1);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(current)));
            builder.AddElementReferenceCapture(19, value => _tabButtons[current] = value);
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "evvivia-tabs__label");
            builder.AddContent(22, current.Title);
            builder.CloseElement();
            if (current.Count.HasValue)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "evvivia-tabs__count");
                // The visible count is hidden from screen readers. The sr-only span reads it in
                // context instead, for example ", 3 items".
                builder.AddAttribute(25, "aria-hidden", "true");
                builder.AddContent(26, current.Count);
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n                    ");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "evvivia-sr-only");
                builder.AddContent(30, ", ");
                builder.AddContent(31, current.Count);
                builder.AddContent(32, " ");
                builder.AddContent(33, CountSuffix);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n    ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "evvivia-tabs__panels");
        builder.OpenComponent<CascadingValue<EvviviaTabs>>(37);
        builder.AddComponentParameter(38, nameof(CascadingValue<EvviviaTabs>.Value), this);
        // IsFixed is correct because the cascaded value is always this instance. Child tabs then
        // do not subscribe to changes.
        builder.AddComponentParameter(39, nameof(CascadingValue<EvviviaTabs>.IsFixed), true);
        builder.AddComponentParameter(40, nameof(CascadingValue<EvviviaTabs>.ChildContent), (RenderFragment)(content =>
        {
            content.AddContent(41, ChildContent);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
