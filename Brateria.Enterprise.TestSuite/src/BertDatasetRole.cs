namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Role of a dataset in BERT benchmarking.
/// </summary>
public enum BertDatasetRole
{
    /// <summary>
    /// Incoming is zero; explicit numbers survive reordering of these members.
    /// </summary>
    Incoming = 0,
    Development = 1,
    FinalTest = 2,
    LegacyProbe = 3
}
