/*
 * Classifies what an extraction pattern applies to, with DescriptionAttribute text for display;
 * All is described as ignoring patterns altogether.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Patterns
{
    public enum ExtractionPatternTypes
    {
        [Description("All - Patterns are ignored")]
        All,

        [Description("Locator")]
        Locator,

        [Description("ExtractionField")]
        ExtractionField,

        [Description("Original filename")]
        FileName,

        [Description("Origin")]
        Origin
    }
}
