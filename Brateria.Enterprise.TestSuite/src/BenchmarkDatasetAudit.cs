/*
 * Holds audit results as a positional record: three label lists, catalog labels without dataset
 * examples, per-label document counts and a total.
 */
namespace Brateria.Enterprise.TestSuite;

public sealed record BenchmarkDatasetAudit( string RootFolder, IReadOnlyList< string > DatasetLabels, IReadOnlyList< string > CatalogLabels, IReadOnlyList< string > ClassificationLabels, IReadOnlyList< string > CatalogLabelsWithoutDatasetExamples, IReadOnlyDictionary< string, int > DocumentsPerLabel, int DocumentCount );
