/*
 * Holds the outcome of one suite run: the definition, the workflow identity, per-document results
 * with optional golden comparisons, activity timings and elapsed time. Overall success and golden
 * status are computed from the documents on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.BaseConnectors;

namespace Brateria.Enterprise.TestSuite
{
	public sealed class TestSuiteRunResult
	{
		public TestSuiteRunResult(TestSuiteDefinition definition)
		{
			Definition = definition;
		}

		public TestSuiteDefinition Definition { get; }

		public Guid WorkflowId { get; init; }

		public string WorkflowName { get; init; } = string.Empty;

		public List<TestSuiteDocumentResult> Documents { get; } = new List<TestSuiteDocumentResult>();

		public List<WorkflowTestActivityTiming> ActivityTimings { get; } = new List<WorkflowTestActivityTiming>();

		public TimeSpan Elapsed { get; set; }

		/// <summary>
		/// True only when at least one document received a golden comparison.
		/// </summary>
		public bool HasGoldenSet => Documents.Any(document => document.GoldenComparison != null);

		public bool HasGoldenMismatches => Documents.Any(document => document.GoldenComparison?.IsMatch == false);

		/// <summary>
		/// An empty run counts as a success. Documents without a golden comparison never count as
		/// mismatches.
		/// </summary>
		public bool IsSuccess => Documents.All(document => document.Succeeded) && !HasGoldenMismatches;
	}

	public sealed class TestSuiteDocumentResult
	{
		public string FileName { get; init; } = string.Empty;

		public string FullName { get; init; } = string.Empty;

		public string? WorkingDirectory { get; init; }

		/// <summary>
		/// A document starts as successful and counts as one until it is explicitly marked as
		/// failed.
		/// </summary>
		public bool Succeeded { get; set; } = true;

		public string? Error { get; set; }

		public List<TestSuiteFieldResult> Fields { get; } = new List<TestSuiteFieldResult>();

		public WorkflowDocument? Document { get; set; }

		public TestSuiteGoldenComparisonResult? GoldenComparison { get; set; }
	}
}
