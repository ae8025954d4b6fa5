/*
 * Persisted session for one process and module, holding the owner instance, user and tenant
 * identifiers, a checkpoint path and revision, timing fields and its commands. Strings default to
 * empty, Status defaults to "Active", and Commands starts as an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    public class PortalProcessingSession
    {
        public Guid Id { get; set; }

        public int ProcessId { get; set; }

        public int Module { get; set; }

        [MaxLength(100)]
        public string Status { get; set; } = "Active";

        [MaxLength(255)]
        public string OwnerInstanceId { get; set; } = string.Empty;

        /// <summary>
        /// Compared on update for optimistic concurrency, so a save fails if another writer has
        /// changed the revision since this row was read.
        /// </summary>
        [ConcurrencyCheck]
        public long Revision { get; set; }

        public long CheckpointRevision { get; set; }

        [MaxLength(255)]
        public string UserExternalId { get; set; } = string.Empty;

        [MaxLength(255)]
        public string UserDisplayName { get; set; } = string.Empty;

        [MaxLength(255)]
        public string TenantId { get; set; } = string.Empty;

        [MaxLength(1000)]
        public string CheckpointPath { get; set; } = string.Empty;

        public DateTime CreatedUtc { get; set; }

        public DateTime LastHeartbeatUtc { get; set; }

        public DateTime LeaseExpiresUtc { get; set; }

        public DateTime? ClosedUtc { get; set; }

        public virtual Process Process { get; set; }

        public virtual ICollection<PortalProcessingCommand> Commands { get; set; } = new List<PortalProcessingCommand>();
    }
}
