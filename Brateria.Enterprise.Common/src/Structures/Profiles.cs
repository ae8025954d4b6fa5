/*
 * Profile record with a stable GUID, a name capped at 255 characters by validation only, an active
 * flag, its project, and the processes and stats processes that refer to it; the collections are
 * not created here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Common.Structures
{
    public class Profiles
    {
        public int Id { get; set; }
        public Guid ProfileGuid { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Name { get; set; }
        public bool IsActive { get; set; }

        
        public virtual Projects Project { get; set; }
        public virtual ICollection<Process> Processes { get; set; }
        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
    }
}
