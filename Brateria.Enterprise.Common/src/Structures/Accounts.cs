/*
 * Account record with its length-limited text fields, its flags, optional links to a project, a
 * tenant and a component blob, and the processes and statistics entries tied to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Account row of the main database (one per account, and per mailbox user of a mail
    /// account). The collections start as empty sets.
    /// </summary>
    [Serializable]
    public class Accounts
    {
        /// <summary>
        /// The collections start as empty sets, so code that adds to them needs no null check on a
        /// new instance.
        /// </summary>
        public Accounts()
        {
            Processes = new HashSet<Process>();
            StatsProcesses = new HashSet<StatsProcess>();
        }

        public int Id { get; set; }
        public Guid AccountGuid { get; set; }

        /// <summary>
        /// MinimumLength 0 lets an empty name pass; only the length of at most 255 characters is
        /// enforced.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Name { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string AccountHost { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string AccountDomain { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string AccountUserName { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string AccountMailbox { get; set; }

        public bool IsActive { get; set; }
        public bool IsApiVisible { get; set; }
        public bool IsGlobal { get; set; }

        /// <summary>
        /// Nullable, so an account need not belong to a project; the same holds for the tenant and
        /// component blob links below.
        /// </summary>
        public int? ProjectId { get; set; }
        public virtual Projects Project { get; set; }

        public int? TenantId { get; set; }
        public virtual Tenants Tenant { get; set; }

        public Guid? ComponentBlobId { get; set; }
        public virtual ComponentBlob ComponentBlob { get; set; }

        /// <summary>
        /// Each is a set of process records belonging to the account; the constructor fills them
        /// with empty HashSets.
        /// </summary>
        public virtual ICollection<Process> Processes { get; set; }
        public virtual ICollection<StatsProcess> StatsProcesses { get; set; }
    }
}
