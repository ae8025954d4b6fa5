/*
 * Sets a document's new state, together with its file name, comment, tags, note and activity
 * types, for a user.
 */
using System;
using System.Collections.Generic;
using Brateria.Dossiers.Contracts.V1.Document.Enums;

namespace Brateria.Dossiers.Contracts.V1.Document.Dto;

/// <summary>
/// New state of a document. DocumentTags are joined with "|".
/// </summary>
public class UpdateDocumentStateRequestDto
{
    public Guid DocumentId { get; set; }
    public DocumentState State { get; set; }
    public string FileName { get; set; }
    public string Comment { get; set; }
    public string DocumentTags { get; set; }
    public string SystemNote { get; set; }
    /// <summary>
    /// More than one activity type can be sent in one update.
    /// </summary>
    public IEnumerable<DocumentActivityType> ActivityTypes { get; set; }
    public string Username { get; set; }
}
