namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// How the main process is ranked: the SVM alone, or the SVM re-ranked with catalog matching.
/// </summary>
public enum PredictionMethod
{
    Svm,

    Hybrid
}

/// <summary>
/// How work processes (subprocesses) under the predicted main process are suggested.
/// </summary>
public enum WorkProcessRecognitionMode
{
    Off,

    Catalog,

    RankedCatalog
}

/// <summary>
/// How a secondary catalog's prediction is combined with the primary top three.
/// </summary>
public enum CrossmatchMode
{
    /// <summary>
    /// Proposals keep the primary rank order.
    /// </summary>
    PrimaryOnly,

    /// <summary>
    /// Resolved proposals move first, then by joint score.
    /// </summary>
    JointTopThree
}
