using System.Text;
using Brateria.Enterprise.Common.CsvParser;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// Splits a golden set CSV into a training and a test set: of the rows of each expected process
/// key (in file name order) the given percentage goes to training and the rest to test. When the
/// documents are checked, rows whose document is not found or has no text are left out.
/// </summary>
public static class SelectionListGoldenSplit
{
    /// <summary>The rows of both sets and the rows left out, written by Write.</summary>
    public sealed class Plan
    {
        internal string[] Header = [];
        internal readonly List<string[]> Training = new();
        internal readonly List<string[]> Test = new();
        internal readonly List<string> Skipped = new();

        public string Summary => $"Training: {Training.Count} rows; test: {Test.Count} rows; left out: {Skipped.Count}."
            + string.Concat(Skipped.Select(s => Environment.NewLine + s));

        /// <summary>
        /// Writes training.csv, test.csv (both with the header of the golden set) and report.txt
        /// into a folder.
        /// </summary>
        public void Write(string folder, CancellationToken ct)
        {
            Directory.CreateDirectory(folder);
            foreach (var (name, rows) in new[] { ("training.csv", Training), ("test.csv", Test) })
            {
                ct.ThrowIfCancellationRequested();
                File.WriteAllLines(Path.Combine(folder, name), new[] { Header }.Concat(rows).Select(Line), Encoding.UTF8);
            }
            File.WriteAllText(Path.Combine(folder, "report.txt"), Summary, Encoding.UTF8);
        }

        private static string Line(string[] values) =>
            string.Join(";", values.Select(v => v.IndexOfAny(new[] { ';', '"', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\""));
    }

    /// <summary>
    /// The text of the document a golden row names (by file name and, when given, its path
    /// relative to the root), or null when no document has that name.
    /// </summary>
    public static Func<string, string?, string?> DocumentReader(IReadOnlyList<string> files, string? root, Func<string, string> readText) =>
        (fileName, relativePath) =>
        {
            var file = files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase)
                && (relativePath is null || root is null || string.Equals(Path.GetRelativePath(root, f).Replace('\\', '/'), relativePath.Replace('\\', '/').TrimStart('/'), StringComparison.OrdinalIgnoreCase)));
            return file is null ? null : readText(file);
        };

    /// <summary>
    /// Plans the split; with a catalog the golden set is first read against it, so unknown labels
    /// are refused.
    /// </summary>
    public static Plan Create(string csvPath, int trainingPercent, CancellationToken ct, Func<string, string?, string?>? documentText, SelectionListCatalog? catalog)
    {
        if (catalog is not null) SelectionListGoldenSet.LoadForModel(csvPath, catalog);
        var plan = new Plan();
        var rows = new List<string[]>();
        using (var reader = new CsvReader(new StreamReader(csvPath, Encoding.UTF8), true, ';'))
        {
            plan.Header = reader.GetFieldHeaders();
            int Column(string name) => Array.FindIndex(plan.Header, h => string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase));
            var fileColumn = Column("FileName");
            var pathColumn = Column("RelativePath");
            if (fileColumn < 0) throw new InvalidDataException("The golden set needs the column FileName: " + csvPath);
            while (reader.ReadNextRecord())
            {
                ct.ThrowIfCancellationRequested();
                var values = plan.Header.Select((_, i) => reader[i]).ToArray();
                var relativePath = pathColumn < 0 || string.IsNullOrWhiteSpace(values[pathColumn]) ? null : values[pathColumn].Trim();
                if (documentText is not null && string.IsNullOrWhiteSpace(documentText(values[fileColumn].Trim(), relativePath)))
                {
                    plan.Skipped.Add(values[fileColumn] + ": no document with text");
                    continue;
                }
                rows.Add(values);
            }
            var keyColumn = Column("ExpectedProcessKey");
            foreach (var group in rows.GroupBy(r => keyColumn < 0 ? "" : r[keyColumn].Trim(), StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var ordered = group.OrderBy(r => r[fileColumn], StringComparer.OrdinalIgnoreCase).ToList();
                var training = (int)Math.Round(ordered.Count * trainingPercent / 100.0, MidpointRounding.AwayFromZero);
                plan.Training.AddRange(ordered.Take(training));
                plan.Test.AddRange(ordered.Skip(training));
            }
        }
        return plan;
    }
}
