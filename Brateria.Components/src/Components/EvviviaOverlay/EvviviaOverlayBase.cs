using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brateria.Components.Interop;

namespace Brateria.Components.Components.EvviviaOverlay;

/// <summary>
/// Shared behaviour for the overlay family (<see cref="EvviviaModal"/>,
/// <see cref="EvviviaOffCanvas"/> and <see cref="EvviviaConfirmDialog"/>).
/// </summary>
/// <remarks>
/// <para>
/// Uses the native <c>&lt;dialog&gt;</c> element rather than a manually drawn
/// overlay. That means the browser owns Escape, modality (<c>::backdrop</c>,
/// inertness, focus containment) and the top layer, instead of every consumer
/// reimplementing them.
/// </para>
/// <para>
/// All browser access goes through <see cref="Dialogs"/>
/// (<c>EvviviaDialogInterop</c>) rather than injected <c>IJSRuntime</c>. The close
/// is detach first, notify second.
/// </para>
/// </remarks>
public abstract class EvviviaOverlayBase : ComponentBase, IAsyncDisposable
{
    private DotNetObjectReference<EvviviaOverlayBase>? _selfRef;
    /// <summary>
    /// Handle returned by ShowModalAsync. It is null whenever the overlay is not attached.
    /// </summary>
    private IJSObjectReference? _closeHandle;

    /// <summary>
    /// _open is the state to show, and _lastRequestedOpen is the last Open value seen from the
    /// parent.
    /// </summary>
    private bool _open;
    private bool _lastRequestedOpen;
    /// <summary>
    /// _shown records that ShowModalAsync was called. _closing blocks re-entry while OnClosing is
    /// awaited.
    /// </summary>
    private bool _shown;
    private bool _closing;

    /// <summary>Surface class of the concrete overlay.</summary>
    protected abstract string SurfaceClass { get; }

    /// <summary>Default for <see cref="CloseLabel"/>.</summary>
    protected abstract string DefaultCloseLabel { get; }

    protected ElementReference DialogElement { get; set; }

    [Inject]
    protected EvviviaDialogInterop Dialogs { get; set; } = default!;

    /// <summary>Title text only. Markup (a heading element) is deliberately not accepted.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>Whether the overlay is shown.</summary>
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>Optional kicker above the title, for example a case number.</summary>
    [Parameter]
    public string? Kicker { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Raised after the overlay has closed, whatever the reason. Cannot be
    /// cancelled; use <see cref="OnClosing"/> to veto an incoming close.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Raised before closing; call <c>Cancel()</c> to keep the overlay open.</summary>
    [Parameter]
    public EventCallback<EvviviaCloseRequest> OnClosing { get; set; }

    /// <summary>
    /// Accessible label of the close button. Empty falls back to
    /// <see cref="DefaultCloseLabel"/>.
    /// </summary>
    [Parameter]
    public string? CloseLabel { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>Stable generated id, used to link the dialog to its title.</summary>
    protected string BaseId { get; } = $"evvivia-overlay-{Guid.NewGuid():N}";

    /// <summary>True while this instance still belongs in the DOM.</summary>
    protected bool IsMounted => _open || _shown;

    protected string TitleId => BaseId + "-title";

    protected string EffectiveCloseLabel =>
        string.IsNullOrWhiteSpace(CloseLabel) ? DefaultCloseLabel : CloseLabel;

    protected string CssClass =>
        string.Join(" ",
            new[] { "evvivia-overlay", SurfaceClass, Class }
                .Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void OnInitialized()
    {
        // Both fields are seeded from Open, so the first OnParametersSet sees no change and
        // returns early.
        _open = Open;
        _lastRequestedOpen = Open;
    }

    protected override void OnParametersSet()
    {
        // Only react to a changed request. Otherwise the component refuses to
        // close itself when the parent's Open never becomes false.
        if (Open == _lastRequestedOpen) return;

        _lastRequestedOpen = Open;
        _open = Open;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_open && !_shown)
        {
            // _shown is set before the await, so a render that happens during ShowModalAsync
            // cannot show the dialog a second time.
            _shown = true;
            // The reference is created once, reused on every reopen, and disposed only in
            // DisposeAsync.
            _selfRef ??= DotNetObjectReference.Create(this);

            _closeHandle = await Dialogs.ShowModalAsync(DialogElement, _selfRef);
        }
        else if (!_open && _shown)
        {
            // No callback. Just close and let the element leave the DOM.
            await Dialogs.CloseAsync(DialogElement);
        }
    }

    /// <summary>Invoked when the native dialog has closed, whatever triggered it.</summary>
    [JSInvokable]
    public async Task CloseFromDialog()
    {
        // A repeated close notification is a no-op, so OpenChanged and OnClose run once per
        // opening.
        if (!_shown && !_open) return;

        _shown = false;
        _open = false;
        Open = false;

        // The handle is released before any callback runs, so handlers already see the overlay
        // detached.
        await DetachAsync();
        await OpenChanged.InvokeAsync(false);
        await OnClose.InvokeAsync();

        // Re-render so IsMounted turns false and the dialog leaves the DOM, even when the parent
        // does not re-render.
        StateHasChanged();
    }

    /// <summary>
    /// Invoked for a close the user requested (Escape, backdrop click, close
    /// button).
    /// </summary>
    [JSInvokable]
    public Task RequestCloseFromDialog(string reason) =>
        RequestCloseAsync(Enum.TryParse<EvviviaCloseReason>(reason, ignoreCase: true, out var parsed)
            ? parsed
            : EvviviaCloseReason.Programmatic);

    /// <summary>Close-button handler. Routed through the same path as Escape and a backdrop click.</summary>
    protected Task CloseFromButtonAsync() => RequestCloseAsync(EvviviaCloseReason.CloseButton);

    protected async Task RequestCloseAsync(EvviviaCloseReason reason)
    {
        // A second request, such as Escape followed by the close button, is ignored while
        // OnClosing is still pending.
        if (_closing) return;

        // With no OnClosing handler, no request object is built and the close goes straight to the
        // dialog.
        if (!OnClosing.HasDelegate)
        {
            await Dialogs.CloseAsync(DialogElement);
            return;
        }

        var request = new EvviviaCloseRequest(reason);
        _closing = true;
        try
        {
            await OnClosing.InvokeAsync(request);
        }
        finally
        {
            // Reset in finally, so a handler that throws does not block every later close.
            _closing = false;
        }

        if (request.IsCancelled) return;

        // Not closed locally: CloseFromDialog does that once the dialog reports
        // it has closed.
        await Dialogs.CloseAsync(DialogElement);
    }

    private Task DetachAsync()
    {
        // The field is cleared before the release is awaited, so a later DetachAsync, for example
        // from DisposeAsync after CloseFromDialog, never releases the same handle twice.
        var handle = _closeHandle;
        _closeHandle = null;
        return EvviviaHandle.ReleaseAsync(handle);
    }

    public async ValueTask DisposeAsync()
    {
        await DetachAsync();
        // Disposed after detaching, so the reference stays valid while the handle is released.
        _selfRef?.Dispose();
        GC.SuppressFinalize(this);
    }
}
