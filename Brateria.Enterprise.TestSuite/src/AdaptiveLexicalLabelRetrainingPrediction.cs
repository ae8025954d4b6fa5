/*
 * Holds one path's baseline and retrained labels beside its original and reviewed expected labels,
 * with a correctness flag for each.
 */
namespace Brateria.Enterprise.TestSuite;

public sealed record AdaptiveLexicalLabelRetrainingPrediction(
    string Variant,
    string Scenario,
    int Seed,
    string RelativePath,
    string OriginalExpectedLabel,
    string ReviewedExpectedLabel,
    string BaselineLabel,
    string RetrainedLabel,
    bool BaselineCorrect,
    bool RetrainedCorrect);
