using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brateria.Enterprise.Common.CsvParser;
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// The expected labels of a set of documents, read from a golden set CSV: ";"-separated, a header
/// row, one document a row. Columns (names ignore case): FileName and ExpectedProcessKey, and
/// optionally RelativePath, GroupId, ExpectedWorkProcessKey, ExpectedWorkProcess,
/// ExpectedValuationRuleId, ExpectedSubprocessKeys ("|"-separated) and Ignore ("true"). A row
/// without a process key is ignored.
/// </summary>
public sealed class SelectionListGoldenSet
{
    public IReadOnlyList<SelectionListGoldenRow> Rows { get; }

    /// <summary>
    /// The line of each row that repeats an earlier row exactly, to the line of that earlier row.
    /// Only the earlier row is in Rows.
    /// </summary>
    public IReadOnlyDictionary<int, int> DuplicateRows { get; }

    private SelectionListGoldenSet(List<SelectionListGoldenRow> rows, Dictionary<int, int> duplicateRows)
    {
        Rows = rows;
        DuplicateRows = duplicateRows;
    }

    /// <summary>
    /// The row of a file name, ignoring case; null when no row or several rows carry the name.
    /// </summary>
    public SelectionListGoldenRow? Find(string fileName)
    {
        var rows = Rows.Where(row => string.Equals(row.FileName, fileName, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return rows.Count == 1 ? rows[0] : null;
    }

    /// <summary>
    /// The row of a file name, ignoring case; of several rows with the name, the one whose
    /// RelativePath is the given path ('/' or '\\', no leading separator).
    /// </summary>
    public SelectionListGoldenRow? Find(string fileName, string? relativePath)
    {
        var rows = Rows.Where(row => string.Equals(row.FileName, fileName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count <= 1 || relativePath is null) return rows.Count == 1 ? rows[0] : null;
        static string Normal(string? path) => path?.Replace('\\', '/').TrimStart('/') ?? "";
        return rows.FirstOrDefault(row => string.Equals(Normal(row.RelativePath), Normal(relativePath), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the golden set names the work process of a row (an ExpectedWorkProcess column),
    /// which is checked against a catalog.
    /// </summary>
    public static bool UsesNamedLabels(string path)
    {
        using var reader = new CsvReader(new StreamReader(path, Encoding.UTF8), true, ';');
        return reader.GetFieldHeaders().Any(h => string.Equals(h.Trim(), "ExpectedWorkProcess", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads a golden set whose process keys are labels of a classifier model (or the unmatched
    /// label); work process keys are not checked.
    /// </summary>
    public static SelectionListGoldenSet LoadForClassifier(string path, IEnumerable<string> labels) =>
        Load(path, labels.Distinct(StringComparer.Ordinal).ToDictionary(label => label, _ => (HashSet<string>?)null, StringComparer.Ordinal));

    /// <summary>
    /// Reads a golden set whose process keys are those of the model's catalog (or the unmatched
    /// label) and whose work process keys are subprocesses of their process. Two rows for the same
    /// document with different labels are refused.
    /// </summary>
    public static SelectionListGoldenSet LoadForModel(string path, SelectionListCatalog catalog) =>
        Load(path, catalog.Processes.ToDictionary(p => p.ProcessKey, p => (HashSet<string>?)p.Subprocesses.Select(s => s.SubprocessKey).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal));

    /// <summary>
    /// The rows of the CSV, each process key one of the given processes; a work process key is
    /// checked against the subprocesses of its process unless those are null.
    /// </summary>
    private static SelectionListGoldenSet Load(string path, Dictionary<string, HashSet<string>?> processes)
    {
        var rows = new List<SelectionListGoldenRow>();
        var duplicates = new Dictionary<int, int>();
        var byDocument = new Dictionary<string, SelectionListGoldenRow>(StringComparer.OrdinalIgnoreCase);
        using var reader = new CsvReader(new StreamReader(path, Encoding.UTF8), true, ';');
        var headers = reader.GetFieldHeaders().Select(h => h.Trim()).ToList();
        int Column(string name) => headers.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
        if (Column("FileName") < 0 || Column("ExpectedProcessKey") < 0)
            throw new InvalidDataException("The golden set needs the columns FileName and ExpectedProcessKey: " + path);
        string? Value(string name)
        {
            var column = Column(name);
            var value = column < 0 ? null : reader[column].Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        // The header is line 1, so the first document is line 2.
        var line = 1;
        while (reader.ReadNextRecord())
        {
            line++;
            var processKey = Value("ExpectedProcessKey");
            var row = new SelectionListGoldenRow
            {
                LineNumber = line,
                FileName = Value("FileName") ?? throw new InvalidDataException($"Golden set line {line}: FileName is empty."),
                RelativePath = Value("RelativePath"),
                GroupId = Value("GroupId"),
                Ignore = processKey is null || string.Equals(Value("Ignore"), "true", StringComparison.OrdinalIgnoreCase),
                ExpectedProcessKey = processKey,
                ExpectedWorkProcessKey = Value("ExpectedWorkProcessKey"),
                ExpectedWorkProcess = Value("ExpectedWorkProcess"),
                ExpectedValuationRuleId = Value("ExpectedValuationRuleId"),
                ExpectedSubprocessKeys = Value("ExpectedSubprocessKeys")?.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>(),
            };
            if (processKey is not null && processKey != DatasetStore.UnknownLabel && !processes.ContainsKey(processKey))
                throw new InvalidDataException($"Golden set line {line}: ProcessKey is not in the model catalog: {processKey}");
            if (row.ExpectedWorkProcessKey is not null && (processKey is null || !processes.TryGetValue(processKey, out var works) || works is not null && !works.Contains(row.ExpectedWorkProcessKey)))
                throw new InvalidDataException($"Golden set line {line}: WorkProcessKey is not in the main process: {row.ExpectedWorkProcessKey}");
            var document = (row.RelativePath?.Replace('\\', '/').TrimStart('/') ?? string.Empty) + "|" + row.FileName;
            if (byDocument.TryGetValue(document, out var earlier))
            {
                if (!SameLabels(earlier, row))
                    throw new InvalidDataException($"Golden set lines {earlier.LineNumber} and {line} give the same document different labels: {row.FileName}");
                duplicates[line] = earlier.LineNumber;
                continue;
            }
            byDocument[document] = row;
            rows.Add(row);
        }
        return new SelectionListGoldenSet(rows, duplicates);
    }

    private static bool SameLabels(SelectionListGoldenRow a, SelectionListGoldenRow b) =>
        a.Ignore == b.Ignore && a.ExpectedProcessKey == b.ExpectedProcessKey && a.ExpectedWorkProcessKey == b.ExpectedWorkProcessKey
        && a.ExpectedWorkProcess == b.ExpectedWorkProcess && a.ExpectedValuationRuleId == b.ExpectedValuationRuleId
        && a.GroupId == b.GroupId && a.ExpectedSubprocessKeys.SequenceEqual(b.ExpectedSubprocessKeys);
}
