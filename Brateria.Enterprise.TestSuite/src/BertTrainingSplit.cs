namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Split of BERT training data.
/// </summary>
public enum BertTrainingSplit
{
    /// <summary>
    /// Train is zero, so an unset split selects Train.
    /// </summary>
    Train = 0,
    Calibration = 1,
    /// <summary>
    /// Held back from training to validate the trained model (the builder sends every fifth incoming document here).
    /// </summary>
    Validation = 2
}
