namespace Brateria.Components.Components.EvviviaOverlay;

/// <summary>
/// The request object handed to <see cref="EvviviaOverlayBase.OnClosing"/>, allowing
/// an overlay to veto a close triggered by the user.
/// </summary>
/// <remarks>
/// Call <see cref="Cancel"/> to keep the overlay open. Doing nothing lets the
/// close proceed.
/// </remarks>
public sealed class EvviviaCloseRequest
{
    /// <summary>
    /// Nothing ever resets IsCancelled, so a single Cancel call from any handler keeps the overlay
    /// open for this request.
    /// </summary>
    public EvviviaCloseRequest(EvviviaCloseReason reason)
    {
        Reason = reason;
    }

    /// <summary>Why the close was triggered.</summary>
    public EvviviaCloseReason Reason { get; }

    /// <summary>Whether the close has been cancelled.</summary>
    public bool IsCancelled { get; private set; }

    /// <summary>Keep the overlay open.</summary>
    public void Cancel() => IsCancelled = true;
}
