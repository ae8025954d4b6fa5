namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Calibration scope for synchronized agreement.
/// </summary>
public enum SynchronizedAgreementCalibrationScope
{
    /// <summary>
    /// Global is zero, hence the default calibration scope when unset.
    /// </summary>
    Global = 0,
    PerType = 1,
    Hierarchical = 2
}
