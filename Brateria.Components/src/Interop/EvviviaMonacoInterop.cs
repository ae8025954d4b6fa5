using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// Loads the shipped Monaco editor module (`js/evvivia-monaco.js`). The module is imported once and
/// serves every editor. Each create hands back a handle, and calls on that handle go through
/// InvokeAsync.
///
/// IsAvailableAsync tells the caller whether Monaco actually loaded, so the caller can fall back
/// to plain text editing rather than mounting an empty host.
public sealed class EvviviaMonacoInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-monaco.js";
    private Task<IJSObjectReference>? _module;

    public EvviviaMonacoInterop(IJSRuntime jsRuntime) => _jsRuntime = jsRuntime;

    /// <summary>
    /// The import task is cached on first use, so every editor shares one module load. A failed
    /// import stays cached too, and every later call rethrows it into its own catch.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            // The first await is the import and the second is the call. A failure in either ends
            // in the catch below.
            return await (await ModuleAsync).InvokeAsync<bool>("isAvailable");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
            // A JS error, a disconnected circuit or a cancelled call all read as "not available",
            // so the caller falls back to plain text editing.
            return false;
        }
    }

    /// Returns null when Monaco could not be mounted; the caller then renders its own fallback
    /// surface rather than trusting a handle that cannot act.
    public async Task<IJSObjectReference?> CreateAsync<T>(
        ElementReference container,
        object options,
        object wiring,
        DotNetObjectReference<T> callback) where T : class
    {
        try
        {
            return await (await ModuleAsync).InvokeAsync<IJSObjectReference>("create", container, options, wiring, callback);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null handle from a failed CreateAsync makes every call a no-op, so callers need no null
    /// checks of their own.
    /// </summary>
    public static async Task InvokeAsync(IJSObjectReference? handle, string method, params object?[] args)
    {
        if (handle is null)
        {
            return;
        }

        try
        {
            await handle.InvokeVoidAsync(method, args);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing was ever imported, so no JS call is made.
        if (_module is null)
        {
            return;
        }

        try
        {
            // Releasing the module can throw once the circuit is gone. That failure is swallowed.
            await (await _module).DisposeAsync();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }
}
