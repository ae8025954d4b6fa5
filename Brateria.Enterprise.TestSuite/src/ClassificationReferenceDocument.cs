namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Represents one document in the classification regression reference set.
/// </summary>
/// <param name="RelativePath">The file path relative to the input directory.</param>
/// <param name="Label">The reference label for the document.</param>
/// <param name="ContentId">The recorded content identifier value for the document.</param>
/// <param name="FileHash">The recorded file hash for the document.</param>
public sealed record ClassificationReferenceDocument(
    string RelativePath,
    string Label,
    string ContentId,
    string FileHash)
{
}
