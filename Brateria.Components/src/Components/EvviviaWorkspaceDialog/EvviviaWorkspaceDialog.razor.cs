using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.EvviviaOverlay;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaWorkspaceDialog;

/// <summary>
/// Large modal surface for detail work flows. Composes the native
/// <c>dialog</c> of <see cref="EvviviaOverlayBase"/> with page-sized sizing
/// instead of a second modal stack; optional maximize toggles viewport
/// sizing while keeping the same a11y scaffold.
/// </summary>
public partial class EvviviaWorkspaceDialog : EvviviaOverlayBase
{
    /// <summary>Extra header controls (for example section tablist) beside maximize.</summary>
    [Parameter]
    public RenderFragment? HeaderActions { get; set; }

    /// <inheritdoc cref="EvviviaWorkspaceSize"/>
    [Parameter]
    public EvviviaWorkspaceSize Size { get; set; }

    /// <summary>Whether the header offers the maximize control.</summary>
    [Parameter]
    public bool Maximizable { get; set; } = true;

    /// <summary>
    /// Two-way maximized state. When bound, this component mirrors that value
    /// and notifies the parent whenever the user toggles maximize.
    /// </summary>
    [Parameter]
    public bool Maximized { get; set; }

    [Parameter]
    public EventCallback<bool> MaximizedChanged { get; set; }

    /// <summary>Adds the flush modifier class to the sheet.</summary>
    [Parameter]
    public bool Flush { get; set; }

    /// <summary>Tooltip copy for the maximize control.</summary>
    [Parameter]
    public string MaximizeLabel { get; set; } = "Maximaliseren";

    /// <summary>Tooltip copy for the restore control.</summary>
    [Parameter]
    public string RestoreLabel { get; set; } = "Verkleinen";

    private bool _maximized;
    /// <summary>
    /// The last Maximized value the parent passed, so a re-render that passes the same value leaves
    /// a user toggle in place.
    /// </summary>
    private bool _lastRequestedMaximized;

    /// <summary>
    /// Maximizing forces the full class whatever Size is. Size Full is full even when not
    /// maximized. The null entry is filtered out so an unset flush adds no class.
    /// </summary>
    protected override string SurfaceClass => string.Join(
        " ",
        new[]
        {
            "evvivia-workspace",
            IsMaximized || Size == EvviviaWorkspaceSize.Full ? "evvivia-workspace--full" : "evvivia-workspace--large",
            Flush ? "evvivia-workspace--flush" : null,
        }.Where(c => c is not null));

    protected override string DefaultCloseLabel => "Werkruimte sluiten";

    private bool IsMaximized => _maximized;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _maximized = Maximized;
        _lastRequestedMaximized = Maximized;
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (Maximized == _lastRequestedMaximized)
            return;

        // Apply only an actual change of the bound value: overwriting _maximized
        // on any parent re-render would restore a sheet the user just maximized
        // before that re-render lands.
        _lastRequestedMaximized = Maximized;
        _maximized = Maximized;
    }

    private async Task ToggleMaximizedAsync(bool value)
    {
        _maximized = value;
        Maximized = value;
        // Recorded only when bound, so when a bound parent echoes this value back, OnParametersSet
        // sees no change, while an unbound parent that passes its unchanged value again still
        // matches the last value it passed and leaves the toggle in place.
        if (MaximizedChanged.HasDelegate)
            _lastRequestedMaximized = value;
        await MaximizedChanged.InvokeAsync(value);
    }
}
