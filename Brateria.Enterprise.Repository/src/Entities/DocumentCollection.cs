/*
 * Groups documents under one named collection with a language, free-form string tags and key/value
 * metadata; Documents lists the members.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentCollection
{
    public long Id { get; set; }
    public string? SourceId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Language { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Values are typed object?, so entries may hold any type or null.
    /// </summary>
    public Dictionary<string, object?>? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    public ICollection<Document> Documents { get; set; } = [];
}
