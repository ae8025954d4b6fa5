using System;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// One found value of a field: the text, where it was found (document, media, page, OCR line)
/// and its validation state.
/// </summary>
public interface IAlternative
{
    OcrLine Line { get; set; }

    WorkflowDocument Document { get; set; }

    int MediaIndex { get; set; }

    int PageIndex { get; set; }

    string FileNameFull { get; set; }

    string FileName { get; }

    string Value { get; set; }

    string DisplayValue { get; set; }

    string DescriptionValue { get; set; }

    string ErrDescription { get; set; }

    string MatchedAnchorsString { get; set; }

    string SearchItemName { get; set; }

    string TrainingInitialTemplate { get; set; }

    Guid? TrainingInitialFieldId { get; set; }

    double Confidence { get; set; }

    double OmrFillPerc { get; set; }

    int OffsetX { get; set; }

    int OffsetY { get; set; }

    double OriginalTop { get; set; }

    double OriginalHeight { get; set; }

    bool ForcePreventZoneRemovalShrink { get; set; }

    bool IsPreventZoneRemovalShrink { get; }

    string RecordIndex { get; set; }

    Guid RecordDatabaseId { get; set; }

    bool IsValidationValid { get; }

    bool? IsValidationRuleValid { get; set; }

    bool IsValidationZoneInvalid { get; set; }

    bool IsValidationModified { get; set; }

    bool IsValidationForced { get; set; }

    bool IsValidationAlwaysValid { get; set; }

    bool IsValidationConfirmed { get; set; }

    bool IsValidationConfirmedInitial { get; set; }

    bool IsValidationFieldRequired { get; set; }

    /// <summary>
    /// Other candidates found for the same value (011 ValidationRuleInvoice strips their signs).
    /// </summary>
    System.Collections.Generic.List<IAlternative> Alternatives { get; }

    /// <summary>
    /// Takes over the field-wide validation flags of the result the alternative is added to.
    /// </summary>
    void InheritPropertiesFromResult(IExtractionResult result);
}
