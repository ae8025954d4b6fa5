/*
 * Choice of whether zone merging runs, and when the blacklist is applied around it.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
{
    public enum MergeZonesLogic
    {
        /// <summary>
        /// Value 0, so an unset field means no merging.
        /// </summary>
        [Description("No merging")]
        NoMerging,
        [Description("Merge zones and apply blacklist after")]
        MergeWithBlacklistAfter,
        [Description("Merge zones and apply blacklist before and after merge")]
        MergeWithBlackListBeforeAfter,
    }
}
