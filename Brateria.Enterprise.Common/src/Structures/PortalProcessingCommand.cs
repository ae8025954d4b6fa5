/*
 * One command in a portal processing session, identified by CommandId and a revision number and
 * carrying its type name and a JSON payload string; both strings default to empty, not null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    public class PortalProcessingCommand
    {
        public long Id { get; set; }

        public Guid SessionId { get; set; }

        public Guid CommandId { get; set; }

        public long Revision { get; set; }

        [MaxLength(100)]
        public string CommandType { get; set; } = string.Empty;

        public string PayloadJson { get; set; } = string.Empty;

        public DateTime CreatedUtc { get; set; }

        public virtual PortalProcessingSession Session { get; set; }
    }
}
