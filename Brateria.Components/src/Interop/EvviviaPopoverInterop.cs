using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// Popover behaviour shipped with the components package (`js/evvivia-popover.js`): closing on an
/// outside click, opening a panel under its anchor and scrolling an option into view. Failures
/// degrade rather than throw, so a broken interop call does not take the component down with it.
public sealed class EvviviaPopoverInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-popover.js";
    private Task<IJSObjectReference>? _module;

    public EvviviaPopoverInterop(IJSRuntime jsRuntime) => _jsRuntime = jsRuntime;

    /// <summary>
    /// The import task is cached, so one module load serves every popover. A failed import stays
    /// cached and rethrows into each caller's catch.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    /// <summary>
    /// Null means no outside-close behaviour was attached. The component still works but will not
    /// close on an outside click.
    /// </summary>
    public async Task<IJSObjectReference?> AttachOutsideCloseAsync<T>(ElementReference container, DotNetObjectReference<T> callback) where T : class
    {
        try
        {
            return await (await ModuleAsync).InvokeAsync<IJSObjectReference>("attachOutsideClose", container, callback);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null means the panel could not be opened under its anchor. The caller gets no handle to act
    /// on.
    /// </summary>
    public async Task<IJSObjectReference?> OpenPanelAsync(ElementReference anchor, ElementReference panel)
    {
        try
        {
            return await (await ModuleAsync).InvokeAsync<IJSObjectReference>("openPanel", anchor, panel);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// Brings the option with the given id into view within the panel.
    public async Task ScrollOptionIntoViewAsync(ElementReference panel, string optionId)
    {
        try
        {
            // On failure the scroll position is simply left unchanged.
            await (await ModuleAsync).InvokeVoidAsync("scrollOptionIntoView", panel, optionId);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing was ever imported, so there is nothing to release.
        if (_module is null)
        {
            return;
        }

        try
        {
            // Releasing the module can throw after disconnect. That failure is swallowed.
            await (await _module).DisposeAsync();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }
}
