using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// <summary>
/// Thin C# wrapper over <c>js/evvivia-dialog.js</c> that imports the Brateria-owned
/// <c>&lt;dialog&gt;</c> interop module on first use and exposes the modal
/// lifecycle as strongly-typed methods.
///
/// Every method swallows the documented JS-unavailable exception set
/// (<see cref="JSException"/>, <see cref="JSDisconnectedException"/>,
/// <see cref="System.OperationCanceledException"/>, <see cref="System.InvalidOperationException"/>).
/// The component degrades gracefully when the browser interop is unavailable.
/// </summary>
public sealed class EvviviaDialogInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-dialog.js";

    private Task<IJSObjectReference>? _module;

    public EvviviaDialogInterop(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// The import runs once and its task is cached, so concurrent callers share one module load. A
    /// failed import stays cached too: every later call rethrows it and lands in the catch, so the
    /// module is not retried for this instance.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    /// <summary>
    /// Shows the dialog modally and returns the JS handle the module hands back,
    /// or <c>null</c> when interop is unavailable.
    /// </summary>
    public async Task<IJSObjectReference?> ShowModalAsync<T>(ElementReference dialog, DotNetObjectReference<T> callback)
        where T : class
    {
        try
        {
            var module = await ModuleAsync;
            // The returned handle belongs to the caller. EvviviaHandle.ReleaseAsync runs its JS
            // dispose and then frees the reference.
            return await module.InvokeAsync<IJSObjectReference>("showModal", dialog, callback);
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
            return null;
        }
    }

    public async Task CloseAsync(ElementReference dialog)
    {
        try
        {
            var module = await ModuleAsync;
            await module.InvokeVoidAsync("close", dialog);
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // No import was ever started, so there is nothing to free and no JS call is made.
        if (_module is null)
        {
            return;
        }

        try
        {
            var module = await _module;
            await module.DisposeAsync();
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
        }
    }
}
