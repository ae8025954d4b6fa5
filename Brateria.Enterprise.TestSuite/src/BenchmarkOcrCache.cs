/*
 * Builds the OCR side of a benchmark run: for each dataset document it reads OCR results from a
 * sidecar file when the policy is Reuse and the file exists, and otherwise generates them and
 * writes the sidecar. It then takes the first result that has any text and turns it into
 * page-separated optimized text, a flat word layout and a lowercase SHA-256 hex hash of the
 * normalized text. Once every document is processed, it can reject the set when identical
 * non-blank content carries different labels. It returns an audit with counts and totals. The
 * default generator reads HTML files directly and sends every other file through the OCR provider.
 */
using System.Diagnostics;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Creates or reuses application-owned OCR content. Cache hits never invoke the OCR stack.
/// </summary>
public static class BenchmarkOcrCache
{
    /// <summary>
    /// Documents are handled in input order, and cancellation is checked before each one. A null
    /// progress sink is replaced with a fresh Progress instance, and a null generator with the
    /// default one.
    /// </summary>
    public static BenchmarkOcrAudit Prepare(
        IReadOnlyList<BenchmarkDatasetDocument> documents,
        FormatLocator locator,
        OcrCachePolicy policy,
        IProgress<ProgressMessage> progress,
        CancellationToken cancellationToken,
        IBenchmarkOcrGenerator? generator = null,
        string? searchablePagesOverride = null,
        bool rejectCrossLabelContent = true)
    {
        progress ??= new Progress<ProgressMessage>();
        generator ??= DefaultBenchmarkOcrGenerator.Instance;

        var values = new List<BenchmarkOcrDocument>(documents.Count);
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cachePath = TestSuiteSidecarFiles.GetOcrFile(document.Path);
            // The cache is read only under Reuse when the sidecar exists. Under any other policy,
            // or when the file is missing, results are regenerated and the sidecar is overwritten.
            var fromCache = policy == OcrCachePolicy.Reuse && File.Exists(cachePath);
            List<OcrResult> results;
            var stopwatch = Stopwatch.StartNew();
            if (fromCache)
            {
                try
                {
                    // A sidecar that cannot be read is not regenerated here; the failure is
                    // rethrown with the document and path so the caller can rerun with Refresh.
                    results = Crypto.DeserializeOcrResults(cachePath);
                }
                catch (Exception exception)
                {
                    throw new InvalidDataException(
                        $"Corrupt OCR sidecar for '{document.RelativePath}': {cachePath}. Use Refresh to replace it.",
                        exception);
                }
            }
            else
            {
                results = generator.Generate(document.Path, locator, progress, cancellationToken);
                // The sidecar is written even when the generator returns an empty list, so a later
                // Reuse run loads that empty list instead of running OCR again.
                WriteAtomic(cachePath, results);
            }
            stopwatch.Stop();

            // When no result contains text, the text is empty, the layout is null and the page
            // count is 0. The hash is still computed from the normalized empty text.
            var result = SelectTextResult(results);
            var optimizer = new TextOptimizer
            {
                AddPageSeparator = true
            };
            // A non-null searchablePagesOverride takes the place of the locator's searchable pages
            // for every document.
            var text = result is null
                ? string.Empty
                : optimizer.OptimizeText(
                    result,
                    searchablePagesOverride ?? locator.Region.SearchablePages,
                    locator.Region.Step) ?? string.Empty;
            var layout = result is null ? null : ToLayout(result);
            var contentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(LexicalFeatureExtractor.NormalizeForContentHash(text))))
                .ToLowerInvariant();
            values.Add(new BenchmarkOcrDocument(
                document,
                contentHash,
                text,
                layout,
                cachePath,
                fromCache,
                result?.Pages.Count ?? 0,
                fromCache ? 0 : stopwatch.Elapsed.TotalMilliseconds));
        }

        // Among documents with non-blank text, this groups by ContentId using ordinal comparison
        // and finds the first group whose labels differ when case is ignored. For example,
        // "Invoice" and "invoice" count as one label, while "Invoice" and "Receipt" form a
        // conflict.
        var contradictorySource = values
            .Where(item => !string.IsNullOrWhiteSpace(item.Text))
            .GroupBy(item => item.ContentId, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Select(item => item.Source.CanonicalLabel).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any());
        if (rejectCrossLabelContent && contradictorySource is not null)
        {
            throw new InvalidOperationException(
                "OCR text content has conflicting labels: "
                + string.Join(", ", contradictorySource.Select(item => item.Source.CanonicalLabel).Distinct()) + ".");
        }

        // The audit holds hits, misses, documents with blank text, total pages, total generation
        // milliseconds and the per-document list.
        return new BenchmarkOcrAudit(
            values.Count(item => item.CacheHit),
            values.Count(item => !item.CacheHit),
            values.Count(item => string.IsNullOrWhiteSpace(item.Text)),
            values.Sum(item => item.PageCount),
            values.Sum(item => item.ExtractionMilliseconds),
            values);
    }

    /// <summary>
    /// Results are tried in order; the first one with any page that has a non-blank word, line or
    /// plain text wins.
    /// </summary>
    private static OcrResult? SelectTextResult(IEnumerable<OcrResult> results) =>
        results.FirstOrDefault(result => result.Pages.Any(page =>
            page.Words.Any(word => !string.IsNullOrWhiteSpace(word.Text))
            || page.Lines.Any(line => !string.IsNullOrWhiteSpace(line.Text))
            || !string.IsNullOrWhiteSpace(page.PlainText)));

    /// <summary>
    /// Flattens words from all pages in page order and keeps each word's page index; a null word
    /// text becomes empty.
    /// </summary>
    private static LayoutDocument ToLayout(OcrResult result) =>
        new(
            result.Pages.Count,
            [.. result.Pages.SelectMany(page => page.Words.Select(word => new LayoutWord(
                word.Text ?? string.Empty,
                page.PageIndex,
                word.Left,
                word.Top,
                word.Width,
                word.Height,
                word.Confidence)))]);

    /// <summary>
    /// Serializes to a uniquely named temp file next to the target, then moves it over the target
    /// with overwrite. If serialization fails, the finally block deletes the leftover temp file.
    /// </summary>
    private static void WriteAtomic(string path, List<OcrResult> results)
    {
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Crypto.SerializeOcrResults(temp, results);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private sealed class DefaultBenchmarkOcrGenerator : IBenchmarkOcrGenerator
    {
        public static readonly DefaultBenchmarkOcrGenerator Instance = new();

        /// <summary>
        /// The extension check ignores case, so ".HTM" also takes the HTML path. Other files are
        /// wrapped in a workflow document whose first media entry starts with an empty OCR list.
        /// The method returns that media's OcrResults, not the provider's return value, and returns
        /// an empty list when the provider returns null.
        /// </summary>
        public List<OcrResult> Generate(string path, FormatLocator locator, IProgress<ProgressMessage> progress, CancellationToken cancellationToken)
        {
            if (Path.GetExtension(path).Equals(".html", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(path).Equals(".htm", StringComparison.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return BenchmarkHtmlTextExtractor.Extract(path);
            }

            var document = new WorkflowDocument(Path.GetFileName(path), path);
            document.Media[0].FileNameUnmodified = path;
            document.Media[0].OcrResults = [];
            var services = new OcrResultProvider(0, progress, cancellationToken);
            var result = services.GetOrGenerateOcrResult(
                document,
                locator.OcrSettingsId,
                locator.OcrSettings,
                locator.LocatorOcrType,
                locator.UseFirstAvailableOcrResult,
                null);
            return result is null ? [] : document.Media[0].OcrResults;
        }
    }
}
