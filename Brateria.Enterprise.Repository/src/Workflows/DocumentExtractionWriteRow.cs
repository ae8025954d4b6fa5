namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Represents a single extraction row that maps to our DocumentExtractions schema.
/// </summary>
public sealed record DocumentExtractionWriteRow
{
    public long DocumentId { get; init; }
    /// <summary>
    /// Only FieldName is required; DocumentId stays 0 when an initializer leaves it out.
    /// </summary>
    public required string FieldName { get; init; }
    public string? FieldValue { get; init; }
    public string? FieldType { get; init; }
    public double? Confidence { get; init; }
    public DateTime? ExtractedAt { get; init; }
}
