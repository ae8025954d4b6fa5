/*
 * Holds a statistics record of one finished process: its state, tags and note, timing, licence and
 * page counts, mail-handling flags, result location, and the ids of the rows it belongs to. The
 * text properties carry StringLength limits for validation: 255 characters for the tags and tag
 * description, and 1000 for the note, the mail folders and the result fields. Each nullable id has
 * a virtual property of matching name for the related row, and the three collections hold the
 * export batches, process steps and rule steps of the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Statistics copy of a finished Process, written when the live process is removed. Id is the
    /// id of that process, not one the database makes. The three collections start as empty
    /// sets, so a new record can be filled before it is added.
    /// </summary>
    [Serializable]
    public class StatsProcess
    {
        public StatsProcess()
        {
            // Because these are HashSets, adding an item the set already holds (by the item's
            // Equals) leaves the collection unchanged.
            StatsExportBatches = new HashSet<StatsExportBatch>();
            StatsProcessSteps = new HashSet<StatsProcessStep>();
            StatsRuleSteps = new HashSet<StatsRuleStep>();
        }

        public int Id { get; set; }

        public InitProcessActions InitProcessAction { get; set; }
        public ProcessStates ProcessState { get; set; }

        public string AccessLabel { get; set; }
        public string AccessUsers { get; set; }
        public string AccessGroups { get; set; }
        public bool IsDossierManagerProcess { get; set; }

        /// <summary>
        /// Validation rejects a tag longer than 255 characters. MinimumLength 0 accepts an empty
        /// string, and StringLength treats null as valid.
        /// </summary>
        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag1 { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag2 { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag3 { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag4 { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTag5 { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string ProcessTagDescription { get; set; }

        /// <summary>
        /// The limit here is 1000 rather than the tags' 255. A note of 1001 characters fails
        /// validation.
        /// </summary>
        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcessNote { get; set; }

        public bool BodyImported { get; set; }
        /// <summary>
        /// These times are nullable, so an unrecorded moment reads null rather than
        /// DateTime.MinValue, which a plain DateTime would default to.
        /// </summary>
        public DateTime? StartProcessTime { get; set; }
        public DateTime? EndProcessTime { get; set; }
        public DateTime? StartDownloadTime { get; set; }
        public DateTime? EndDownloadTime { get; set; }

        public int LicenseCount { get; set; }
        public int AdvLicenseCount { get; set; }
        public int PageLicenseCount { get; set; }
        public int PageCount { get; set; }
        public int DocCount { get; set; }
        public int DocCountError { get; set; }
        public int LastExportActivity { get; set; }

        public bool ObjectDeleted { get; set; }
        public bool MailForwarded { get; set; }
        public bool MailSentToAdmin { get; set; }
        public bool RepliedToSender { get; set; }
        public bool ErrorMailForwarded { get; set; }
        public bool ErrorMailSentToAdmin { get; set; }
        public bool RepliedErrorToSender { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string SrcMailFolder { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string DestMailFolder { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcMailFolder { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcessResultPath { get; set; }

        public bool ProcessResultCanDownload { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string ProcessResultRemovedByUser { get; set; }

        public DateTime? ProcessResultRemovedTime { get; set; }

        public string MatchedRules { get; set; }
        public string LastActiveUser { get; set; }

        /// <summary>
        /// Each id names a row of the virtual property below with the matching name
        /// (ImportedObjectId with ImportedObject, AccountId with Account, and so on). Because the
        /// id is int?, the record can exist without that row.
        /// </summary>
        public int? ImportedObjectId { get; set; }
        public int? AccountId { get; set; }
        public int? WorkflowId { get; set; }
        public int? ExecutionContainerId { get; set; }
        public int? ServiceId { get; set; }
        public int? ProfileId { get; set; }
        public int? ProjectId { get; set; }

        /// <summary>
        /// These are virtual, so a derived proxy type can override them, for example to load the
        /// related row on first access.
        /// </summary>
        public virtual ImportedObject ImportedObject { get; set; }
        public virtual Accounts Account { get; set; }
        public virtual Workflows Workflow { get; set; }
        public virtual ExecutionContainers ExecutionContainer { get; set; }
        public virtual Services Service { get; set; }
        public virtual Profiles Profile { get; set; }
        public virtual Projects Project { get; set; }

        /// <summary>
        /// Unlike the navigation properties above, these start as the empty sets made by the
        /// constructor. A setter call can replace a set with another collection, or with null.
        /// </summary>
        public virtual ICollection<StatsExportBatch> StatsExportBatches { get; set; }
        public virtual ICollection<StatsProcessStep> StatsProcessSteps { get; set; }
        public virtual ICollection<StatsRuleStep> StatsRuleSteps { get; set; }
    }
}
