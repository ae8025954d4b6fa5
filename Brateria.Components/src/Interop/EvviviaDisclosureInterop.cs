using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// <summary>
/// Thin C# wrapper over <c>js/evvivia-disclosure.js</c> that imports the Brateria-owned
/// <c>&lt;details&gt;</c> interop module on first use and exposes the
/// disclosure lifecycle as strongly-typed methods.
///
/// Every method swallows the documented JS-unavailable exception set.
/// The component degrades gracefully without interop - the native <c>&lt;details&gt;</c>
/// element keeps working on its own.
/// </summary>
public sealed class EvviviaDisclosureInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-disclosure.js";

    private Task<IJSObjectReference>? _module;

    public EvviviaDisclosureInterop(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// The import task is cached and shared by all calls. A failed import is kept and rethrown on
    /// each later call.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    /// <summary>
    /// The result has three states. True or false comes from the JS side, and null means interop
    /// could not answer, so callers should not read null as closed.
    /// </summary>
    public async Task<bool?> IsOpenAsync(ElementReference element)
    {
        try
        {
            var module = await ModuleAsync;
            return await module.InvokeAsync<bool?>("isOpen", element);
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is null)
        {
            return;
        }

        try
        {
            // Awaiting the cached task rethrows an import failure, which the filter below
            // swallows.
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
