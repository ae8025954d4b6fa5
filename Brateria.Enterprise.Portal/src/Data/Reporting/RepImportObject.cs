/*
 * Holds the fields shared by the derived record types: an identifier, the init action and process
 * state, the last export activity, size, received and last-processed times, a process count,
 * DbType and the related StatsProcess entries. Subclasses add only their own text fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public class RepImportObject
    {
        public int Id { get; set; }
        public InitProcessActions? InitProcessAction { get; set; }
        public ProcessStates? ProcessState { get; set; }
        public ActivityTypes? LastExportActivity { get; set; }
        /// <summary>
        /// Yields "N/A" when no export activity is set or when it is ActivityTypes.Import; any
        /// other value is shown through its Description() text.
        /// </summary>
        public string ExportActivityString => LastExportActivity.HasValue && LastExportActivity != ActivityTypes.Import
            ? LastExportActivity.Description() 
            : "N/A";
        public decimal? Size { get; set; }
        public DateTime? DateReceived { get; set; }
        public DateTime? DateLastProcessed { get; set; }
        public int ProcessCount { get; set; }
        public int DbType { get; set; }
        private ICollection<StatsProcess>? _processes;
        public virtual ICollection<StatsProcess>? Processes { get => _processes; set { _processes = value; } }
    }
}
