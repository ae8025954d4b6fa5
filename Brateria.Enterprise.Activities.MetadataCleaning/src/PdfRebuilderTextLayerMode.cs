namespace Brateria.Enterprise.Activities.MetadataCleaning;

/// <summary>
/// Controls how the text layer of a rebuilt PDF is produced.
/// </summary>
public enum PdfRebuilderTextLayerMode
{
    /// <summary>
    /// Default: keep the source PDF's own text layer.
    /// </summary>
    PreserveSourceTextLayer = 0,

    /// <summary>
    /// Rebuild the text layer from an OCR result.
    /// </summary>
    RebuildFromMediumOcrResult = 1,
}
