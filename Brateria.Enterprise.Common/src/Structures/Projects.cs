/*
 * Project record with a stable GUID, name, path, active and API-visibility flags, working and log
 * folders, and collections of the accounts, workflows, profiles, processes and stats processes
 * under it; none of these collections are created here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Common.Structures
{
    public class Projects
    {
        public int Id { get; set; }
        public Guid ProjectGuid { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Name { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Path { get; set; }
        public bool IsActive { get; set; }
        public bool IsApiVisible { get; set; }
        public string WorkingFolder { get; set; }
        public string LogFolder { get; set; }

        /// <summary>
        /// LastProcessed and IsExternal are NotMapped and hold only in-memory values, so a freshly
        /// loaded project has null and false here until they are set.
        /// </summary>
        [NotMapped]
        public DateTime? LastProcessed { get; set; }

        [NotMapped]
        public bool IsExternal { get; set; }

        public virtual ICollection<Accounts> Accounts { get; set; }
        public virtual ICollection<Workflows> Workflows { get; set; }
        public virtual ICollection<Profiles> Profiles { get; set; }
        public virtual ICollection<Process> Processes { get; set; }
        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
    }
}
