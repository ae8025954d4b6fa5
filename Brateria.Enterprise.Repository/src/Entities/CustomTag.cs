/*
 * Named tag that can be attached to documents and folders through the DocumentCustomTag and
 * DocumentFolderCustomTag join rows.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class CustomTag
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    /// <summary>
    /// New tags start active unless a caller sets otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    public ICollection<DocumentCustomTag> Documents { get; set; } = [];
    public ICollection<DocumentFolderCustomTag> DocumentFolders { get; set; } = [];
}
