/*
 * Replaces placeholder tokens of the form {CE...} in a text with values taken from a
 * DocumentProcessState or from the current clock. ConvertText finds each token with a generated
 * regex that ignores case and passes it to Resolve. Resolve strips the token's delimiters, splits
 * off an optional bracketed format and picks a value by the upper-cased key. A token with an
 * unknown key is left in the text unchanged.
 */
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Processing.Contracts;

public static partial class DocumentProcessFieldResolver
{
    public static string ConvertText(string text, DocumentProcessState state)
    {
        // Empty or null text returns early, so a null state goes unchecked in that case.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        ArgumentNullException.ThrowIfNull(state);

        return ProcessFieldPattern().Replace(text, match => Resolve(match.Value, state));
    }

    private static string Resolve(string token, DocumentProcessState state)
    {
        // Drops the three leading characters and the closing brace: "{CEcurrentDate[yyyy]}" gives
        // "currentDate[yyyy]", then key "CURRENTDATE" and format "yyyy".
        var field = token[3..^1];
        var key = field.Split('[', 2)[0].ToUpperInvariant();
        var format = GetFormat(field);

        return key switch
        {
            "GUID" => Guid.NewGuid().ToString(),
            "GUIDGLOBAL" => state.Id.ToString(),
            "CURRENTDATE" => DateTime.Now.ToString(format ?? "dd/MM/yyyy"),
            "CURRENTTIME" => DateTime.Now.ToString(format ?? "HH:mm:ss"),
            "TIMESTAMP" => DateTime.Now.ToString(format ?? "yyyyMMddHHmmssfff"),
            "IMPORTDATE" => DateTime.Now.ToString(format ?? "dd/MM/yyyy HH:mm:ss"),
            "FOLDERNAME" or "IMPORTOBJECTNAME" => state.Info?.FolderName ?? string.Empty,
            "EXTDOSSIERID" => state.ProcessIdExternal ?? string.Empty,
            "EXTDOSSIERCASEID" => state.ProcessCaseIdExternal ?? string.Empty,
            "EXTDOSSIERNAME" => state.ProcessNameExternal ?? string.Empty,
            "EXTSUBSETID" => state.SubSetIdExternal?.ToString() ?? string.Empty,
            "REPORTPROCESSID" => state.ProcessId.ToString(),
            "REPORTOBJECTID" => state.ImportedObjectId.ToString(),
            _ => token,
        };
    }

    /// <summary>
    /// Returns a format only when a '[' exists and the field ends with ']'. "DATE[ab" gives null,
    /// so the key's default format applies.
    /// </summary>
    private static string? GetFormat(string field)
    {
        var start = field.IndexOf('[');
        if (start < 0 || !field.EndsWith(']')) return null;
        return field[(start + 1)..^1];
    }

    /// <summary>
    /// [^}]+ needs at least one character and stops at the first closing brace, so "{CE}" is not
    /// matched and nested braces are not supported.
    /// </summary>
    [GeneratedRegex(@"\{CE[^}]+\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProcessFieldPattern();
}
