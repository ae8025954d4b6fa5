/*
 * Turns extraction results into plain snapshots that a test suite can compare, and holds the
 * outcome of comparing a document with a golden file. FromExtractionResult copies a result's field
 * name, values, error text and validation flags, and maps each alternative through
 * TestSuiteAlternativeSnapshot.FromAlternative. Every value passes through the same line-ending
 * normalization. A golden comparison gathers differences, and an empty list counts as a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.TestSuite
{
    public sealed class TestSuiteFieldResult
    {
        public string Name { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        public string DisplayValue { get; init; } = string.Empty;
        public string ErrorDescription { get; init; } = string.Empty;
        public bool IsValidationValid { get; init; }
        public bool IsValidationAlwaysValid { get; init; }
        public List<TestSuiteAlternativeSnapshot> Alternatives { get; init; }
            = new List<TestSuiteAlternativeSnapshot>();

        /// <summary>
        /// Null field names and null error descriptions become empty strings. Alternatives is
        /// enumerated directly, so the result must supply a non-null sequence.
        /// </summary>
        public static TestSuiteFieldResult FromExtractionResult(IExtractionResult result)
        {
            return new TestSuiteFieldResult
            {
                Name = result.ExtractionField?.Name ?? string.Empty,
                Value = NormalizeValue(result.Value),
                DisplayValue = NormalizeValue(result.DisplayValue),
                ErrorDescription = result.ErrDescription ?? string.Empty,
                IsValidationValid = result.IsValidationValid,
                IsValidationAlwaysValid = result.IsValidationAlwaysValid,
                Alternatives = result.Alternatives
                    .Select(TestSuiteAlternativeSnapshot.FromAlternative)
                    .ToList()
            };
        }

        /// <summary>
        /// Null becomes empty. CRLF is replaced before lone CR so that it yields one newline, not
        /// two. Example: "a\r\nb\rc  " becomes "a\nb\nc".
        /// </summary>
        internal static string NormalizeValue(string value) =>
            (value ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Trim();
    }

    public sealed class TestSuiteAlternativeSnapshot
    {
        public string Value { get; init; } = string.Empty;
        public string DisplayValue { get; init; } = string.Empty;
        public int MediaIndex { get; init; }
        public int PageIndex { get; init; }
        public double? Left { get; init; }
        public double? Top { get; init; }
        public double? Right { get; init; }
        public double? Bottom { get; init; }

        public static TestSuiteAlternativeSnapshot FromAlternative(IAlternative alternative)
        {
            OcrLine? line = alternative.Line;
            // Coordinates are copied only when the line exists and has at least one word.
            // Otherwise all four bounds are null.
            bool hasWords = line is not null && line.Words.Any();

            return new TestSuiteAlternativeSnapshot
            {
                Value = TestSuiteFieldResult.NormalizeValue(alternative.Value),
                DisplayValue = TestSuiteFieldResult.NormalizeValue(alternative.DisplayValue),
                MediaIndex = alternative.MediaIndex,
                PageIndex = alternative.PageIndex,
                Left = hasWords ? line!.Left : null,
                Top = hasWords ? line!.Top : null,
                Right = hasWords ? line!.Right : null,
                Bottom = hasWords ? line!.Bottom : null
            };
        }
    }

    public sealed class TestSuiteGoldenComparisonResult
    {
        public string? GoldenFile { get; init; }
        public List<TestSuiteGoldenDifference> Differences { get; } = new();
        /// <summary>
        /// An empty list also counts as a match when GoldenFile is null. That is why Summary checks
        /// GoldenFile first, reporting a missing golden document instead of "Match".
        /// </summary>
        public bool IsMatch => Differences.Count == 0;

        public string Summary
        {
            get
            {
                if (GoldenFile is null)
                {
                    return "Missing golden document";
                }

                // Only the first five differences are joined with " | ", each in the ToString
                // format below.
                return IsMatch
                    ? "Match"
                    : string.Join(" | ", Differences.Take(5).Select(difference => difference.ToString()));
            }
        }
    }

    public sealed class TestSuiteGoldenDifference
    {
        public string FieldName { get; init; } = string.Empty;
        public string Kind { get; init; } = string.Empty;
        public string Expected { get; init; } = string.Empty;
        public string Actual { get; init; } = string.Empty;

        /// <summary>
        /// Example: field "Total", kind "Value", expected "10", actual "12" gives "Total Value:
        /// expected '10', actual '12'".
        /// </summary>
        public override string ToString() => $"{FieldName} {Kind}: expected '{Expected}', actual '{Actual}'";
    }
}
