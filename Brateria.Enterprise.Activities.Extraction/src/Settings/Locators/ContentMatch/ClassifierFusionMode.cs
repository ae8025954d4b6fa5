/*
 * Names four strategies for fusing classifier results into one decision.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum ClassifierFusionMode
{
    ReciprocalRankFusion,
    ConfidenceGatedAgreement,
    CalibratedLinear,
    AdaptiveMaturityGate
}
