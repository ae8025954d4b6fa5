/*
 * Publication record that links a process, dossier and document to a platform document GUID and a
 * hash, with the UTC publish time and a nullable deletion time and deleting process id.
 */
using System;

namespace Brateria.Enterprise.Common.Structures
{
    public class Publication
    {
        public int Id { get; set; }

        public int ProcessId { get; set; }
        public int DossierId { get; set; }
        public int DocumentId { get; set; }

        public Guid PlatformDocumentId { get; set; }

        public string Hash { get; set; }

        public bool IsDossierManager { get; set; }

        public DateTime PublishedAtUtc { get; set; }

        public DateTime? DeletedAtUtc { get; set; }

        public int? DeletedByProcessId { get; set; }
    }
}
