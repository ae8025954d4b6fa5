using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brateria.Components.Models;

namespace Brateria.Components.Interop;

/// <summary>
/// Thin C# wrapper over <c>js/evvivia-files.js</c> that imports the
/// Brateria-owned file-handling interop module on first use and exposes the
/// <c>registerFromInput</c> / <c>release</c> /
/// <c>attachDrop</c> / <c>detachDrop</c> / <c>openPicker</c>
/// surface as strongly-typed async methods.
///
/// Every method swallows the documented JS-unavailable exception
/// set -
/// <see cref="JSException"/>,
/// <see cref="JSDisconnectedException"/>,
/// <see cref="System.OperationCanceledException"/>, and
/// <see cref="System.InvalidOperationException"/> - so the component
/// never crashes when interop is unavailable.
/// </summary>
public sealed class EvviviaFilesInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-files.js";

    private Task<IJSObjectReference>? _module;

    public EvviviaFilesInterop(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// This is the same lazy import as the other wrappers: one cached task, reused even after it
    /// faults.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    /// <summary>
    /// Registers the files of a file <c>&lt;input&gt;</c> and returns the
    /// resulting <see cref="EvviviaFilesSelectedEventArgs"/>. Returns
    /// <c>null</c> when interop is unavailable.
    /// </summary>
    public async Task<EvviviaFilesSelectedEventArgs?> RegisterAsync(
        ElementReference input,
        int? maxFiles)
    {
        try
        {
            var module = await ModuleAsync;
            // A null maxFiles is sent as JSON null, and the JS module decides what that means. A
            // JSON null reply also deserializes to null, so null covers both no payload and
            // unavailable interop.
            return await module.InvokeAsync<EvviviaFilesSelectedEventArgs>(
                "registerFromInput",
                input,
                maxFiles);
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Releases the JS handles named by <paramref name="handles"/>.
    /// </summary>
    public Task ReleaseAsync(IReadOnlyList<string> handles) =>
        InvokeAsync("release", handles);

    /// <summary>
    /// Attaches drop listeners to <paramref name="element"/> that report
    /// dropped files to <paramref name="callback"/>. The optional
    /// <paramref name="maxFiles"/> threshold caps the resulting file list.
    /// Returns <c>false</c> when interop is unavailable.
    /// </summary>
    public async Task<bool> AttachDropAsync<T>(
        ElementReference element,
        DotNetObjectReference<T> callback,
        int? maxFiles)
        where T : class
    {
        try
        {
            var module = await ModuleAsync;
            // maxFiles travels inside an options object, so JS sees { maxFiles: n } or { maxFiles:
            // null } rather than a bare number. A false result cannot be told apart from
            // unavailable interop.
            return await module.InvokeAsync<bool>(
                "attachDrop",
                element,
                callback,
                new { maxFiles });
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Detaches the drop listeners previously installed via
    /// <see cref="AttachDropAsync{T}"/>.
    /// </summary>
    public Task DetachDropAsync(ElementReference element) =>
        InvokeAsync("detachDrop", element);

    /// <summary>
    /// Opens the native file picker of the named
    /// <c>&lt;input type="file"&gt;</c>.
    /// </summary>
    public Task OpenPickerAsync(ElementReference input) =>
        InvokeAsync("openPicker", input);

    /// <summary>
    /// A single non-array argument, such as the handle list from ReleaseAsync, is wrapped by params
    /// into a one-element array, so JS receives the whole list as one array argument.
    /// InvokeVoidAsync then spreads that array into separate JS arguments.
    /// </summary>
    private async Task InvokeAsync(string identifier, params object?[] args)
    {
        try
        {
            var module = await ModuleAsync;
            await module.InvokeVoidAsync(identifier, args);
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
        if (_module is null)
        {
            return;
        }

        try
        {
            // Any cached import failure is rethrown here and swallowed below.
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
