using System;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Statistics copy of a ProcessStep, kept after the live process is removed. ActivityIndex
    /// numbers the steps of one process from 1.
    /// </summary>
    [Serializable]
    public class StatsProcessStep
    {
        public int Id { get; set; }
        public int ActivityIndex { get; set; }

        /// <summary>
        /// ActivityName and User allow 100 characters, and Note allows 1000.
        /// </summary>
        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string ActivityName { get; set; }

        public ActivityTypes ActivityType { get; set; }
        public ActivityStates State { get; set; }

        /// <summary>
        /// Start and end counts are kept apart, so the change over a step is their difference: 10
        /// at start and 8 at end is 2 fewer.
        /// </summary>
        public int DocCountStart { get; set; }
        public int DocCountEnd { get; set; }
        public int DocCountErrStart { get; set; }
        public int DocCountErrEnd { get; set; }

        public DateTime? StartProcessTime { get; set; }
        public DateTime? EndProcessTime { get; set; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
        public string Note { get; set; }

        [StringLength(100, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 100 characters")]
        public string User { get; set; }

        /// <summary>
        /// Nullable, so a step row can exist without its process link.
        /// </summary>
        public int? StatsProcessId { get; set; }
        public virtual StatsProcess StatsProcess { get; set; }
    }
}
