namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Одна строка результата классификации: метка, вероятность и решение по порогу.
    /// Only the top row of a result list can be confident; every row carries the same decision
    /// score, threshold and threshold kind.
    /// </summary>
    public sealed record ClassificationResultOnnx(
        string DocumentType,
        double Confidence,
        bool IsConfident,
        double DecisionScore,
        double? Threshold,
        string ThresholdKind);
}
