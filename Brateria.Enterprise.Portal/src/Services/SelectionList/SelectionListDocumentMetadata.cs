/*
 * Describes a document's file: name, location, source, size and optional timestamps, with content
 * type, extension, checksum and inventory name settable only by initializers.
 */
using System;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListDocumentMetadata(
    string Title,
    string FileName,
    string FolderPath,
    string Source,
    long FileSize,
    DateTime? Created,
    DateTime? Modified)
{
    public string ContentType { get; init; }

    public string Extension { get; init; }

    public string Checksum { get; init; }

    public string InventoryName { get; init; }
}
