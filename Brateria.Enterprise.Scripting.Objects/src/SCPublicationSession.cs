/*
 * Wraps an IPublicationSession for scripts by passing each call, including Dispose, to it.
 * Publications that come back are turned into SCPublicationRecord snapshots.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;

namespace Brateria.Enterprise.Scripting.Objects;

public sealed class SCPublicationSession : IDisposable
{
    private readonly IPublicationSession session;

    internal SCPublicationSession(IPublicationSession session)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// A new snapshot is built on each read, so read this again after MarkActiveDeleted or Register
    /// to see the change.
    /// </summary>
    public SCPublicationRecord? ActivePublication =>
        session.ActivePublication is null ? null : new SCPublicationRecord(session.ActivePublication);

    public void MarkActiveDeleted() => session.MarkActiveDeleted();

    public SCPublicationRecord Register(Guid platformDocumentId, string? hash, bool isDossierManager) =>
        new(session.Register(platformDocumentId, hash, isDossierManager));

    public void Dispose() => session.Dispose();
}
