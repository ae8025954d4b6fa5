/*
 * Matches each source file to a golden CSV row, reads its text, and collects documents, errors and
 * skip notes into a preview without writing anything. A file is matched by its path relative to
 * the document root first, then by a filename-only row when that name is unambiguous. After the
 * per-file loop, documents with identical text but differing labels are flagged as errors, and
 * golden rows that are not ignored and never matched are listed as skipped.
 */
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>Exact outcome of preparing a SelectionList import, surfaced before any write.</summary>
public sealed class SelectionListModelImportPreview
{
    public List<ImportDocument> Documents { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Skipped { get; } = new();
    /// <summary>
    /// Recomputed on every access by grouping the current documents by label.
    /// </summary>
    public Dictionary<string, int> Counts => Documents.GroupBy(d => d.Label).ToDictionary(g => g.Key, g => g.Count());
    public bool CanImport => Documents.Count > 0 && Errors.Count == 0;
}

/// <summary>Builds a dataset import from a folder plus SelectionList golden CSV.</summary>
public static class SelectionListModelImport
{
    public static SelectionListModelImportPreview Prepare(
        IEnumerable<string> files, string? documentRoot, SelectionListGoldenSet golden, string role,
        Func<string, string> readText, CancellationToken ct,
        Func<string, IReadOnlyDictionary<int, string>>? readPages = null)
    {
        // The role is validated before any file is read.
        if (!DatasetStore.Roles.Contains(role)) throw new ArgumentException("Invalid dataset role.");
        var preview = new SelectionListModelImportPreview();
        foreach (var entry in golden.DuplicateRows)
            preview.Skipped.Add($"Identical duplicate CSV row {entry.Key} merged with row {entry.Value}; document exported once.");
        // Full paths are deduplicated and sorted case-insensitively, so the order is fixed and so
        // is which file claims a golden row first.
        var sourceFiles = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Per-filename file counts let the filename fallback detect when a name could belong to
        // more than one file.
        var basenameCounts = sourceFiles.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Holds the line numbers of golden rows already claimed by a file.
        var matches = new HashSet<int>();
        foreach (var path in sourceFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Without a document root this is null, so the path match below never succeeds and
            // only filename-only rows can match.
            var relative = string.IsNullOrWhiteSpace(documentRoot) ? null : Path.GetRelativePath(documentRoot, path).Replace('\\','/');
            var row = golden.Rows.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.RelativePath) && string.Equals(r.RelativePath.Replace('\\','/').TrimStart('/'), relative, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                var sameName = golden.Rows.Where(r => string.IsNullOrWhiteSpace(r.RelativePath) && string.Equals(r.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)).ToList();
                // Example: if a.pdf exists in two folders, its basename count is 2, so even a
                // single filename-only row for a.pdf gives an error for each file. Two such rows
                // for one file also give an error.
                if (sameName.Count > 0 && (sameName.Count != 1 || basenameCounts[Path.GetFileName(path)] != 1)) { preview.Errors.Add("Ambiguous filename; provide RelativePath: " + Path.GetFileName(path)); continue; }
                row = sameName.SingleOrDefault();
            }
            if (row is null || row.Ignore) { preview.Skipped.Add("No usable golden label: " + (relative ?? Path.GetFileName(path))); continue; }
            // A second file reaching an already claimed row is an error, not a skip.
            if (!matches.Add(row.LineNumber)) { preview.Errors.Add("Golden row matches multiple documents: " + row.LineNumber); continue; }
            // Only the training role drops rows whose expected key is the unmatched marker.
            if (role == "training" && row.ExpectedProcessKey == "__SELECTIONLIST_UNMATCHED__")
            {
                preview.Skipped.Add("Unmatched excluded from training (negative examples are only used for calibration or test): " + (relative ?? path));
                continue;
            }
            try
            {
                // When a page reader is supplied, the page text is joined and readText is not
                // called.
                var pages = readPages is null ? null : readPages(path);
                var text = pages is null ? readText(path) : ModelCatalogMatcher.Text(pages);
                if (string.IsNullOrWhiteSpace(text)) { preview.Skipped.Add("No readable text: " + row.FileName); continue; }
                preview.Documents.Add(new ImportDocument(text, row.ExpectedProcessKey, relative ?? path, row.GroupId, pages, row.ExpectedWorkProcessKey));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { preview.Errors.Add("Could not extract " + row.FileName + ": " + ex.Message); }
        }
        foreach (var group in preview.Documents.GroupBy(d => DatasetStore.Fingerprint(d.Text)))
        {
            // A text group is fine with one label and at most one distinct non-empty work process
            // key.
            if (group.Select(d => d.Label).Distinct().Count() <= 1 && group.Select(d => d.WorkProcessKey).Where(k => !string.IsNullOrEmpty(k)).Distinct().Count() <= 1) continue;
            preview.Errors.Add("Identical document text has conflicting golden labels: " + string.Join("; ", group.Select(d => "'" + d.Source + "' => " + d.Label)) + ". Correct the golden labels or exclude the conflicting documents from this export.");
        }
        foreach (var row in golden.Rows.Where(r => !r.Ignore && !matches.Contains(r.LineNumber))) preview.Skipped.Add("Golden document not found: " + row.FileName);
        return preview;
    }
}
