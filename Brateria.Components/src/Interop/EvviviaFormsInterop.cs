using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// <summary>
/// Thin C# wrapper over <c>js/evvivia-forms.js</c> that imports the
/// Brateria-owned form-helper interop module on first use and exposes
/// the small surface of cross-cutting helpers used by the form
/// wrapper components.
///
/// Every method swallows the documented JS-unavailable exception
/// set -
/// <see cref="JSException"/>,
/// <see cref="JSDisconnectedException"/>,
/// <see cref="System.OperationCanceledException"/>, and
/// <see cref="System.InvalidOperationException"/> - so the wrappers
/// degrade gracefully when interop is unavailable.
/// </summary>
public sealed class EvviviaFormsInterop : IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private const string ModulePath = "./_content/Brateria.Components/js/evvivia-forms.js";

    private Task<IJSObjectReference>? _module;

    public EvviviaFormsInterop(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// The module is imported once per instance, and every method reuses the cached task whether it
    /// succeeded or faulted.
    /// </summary>
    private Task<IJSObjectReference> ModuleAsync =>
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath).AsTask();

    /// <summary>
    /// Applies the field's ARIA state (<c>aria-describedby</c>,
    /// invalid and required) to the control inside
    /// <paramref name="container"/>.
    /// </summary>
    public Task ApplyFieldAriaAsync(
        ElementReference container,
        string? describedBy,
        bool invalid,
        bool required)
    {
        // A null describedBy is sent as JSON null, and the JS side decides how to treat it.
        return InvokeAsync("applyFieldAria", container, describedBy, invalid, required);
    }

    /// <summary>
    /// Sets the <c>indeterminate</c> state of the checkbox inside
    /// <paramref name="container"/>.
    /// </summary>
    public Task SetIndeterminateAsync(ElementReference container, bool value)
    {
        return InvokeAsync("setIndeterminate", container, value);
    }

    /// <summary>
    /// Links the control inside <paramref name="container"/> to the
    /// element with the supplied <paramref name="id"/> via
    /// <c>aria-describedby</c>.
    /// </summary>
    public Task DescribeByAsync(ElementReference container, string? id)
    {
        return InvokeAsync("describeBy", container, id);
    }

    /// <summary>
    /// Focuses the form control inside <paramref name="container"/>.
    /// </summary>
    public Task FocusControlAsync(ElementReference container)
    {
        return InvokeAsync("focusControl", container);
    }

    /// <summary>
    /// Returns the rendered control's HTML5 validity state
    /// when interop is available, or <c>null</c> otherwise.
    /// </summary>
    public async Task<EvviviaInputValidity?> ReadValidityAsync(ElementReference container)
    {
        try
        {
            var module = await ModuleAsync;
            // A JSON null from the module also deserializes to null, so null covers both no
            // payload and unavailable interop.
            return await module.InvokeAsync<EvviviaInputValidity>(
                "readValidity",
                container);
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
    /// Reads the browser's UTC offset in minutes for the supplied local
    /// date / time. Returns <c>null</c> when interop is unavailable.
    /// </summary>
    public async Task<int?> TimezoneOffsetMinutesAsync(string isoLocal)
    {
        try
        {
            var module = await ModuleAsync;
            // The string is passed to JS untouched, so the offset comes from the browser for that
            // local moment rather than from the server. Null also results when the module itself
            // returns null.
            return await module.InvokeAsync<int?>(
                "readTimezoneOffset",
                isoLocal);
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
    /// params packs the arguments and InvokeVoidAsync spreads them back out, so each value reaches
    /// JS as its own argument in the order given.
    /// </summary>
    private async Task InvokeAsync(string identifier, params object?[] args)
    {
        try
        {
            // Only the four listed exception types are swallowed; any other exception propagates
            // to the caller.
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
            // A faulted cached import rethrows here and is swallowed.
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
