namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Confidence mode for synchronized agreement.
/// </summary>
public enum SynchronizedAgreementConfidenceMode
{
    /// <summary>
    /// AugmentLexicalConfidence is zero, making it the default confidence mode.
    /// </summary>
    AugmentLexicalConfidence = 0,
    RequireAgreementWhenBertAvailable = 1
}
