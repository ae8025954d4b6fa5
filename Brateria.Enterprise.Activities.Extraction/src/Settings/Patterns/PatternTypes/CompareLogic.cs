/*
 * Comparison operators for pattern values, each carrying its symbol as a DescriptionAttribute, for
 * example ">=" for LargerOrEquals; None carries the text "None".
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes
{
    public enum CompareLogic
    {
        [Description("None")]
        None,
        [Description(">")]
        Larger,
        [Description(">=")]
        LargerOrEquals,
        [Description("<")]
        Smaller,
        [Description("<=")]
        SmallerOrEquals,
        [Description("=")]
        Equals,
        [Description("<>")]
        Different
    }
}
