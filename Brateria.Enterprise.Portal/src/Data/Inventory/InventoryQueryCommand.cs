/*
 * Turns the inventory query filters into one parameterised PostgreSQL SELECT over documents or
 * over document folders. Compile checks each filter and adds its value as a typed parameter plus a
 * matching predicate that uses "@Name". File-level conditions such as state, step, collection,
 * duplicate flag and extension are gathered apart from the others. A document search uses them
 * directly, while a folder search wraps them in an EXISTS over the folder's documents. Tag,
 * access-label and path conditions go straight onto the chosen target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed record InventoryQueryCommand(
    string Sql,
    IReadOnlyCollection<InventoryQueryParameterValue> Parameters);

internal static class InventoryQueryFilterCompiler
{
    /// <summary>
    /// Builds a folder's full path with backslashes. If RelativePath is empty after slashes become
    /// backslashes and outer backslashes are trimmed, the path is the source Location alone;
    /// otherwise Location, with trailing backslashes removed, is joined to the trimmed
    /// RelativePath.
    /// </summary>
    private const string FolderPath = "CASE WHEN nullif(btrim(replace(coalesce(f.\"RelativePath\", ''), '/', chr(92)), chr(92)), '') IS NULL\n    THEN replace(coalesce(s.\"Location\", ''), '/', chr(92))\n    ELSE concat_ws(chr(92), nullif(rtrim(replace(coalesce(s.\"Location\", ''), '/', chr(92)), chr(92)), ''),\n        btrim(replace(f.\"RelativePath\", '/', chr(92)), chr(92))) END";
    /// <summary>
    /// Adds d."FileName" to the folder path. For example, Location "D:/data/", RelativePath "/a/b/"
    /// and FileName "x.pdf" give "D:\data\a\b\x.pdf". A document with no folder row has a null
    /// RelativePath, so only Location and FileName are used.
    /// </summary>
    private static readonly string FilePath = "concat_ws(chr(92), nullif(rtrim((CASE WHEN nullif(btrim(replace(coalesce(f.\"RelativePath\", ''), '/', chr(92)), chr(92)), '') IS NULL\n    THEN replace(coalesce(s.\"Location\", ''), '/', chr(92))\n    ELSE concat_ws(chr(92), nullif(rtrim(replace(coalesce(s.\"Location\", ''), '/', chr(92)), chr(92)), ''),\n        btrim(replace(f.\"RelativePath\", '/', chr(92)), chr(92))) END), chr(92)), ''), d.\"FileName\")";
    /// <summary>
    /// The accessLabels map turns the access-label ids chosen in the filters into the label text
    /// stored in f."InventoryAccessLabel". The returned Sql depends on the returned parameters, so
    /// the two must be sent to the database together.
    /// </summary>
    public static InventoryQueryCommand Compile(
        InventoryQueryFilters filters,
        IReadOnlyDictionary<Guid, string> accessLabels)
    {
        // Any target type other than documents or folders stops the whole compile with an
        // exception, before any parameter is built.
        var isFolderSearch = filters.TargetType switch
        {
            InventoryQueryTargetType.Document => false,
            InventoryQueryTargetType.DocumentFolder => true,
            _ => throw new InvalidOperationException("Kies bestanden of folders.")
        };

        var parameters = new List<InventoryQueryParameterValue>();
        var predicates = new List<string>();
        var filePredicates = new List<string>();
        // Each parameter name added here must match the "@name" used in the predicate text that
        // goes with it.
        void Add(string name, object value, NpgsqlDbType type) => parameters.Add(new InventoryQueryParameterValue
        {
            Name = name,
            Value = value,
            DbType = type
        });
        // Adds exactly one "= ANY" predicate to target, or none when values is empty. The tag
        // branch relies on this when it reads tagPredicates[0].
        void AddIds(List<long> values, string name, string expression, List<string> target)
        {
            if (values.Count == 0)
            {
                return;
            }

            // Ids of zero or below stop the query rather than being silently dropped.
            if (values.Any(x => x <= 0))
            {
                throw new InvalidOperationException("Ongeldige filterwaarde.");
            }

            // Duplicates are removed first, so [5, 5, 7] is sent as the array {5, 7}.
            Add(name, values.Distinct().ToArray(), NpgsqlDbType.Array | NpgsqlDbType.Bigint);
            target.Add(expression + " = ANY(@" + name + ")");
        }

        if (filters.States.Count > 0)
        {
            if (filters.States.Any(x => !Enum.IsDefined(x)))
            {
                throw new InvalidOperationException("Ongeldige status.");
            }

            // States are sent as their integer values. The document SELECT below maps the stored
            // codes -1, 1, 2 and 3 back to readable labels.
            Add("States", filters.States.Select(x => (int)x).Distinct().ToArray(), NpgsqlDbType.Array | NpgsqlDbType.Integer);
            filePredicates.Add("d.\"State\" = ANY(@States)");
        }

        AddIds(filters.ProcessStepIds, "ProcessStepIds", "d.\"ProcessStepId\"", filePredicates);
        AddIds(filters.CollectionIds, "CollectionIds", "d.\"CollectionId\"", filePredicates);
        // The enum default All adds no condition. A value outside the enum throws instead of
        // returning unfiltered rows.
        switch (filters.Duplicates)
        {
            case InventoryDuplicateFilter.Originals: filePredicates.Add("d.\"IsDuplicate\" IS FALSE"); break;
            case InventoryDuplicateFilter.Duplicates: filePredicates.Add("d.\"IsDuplicate\" IS TRUE"); break;
            case InventoryDuplicateFilter.Unassessed: filePredicates.Add("d.\"IsDuplicate\" IS NULL"); break;
            case InventoryDuplicateFilter.All: break;
            default: throw new InvalidOperationException("Ongeldige duplicatenfilter.");
        }

        if (filters.Extensions.Count > 0)
        {
            // Each entry is normalised, so " .PDF " becomes "pdf", and entries that differ only by
            // case are merged.
            var extensions = filters.Extensions.Select(NormalizeExtension).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Add("Extensions", extensions, NpgsqlDbType.Array | NpgsqlDbType.Text);
            // The column side is lowered and stripped of leading dots as well, so a stored ".PDF"
            // matches the parameter "pdf".
            filePredicates.Add("lower(ltrim(d.\"Extension\" COLLATE pg_catalog.\"und-x-icu\", '.')) = ANY(@Extensions)");
        }

        if (filters.TagIds.Count > 0)
        {
            var tagPredicates = new List<string>();
            AddIds(filters.TagIds, "TagIds", "t.\"CustomTagId\"", tagPredicates);
            // Folder searches test the folder tag table against f and document searches test the
            // document tag table against d. Either way the row matches when it has at least one of
            // the chosen tags.
            predicates.Add(isFolderSearch
                ? "EXISTS (SELECT 1 FROM \"DocumentFolderCustomTags\" t WHERE t.\"DocumentFolderId\" = f.\"Id\" AND " + tagPredicates[0] + ")"
                : "EXISTS (SELECT 1 FROM \"DocumentCustomTags\" t WHERE t.\"DocumentId\" = d.\"Id\" AND " + tagPredicates[0] + ")");
        }

        if (filters.AccessLabelIds.Count > 0)
        {
            // An id missing from accessLabels throws instead of being skipped, so the filter never
            // narrows to fewer labels than the user chose. Documents without a folder row have a
            // null f, so they never match this condition.
            var labels = filters.AccessLabelIds.Distinct().Select(id =>
                accessLabels.TryGetValue(id, out var label) ? label : throw new InvalidOperationException("Een accesslabel bestaat niet meer in deze repository. Vernieuw de lijst.")).ToArray();
            Add("AccessLabels", labels, NpgsqlDbType.Array | NpgsqlDbType.Text);
            predicates.Add("f.\"InventoryAccessLabel\" = ANY(@AccessLabels)");
        }

        var valuePath = isFolderSearch ? FolderPath : FilePath;
        if (!string.IsNullOrWhiteSpace(filters.Path))
        {
            // In regex mode the text is passed through untrimmed and matched case-insensitively
            // with ~*. Otherwise it is trimmed, escaped and wrapped in "%", so "a_b" becomes
            // "%a!_b%" and matches "a_b" anywhere in the path.
            var pattern = filters.UseRegex ? filters.Path! : "%" + EscapeLike(filters.Path.Trim()) + "%";
            Add("Path", pattern, NpgsqlDbType.Text);
            predicates.Add(filters.UseRegex
                ? "(" + valuePath + ") COLLATE pg_catalog.\"und-x-icu\" ~* @Path"
                : "(" + valuePath + ") COLLATE pg_catalog.\"und-x-icu\" ILIKE @Path ESCAPE '!' ");
        }

        // With a folder target, a folder matches only when at least one of its documents meets all
        // file conditions together. When there are no file conditions, no EXISTS clause is added.
        if (isFolderSearch && filePredicates.Count > 0)
        {
            predicates.Add("EXISTS (SELECT 1 FROM \"Documents\" d WHERE d.\"DocumentFolderId\" = f.\"Id\" AND " + string.Join(" AND ", filePredicates) + ")");
        }
        else if (!isFolderSearch)
        {
            predicates.AddRange(filePredicates);
        }

        // The folder SELECT repeats the FolderPath expression inline. The document SELECT LEFT
        // JOINs folder, step and collection, so documents missing any of those rows are still
        // returned, with nulls in those columns.
        var sql = isFolderSearch
            ? "SELECT f.\"Id\" AS \"FolderId\", CASE WHEN nullif(btrim(replace(coalesce(f.\"RelativePath\", ''), '/', chr(92)), chr(92)), '') IS NULL\n    THEN replace(coalesce(s.\"Location\", ''), '/', chr(92))\n    ELSE concat_ws(chr(92), nullif(rtrim(replace(coalesce(s.\"Location\", ''), '/', chr(92)), chr(92)), ''),\n        btrim(replace(f.\"RelativePath\", '/', chr(92)), chr(92))) END AS \"Volledig pad\", f.\"InventoryAccessLabel\"\nFROM \"DocumentFolders\" f\nJOIN \"InventorySources\" s ON s.\"Id\" = f.\"InventorySourceId\""
            : "SELECT d.\"Id\" AS \"DocumentId\", d.\"FileName\" AS \"Bestandsnaam\", " + FilePath + " AS \"Volledig pad\",\n    CASE d.\"State\" WHEN -1 THEN 'Fout' WHEN 1 THEN 'Gereed' WHEN 2 THEN 'In verwerking' WHEN 3 THEN 'Voltooid' END AS \"Status\",\n    p.\"StepName\" AS \"Processtap\", c.\"Name\" AS \"Collectie\", f.\"InventoryAccessLabel\" AS \"Accesslabel\",\n    CASE d.\"IsDuplicate\" WHEN true THEN 'Duplicaat' WHEN false THEN 'Origineel' ELSE 'Nog niet beoordeeld' END AS \"Duplicaten\",\n    d.\"Extension\" AS \"Bestandstype\", d.\"FileSize\" AS \"Grootte\"\nFROM \"Documents\" d\nJOIN \"InventorySources\" s ON s.\"Id\" = d.\"InventorySourceId\"\nLEFT JOIN \"DocumentFolders\" f ON f.\"Id\" = d.\"DocumentFolderId\"\nLEFT JOIN \"ProcessStepDefinitions\" p ON p.\"Id\" = d.\"ProcessStepId\"\nLEFT JOIN \"Collections\" c ON c.\"Id\" = d.\"CollectionId\"";

        // With no predicates at all, the query returns every document or folder.
        if (predicates.Count > 0)
        {
            sql += "\nWHERE " + string.Join("\n  AND ", predicates);
        }

        // Sorting by Id keeps the row order the same between runs.
        sql += isFolderSearch ? "\nORDER BY f.\"Id\"" : "\nORDER BY d.\"Id\"";

        return new InventoryQueryCommand(sql, parameters);
    }

    /// <summary>
    /// Rejects null, blank and values over 32 characters. It also rejects whitespace, '*', ',',
    /// '/', '\', '?' and ';', so each entry is a single extension. All leading dots are trimmed, so
    /// "..pdf" becomes "pdf", and inner dots as in "tar.gz" are kept.
    /// </summary>
    public static string NormalizeExtension(string? extension)
    {
        var normalized = extension?.Trim().TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized) || normalized.Length > 32 || normalized.Any(c =>
                char.IsWhiteSpace(c) || c is '*' or ',' or '/' or '\\' or '?' or ';'))
        {
            throw new InvalidOperationException("Voer één extensie in, bijvoorbeeld pdf of docx (maximaal 32 tekens).");
        }

        return normalized;
    }

    /// <summary>
    /// '!' is doubled first, so the escapes added for '%' and '_' are not escaped again. For
    /// example, "50%_a!" becomes "50!%!_a!!", which matches the ESCAPE '!' clause in the ILIKE.
    /// </summary>
    private static string EscapeLike(string value)
    {
        return value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
    }
}
