/*
 * Reads one folder of text files per label under the training folder, keeps only the requested
 * pages of each file, drops labels that have too few usable files, and splits the remaining rows
 * per label into train, validation and test sets. Build calls LoadRows, which uses
 * GetSelectedPages on each file, and then passes the rows to CreateStratifiedSplit. Progress and
 * skip messages go through the shared _progress reporter. The shuffle uses a new generator with a
 * fixed seed on each call, so the same rows in the same order always give the same split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Brateria.Enterprise.ClassBuilderBert.Manifests;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.ClassBuilderBert.Training;

/// <summary>
/// Builds the training dataset: read per-label text fixtures,
/// filter by page selection, apply label thresholds/exclusion, then stratified
/// train/validation/test split with a fixed-seed shuffle.
/// <para>
/// Seed note: <see cref="Random"/> is created fresh per call with the fixed seed
/// so split results are deterministic and reproducible regardless of call order.
/// </para>
/// </summary>
internal sealed class TrainingDatasetBuilder
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly ClassBuilderBertOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="TrainingDatasetBuilder"/> class.
    /// </summary>
    public TrainingDatasetBuilder(IProgress<ProgressMessage> progress, ClassBuilderBertOptions options)
    {
        _progress = progress;
        _options = options;
    }

    /// <summary>
    /// Builds a <see cref="BuildResult"/> from the training data folder defined in <paramref name="settings"/>.
    /// </summary>
    /// <param name="settings">Domain model settings including paths, pages, and data split ratios.</param>
    /// <returns>A <see cref="BuildResult"/> containing rows, splits, and statistics.</returns>
    public BuildResult Build(ModelSettings settings)
    {
        // LoadRows throws if labels were excluded while exclusion is not allowed, or if no rows
        // remain; both exceptions propagate out of Build.
        var allRows = LoadRows(settings, out var excludedLabels);
        var split = CreateStratifiedSplit(allRows, settings.DataSplit);

        // Rows keeps the order in which the folders were scanned, while the three split lists are
        // sorted by label.
        return new BuildResult(
            Rows: allRows,
            TrainRows: split.TrainRows,
            ValidationRows: split.ValidationRows,
            TestRows: split.TestRows,
            ExcludedLabels: excludedLabels,
            ByLabelTotal: split.ByLabelTotal,
            ByLabelSplit: split.ByLabelSplit);
    }

    /// <summary>
    /// Each row holds the label (the subfolder name), the concatenated text of the selected pages,
    /// and the source file path.
    /// </summary>
    private List<(string Label, string Text, string Filepath)> LoadRows(ModelSettings settings, out List<string> excludedLabels)
    {
        var folder = settings.TrainingDataFolderPath;

        // Only null is checked here; a path that does not exist makes Directory.GetDirectories
        // throw DirectoryNotFoundException.
        if (folder == null)
        {
            throw new DirectoryNotFoundException($"No training data folder found in: {folder}");
        }

        var rows = new List<(string Label, string Text, string Filepath)>();
        excludedLabels = new List<string>();
        int minSamples = settings.MinSamplesPerType;
        // This page list goes to GetSelectedPages for every file; if it is empty, every file
        // yields empty text and is skipped.
        var selectedPages = ProcessPagesGenerator.GenerateProcessPages(settings.PageString);

        foreach (var labelDir in Directory.GetDirectories(folder))
        {
            var label = Path.GetFileName(labelDir);
            var files = Directory.GetFiles(labelDir, "*.txt");
            var availableCount = files.Length;

            // The first threshold uses the raw file count, before any reading, so hopeless labels
            // are never read; with minSamples 10 and 7 files, the label is excluded at once.
            if (availableCount < minSamples)
            {
                excludedLabels.Add(label);
                _progress.Report(new ProgressMessage($"Excluding label '{label}': {availableCount} samples < {minSamples} threshold"));
                continue;
            }

            _progress.Report(new ProgressMessage($"Processing files for label '{label}' (available: {availableCount}, target: {minSamples})"));
            // Counts only the files that pass all three checks below.
            int validSamples = 0;

            foreach (var file in files)
            {
                // Any exception while reading, cleaning or page-slicing one file, including a
                // regex timeout, only skips that file with a warning.
                try
                {
                    var content = File.ReadAllText(file, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        _progress.Report(new ProgressMessage($"Skipping empty file {file}"));
                        continue;
                    }

                    var cleaned = TextValidator.ValidateAndCleanText(content);
                    if (string.IsNullOrWhiteSpace(cleaned))
                    {
                        _progress.Report(new ProgressMessage($"No valid text found for file {file}"));
                        continue;
                    }

                    var selectedText = GetSelectedPages(cleaned, selectedPages);
                    if (string.IsNullOrEmpty(selectedText))
                    {
                        _progress.Report(new ProgressMessage($"No valid pages found for file {file}"));
                        continue;
                    }

                    rows.Add((label, selectedText, file));
                    validSamples++;
                }
                catch (Exception ex)
                {
                    _progress.Report(new ProgressMessage($"Error reading file {file}: {ex.Message}", 0, ProgressTypes.Warning));
                }
            }

            // The second threshold uses usable files: 12 files with 4 skipped leaves 8 < 10, so
            // this label's rows, already added, are removed again by a case-insensitive label
            // match.
            if (validSamples < minSamples)
            {
                _progress.Report(new ProgressMessage($"Label '{label}' had only {validSamples} valid samples after reading, removing from training data"));
                rows.RemoveAll(r => string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase));
                excludedLabels.Add(label);
            }
            else
            {
                _progress.Report(new ProgressMessage($"Included {validSamples} samples for label '{label}'"));
            }
        }

        // Checked after the loop so the message lists every excluded label at once.
        if (excludedLabels.Count > 0 && !settings.AllowLabelExclusion)
        {
            _progress.Report(new ProgressMessage($"Label exclusion is not allowed."));
            throw new InvalidOperationException($"Labels excluded due to insufficient samples: {string.Join(", ", excludedLabels)}. Consider lowering thresholds or enabling label exclusion."); ;
        }

        // Reached when every label was excluded and exclusion is allowed, or when the folder has
        // no subfolders.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No valid training data found for model after applying sample thresholds. Consider lowering thresholds or adding more training data.");
        }
        return rows;
    }

    private static StratifiedSplitResult CreateStratifiedSplit(List<(string Label, string Text, string Filepath)> rows, DataSplit dataSplit)
    {
        // Allows a floating-point drift of 0.001, so 0.7/0.2/0.1 passes while 0.7/0.2/0.2 throws.
        if (Math.Abs(dataSplit.Train + dataSplit.Validation + dataSplit.Test - 1.0) > 0.001)
        {
            throw new ArgumentException($"DataSplit ratios must sum to 1.0 (got {dataSplit.Train + dataSplit.Validation + dataSplit.Test:F3}).");
        }
        var trainRows = new List<(string Label, string Text, string Filepath)>();
        var validationRows = new List<(string Label, string Text, string Filepath)>();
        var testRows = new List<(string Label, string Text, string Filepath)>();

        var random = new Random(42); // fixed seed for reproducibility

        // GroupBy keeps the order of first appearance, and the shared random stream is consumed
        // group by group, so a different folder order changes each label's shuffle.
        var grouped = rows.GroupBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();
        var byLabelTotalTemp = grouped.ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var byLabelSplitTemp = new Dictionary<string, SplitCounts>(StringComparer.OrdinalIgnoreCase);

        foreach (var labelGroup in grouped)
        {
            var labelRows = labelGroup.ToList();

            // Fisher-Yates shuffle.
            for (int i = labelRows.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (labelRows[i], labelRows[j]) = (labelRows[j], labelRows[i]);
            }

            int total = labelRows.Count;
            // Math.Round rounds halves to even: for total 10 with ratios 0.7/0.15/0.15, train is
            // 7, validation is Round(1.5) = 2, and test takes the remainder, 1. Because test is
            // the remainder, the three counts always add up to total.
            int trainCount = (int)Math.Round(total * dataSplit.Train);
            int validationCount = (int)Math.Round(total * dataSplit.Validation);
            int testCount = total - trainCount - validationCount;

            trainRows.AddRange(labelRows.Take(trainCount));
            validationRows.AddRange(labelRows.Skip(trainCount).Take(validationCount));
            testRows.AddRange(labelRows.Skip(trainCount + validationCount).Take(testCount));

            // The counts come from the rows actually placed in each list, not from the planned
            // counts, so they stay accurate even when Skip/Take returns fewer rows than planned.
            // Each label rescans all three growing lists.
            byLabelSplitTemp[labelGroup.Key] = new SplitCounts
            {
                Total = byLabelTotalTemp[labelGroup.Key],
                Train = trainRows.Count(r => string.Equals(r.Label, labelGroup.Key, StringComparison.OrdinalIgnoreCase)),
                Validation = validationRows.Count(r => string.Equals(r.Label, labelGroup.Key, StringComparison.OrdinalIgnoreCase)),
                Test = testRows.Count(r => string.Equals(r.Label, labelGroup.Key, StringComparison.OrdinalIgnoreCase))
            };
        }

        // Order each split by label.
        trainRows = trainRows.OrderBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();
        // OrderBy is a stable sort, so the rows within one label keep their shuffled order.
        validationRows = validationRows.OrderBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();
        testRows = testRows.OrderBy(r => r.Label, StringComparer.OrdinalIgnoreCase).ToList();

        return new StratifiedSplitResult(
            TrainRows: trainRows,
            ValidationRows: validationRows,
            TestRows: testRows,
            ByLabelTotal: byLabelTotalTemp,
            ByLabelSplit: byLabelSplitTemp);
    }

    /// <summary>
    /// Extracts only the text for the requested pages from a combined page text,
    /// where the last occurrence of a duplicated page wins.
    /// </summary>
    private static string GetSelectedPages(string text, List<int> pages)
    {
        if (string.IsNullOrEmpty(text) || pages == null || pages.Count == 0)
        {
            return string.Empty;
        }

        // Matches markers such as [PAGE3] in any letter case; if the configured timeout is
        // exceeded, a RegexMatchTimeoutException is thrown, which LoadRows reports as a per-file
        // warning.
        var regex = new Regex(@"\[PAGE(?<num>\d+)\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(Brateria.Enterprise.Common.Global.RegexTimeout));
        var matches = regex.Matches(text);
        // Text without any page markers yields an empty result, so LoadRows skips the file.
        if (matches.Count == 0)
        {
            return string.Empty;
        }

        // Dictionary assignment overwrites duplicates => last value wins.
        var pageContent = new Dictionary<int, string>();

        for (int i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Fails only for digit runs too large for int; the text after such a marker is
            // dropped, while the previous page still ends at this marker.
            if (!int.TryParse(match.Groups["num"].Value, out var pageNum))
            {
                continue;
            }

            // A page's text runs from the end of its marker to the start of the next marker, or to
            // the end of the text; anything before the first marker is never kept.
            int contentStart = match.Index + match.Length;
            int contentEnd = (i + 1 < matches.Count) ? matches[i + 1].Index : text.Length;
            // Adjacent markers give an empty page, which is not stored, so an earlier non-empty
            // copy of the same page number survives.
            if (contentEnd <= contentStart)
            {
                continue;
            }

            pageContent[pageNum] = text.Substring(contentStart, contentEnd - contentStart);
        }

        var sb = new StringBuilder();
        // Zero and negative pages are ignored, duplicates are removed, and output is ascending
        // regardless of request order: [3, 1, 3, 0] yields pages 1 then 3.
        foreach (var page in pages.Where(p => p > 0).Distinct().OrderBy(p => p))
        {
            if (pageContent.TryGetValue(page, out var content))
            {
                // Pages are joined with no separator; requested pages absent from the text add
                // nothing.
                sb.Append(content);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Result of <see cref="Build"/> containing the raw rows, the stratified splits, and statistics
    /// about excluded labels and per-label totals / per-split counts.
    /// </summary>
    public sealed record BuildResult(
        List<(string Label, string Text, string Filepath)> Rows,
        List<(string Label, string Text, string Filepath)> TrainRows,
        List<(string Label, string Text, string Filepath)> ValidationRows,
        List<(string Label, string Text, string Filepath)> TestRows,
        List<string> ExcludedLabels,
        Dictionary<string, int> ByLabelTotal,
        Dictionary<string, SplitCounts> ByLabelSplit);

    /// <summary>
    /// Only carries CreateStratifiedSplit's output back to Build, which copies it into BuildResult.
    /// </summary>
    private sealed record StratifiedSplitResult(
        List<(string Label, string Text, string Filepath)> TrainRows,
        List<(string Label, string Text, string Filepath)> ValidationRows,
        List<(string Label, string Text, string Filepath)> TestRows,
        Dictionary<string, int> ByLabelTotal,
        Dictionary<string, SplitCounts> ByLabelSplit);
}
