/*
 * Looks up a content type for an extension in a fixed, case-insensitive table. Null, empty and
 * unknown extensions fall back to application/octet-stream.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Stuf;

/// <summary>
/// Maps a file extension (with its dot, e.g. ".pdf") to the MIME type sent as the content type of
/// a StUF document. Unknown extensions give "application/octet-stream".
/// </summary>
internal static class MimeTypeMapper
{
    /// <summary>
    /// Keys carry the leading dot and are matched ignoring case: ".PDF" gives application/pdf, but
    /// "pdf" without the dot falls back to octet-stream. Several keys share a type, such as
    /// .htm/.html, .jpg/.jpeg and .tif/.tiff.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        { ".pdf", "application/pdf" },
        { ".txt", "text/plain" },
        { ".csv", "text/csv" },
        { ".htm", "text/html" },
        { ".html", "text/html" },
        { ".xml", "application/xml" },
        { ".json", "application/json" },
        { ".rtf", "application/rtf" },
        { ".doc", "application/msword" },
        { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
        { ".xls", "application/vnd.ms-excel" },
        { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
        { ".ppt", "application/vnd.ms-powerpoint" },
        { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
        { ".odt", "application/vnd.oasis.opendocument.text" },
        { ".ods", "application/vnd.oasis.opendocument.spreadsheet" },
        { ".odp", "application/vnd.oasis.opendocument.presentation" },
        { ".eml", "message/rfc822" },
        { ".msg", "application/vnd.ms-outlook" },
        { ".zip", "application/zip" },
        { ".jpg", "image/jpeg" },
        { ".jpeg", "image/jpeg" },
        { ".png", "image/png" },
        { ".gif", "image/gif" },
        { ".bmp", "image/bmp" },
        { ".tif", "image/tiff" },
        { ".tiff", "image/tiff" }
    };

    public static string GetMimeType(string extension)
    {
        // The null check comes first because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key.
        if (!string.IsNullOrEmpty(extension) && MimeTypes.TryGetValue(extension, out var mimeType))
        {
            return mimeType;
        }

        return "application/octet-stream";
    }
}
