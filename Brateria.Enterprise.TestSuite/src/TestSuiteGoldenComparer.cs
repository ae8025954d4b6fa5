/*
 * Compares a processed workflow document with an expected "golden" document and records every
 * difference. The constructor collects golden files from three places: explicit files, sidecar
 * files next to the source documents, and *.wfd files in the golden folder. It loads them and
 * indexes each one under several case-insensitive name keys. Compare looks up the golden document
 * through the actual document's keys and walks the field names. For each field it checks the
 * normalized value, then the alternatives and, optionally, their coordinates within the configured
 * tolerance. All differences go into one result object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.TestSuite
{
	public sealed class TestSuiteGoldenComparer
	{
		private readonly TestSuiteDefinition _definition;
		private readonly Dictionary<string, GoldenDocument> _goldenByKey;

		public TestSuiteGoldenComparer(TestSuiteDefinition definition)
		{
			_definition = definition;
			// A document is registered under every key it produces. When two documents share a
			// key, the first one loaded keeps it, and load order is explicit files, then sidecars,
			// then the golden folder.
			_goldenByKey = LoadGoldenDocuments(definition)
				.SelectMany(document => GetDocumentKeys(document.Document).Select(key => new { key, document }))
				.GroupBy(item => item.key, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.First().document, StringComparer.OrdinalIgnoreCase);
		}

		public bool HasGoldenSet => _goldenByKey.Count > 0;

		public TestSuiteGoldenComparisonResult? Compare(WorkflowDocument actual)
		{
			// Null means no golden set exists at all. This is distinct from the result returned
			// below for a document that has no golden match.
			if (!HasGoldenSet) return null;
			// Keys are tried in the order GetDocumentKeys yields them, and the first hit wins. For
			// example, an actual document named "C:\in\inv1.pdf" produces the key "inv1", which
			// matches a golden document stored as "inv1.wfd".
			var golden = GetDocumentKeys(actual).Select(key => _goldenByKey.GetValueOrDefault(key)).FirstOrDefault(document => document != null);
			// With no match, the result carries a single "document" difference and no golden file
			// name, and no fields are compared.
			if (golden == null)
			{
				var missing = new TestSuiteGoldenComparisonResult();
				missing.Differences.Add(new TestSuiteGoldenDifference
				{
					FieldName = Path.GetFileName(actual.OriginalFileName),
					Kind = "document",
					Expected = "golden document",
					Actual = "not found",
				});
				return missing;
			}

			var result = new TestSuiteGoldenComparisonResult { GoldenFile = golden.FileName };
			var fieldNames = GetFieldNames(actual, golden.Document);
			foreach (var fieldName in fieldNames)
			{
				CompareField(fieldName, actual.ExtractionResults?.Results, golden.Document.ExtractionResults?.Results, result);
			}
			return result;
		}

		private void CompareField(string fieldName, IEnumerable<Brateria.Enterprise.Common.Interfaces.IExtractionResult>? actualResults, IEnumerable<Brateria.Enterprise.Common.Interfaces.IExtractionResult>? expectedResults, TestSuiteGoldenComparisonResult result)
		{
			// The field definition can be null for a field that is not configured. In that case
			// coordinates are still compared, but only the first alternative is checked.
			var definition = _definition.Fields.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
			var actual = actualResults?.FirstOrDefault(field => field.ExtractionField?.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase) == true);
			var expected = expectedResults?.FirstOrDefault(field => field.ExtractionField?.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase) == true);
			// A field absent on either side records one "field" difference that says which side is
			// missing, and its value and alternatives are skipped.
			if (expected == null || actual == null)
			{
				result.Differences.Add(new TestSuiteGoldenDifference { FieldName = fieldName, Kind = "field", Expected = expected == null ? "missing" : "present", Actual = actual == null ? "missing" : "present" });
				return;
			}

			// The display value is preferred over the raw value on both sides, and the normalized
			// strings are compared ordinally, so case matters.
			var expectedValue = TestSuiteFieldResult.NormalizeValue(expected.DisplayValue ?? expected.Value);
			var actualValue = TestSuiteFieldResult.NormalizeValue(actual.DisplayValue ?? actual.Value);
			if (!string.Equals(expectedValue, actualValue, StringComparison.Ordinal))
			{
				result.Differences.Add(new TestSuiteGoldenDifference { FieldName = fieldName, Kind = "value", Expected = expectedValue, Actual = actualValue });
			}

			// Setting CompareCoordinates to false skips the alternatives entirely, not only their
			// coordinates.
			if (definition?.CompareCoordinates == false) return;
			CompareAlternatives(fieldName, expected.Alternatives, actual.Alternatives, definition?.CompareAllAlternatives == true, result);
		}

		private void CompareAlternatives(
			string fieldName,
			IReadOnlyList<Brateria.Enterprise.Common.Interfaces.IAlternative> expected,
			IReadOnlyList<Brateria.Enterprise.Common.Interfaces.IAlternative> actual,
			bool compareAll,
			TestSuiteGoldenComparisonResult result)
		{
			// Unless compareAll is set, only the first alternative of each side is kept. For
			// example, 3 expected against 0 actual becomes 1 against 0, which is a count
			// difference.
			IReadOnlyList<Brateria.Enterprise.Common.Interfaces.IAlternative> expectedToCompare = compareAll ? expected : expected.Take(1).ToList();
			IReadOnlyList<Brateria.Enterprise.Common.Interfaces.IAlternative> actualToCompare = compareAll ? actual : actual.Take(1).ToList();
			// A count mismatch stops the index-by-index comparison, because pairing alternatives
			// by position would be meaningless.
			if (expectedToCompare.Count != actualToCompare.Count)
			{
				result.Differences.Add(new TestSuiteGoldenDifference
				{
					FieldName = fieldName,
					Kind = "alternative count",
					Expected = expectedToCompare.Count.ToString(),
					Actual = actualToCompare.Count.ToString(),
				});
				return;
			}

			for (var index = 0; index < expectedToCompare.Count; index++)
			{
				CompareAlternative(fieldName, index, expectedToCompare[index], actualToCompare[index], result);
			}
		}

		private void CompareAlternative(string fieldName, int index, Brateria.Enterprise.Common.Interfaces.IAlternative expected, Brateria.Enterprise.Common.Interfaces.IAlternative actual, TestSuiteGoldenComparisonResult result)
		{
			var expectedValue = TestSuiteFieldResult.NormalizeValue(expected.DisplayValue ?? expected.Value);
			var actualValue = TestSuiteFieldResult.NormalizeValue(actual.DisplayValue ?? actual.Value);
			if (!string.Equals(expectedValue, actualValue, StringComparison.Ordinal))
			{
				result.Differences.Add(new TestSuiteGoldenDifference { FieldName = fieldName, Kind = $"alternative {index + 1} value", Expected = expectedValue, Actual = actualValue });
			}

			// Coordinates are checked only when at least one side has a line. If only one side has
			// a line, the missing side is reported as "none".
			if (expected.Line == null && actual.Line == null) return;
			if (expected.Line == null || actual.Line == null)
			{
				result.Differences.Add(new TestSuiteGoldenDifference { FieldName = fieldName, Kind = $"alternative {index + 1} coordinates", Expected = expected.Line == null ? "none" : FormatAlternative(expected), Actual = actual.Line == null ? "none" : FormatAlternative(actual) });
				return;
			}
			// The page index must match exactly, and each edge may differ by at most the
			// tolerance, inclusive. With a tolerance of 0.5, Left 10.0 against 10.4 passes, but
			// 10.6 is reported.
			if (expected.PageIndex != actual.PageIndex
				|| !IsWithinTolerance(expected.Line.Left, actual.Line.Left)
				|| !IsWithinTolerance(expected.Line.Top, actual.Line.Top)
				|| !IsWithinTolerance(expected.Line.Right, actual.Line.Right)
				|| !IsWithinTolerance(expected.Line.Bottom, actual.Line.Bottom))
			{
				result.Differences.Add(new TestSuiteGoldenDifference
				{
					FieldName = fieldName,
					Kind = $"alternative {index + 1} coordinates",
					Expected = FormatAlternative(expected),
					Actual = FormatAlternative(actual),
				});
			}
		}

		private bool IsWithinTolerance(double expected, double actual) => Math.Abs(expected - actual) <= _definition.Golden.CoordinateTolerance;

		private static string FormatAlternative(Brateria.Enterprise.Common.Interfaces.IAlternative alternative)
		{
			if (alternative.Line == null) return "none";
			// Shows the page 1-based with up to three decimals per edge. For example, page index 0
			// with edges 12.5, 30, 100.25, 40 formats as "p1:12.5,30,100.25,40".
			return $"p{alternative.PageIndex + 1}:{alternative.Line.Left:0.###},{alternative.Line.Top:0.###},{alternative.Line.Right:0.###},{alternative.Line.Bottom:0.###}";
		}

		private List<string> GetFieldNames(WorkflowDocument actual, WorkflowDocument expected)
		{
			// Visible configured fields take precedence, with duplicate names removed
			// case-insensitively. Otherwise the names from both documents are merged. If the
			// actual document has no extraction results, the whole chain yields null and the list
			// is empty.
			var configured = _definition.Fields.Where(field => field.IsVisible).Select(field => field.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
			if (configured.Count > 0) return configured.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			return actual.ExtractionResults?.Results.Select(result => result.ExtractionField?.Name)
				.Union(expected.ExtractionResults?.Results.Select(result => result.ExtractionField?.Name) ?? Array.Empty<string?>(), StringComparer.OrdinalIgnoreCase).Where(name => !string.IsNullOrWhiteSpace(name)).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList()
				?? new List<string>();
		}

		private static List<GoldenDocument> LoadGoldenDocuments(TestSuiteDefinition definition)
		{
			var files = new List<string>();
			// Explicit golden files that do not exist are skipped without error.
			files.AddRange(definition.Golden.DocumentFiles.Where(File.Exists));
			files.AddRange(GetSidecarGoldenFiles(definition));
			if (!string.IsNullOrWhiteSpace(definition.Golden.Folder) && Directory.Exists(definition.Golden.Folder))
			{
				files.AddRange(Directory.GetFiles(definition.Golden.Folder, "*.wfd", SearchOption.TopDirectoryOnly));
			}
			// Distinct on paths, ignoring case, keeps a file reached through several routes from
			// being loaded twice.
			return files.Distinct(StringComparer.OrdinalIgnoreCase).Select(file => new GoldenDocument(file, Crypto.DeserializeWorkflowDocument(file))).ToList();
		}

		/// <summary>
		/// Yields lazily the existing sidecar paths, first for the explicitly listed source files
		/// and then for matching files directly in the source root folder.
		/// </summary>
		private static IEnumerable<string> GetSidecarGoldenFiles(TestSuiteDefinition definition)
		{
			foreach (var sourceFile in definition.Source.DocumentFiles.Where(File.Exists))
			{
				foreach (var sidecar in TestSuiteSidecarFiles.GetWorkflowDocumentFiles(sourceFile).Where(File.Exists))
				{
					yield return sidecar;
				}
			}

			if (string.IsNullOrWhiteSpace(definition.Source.RootFolder) || !Directory.Exists(definition.Source.RootFolder))
				yield break;

			// With no configured extensions, only ".pdf" files are scanned. Path.GetExtension
			// includes the dot, so configured extensions must include it too.
			var extensions = definition.Source.FileExtensions.Count == 0 ? new List<string> { ".pdf" } : definition.Source.FileExtensions;
			foreach (var sourceFile in Directory.EnumerateFiles(definition.Source.RootFolder, "*.*", SearchOption.TopDirectoryOnly)
				.Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)))
			{
				foreach (var sidecar in TestSuiteSidecarFiles.GetWorkflowDocumentFiles(sourceFile).Where(File.Exists))
				{
					yield return sidecar;
				}
			}
		}

		private static IEnumerable<string> GetDocumentKeys(WorkflowDocument document)
		{
			// Only the first media entry contributes names, and blank candidates are skipped.
			var values = new[] { document.OriginalFileName, document.UserFileName, document.StoredName, document.Media?.FirstOrDefault()?.FileName, document.Media?.FirstOrDefault()?.FileNameUnmodified };
			foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)).Cast<string>())
			{
				// Each name yields three keys. For example, "scans/inv1.pdf" gives
				// "scans/inv1.pdf", "inv1.pdf" and "inv1".
				yield return value;
				yield return Path.GetFileName(value);
				yield return Path.GetFileNameWithoutExtension(value);
			}
		}

		/// <summary>
		/// Pairs the loaded document with its path, and that path is reported as the GoldenFile of
		/// a result.
		/// </summary>
		private sealed record GoldenDocument(string FileName, WorkflowDocument Document);
	}
}
