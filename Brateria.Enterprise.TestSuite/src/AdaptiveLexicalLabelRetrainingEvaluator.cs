/*
 * Replays recorded benchmark prediction streams to measure what reviewed-label feedback would
 * change in the adaptive lexical model. Records are grouped by variant, scenario and seed, and
 * each stream's final-cycle model is loaded from disk. That model re-predicts the final probe
 * documents, rebuilding their text and layout from OCR sidecars, and the results are checked
 * against the recorded lexical suggestions for parity. The model then takes reviewed labels for
 * the stream's incoming documents as feedback and predicts the probes again. Both passes are
 * scored against expected labels that reviewed replacements override. A document cache shared
 * across all streams means each sidecar is decoded and hashed at most once.
 */
namespace Brateria.Enterprise.TestSuite;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ContentMatching;

public static class AdaptiveLexicalLabelRetrainingEvaluator
{
    /// <summary>
    /// Returns totals and per-stream results, and throws if any input is missing, no stream exists,
    /// a stream lacks a final probe, or snapshot parity falls outside its tolerance. The default
    /// "1-5" and step 1 must match the page selection that produced the audit's content ids, or
    /// document loading fails.
    /// </summary>
    public static AdaptiveLexicalLabelRetrainingResult Evaluate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        ClassificationLabelReviewDefinition review,
        string modelsRoot,
        string catalogPath,
        string ocrAuditPath,
        string searchablePages = "1-5",
        int pageStep = 1)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(review);

        if (!Directory.Exists(modelsRoot))
        {
            throw new DirectoryNotFoundException("Model root not found: " + modelsRoot);
        }

        if (!File.Exists(catalogPath))
        {
            throw new FileNotFoundException("Catalog not found.", catalogPath);
        }

        if (!File.Exists(ocrAuditPath))
        {
            throw new FileNotFoundException("OCR audit not found.", ocrAuditPath);
        }

        if (string.IsNullOrWhiteSpace(searchablePages))
        {
            throw new ArgumentException("Searchable pages cannot be empty.", nameof(searchablePages));
        }

        if (pageStep < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pageStep));
        }

        // Validation runs before ToDictionary so that a duplicate path is reported with its own
        // message rather than as a generic key collision.
        ValidateReview(review);
        Dictionary<string, ClassificationLabelReviewChange> replacements =
            review.Changes.ToDictionary(
                change => NormalizePath(change.RelativePath),
                change => change,
                StringComparer.OrdinalIgnoreCase);

        Dictionary<string, OcrAuditDocument> ocrDocuments = LoadOcrAudit(ocrAuditPath);
        // Keyed by normalized path only, which is consistent because searchablePages and pageStep
        // stay fixed for the whole call.
        Dictionary<string, CachedDocument> documentCache = new(StringComparer.OrdinalIgnoreCase);
        // Loads and verifies a document on first request and serves later requests from the cache,
        // throwing if the OCR audit has no entry for the path.
        AdaptiveLexicalLabelRetrainingEvaluator.CachedDocument LoadCached(string relativePath)
        {
            string normalized = NormalizePath(relativePath);
            if (documentCache.TryGetValue(normalized, out CachedDocument? cached))
            {
                return cached;
            }

            if (!ocrDocuments.TryGetValue(normalized, out OcrAuditDocument? audit))
            {
                throw new InvalidDataException("OCR audit does not contain '" + relativePath + "'.");
            }

            cached = LoadDocument(audit, relativePath, searchablePages, pageStep);
            documentCache[normalized] = cached;
            return cached;
        }

        // Turns a reviewed change into a feedback document, reusing the verified content id of the
        // loaded text so the document is read and hash-checked first.
        AdaptiveLexicalTrainingDocument Training(ClassificationLabelReviewChange change)
        {
            CachedDocument cached = LoadCached(change.RelativePath);
            return new AdaptiveLexicalTrainingDocument(
                cached.ContentId,
                change.RelativePath,
                change.ReviewedLabel,
                string.Empty);
        }

        // Ordinal ordering fixes stream order, so result lists and the first parity examples come
        // out the same on every run.
        IGrouping<(string Variant, string Scenario, int Seed), BenchmarkPredictionRecord>[] groups =
            predictions
                .GroupBy(item => (item.Variant, item.Scenario, item.Seed))
                .OrderBy(group => group.Key.Variant, StringComparer.Ordinal)
                .ThenBy(group => group.Key.Scenario, StringComparer.Ordinal)
                .ThenBy(group => group.Key.Seed)
                .ToArray();

        if (groups.Length == 0)
        {
            throw new InvalidDataException("No prediction streams were found.");
        }

        List<AdaptiveLexicalLabelRetrainingStreamResult> streamResults = new(groups.Length);
        List<AdaptiveLexicalLabelRetrainingPrediction> changedFinalPredictions = [];
        List<string> parityExamples = [];

        foreach (IGrouping<(string Variant, string Scenario, int Seed), BenchmarkPredictionRecord> group in groups)
        {
            // The highest cycle seen on probe records is the final one, e.g. probes at cycles 1, 2
            // and 3 give 3. A stream with no probes yields 0 and then fails the empty check below.
            int finalCycle = group
                .Where(item => item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Cycle)
                .DefaultIfEmpty(0)
                .Max();
            BenchmarkPredictionRecord[] finalProbes = group
                .Where(item =>
                    item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase) &&
                    item.Cycle == finalCycle)
                .OrderBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (finalProbes.Length == 0)
            {
                throw new InvalidDataException(
                    $"Stream {group.Key.Variant}/{group.Key.Scenario}/{group.Key.Seed} has no final probe.");
            }

            // Builds a path like modelsRoot/v/s/7/cycle-03; the 00 format pads cycles below ten to
            // two digits.
            string modelFile = Path.Combine(
                modelsRoot,
                group.Key.Variant,
                group.Key.Scenario,
                group.Key.Seed.ToString(),
                $"cycle-{finalCycle:00}");
            AdaptiveLexicalModel model = AdaptiveLexicalModel.Load(modelFile, catalogPath);

            // Baseline predictions must be taken before ApplyFeedback, since the same model
            // instance is asked again afterwards.
            string[] baseline = finalProbes
                .Select(probe =>
                {
                    CachedDocument document = LoadCached(probe.RelativePath);
                    return model.Predict(
                        ProbeId(group.Key, probe.RelativePath),
                        probe.RelativePath,
                        document.Text,
                        document.Layout).Prediction.PredictedLabel;
                })
                .ToArray();
            // A rebuilt label that differs by ordinal comparison from the label recorded during
            // the benchmark counts as a parity mismatch.
            var mismatches = finalProbes
                .Select((probe, index) => new
                {
                    probe.RelativePath,
                    probe.LexicalSuggestedLabel,
                    Rebuilt = baseline[index]
                })
                .Where(item => !string.Equals(
                    item.Rebuilt,
                    item.LexicalSuggestedLabel,
                    StringComparison.Ordinal))
                .ToArray();
            // Keeps at most five examples across all streams: once five are stored, Take receives
            // 0.
            parityExamples.AddRange(mismatches
                .Take(Math.Max(0, 5 - parityExamples.Count))
                .Select(item =>
                    $"{item.RelativePath}: recorded={item.LexicalSuggestedLabel}, " +
                    $"snapshot={item.Rebuilt}"));

            // Only reviewed changes whose path appears among this stream's incoming records become
            // training, so streams that never saw a reviewed document get an empty feedback set.
            HashSet<string> incomingPaths = group
                .Where(item => item.Set.Equals("incoming", StringComparison.OrdinalIgnoreCase))
                .Select(item => NormalizePath(item.RelativePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            AdaptiveLexicalTrainingDocument[] training = review.Changes
                .Where(change => incomingPaths.Contains(NormalizePath(change.RelativePath)))
                .Select(Training)
                .ToArray();

            // The timing covers ApplyFeedback alone, not document loading or prediction.
            Stopwatch stopwatch = Stopwatch.StartNew();
            model.ApplyFeedback(training);
            stopwatch.Stop();

            string[] updated = finalProbes
                .Select(probe =>
                {
                    CachedDocument document = LoadCached(probe.RelativePath);
                    return model.Predict(
                        ProbeId(group.Key, probe.RelativePath),
                        probe.RelativePath,
                        document.Text,
                        document.Layout).Prediction.PredictedLabel;
                })
                .ToArray();

            int baselineCorrect = 0;
            int retrainedCorrect = 0;
            int streamReviewedObservations = 0;
            for (int index = 0; index < finalProbes.Length; index++)
            {
                BenchmarkPredictionRecord probe = finalProbes[index];
                // A reviewed label replaces the recorded expected label, and both passes are
                // scored against that same value so their counts compare directly.
                string expected = replacements.TryGetValue(NormalizePath(probe.RelativePath), out ClassificationLabelReviewChange? replacement)
                    ? replacement.ReviewedLabel
                    : probe.ExpectedLabel;
                bool baselineSuccess = baseline[index].Equals(expected, StringComparison.Ordinal);
                bool retrainedSuccess = updated[index].Equals(expected, StringComparison.Ordinal);
                if (baselineSuccess)
                {
                    baselineCorrect++;
                }

                if (retrainedSuccess)
                {
                    retrainedCorrect++;
                }

                // A non-null replacement means this probe itself carries a reviewed label.
                if (replacement is not null)
                {
                    streamReviewedObservations++;
                }

                // A row is kept when the prediction changed or the probe was reviewed, so reviewed
                // probes are listed even when neither pass changed.
                if (!baseline[index].Equals(updated[index], StringComparison.Ordinal) ||
                    replacement is not null)
                {
                    changedFinalPredictions.Add(new AdaptiveLexicalLabelRetrainingPrediction(
                        group.Key.Variant,
                        group.Key.Scenario,
                        group.Key.Seed,
                        probe.RelativePath,
                        probe.ExpectedLabel,
                        expected,
                        baseline[index],
                        updated[index],
                        baselineSuccess,
                        retrainedSuccess));
                }
            }

            // The third rate is the gain and can be negative: 40 probes with 30 baseline and 33
            // retrained correct give 0.75, 0.825 and 0.075.
            streamResults.Add(new AdaptiveLexicalLabelRetrainingStreamResult(
                group.Key.Variant,
                group.Key.Scenario,
                group.Key.Seed,
                finalProbes.Length,
                mismatches.Length,
                streamReviewedObservations,
                training.Length,
                baselineCorrect,
                retrainedCorrect,
                Accuracy(baselineCorrect, finalProbes.Length),
                Accuracy(retrainedCorrect, finalProbes.Length),
                Accuracy(retrainedCorrect - baselineCorrect, finalProbes.Length),
                stopwatch.Elapsed.TotalSeconds));
        }

        int commonFinalProbes = streamResults.Sum(item => item.ProbeCount);
        int parityMismatches = streamResults.Sum(item => item.SnapshotParityMismatches);
        // The tolerance is 0.5% of all final probes, rounded up, with a floor of one: 1000 probes
        // allow 5, 150 allow 1, and 0 allow 1.
        int allowedParityMismatches = Math.Max(1, (int)Math.Ceiling(commonFinalProbes * 0.005));
        if (parityMismatches > allowedParityMismatches)
        {
            throw new InvalidDataException(
                $"Final-cycle snapshots differ from {parityMismatches}/{commonFinalProbes} recorded lexical probes; " +
                $"the maximum is {allowedParityMismatches}. Check --pages, --step, model artifacts and code " +
                $"version. Examples: {string.Join("; ", parityExamples)}");
        }

        int baselineCorrectTotal = streamResults.Sum(item => item.BaselineCorrect);
        int retrainedCorrectTotal = streamResults.Sum(item => item.RetrainedCorrect);
        // The parity rate is the share of final probes whose rebuilt label matched, set to 0 when
        // there are no probes.
        return new AdaptiveLexicalLabelRetrainingResult(
            "Final-cycle snapshot replay rebuild after explicit reviewed-label replacement",
            "This isolates adaptive lexical only. Confidence calibration and ClassLocator are not retrained; catalog-owner approval is still required before source labels are changed.",
            streamResults.Count,
            commonFinalProbes,
            parityMismatches,
            commonFinalProbes == 0 ? 0d : (double)(commonFinalProbes - parityMismatches) / commonFinalProbes,
            streamResults.Sum(item => item.ReviewedProbeObservations),
            streamResults.Sum(item => item.HistoryLabelsChanged),
            baselineCorrectTotal,
            retrainedCorrectTotal,
            Accuracy(baselineCorrectTotal, commonFinalProbes),
            Accuracy(retrainedCorrectTotal, commonFinalProbes),
            Accuracy(retrainedCorrectTotal - baselineCorrectTotal, commonFinalProbes),
            streamResults.Sum(item => item.RetrainingSeconds),
            streamResults,
            changedFinalPredictions);
    }

    /// <summary>
    /// Returns 0 for an empty set instead of dividing by zero.
    /// </summary>
    private static double Accuracy(int correct, int count)
        => count == 0 ? 0d : (double)correct / count;

    /// <summary>
    /// The stream key keeps the same document distinct across streams, and normalizing the path
    /// gives one id whatever slash style the record used.
    /// </summary>
    private static string ProbeId((string Variant, string Scenario, int Seed) stream, string relativePath)
        => $"probe:{stream.Variant}:{stream.Scenario}:{stream.Seed}:{NormalizePath(relativePath)}";

    /// <summary>
    /// Accepts only schema version 1, unique paths, and changes in which path, original label and
    /// reviewed label are all non-blank.
    /// </summary>
    private static void ValidateReview(ClassificationLabelReviewDefinition review)
    {
        if (review.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported reviewed-label schema {review.SchemaVersion}.");
        }

        // Duplicates are found after normalization and ignoring case, so "a/B.pdf" and "\A\b.pdf"
        // collide.
        IGrouping<string, ClassificationLabelReviewChange>? duplicate = review.Changes
            .GroupBy(change => NormalizePath(change.RelativePath), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidDataException("Reviewed-label path occurs more than once: " + duplicate.Key);
        }

        foreach (ClassificationLabelReviewChange change in review.Changes)
        {
            if (string.IsNullOrWhiteSpace(change.RelativePath) ||
                string.IsNullOrWhiteSpace(change.OriginalLabel) ||
                string.IsNullOrWhiteSpace(change.ReviewedLabel))
            {
                throw new InvalidDataException("Reviewed-label changes require a path and both labels.");
            }
        }
    }

    /// <summary>
    /// A JSON null root throws, and ToDictionary throws when two audit entries normalize to the
    /// same path.
    /// </summary>
    private static Dictionary<string, OcrAuditDocument> LoadOcrAudit(string path)
    {
        // Property names match in any letter case.
        JsonSerializerOptions options = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
        OcrAuditFile root = JsonSerializer.Deserialize<OcrAuditFile>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException("OCR audit is empty.");
        return root.Documents.ToDictionary(
            document => NormalizePath(document.RelativePath),
            document => document,
            StringComparer.OrdinalIgnoreCase);
    }

    private static CachedDocument LoadDocument(
        OcrAuditDocument audit,
        string relativePath,
        string searchablePages,
        int pageStep)
    {
        if (!File.Exists(audit.OcrSidecarPath))
        {
            throw new FileNotFoundException("OCR sidecar for '" + relativePath + "' was not found.", audit.OcrSidecarPath);
        }

        List<OcrResult> ocrResults;
        try
        {
            // Any read or decode failure is rethrown as InvalidDataException naming the document,
            // with the cause kept as the inner exception.
            ocrResults = Crypto.DeserializeOcrResults(audit.OcrSidecarPath);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("Cannot read OCR sidecar for '" + relativePath + "'.", ex);
        }

        // Picks the first result in which some page has a non-blank word, line or plain text,
        // skipping results with no text at all.
        OcrResult ocrResult = ocrResults.FirstOrDefault(result => result.Pages.Any(page =>
            page.Words.Any(word => !string.IsNullOrWhiteSpace(word.Text)) ||
            page.Lines.Any(line => !string.IsNullOrWhiteSpace(line.Text)) ||
            !string.IsNullOrWhiteSpace(page.PlainText)))
            ?? throw new InvalidDataException("OCR sidecar for '" + relativePath + "' contains no text result.");
        TextOptimizer textOptimizer = new()
        {
            AddPageSeparator = true
        };
        // Text covers only the selected pages and step, with separators between pages; a null
        // result becomes an empty string.
        string text = textOptimizer.OptimizeText(ocrResult, searchablePages, pageStep) ?? string.Empty;
        // The content id is the lowercase hex SHA-256 of the UTF-8 bytes of the normalized text,
        // so any change in page selection or separators gives a different id.
        string textId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            LexicalFeatureExtractor.NormalizeForContentHash(text)))).ToLowerInvariant();
        if (!textId.Equals(audit.ContentId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "OCR text selection for '" + relativePath + "' does not reproduce its content id. Check --pages and --step.");
        }

        // Layout takes words from every page of the chosen result, not just the searchable pages,
        // and null word text becomes empty.
        LayoutDocument layout = new(
            ocrResult.Pages.Count,
            ocrResult.Pages.SelectMany(page => page.Words.Select(word => new LayoutWord(
                word.Text ?? string.Empty,
                page.PageIndex,
                word.Left,
                word.Top,
                word.Width,
                word.Height,
                word.Confidence))).ToArray());
        return new CachedDocument(textId, text, layout);
    }

    /// <summary>
    /// Converts forward slashes to backslashes and strips leading backslashes, e.g. "/docs/a.pdf"
    /// becomes "docs\a.pdf". Case is left alone because the lookups use case-insensitive comparers.
    /// </summary>
    private static string NormalizePath(string path)
        => path.Replace('/', '\\').TrimStart('\\');

    private sealed record OcrAuditFile(IReadOnlyList<OcrAuditDocument> Documents);

    /// <summary>
    /// One audit entry links a relative path to its expected text hash and the sidecar file holding
    /// its OCR output.
    /// </summary>
    private sealed record OcrAuditDocument(
        string RelativePath,
        string ContentId,
        string OcrSidecarPath);

    /// <summary>
    /// ContentId here is the hash recomputed from Text, which LoadDocument has already matched
    /// against the audit.
    /// </summary>
    private sealed record CachedDocument(
        string ContentId,
        string Text,
        LayoutDocument Layout);
}
