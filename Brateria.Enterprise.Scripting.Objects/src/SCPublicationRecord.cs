/*
 * Takes a read-only snapshot of a Publication for scripts. The constructor copies its ten values
 * once, and each property has only a getter. Later changes to the source Publication object
 * therefore do not reach a record that has already been built. The constructor is internal, so
 * scripts get records only from code in this assembly.
 */
using Brateria.Enterprise.Common.Structures;
using System;

namespace Brateria.Enterprise.Scripting.Objects;

public sealed class SCPublicationRecord
{
    /// <summary>
    /// There is no null check, so a null publication fails on the first property read.
    /// </summary>
    internal SCPublicationRecord(Publication publication)
    {
        Id = publication.Id;
        ProcessId = publication.ProcessId;
        DossierId = publication.DossierId;
        DocumentId = publication.DocumentId;
        PlatformDocumentId = publication.PlatformDocumentId;
        Hash = publication.Hash;
        IsDossierManager = publication.IsDossierManager;
        PublishedAtUtc = publication.PublishedAtUtc;
        DeletedAtUtc = publication.DeletedAtUtc;
        DeletedByProcessId = publication.DeletedByProcessId;
    }

    public int Id { get; }
    public int ProcessId { get; }
    public int DossierId { get; }
    public int DocumentId { get; }
    public Guid PlatformDocumentId { get; }
    public string? Hash { get; }
    public bool IsDossierManager { get; }
    public DateTime PublishedAtUtc { get; }
    public DateTime? DeletedAtUtc { get; }
    public int? DeletedByProcessId { get; }
}
