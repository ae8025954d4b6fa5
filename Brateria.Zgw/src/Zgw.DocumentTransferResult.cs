namespace Brateria.Zgw;

/// <summary>Thrown when a document transfer is cancelled; inspect State before retrying because the last request may have completed.</summary>
public sealed class DocumentTransferCanceledException : OperationCanceledException
{
    /// <summary>
    /// Snapshot of the transfer when cancellation hit; the last request may have completed, so
    /// check it before resuming.
    /// </summary>
    public DocumentTransferState State { get; }

    /// <summary>
    /// Internal so only the transfer code raises it; the token is passed on so callers can match
    /// their own cancellation.
    /// </summary>
    internal DocumentTransferCanceledException(DocumentTransferState state, CancellationToken token) : base("Document transfer cancelled. Inspect State before recovery; the last request may have completed.", token)
    {
        State = state;
    }
}
