/*
 * Descriptive data kept beside a Document: content type, origin, language, tags and free-form
 * metadata, file and embedded dates and names, generated file names and a page count.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// One row per document, keyed by the document id.
/// </summary>
public class DocumentProperties
{
    public long DocumentId { get; set; }
    public string? ContentType { get; set; }
    public string? SourceUrl { get; set; }
    public string? Language { get; set; }
    public string? Author { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Metadata maps keys to untyped values, so a reader must check each value's runtime type.
    /// </summary>
    public Dictionary<string, object>? Metadata { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public DateTime? DateLastAccessed { get; set; }
    public string? MetaLastSavedBy { get; set; }
    public string? MetaAuthor { get; set; }
    public string? MetaTitle { get; set; }
    public DateTime? MetaDateCreated { get; set; }
    public DateTime? MetaDateLastSaved { get; set; }
    public string? OrfFileName { get; set; }
    public string? MarkdownFileName { get; set; }
    /// <summary>
    /// Null means the page count was not set, which is different from zero pages.
    /// </summary>
    public int? PageCount { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
}
