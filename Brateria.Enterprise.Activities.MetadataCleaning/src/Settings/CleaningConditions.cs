using System.ComponentModel;

namespace Brateria.Enterprise.Activities.MetadataCleaning.Settings;

/// <summary>
/// Represents the available metadata cleaning types.
/// </summary>
public enum MetadataCleaningTypes
{
    /// <summary>
    /// FullCleaning has value 0, so an unset MetadataCleaningTypes field means full cleaning.
    /// Reordering these members changes that default.
    /// </summary>
    [Description("Clean all metadata except title and dates")]
    FullCleaning,
    [Description("Custom metadata cleaning")]
    PartialCleaning
}

/// <summary>
/// Represents the options for cleaning properties in documents.
/// </summary>
public enum CleaningConditions
{
    /// <summary>
    /// No cleaning will be performed.
    /// </summary>
    [Description("No cleaning")]
    NoCleaning = 0,

    /// <summary>
    /// Always clean the properties, regardless of their values.
    /// </summary>
    [Description("Clean always")]
    CleanAlways = 1,

    /// <summary>
    /// Clean the properties conditionally based on a regular expression.
    /// Only clean if the property has a value, matches no exclusion pattern, and matches a removal pattern.
    /// </summary>
    [Description("Clean conditionally")]
    CleanConditionallyByRegex = 2
}
