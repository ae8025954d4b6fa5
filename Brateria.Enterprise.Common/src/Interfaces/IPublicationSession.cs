using System;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Registers the publication of a document for the duration of a session.
/// </summary>
public interface IPublicationSession : IDisposable
{
    Publication ActivePublication { get; }

    Publication Register(Guid platformDocumentId, string hash, bool isDossierManager);

    void MarkActiveDeleted();
}
