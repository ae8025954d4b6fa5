using Brateria.Zgw.Models.Documenten;

namespace Brateria.Zgw;

/// <summary>
/// How far an upload, content replacement or metadata update got. Stage names the step that runs
/// or failed (Create, Lock, Update, UpdateMetadata, UploadPart, Unlock, Complete); LockId stays set
/// while the document is still locked, so the caller can unlock it.
/// </summary>
public sealed record DocumentTransferState
{
    public string Stage { get; init; } = "";
    public string? DocumentUrl { get; init; }
    public string? LockId { get; init; }
    public long? Version { get; init; }
    /// <summary>
    /// Bytes of the parts the server confirmed as complete.
    /// </summary>
    public long ConfirmedBytes { get; init; }
    /// <summary>
    /// The parts the server asked for, as create or update returned them.
    /// </summary>
    public IReadOnlyList<BestandsDeel> Parts { get; init; } = [];
    /// <summary>
    /// Volgnummers of the parts uploaded and confirmed, in upload order.
    /// </summary>
    public IReadOnlyList<long> CompletedParts { get; init; } = [];
}
