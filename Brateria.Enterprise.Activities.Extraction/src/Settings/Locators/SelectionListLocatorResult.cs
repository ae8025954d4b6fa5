/*
 * Holds the outcome of matching a document against a selection-list catalog: the chosen process,
 * ranked suggestions, valuation and retention values, catalog and preselection identity, and
 * timings. Fields marked NonSerialized carry per-run diagnostics such as candidates, evidence and
 * calibration, and they are dropped on serialization. GetValue turns a field name into a string,
 * so callers can read results by name. WithTimings returns a copy stamped with timing data and
 * leaves the original unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	[Serializable]
	public sealed class SelectionListLocatorResult : IClassLocatorResult
	{
		public string Type { get; set; } = null;
		public double Confidence { get; set; } = 0d;
		public bool IsConfident { get; set; } = false;
		public string FileNameFull { get; set; } = null;
		/// <summary>
		/// Derived on every read from FileNameFull. For example, "C:\in\a.pdf" gives "a.pdf", and
		/// null gives null.
		/// </summary>
		public string FileName => System.IO.Path.GetFileName(this.FileNameFull);
		public WorkflowDocument Document { get; set; } = null;
		public string OriginalPath { get; set; } = null;

		public string CatalogId { get; set; } = null;
		public string CatalogVersion { get; set; } = null;
		public string PreselectionId { get; set; } = null;
		public string PreselectionVersion { get; set; } = null;
		public string PreselectionSha256 { get; set; } = null;
		public string ConfigurationHash { get; set; } = null;
		/// <summary>
		/// Starts as an empty instance and is replaced wholesale by WithTimings rather than
		/// mutated.
		/// </summary>
		public SelectionListTimings Timings { get; set; } = new SelectionListTimings();
		public double ElapsedMilliseconds { get; set; } = 0d;

		public string ProcessKey { get; set; } = null;
		public string ProcessCode { get; set; } = null;
		public string ProcessTitle { get; set; } = null;
		public string ProcessPath { get; set; } = null;

		public string SuggestedProcessKey { get; set; } = null;
		public string SuggestedProcessTitle { get; set; } = null;
		public string SuggestedValuationRaw { get; set; } = null;
		public string SuggestedValuationAction { get; set; } = null;
		public string SuggestedRetentionPeriod { get; set; } = null;
		public string SuggestedRetentionTrigger { get; set; } = null;
		/// <summary>
		/// Nullable, unlike ValuationStatus, so GetValue returns null for it until a status is
		/// assigned.
		/// </summary>
		public SelectionListValuationStatus? SuggestedValuationStatus { get; set; } = null;
		public string SuggestedValuationRuleIds { get; set; } = null;
		public string SuggestedProcessKey2 { get; set; } = null;
		public string SuggestedProcessTitle2 { get; set; } = null;
		public double? SuggestedConfidence2 { get; set; } = null;
		public string SuggestedProcessKey3 { get; set; } = null;
		public string SuggestedProcessTitle3 { get; set; } = null;
		public double? SuggestedConfidence3 { get; set; } = null;
		public string TopThreeValuationRaw { get; set; } = null;
		public string TopThreeValuationAction { get; set; } = null;
		public string TopThreeRetentionPeriod { get; set; } = null;
		public string TopThreeRetentionTrigger { get; set; } = null;
		/// <summary>
		/// Starts as InsufficientCandidates, so a result with no top-three evaluation reports that
		/// status.
		/// </summary>
		public SelectionListTopThreeValuationStatus TopThreeValuationStatus { get; set; } = SelectionListTopThreeValuationStatus.InsufficientCandidates;
		public string TopThreeValuationRuleIds { get; set; } = null;
		public string SelectionListId { get; set; } = null;
		public string SelectionListTitle { get; set; } = null;
		public string Actor { get; set; } = null;
		public string ValuationRuleId { get; set; } = null;
		public string ValuationRuleIds { get; set; } = null;
		public string SubprocessKeys { get; set; } = null;
		public string SubprocessNames { get; set; } = null;
		public SelectionListSubprocessStatus SubprocessStatus { get; set; } = SelectionListSubprocessStatus.Disabled;
		public string ValuationAction { get; set; } = null;
		public string RetentionPeriod { get; set; } = null;
		public string RetentionTrigger { get; set; } = null;
		public string ValuationRaw { get; set; } = null;
		public SelectionListValuationStatus ValuationStatus { get; set; } = SelectionListValuationStatus.NotConfigured;
		public SelectionListDecisionStatus DecisionStatus { get; set; } = SelectionListDecisionStatus.Unmatched;
		public double ScoreMargin { get; set; } = 0d;
		/// <summary>
		/// These fields are excluded from binary serialization. Because initializers do not run on
		/// binary deserialization, a deserialized instance has them null.
		/// </summary>
		[NonSerialized]
		public List<SelectionListCandidate> Candidates = new List<SelectionListCandidate>();
		[NonSerialized]
		public List<SelectionListCandidateValuation> TopThreeCandidateValuations = new List<SelectionListCandidateValuation>();
		[NonSerialized]
		public List<SelectionListEvidence> SubprocessEvidence = new List<SelectionListEvidence>();
		[NonSerialized]
		public SelectionListDiagnosticProbeResult DiagnosticProbes = new SelectionListDiagnosticProbeResult();
		[NonSerialized]
		public List<string> DecisionReasons = new List<string>();
		[NonSerialized]
		public List<SelectionListProcessDiagnostic> ProcessDiagnostics = new List<SelectionListProcessDiagnostic>();
		[NonSerialized]
		public SelectionListPreselectionResult Preselection;
		public bool CandidateTypeFilterApplied { get; set; } = false;
		public int CandidateTypeValueCount { get; set; } = 0;
		public int CandidateTypeCatalogMatchCount { get; set; } = 0;
		[NonSerialized]
		public SelectionListCalibrationResult Calibration;
		[NonSerialized]
		public SelectionListDiagnosticFeatureSnapshot DiagnosticFeatures;

		/// <summary>
		/// Builds a new list on each read, in the order of Candidates. It holds one key per
		/// candidate, so duplicate keys are kept.
		/// </summary>
		public IReadOnlyList<string> TopCandidateProcessKeys
		{
			get { return Candidates.Select(candidate => candidate.Process.ProcessKey).ToList(); }
		}

		/// <summary>
		/// When set, this list overrides the top three derived from Candidates.
		/// </summary>
		[NonSerialized]
		public List<string> EvaluationTopThreeProcessKeys;

		public IReadOnlyList<string> TopThreeProcessKeys
		{
			// Because ?? only tests for null, an empty override list is returned as is. Example:
			// with no override and candidate keys A, B, C and D, the result is [A, B, C]. With a
			// single candidate A, it is [A].
			get { return EvaluationTopThreeProcessKeys ?? TopCandidateProcessKeys.Take(3).ToList(); }
		}

		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares Document, Candidates, the other lists and
		/// Preselection with the original. Only Timings and ElapsedMilliseconds are reassigned, and
		/// only on the copy.
		/// </summary>
		internal SelectionListLocatorResult WithTimings(SelectionListTimings timings, double elapsedMilliseconds)
		{
			var result = (SelectionListLocatorResult)MemberwiseClone();
			result.Timings = timings;
			result.ElapsedMilliseconds = elapsedMilliseconds;
			return result;
		}

		/// <summary>
		/// Names must match exactly, case included. Names not listed, such as Type, FileName,
		/// ConfigurationHash or the preselection fields, fall to the default and give null. Enum
		/// values come back as their member names.
		/// </summary>
		public string GetValue(string fieldName)
		{
			switch (fieldName)
			{
				case "CatalogId": return CatalogId;
				case "CatalogVersion": return CatalogVersion;
				case "ProcessKey": return ProcessKey;
				case "ProcessCode": return ProcessCode;
				case "ProcessTitle": return ProcessTitle;
				case "ProcessPath": return ProcessPath;
				case "SuggestedProcessKey": return SuggestedProcessKey;
				case "SuggestedProcessTitle": return SuggestedProcessTitle;
				case "SuggestedValuationRaw": return SuggestedValuationRaw;
				case "SuggestedValuationAction": return SuggestedValuationAction;
				case "SuggestedRetentionPeriod": return SuggestedRetentionPeriod;
				case "SuggestedRetentionTrigger": return SuggestedRetentionTrigger;
				// A null status gives null rather than a status name.
				case "SuggestedValuationStatus": return SuggestedValuationStatus?.ToString();
				case "SuggestedValuationRuleIds": return SuggestedValuationRuleIds;
				case "SuggestedProcessKey2": return SuggestedProcessKey2;
				case "SuggestedProcessTitle2": return SuggestedProcessTitle2;
				// "0.####" prints at most four decimals, drops trailing zeros and uses a dot
				// separator regardless of culture. For example, 0.123456 gives "0.1235", 0.5 gives
				// "0.5" and 1 gives "1". A null confidence gives null.
				case "SuggestedConfidence2": return SuggestedConfidence2?.ToString("0.####", CultureInfo.InvariantCulture);
				case "SuggestedProcessKey3": return SuggestedProcessKey3;
				case "SuggestedProcessTitle3": return SuggestedProcessTitle3;
				case "SuggestedConfidence3": return SuggestedConfidence3?.ToString("0.####", CultureInfo.InvariantCulture);
				case "TopThreeValuationRaw": return TopThreeValuationRaw;
				case "TopThreeValuationAction": return TopThreeValuationAction;
				case "TopThreeRetentionPeriod": return TopThreeRetentionPeriod;
				case "TopThreeRetentionTrigger": return TopThreeRetentionTrigger;
				case "TopThreeValuationStatus": return TopThreeValuationStatus.ToString();
				case "TopThreeValuationRuleIds": return TopThreeValuationRuleIds;
				case "SelectionListId": return SelectionListId;
				case "SelectionListTitle": return SelectionListTitle;
				case "Actor": return Actor;
				case "ValuationRuleId": return ValuationRuleId;
				case "ValuationRuleIds": return ValuationRuleIds;
				case "SubprocessKeys": return SubprocessKeys;
				case "SubprocessNames": return SubprocessNames;
				case "SubprocessStatus": return SubprocessStatus.ToString();
				case "ValuationAction": return ValuationAction;
				case "RetentionPeriod": return RetentionPeriod;
				case "RetentionTrigger": return RetentionTrigger;
				case "ValuationRaw": return ValuationRaw;
				case "ValuationStatus": return ValuationStatus.ToString();
				case "DecisionStatus": return DecisionStatus.ToString();
				// Confidence is not nullable, so an unmatched result still yields a value such as
				// "0" and never null.
				case "Confidence": return Confidence.ToString("0.####", CultureInfo.InvariantCulture);
				case "ScoreMargin": return ScoreMargin.ToString("0.####", CultureInfo.InvariantCulture);
				// Unknown names return null and never throw, so a null result can mean either an
				// unknown name or an unset field.
				default: return null;
			}
		}
	}
}
