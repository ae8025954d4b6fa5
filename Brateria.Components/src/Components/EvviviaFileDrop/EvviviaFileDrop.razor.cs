using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brateria.Components.Components.Icons;
using Brateria.Components.Interop;
using Brateria.Components.Models;

namespace Brateria.Components.Components.EvviviaFileDrop;

/// <summary>
/// A surface that takes files dropped onto it and shows a veil while a drag hovers over it.
/// </summary>
/// <remarks>
/// The child content keeps owning layout and size; the veil is only rendered while a drag is over
/// the surface, and a polite live region announces it.
/// </remarks>
public sealed partial class EvviviaFileDrop : ComponentBase, IAsyncDisposable
{
    private ElementReference _root;
    private DotNetObjectReference<EvviviaFileDrop>? _self;
    private bool _over;
    private bool _rejected;
    private bool _attached;

    [Inject]
    private EvviviaFilesInterop Interop { get; set; } = default!;

    /// <summary>
    /// The drop surface content, which keeps owning layout and size.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Lead in the overlay for a drag the surface accepts.
    /// </summary>
    [Parameter] public string Title { get; set; } = "Laat los om toe te voegen";

    /// <summary>
    /// Lead in the overlay for a drag the surface cannot take.
    /// </summary>
    [Parameter] public string RejectedTitle { get; set; } = "Dit kan niet worden toegevoegd";

    /// <summary>
    /// Supporting line in the overlay for an accepted drag.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <summary>
    /// Format and size limits for an accepted drag, for example <c>"PDF tot 5 MB, t/m 20 pagina's"</c>.
    /// </summary>
    [Parameter] public string? Hint { get; set; }

    /// <summary>
    /// Explains a rejected drag.
    /// </summary>
    [Parameter] public string? RejectedText { get; set; }

    /// <summary>
    /// The most files taken from one drop. <c>null</c> means no local cap.
    /// </summary>
    [Parameter] public int? MaxFiles { get; set; }

    /// <summary>
    /// Hides the veil and detaches the drop listeners.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Raised once per drop that holds at least one file, even when the count cut the batch short.
    /// A drop of many files yields many descriptors through a single invocation.
    /// </summary>
    [Parameter] public EventCallback<EvviviaFilesSelectedEventArgs> OnFilesDropped { get; set; }

    /// <summary>
    /// Additional CSS classes appended to the root element.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Disabled hides the veil at once, even if a drag state left _over set.
    /// </summary>
    private bool ShowVeil => _over && !Disabled;

    private string VeilTitle => _rejected ? RejectedTitle : Title;

    private string? VeilText => _rejected ? RejectedText : Text;

    private EvviviaIcon VeilIcon => _rejected ? EvviviaIcons.Danger : EvviviaIcons.Upload;

    /// <summary>
    /// Empty while no veil shows, so the polite region only speaks for an active drag.
    /// </summary>
    private string LiveMessage =>
        ShowVeil ? string.Join(" ", new[] { VeilTitle, VeilText }.Where(s => !string.IsNullOrWhiteSpace(s))) : string.Empty;

    private string CssClass =>
        string.Join(" ", new[] { "evvivia-filedrop", ShowVeil ? "evvivia-filedrop--over" : null, Class }
            .Where(c => !string.IsNullOrWhiteSpace(c)));

    private string VeilClass =>
        _rejected ? "evvivia-filedrop__veil evvivia-filedrop__veil--rejected" : "evvivia-filedrop__veil";

    /// <summary>
    /// Receives the drag state from the drop script.
    /// </summary>
    [JSInvokable]
    public Task OnDragState(bool over, bool rejected, int count)
    {
        _over = over;
        _rejected = rejected;

        // Needed because this call comes from script, not from a Blazor event, so no re-render
        // follows by itself.
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnDropped(IReadOnlyList<EvviviaFileDescriptor> files, bool truncated)
    {
        // Listeners only detach after the next render, so a drop can still arrive after Disabled
        // is set.
        if (Disabled || files.Count == 0)
        {
            return;
        }

        await OnFilesDropped.InvokeAsync(new EvviviaFilesSelectedEventArgs(files, truncated));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing to do when already attached while enabled or detached while disabled. This runs
        // after every render and must not attach again each time.
        if (Disabled == !_attached)
        {
            return;
        }

        if (Disabled)
        {
            await DetachAsync();
            return;
        }

        // One reference serves every re-attach and is released only on disposal.
        _self ??= DotNetObjectReference.Create(this);
        // A false result leaves the surface detached, so the next render tries again.
        _attached = await Interop.AttachDropAsync(_root, _self, MaxFiles);
    }

    public async ValueTask DisposeAsync()
    {
        await DetachAsync();
        // Released after detaching, so the listeners are gone before the reference they call into.
        _self?.Dispose();
        _self = null;
    }

    private async Task DetachAsync()
    {
        if (!_attached)
        {
            return;
        }

        // Cleared before the await, so a second call during the detach returns early. The drag
        // flags reset so re-enabling shows no stale veil.
        _attached = false;
        _over = false;
        _rejected = false;
        await Interop.DetachDropAsync(_root);
    }
}
