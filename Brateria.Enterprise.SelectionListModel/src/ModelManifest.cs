namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// manifest.json of a SelectionListBuilder model version (schema 1 to 4). Files maps each
/// component file name to its SHA-256.
/// </summary>
public sealed class ModelManifest
{
    public int Schema { get; set; }
    public string ModelId { get; set; } = "";
    public string VersionId { get; set; } = "";
    /// <summary>"svm" for schema 1, "hybrid" for schemas 2 to 4.</summary>
    public string PredictionMethod { get; set; } = "";
    public string TextProfile { get; set; } = "";
    public bool AllowAutomaticAcceptance { get; set; }
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Schemas 3 and 4: the model whose TF-IDF and ONNX SVM this version reuses.</summary>
    public string? SvmModelId { get; set; }
    public string? SourceVersionId { get; set; }
    public string? SourceManifestSha256 { get; set; }
    public string TrainingDatasetId { get; set; } = "";
    public string[] TrainingHashes { get; set; } = [];
    /// <summary>The SVM regularisation C.</summary>
    public double Regularization { get; set; }
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public string? WorkProcessRulesSha256 { get; set; }
    public string? WorkProcessSourceVersionId { get; set; }
    /// <summary>
    /// The main manifest bytes a rules-only update was made from (base64 in JSON).
    /// </summary>
    public byte[]? WorkProcessMainManifest { get; set; }
}
