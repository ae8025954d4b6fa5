namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Maps to the Documents table columns with common metadata fields.
/// </summary>
public sealed record DocumentExtractionCommonUpsertRow
{
    /// <summary>
    /// Not required, so it stays 0 if an initializer leaves it out; every other field may be null.
    /// </summary>
    public long DocumentId { get; init; }
    public string? DocumentNumber { get; init; }
    public string? CaseNumber { get; init; }
    public string? Subject { get; init; }
    public string? Sender { get; init; }
    public string? Recipient { get; init; }
    public DateTime? DocumentDate { get; init; }
    public DateTime? ExtractedAt { get; init; }
}
