namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Whether a model root should train now, with the labels that have enough examples.
/// </summary>
public sealed record BertReadinessDecision(
    bool IsReady,
    string Reason,
    IReadOnlyList<string> MatureLabels,
    int RequiredLabels,
    int PendingTotal);
