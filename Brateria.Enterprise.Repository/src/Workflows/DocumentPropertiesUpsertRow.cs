namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Represents a single document properties row
/// that maps to our canonical DocumentProperties schema.
/// 
/// JSONB fields:
/// - Metadata: Aggregated document metadata
/// - Tags: Keyword list
/// 
/// Notes:
/// - MetaDateCreated, MetaDateLastSaved, DateCreated, DateModified, DateLastAccessed are timestamp columns
/// </summary>
public sealed record DocumentPropertiesUpsertRow
{
    /// <summary>
    /// Not required, so an initializer that leaves it out gets 0 instead of a compile error.
    /// </summary>
    public long DocumentId { get; init; }
    public string? ContentType { get; init; }
    public string? SourceUrl { get; init; }
    public string? Language { get; init; }
    public string? Author { get; init; }
    /// <summary>
    /// Record equality compares these collections by reference, and a with-copy shares the same
    /// instances, so changing one changes every copy.
    /// </summary>
    public List<string>? Tags { get; init; }
    public Dictionary<string, object>? Metadata { get; init; }
    public DateTime? DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public DateTime? DateLastAccessed { get; init; }
    public DateTime? MetaDateLastSaved { get; init; }
    public DateTime? MetaDateCreated { get; init; }
    public string? MetaLastSavedBy { get; init; }
    public string? MetaAuthor { get; init; }
    public string? MetaTitle { get; init; }
    public string? OrfFileName { get; init; }
    public string? MarkdownFileName { get; init; }
    public int? PageCount { get; init; }
}
