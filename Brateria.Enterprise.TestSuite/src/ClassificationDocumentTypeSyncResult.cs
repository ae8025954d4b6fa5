namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Outcome of ensuring a classification document type exists and any referenced doc review profiles include it.
/// </summary>
public sealed record ClassificationDocumentTypeSyncResult(
    string Label,
    Guid DocumentTypeId,
    IReadOnlyList<string> ProfilesAddedTo,
    IReadOnlyList<string> ProfilesAlreadyContaining,
    IReadOnlyList<string> DocReviewProfilesUpdated);
