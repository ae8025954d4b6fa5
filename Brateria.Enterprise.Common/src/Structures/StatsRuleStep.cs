using System;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// One rule checked while matching an imported object to a workflow, kept with the statistics
    /// of its process.
    /// </summary>
    [Serializable]
    public class StatsRuleStep
    {
        public int Id { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string RuleName { get; set; }

        public bool IsMatched { get; set; }
        public DateTime? StartProcessTime { get; set; }
        public DateTime? EndProcessTime { get; set; }

        public int? StatsProcessId { get; set; }
        public virtual StatsProcess StatsProcess { get; set; }
    }
}
