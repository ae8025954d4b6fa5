namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Kind of BERT confidence policy.
/// </summary>
public enum BertConfidencePolicyKind
{
    /// <summary>
    /// ModelCalibration is zero and is what an unset policy yields.
    /// </summary>
    ModelCalibration = 0,
    ErrorGuard = 1,
    EmpiricalPerType = 2,
    WilsonPerType = 3,
    WilsonGlobal = 4,
    WilsonHierarchical = 5
}
