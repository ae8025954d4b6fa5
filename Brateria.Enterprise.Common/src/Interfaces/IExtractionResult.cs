using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The result of one extraction field on a document or batch: its alternatives and the
/// validation state read from and written to them.
/// </summary>
public interface IExtractionResult
{
    List<IAlternative> Alternatives { get; set; }

    IExtractionField ExtractionField { get; set; }

    string Value { get; set; }

    string DisplayValue { get; }

    string ErrDescription { get; }

    bool IsExtractionError { get; }

    TrainingStates TrainingState { get; set; }

    int ValidationMinConfidenceUpper { get; set; }

    int ValidationMinConfidenceLower { get; set; }

    bool IsValidationValid { get; }

    bool IsValidationModified { get; set; }

    bool IsValidationForced { get; set; }

    bool IsValidationAlwaysValid { get; set; }

    bool IsValidationConfirmUntrained { get; set; }

    bool IsValidationAssignable { get; set; }

    bool IsValidationConfirmed { get; set; }

    bool IsValidationConfirmedInitial { get; set; }

    bool IsValidationFieldRequired { get; set; }

    bool IsValidationFieldIgnored { get; set; }

    bool IsValidationFieldRefreshRequired { get; set; }
}
