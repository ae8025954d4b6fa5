/*
 * Kinds of classification condition and two match logic values used by the classification
 * settings.
 */
using  System.ComponentModel;

namespace Brateria.Enterprise.Activities.Classification.Settings
{

    public enum ClassificationTypes
    {
        Locator,
        /// <summary>
        /// The explicit 2 means no member has the value 1, and the following members continue from
        /// 3 up to All at 8.
        /// </summary>
        ExtractionField = 2,
        Origin,
        /// <summary>
        /// The Description attribute gives display text for this member.
        /// </summary>
        [Description("Original Filename")]
        OriginalFileName,
        Script,
        IndexInParent,
        Classifier,
        All
    }

    public enum MatchLogic
    {
        Condition,
        Result,
    }

}
