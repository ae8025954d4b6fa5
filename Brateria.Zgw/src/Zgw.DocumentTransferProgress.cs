/*
 * Immutable snapshot of a transfer's stage, document URL, confirmed byte count and optional
 * current part.
 */
namespace Brateria.Zgw;

public sealed record DocumentTransferProgress(string Stage, string DocumentUrl, long ConfirmedBytes, long? CurrentPart);
