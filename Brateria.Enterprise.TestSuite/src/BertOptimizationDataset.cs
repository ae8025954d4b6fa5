/*
 * Immutable records hold the outputs of preparing a BERT dataset: per-label document counts, each
 * document with its role, split and 64-bit hash, conflicts found, and a manifest bundling these
 * with duplicate and exclusion counts.
 */
using System.Security.Cryptography;

namespace Brateria.Enterprise.TestSuite;

public sealed record BertOptimizationPreflightSummary(
	int DocumentCount,
	IReadOnlyList<string> CatalogLabels,
	IReadOnlyDictionary<string, int> DocumentsPerLabel);

public sealed record BertOptimizationDocument(
	BenchmarkOcrDocument Ocr,
	BertDatasetRole Role,
	BertTrainingSplit TrainingSplit,
	ulong SimHash);

public sealed record BertDatasetConflict(
	string Kind,
	IReadOnlyList<string> Labels,
	IReadOnlyList<string> RelativePaths);

/// <summary>
/// Record equality compares the list and dictionary members by reference, so manifests with equal
/// contents differ unless they share those collections.
/// </summary>
public sealed record BertOptimizationDatasetManifest(
	int SchemaVersion,
	string DatasetHash,
	IReadOnlyList<string> CatalogLabels,
	IReadOnlyList<BertOptimizationDocument> Documents,
	IReadOnlyList<BertDatasetConflict> Conflicts,
	int ExactDuplicatesRemoved,
	int NearDuplicatesRemoved,
	int LegacyDocumentsExcludedFromTraining,
	IReadOnlyDictionary<string, int> IncomingPerLabel,
	IReadOnlyDictionary<string, int> DevelopmentPerLabel,
	IReadOnlyDictionary<string, int> FinalTestPerLabel);
