using Brateria.Enterprise.Activities.Validation.Settings;

namespace Brateria.Enterprise.Activities.Inventory.Services;

// Carries the generic validation candidate evidence.
public sealed record SelectionListValidationCandidate(
    string ClassKey,
    string SubclassKey,
    double? Score,
    SelectionListScoreScale ScoreScale,
    string ScoreField,
    string? WorkProcessStatus = null,
    string? WorkProcessReason = null);
