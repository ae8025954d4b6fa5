using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Brateria.Components.Interop;

/// <summary>
/// Shared lifecycle helper for JS handles handed out by the
/// interop modules. Every method on this type swallows the
/// documented JS-unavailable exception set, so callers degrade
/// gracefully when interop is unavailable rather than crashing
/// the component.
/// </summary>
internal static class EvviviaHandle
{
    /// <summary>
    /// Calls <c>dispose</c> on the supplied JS object reference and then
    /// disposes the reference itself, if non-null.
    /// </summary>
    public static async Task ReleaseAsync(IJSObjectReference? handle)
    {
        // Null is accepted so callers can pass a handle that ShowModalAsync returned as null.
        if (handle is null)
        {
            return;
        }

        try
        {
            // The JS dispose runs first because, once DisposeAsync frees the reference, it can no
            // longer be invoked.
            await handle.InvokeVoidAsync("dispose");
            await handle.DisposeAsync();
        }
        catch (Exception ex) when (ex is JSException
                                       or JSDisconnectedException
                                       or System.OperationCanceledException
                                       or System.InvalidOperationException)
        {
        }
    }
}
