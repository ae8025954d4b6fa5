using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Interop;

namespace Brateria.Components.Components.EvviviaDisclosure;

/// <summary>
/// Native disclosure primitive: a <c>details</c> element with a
/// <c>summary</c> trigger and optional panel content.
///
/// The implementation is deliberately small. The native element owns
/// semantics and keyboard behavior; Blazor only keeps an optional open state
/// synchronized for controlled usage.
/// </summary>
public partial class EvviviaDisclosure
{
    /// <summary>
    /// The rendered open state. It can diverge from Open when the user toggles natively.
    /// </summary>
    private bool _open;
    private ElementReference _details;
    /// <summary>
    /// The last Open value the parent passed, compared on each parameter set to tell a real change
    /// from a plain re-render.
    /// </summary>
    private bool _lastRequestedOpen;

    [Inject]
    private EvviviaDisclosureInterop Interop { get; set; } = null!;

    /// <summary>Short text shown in the <c>summary</c> when not overridden by <see cref="Summary"/>.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>Custom native <c>summary</c> content.</summary>
    [Parameter]
    public RenderFragment? Summary { get; set; }

    /// <summary>Panel content revealed when the disclosure is open.</summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;

    /// <summary>
    /// Two-way open state. This component mirrors that value onto the native
    /// <c>details[open]</c> attribute and reports native <c>toggle</c> events
    /// back through <see cref="OpenChanged"/>.
    /// </summary>
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Accessible name for the disclosure when <see cref="Title"/> or
    /// <see cref="Summary"/> is not sufficient.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Enables Escape-to-close. This is disclosure-level dismissal, not
    /// popover dismissal.
    /// </summary>
    [Parameter]
    public bool Dismissible { get; set; }

    /// <summary>Extra CSS classes for the <c>details</c> element.</summary>
    [Parameter]
    public string? Class { get; set; }

    private string CssClass => string.Join(" ", new[] { "evvivia-disclosure", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void OnInitialized()
    {
        _open = Open;
        _lastRequestedOpen = Open;
    }

    protected override void OnParametersSet()
    {
        if (Open == _lastRequestedOpen)
            return;

        // Apply only an actual change of the bound value. Anything else is a
        // re-render from the parent: overwriting _open there would discard a
        // native toggle that arrived while that parent re-render was still in
        // flight.
        _lastRequestedOpen = Open;
        _open = Open;
    }

    private async Task HandleToggleAsync()
    {
        // The toggle event also fires when a render sets open. A value equal to _open is that
        // echo, and is not reported back to the parent. Null is ignored.
        var open = await Interop.IsOpenAsync(_details);
        if (open is null || open == _open)
            return;

        await SetOpenAsync(open.Value);
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        // Escape closes only when Dismissible is set and the disclosure is open.
        if (!Dismissible || !_open || args.Key != "Escape")
            return;

        await SetOpenAsync(false);
    }

    private async Task SetOpenAsync(bool open)
    {
        _open = open;
        // Open is assigned too, so the parameter reads the new state until the parent next passes
        // one.
        Open = open;
        await OpenChanged.InvokeAsync(open);
    }
}
