/*
 * Confidence levels for restricting overlapping zones: the ValidConfidenceLevels set plus None.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
    public enum ZoneOverlapRestrictionLevels
    {
        /// <summary>
        /// None is 0, so High is 1 here but 0 in ValidConfidenceLevels.
        /// </summary>
        [Description("No restrictions")]
        None,
        [Description("Above or equal to upper confidence")]
        High,
        [Description("Above or equal to lower confidence")]
        Medium,
        [Description("All confidences")]
        Low,
    }
}
