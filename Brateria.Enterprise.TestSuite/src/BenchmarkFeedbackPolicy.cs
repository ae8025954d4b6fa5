namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Determines which documents provide benchmark feedback.
/// </summary>
public enum BenchmarkFeedbackPolicy
{
    /// <summary>
    /// Zero member, so an unset policy takes feedback from every document.
    /// </summary>
    EveryIncomingDocument = 0,
    DocReviewRequiredOnly = 1
}
