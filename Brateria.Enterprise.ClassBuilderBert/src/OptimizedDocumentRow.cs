/*
 * Records holding a labeled text row with its split, a suggested label's confidence and
 * correctness, and a label-to-split assignment.
 */
namespace Brateria.Enterprise.ClassBuilderBert;

internal sealed record OptimizedDocumentRow(
    string Id,
    string Label,
    string Text,
    string Split)
{
    /// <summary>
    /// GroupId is empty unless set at initialization.
    /// </summary>
    public string GroupId { get; init; } = "";

    public bool IndependentLabelReview { get; init; }
}

internal sealed record OptimizedConfidenceFeedback(
    string SuggestedLabel,
    double Confidence,
    bool Correct);

/// <summary>
/// GroupId defaults to empty when omitted.
/// </summary>
internal sealed record OptimizedSplitAssignment(
    string Label,
    string Split,
    string GroupId = "");
