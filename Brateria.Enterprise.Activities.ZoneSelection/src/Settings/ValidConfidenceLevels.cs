/*
 * Which confidence values count as valid, each labelled by its Description attribute.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
    public enum ValidConfidenceLevels
    {
        [Description("Above or equal to upper confidence")]
        High,
        [Description("Above or equal to lower confidence")]
        Medium,
        /// <summary>
        /// Applies no threshold at all.
        /// </summary>
        [Description("All confidences")]
        Low
    }
}
