using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaTabs;

/// <summary>
/// One tab's panel. It registers with the cascading EvviviaTabs and renders only its panel.
/// </summary>
public class EvviviaTab : ComponentBase, IDisposable
{
    private bool _registered;

    [CascadingParameter]
    private EvviviaTabs? Parent { get; set; }

    /// <summary>
    /// The label of the tab, and of the panel it controls.
    /// </summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// An optional count for the tab.
    /// </summary>
    [Parameter]
    public int? Count { get; set; }

    /// <summary>
    /// Whether the tab can still be chosen.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// The panel's content.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        // Outside an EvviviaTabs there is nothing to register with, so this fails early.
        if (Parent is null)
        {
            throw new InvalidOperationException($"{nameof(EvviviaTab)} must be placed inside an {nameof(EvviviaTabs)}.");
        }

        Parent.Register(this);
        // Recorded so Dispose unregisters only a tab that actually registered.
        _registered = true;
    }

    /// <summary>
    /// Renders this tab's panel again.
    /// </summary>
    internal void Refresh() => StateHasChanged();

    public void Dispose()
    {
        if (_registered)
        {
            Parent?.Unregister(this);
            _registered = false;
        }

        GC.SuppressFinalize(this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Parent is null)
        {
            return;
        }

        // Unselected panels render nothing unless the parent keeps panels in the DOM.
        if (!Parent.IsSelected(this) && !Parent.KeepsPanels)
        {
            return;
        }

        // Only the selected panel is tabbable. A null value omits the tabindex attribute, and a
        // false hidden value omits hidden.
        int? tabIndex = Parent.IsSelected(this) ? 0 : null;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "evvivia-tabs__panel");
        __builder.AddAttribute(2, "role", "tabpanel");
        __builder.AddAttribute(3, "id", Parent.PanelId(this));
        __builder.AddAttribute(4, "aria-labelledby", Parent.TabId(this));
        __builder.AddAttribute(5, "hidden", !Parent.IsSelected(this));
        __builder.AddAttribute(6, "tabindex", tabIndex);
        __builder.AddContent(7, ChildContent);
        __builder.CloseElement();
    }
}
