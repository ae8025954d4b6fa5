using System.Text.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// A fixed fold for the classification benchmark: the dataset manifest (JSON, schema 2: the labelled
/// documents by path relative to the source root) and the stream manifest (JSONL, or a JSON array as
/// stream-manifest.json holds it: one BenchmarkStreamRecord per arrival, in arrival order). With it a
/// run replays the same probe and incoming documents instead of drawing them from the label folders.
/// </summary>
public sealed class ClassificationBenchmarkReferenceManifest
{
    public const int SchemaVersion = 2;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly IReadOnlyList<BenchmarkStreamRecord> _arrivals;

    private ClassificationBenchmarkReferenceManifest(
        IReadOnlyDictionary<string, ClassificationReferenceDocument> requiredDocuments,
        IReadOnlyList<BenchmarkStreamRecord> arrivals)
    {
        RequiredDocuments = requiredDocuments;
        _arrivals = arrivals;
    }

    /// <summary>The documents of the fold, keyed by normalized relative path (case-insensitive).</summary>
    public IReadOnlyDictionary<string, ClassificationReferenceDocument> RequiredDocuments { get; }

    /// <summary>Null when the benchmark names neither manifest.</summary>
    public static ClassificationBenchmarkReferenceManifest Load(ClassificationBenchmarkDefinition benchmark)
    {
        ArgumentNullException.ThrowIfNull(benchmark);
        if (String.IsNullOrWhiteSpace(benchmark.ReferenceDatasetManifestPath)
            && String.IsNullOrWhiteSpace(benchmark.ReferenceStreamManifestPath))
        {
            return null;
        }

        var dataset = JsonSerializer.Deserialize<DatasetManifest>(
                          File.ReadAllText(benchmark.ReferenceDatasetManifestPath), Options)
                      ?? throw new InvalidDataException("The reference dataset manifest is empty.");
        if (dataset.SchemaVersion != SchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported reference dataset manifest schema {dataset.SchemaVersion}; expected {SchemaVersion}.");
        }

        var documents = new Dictionary<string, ClassificationReferenceDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in dataset.Documents ?? [])
        {
            if (!documents.TryAdd(NormalizeRelativePath(document.RelativePath), document))
                throw new InvalidDataException($"Reference document '{document.RelativePath}' is listed twice.");
        }

        var text = File.ReadAllText(benchmark.ReferenceStreamManifestPath).TrimStart();
        var arrivals = text.StartsWith('[')
            ? JsonSerializer.Deserialize<List<BenchmarkStreamRecord>>(text, Options) ?? []
            : text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => JsonSerializer.Deserialize<BenchmarkStreamRecord>(line, Options)!)
                .ToList();
        foreach (var arrival in arrivals)
        {
            if (!documents.ContainsKey(NormalizeRelativePath(arrival.RelativePath)))
            {
                throw new InvalidDataException(
                    $"Reference stream document '{arrival.RelativePath}' is not in the reference dataset manifest.");
            }
        }

        return new ClassificationBenchmarkReferenceManifest(documents, arrivals);
    }

    /// <summary>Separators of either platform become this platform's separator; a leading "./" is dropped.</summary>
    public static string NormalizeRelativePath(string path)
    {
        var normalized = (path ?? string.Empty).Trim()
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        var currentFolder = "." + Path.DirectorySeparatorChar;
        while (normalized.StartsWith(currentFolder, StringComparison.Ordinal))
            normalized = normalized[currentFolder.Length..];
        return normalized;
    }

    /// <summary>Every label of the fold must be a catalog label.</summary>
    public void ValidateLabels(IReadOnlyList<string> catalogLabels)
    {
        var known = catalogLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = RequiredDocuments.Values
            .Select(document => document.Label)
            .Concat(_arrivals.Select(arrival => arrival.Label))
            .Where(label => !known.Contains(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unknown.Length != 0)
        {
            throw new InvalidOperationException(
                "Reference manifest labels are not in the Content Match catalog: " + string.Join(", ", unknown));
        }
    }

    /// <summary>
    /// The streams of the fold, one per scenario and seed, in manifest order; each arrival is added
    /// to <paramref name="manifest"/> with the content id of the document as read now.
    /// </summary>
    internal Dictionary<(BenchmarkSamplingScenario Scenario, int Seed), BenchmarkDocumentStream> BuildStreams(
        IReadOnlyList<BenchmarkOcrDocument> documents,
        ICollection<BenchmarkStreamRecord> manifest)
    {
        var byPath = documents
            .GroupBy(document => NormalizeRelativePath(document.Source.RelativePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var results = new Dictionary<(BenchmarkSamplingScenario, int), BenchmarkDocumentStream>();
        foreach (var group in _arrivals.GroupBy(arrival => (
                     Scenario: Enum.Parse<BenchmarkSamplingScenario>(arrival.Scenario, ignoreCase: true),
                     arrival.Seed)))
        {
            var probe = new List<BenchmarkOcrDocument>();
            var incoming = new List<BenchmarkOcrDocument>();
            foreach (var arrival in group)
            {
                if (!byPath.TryGetValue(NormalizeRelativePath(arrival.RelativePath), out var document))
                {
                    throw new InvalidOperationException(
                        $"Reference stream document '{arrival.RelativePath}' has no usable OCR text.");
                }

                (arrival.Set.Equals("probe", StringComparison.OrdinalIgnoreCase) ? probe : incoming).Add(document);
                manifest.Add(arrival with { ContentId = document.ContentId });
            }

            results[group.Key] = new BenchmarkDocumentStream(probe, incoming);
        }

        return results;
    }

    private sealed record DatasetManifest(int SchemaVersion, List<ClassificationReferenceDocument> Documents);
}
