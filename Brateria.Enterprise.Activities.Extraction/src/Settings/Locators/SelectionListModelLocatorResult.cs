/*
 * Holds one document's classification against a selection-list catalog: the model prediction,
 * work-process recognition, and optional fusion and crossmatch evidence. Callers read results by
 * name through GetValue. GetValue prefers values published by PublishScriptOutput and otherwise
 * falls back through GetOriginalValue, ProposalValue and CrossmatchValue in that order.
 * RestrictCandidateTypes rewrites Prediction in place, so it must run after Prediction is set.
 * Type, IsConfident, ResolvedWorkProcess and the other Output members read the script-adjusted
 * prediction and work process once a script has published, and the original ones before that.
 */
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	/// <summary>
	/// The private script-output fields carry JsonProperty so that Newtonsoft serialization keeps
	/// the published script state together with the public properties.
	/// </summary>
	[Serializable]
	public sealed class SelectionListModelLocatorResult : IClassLocatorFieldResult
	{
		/// <summary>
		/// Titles are read by position. GetOriginalValue maps SuggestedProcessTitle,
		/// SuggestedProcessTitle2 and SuggestedProcessTitle3 to entries 0, 1 and 2, and returns
		/// ProcessTitle only when the prediction has a process key.
		/// </summary>
		public string[] ProcessTitles { get; set; } = Array.Empty<string>();
		/// <summary>
		/// Serves as the label list whenever Prediction.ScoreLabels is null, and RawScores pairs it
		/// position by position with Prediction.Scores.
		/// </summary>
		public string[] ClassLabels { get; set; } = Array.Empty<string>();
		public WorkProcessRecognition WorkProcess { get; set; } = WorkProcessRecognition.Disabled;
		/// <summary>
		/// Null until PublishScriptOutput runs. After that, GetValue and OutputFullRanking look
		/// here first.
		/// </summary>
		[JsonProperty] private Dictionary<string, string> scriptOutput;
		/// <summary>
		/// A null value here means no script has produced a changed prediction, so OutputPrediction
		/// falls back to Prediction.
		/// </summary>
		[JsonProperty] private ModelPrediction outputPrediction;
		[JsonProperty] private WorkProcessRecognition outputWorkProcess;
		public SelectionListCrossmatchEvidence Crossmatch { get; set; }
		/// <summary>
		/// Every crossmatch name yields null when Crossmatch is null. Scores use the round-trip "R"
		/// format with the invariant culture so the text parses back to the same double.
		/// </summary>
		private string CrossmatchValue(string name) => name switch
		{
			"CrossmatchStatus" => Crossmatch?.Decision.Status,
			"CrossmatchReason" => Crossmatch?.Decision.Reason,
			"CrossmatchScore" => Crossmatch?.Decision.Score?.ToString("R",
				CultureInfo.InvariantCulture),
			"CrossmatchMode" => Crossmatch?.Mode.ToString(),
			"CrossmatchPrimaryTopThree" => Crossmatch is null
				? null
				: JsonSerializer.Serialize(Crossmatch.Primary.TopThree),
			"CrossmatchSecondaryTopThree" => Crossmatch is null
				? null
				: JsonSerializer.Serialize(Crossmatch.SecondaryFinal.TopThree),
			"CrossmatchAlternatives" => Crossmatch is null
				? null
				: JsonSerializer.Serialize(
					Crossmatch.Decision.Candidates, ModelJson.Options),
			"CrossmatchSecondaryRanking" => Crossmatch is null
				? null
				: JsonSerializer.Serialize(
					Crossmatch.SecondaryRanking),
			_ => null
		};
		public ModelPrediction Prediction { get; set; }
		public SelectionListFusionEvidence Fusion { get; set; }
		public string Type
		{
			// Only AutoMatch exposes a real process key; Review and every other status map to
			// fixed marker strings. The setter discards its value, so assigning Type or
			// deserializing it has no effect.
			get => OutputPrediction.DecisionStatus switch
			{
				"AutoMatch" => OutputPrediction.ProcessKey,
				"Review" => "__SELECTIONLIST_REVIEW__",
				_ => "__SELECTIONLIST_UNMATCHED__"
			};
			set { }
		}
		/// <summary>
		/// Confidence is always 100 and IsConfident follows the output decision status; both
		/// setters ignore assignments.
		/// </summary>
		public double Confidence { get => 100; set { } }
		public bool IsConfident { get => DecisionStatus == "AutoMatch"; set { } }
		public WorkflowDocument Document { get; set; }
		public string FileNameFull { get; set; }
		public string FileName => Path.GetFileName(FileNameFull);
		public string CatalogId { get; set; }
		public string CatalogVersion { get; set; }
		public string ProcessCode { get; set; }
		public string SuggestedSelectionList { get; set; }
		public string SuggestedMainProcess { get; set; }
		public WorkProcessComparison WorkProcessComparison { get; set; }
		/// <summary>
		/// Single() requires exactly one candidate when the status is Resolved. PublishScriptOutput
		/// keeps that rule by replacing the candidates with one suggestion built from the script's
		/// fields.
		/// </summary>
		public WorkProcessSuggestion ResolvedWorkProcess
			=> OutputWorkProcess.Status == "Resolved" ? OutputWorkProcess.Candidates.Single() : null;
		private WorkProcessSuggestion OriginalResolvedWorkProcess
			=> WorkProcess.Status == "Resolved" ? WorkProcess.Candidates.Single() : null;

		[JsonProperty] public bool CandidateTypeFilterApplied { get; private set; }
		[JsonProperty] public int CandidateTypeValueCount { get; private set; }
		/// <summary>
		/// Derived from the allowed keys rather than stored, so it always agrees with
		/// CandidateTypeAllowedProcessKeys.
		/// </summary>
		public int CandidateTypeCatalogMatchCount => CandidateTypeAllowedProcessKeys.Length;
		[JsonProperty] public int CandidateTypeModelMatchCount { get; private set; }
		[JsonProperty] public string[] CandidateTypeAllowedProcessKeys { get; private set; } = Array.Empty<string>();

		/// <summary>
		/// Example: values [" A ", "b", ""] give the set {A, b}, so the value count is 2. Catalog
		/// keys ["B", "C", "a"] match case-insensitively to ["B", "a"] in ordinal order. Labels
		/// ["a", "c", "B"] with scores [0.2, 0.5, 0.3] keep indexes 0 and 2. The top three becomes
		/// ["B", "a"], Score 0.3, Margin about 0.1, status Review.
		/// </summary>
		public void RestrictCandidateTypes(
			IReadOnlyCollection<string> values,
			IReadOnlyCollection<string> catalogProcessKeys)
		{
			var valueSet = (values ?? Array.Empty<string>())
				.Where(v => !string.IsNullOrWhiteSpace(v))
				.Select(v => v.Trim())
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			// If no non-blank value remains, the method returns early: Prediction and the filter
			// flags are left untouched.
			if (valueSet.Count == 0) return;

			CandidateTypeFilterApplied = true;
			CandidateTypeValueCount = valueSet.Count;
			CandidateTypeAllowedProcessKeys = catalogProcessKeys
				.Where(valueSet.Contains)
				.Order(StringComparer.Ordinal)
				.ToArray();
			var known = CandidateTypeAllowedProcessKeys.ToHashSet(
				StringComparer.OrdinalIgnoreCase);
			// The model match count covers every label. The index range below stops at the shorter
			// of the label and score arrays, so a label without a score is counted but dropped.
			var labels = Prediction.ScoreLabels ?? ClassLabels;
			CandidateTypeModelMatchCount = labels.Count(known.Contains);

			var indexes = Enumerable.Range(
					0, Math.Min(labels.Length, Prediction.Scores.Length))
				.Where(i => known.Contains(labels[i]))
				.ToArray();
			var filteredLabels = indexes.Select(i => labels[i]).ToArray();
			var scores = indexes.Select(i => Prediction.Scores[i]).ToArray();
			// Ties in score keep their original label order, which makes the top three
			// deterministic.
			var order = Enumerable.Range(0, scores.Length)
				.OrderByDescending(i => scores[i])
				.ThenBy(i => i)
				.ToArray();

			// The process key is cleared and the status can only be Review or Unmatched, so a
			// filtered prediction never auto-matches. A NO_USABLE_FEATURES reason is carried over
			// when nothing survives the filter.
			Prediction = Prediction with
			{
				ProcessKey = null,
				TopThree = order.Take(3).Select(i => filteredLabels[i]).ToArray(),
				Scores = scores,
				ScoreLabels = filteredLabels,
				Score = order.Length > 0 ? scores[order[0]] : null,
				Margin = order.Length >= 2
					? scores[order[0]] - scores[order[1]]
					: null,
				DecisionStatus = order.Length == 0 ? "Unmatched" : "Review",
				Reason = order.Length > 0
					? "CANDIDATE_TYPE_FILTER_REVIEW_ONLY"
					: Prediction.Reason == "NO_USABLE_FEATURES"
						? "NO_USABLE_FEATURES"
						: "NO_MATCHING_CANDIDATE_TYPES"
			};
			// Replacing ClassLabels keeps RawScores and FullRanking aligned with the filtered
			// score array.
			ClassLabels = filteredLabels;
		}
		public string SuggestedProcessKey => OutputPrediction.TopThree.FirstOrDefault();
		public string DecisionStatus => OutputPrediction.DecisionStatus;
		/// <summary>
		/// Reads only the original Prediction, WorkProcess and evidence, never the script output.
		/// Booleans render as "True" or "False". Names not listed here go to ProposalValue and then
		/// CrossmatchValue. ClassifierAgreement compares the fusion's base top key with the
		/// classifier's top document type.
		/// </summary>
		public string GetOriginalValue(string name) => name switch
		{
			"CatalogId" => CatalogId,
			"CatalogVersion" => CatalogVersion,
			"ModelId" => Prediction.ModelId,
			"ModelVersion" => Prediction.VersionId,
			"ProcessKey" => Prediction.ProcessKey,
			"ProcessCode" => ProcessCode,
			"ProcessTitle" => Prediction.ProcessKey is null
				? null
				: ProcessTitles.FirstOrDefault(),
			"SuggestedProcessKey" => Prediction.TopThree.ElementAtOrDefault(0),
			"SuggestedProcessKey2" => Prediction.TopThree.ElementAtOrDefault(1),
			"SuggestedProcessKey3" => Prediction.TopThree.ElementAtOrDefault(2),
			"SuggestedProcessTitle" => ProcessTitles.ElementAtOrDefault(0),
			"SuggestedProcessTitle2" => ProcessTitles.ElementAtOrDefault(1),
			"SuggestedProcessTitle3" => ProcessTitles.ElementAtOrDefault(2),
			"DecisionScore" => Prediction.Score?.ToString("R",
				CultureInfo.InvariantCulture),
			"ScoreMargin" => Prediction.Margin?.ToString("R",
				CultureInfo.InvariantCulture),
			"DecisionStatus" => Prediction.DecisionStatus,
			"DecisionReason" => Prediction.Reason,
			"PredictionMethod" => Prediction.Method,
			"SelectionList" => Prediction.ProcessKey is null
				? null
				: SuggestedSelectionList,
			"MainProcess" => Prediction.ProcessKey is null
				? null
				: SuggestedMainProcess,
			"SuggestedSelectionList" => SuggestedSelectionList,
			"SuggestedMainProcess" => SuggestedMainProcess,
			"SuggestedWorkProcess" => OriginalResolvedWorkProcess?.Name,
			"SuggestedWorkProcessId" => OriginalResolvedWorkProcess?.SourceRecordId,
			"SuggestedWorkProcessKey" => OriginalResolvedWorkProcess?.Key,
			"WorkProcessStatus" => WorkProcess.Status,
			"WorkProcessAlternatives" => JsonSerializer.Serialize(WorkProcess.Candidates, ModelJson.Options),
			"WorkProcessScore" => WorkProcess.Score?.ToString("R", CultureInfo.InvariantCulture),
			"WorkProcessMargin" => WorkProcess.Margin?.ToString("R", CultureInfo.InvariantCulture),
			"WorkProcessReason" => string.IsNullOrEmpty(WorkProcess.Reason) ? null : WorkProcess.Reason,
			"WorkProcessMethod" => WorkProcess.Method,
			"WorkProcessTopThree" => JsonSerializer.Serialize(WorkProcess.RankedCandidates, ModelJson.Options),
			"BaseSuggestedProcessKey" => Fusion?.Original.TopThree.FirstOrDefault(),
			"ClassifierSuggestedProcessKey" => Fusion?.BertTop?.DocumentType,
			"ClassifierConfidence" => Fusion?.BertTop?.Confidence.ToString("R", CultureInfo.InvariantCulture),
			"ClassifierAgreement" => Fusion is null
				? null
				: (Fusion.Original.TopThree.FirstOrDefault() == Fusion.BertTop?.DocumentType).ToString(),
			"FusionPairId" => Fusion?.Binding.PairId,
			"CandidateTypeFilterApplied" => CandidateTypeFilterApplied.ToString(),
			"CandidateTypeValueCount" => CandidateTypeValueCount.ToString(CultureInfo.InvariantCulture),
			"CandidateTypeCatalogMatchCount" => CandidateTypeCatalogMatchCount.ToString(CultureInfo.InvariantCulture),
			"CandidateTypeModelMatchCount" => CandidateTypeModelMatchCount.ToString(CultureInfo.InvariantCulture),
			"SuggestedScore2" => RankedScore(1),
			"SuggestedScore3" => RankedScore(2),
			"RawScores" => JsonSerializer.Serialize(
				ClassLabels.Zip(Prediction.Scores, (label, score) => new { label, score })),
			_ => ProposalValue(name) ?? CrossmatchValue(name)
		};
		/// <summary>
		/// Sorts the scores alone, without their labels. For scores [0.2, 0.7, 0.5], index 1
		/// returns the second-highest value, 0.5, and an index past the end returns null.
		/// </summary>
		private string RankedScore(int index)
		{
			if (Prediction.Scores.Length <= index) return null;
			return Prediction.Scores.OrderByDescending(s => s).ElementAt(index)
				.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Complete ranking of the prediction. Unmatched predictions contain no order,
		/// not even the public top three.
		/// </summary>
		public string[] FullRanking => Prediction.DecisionStatus == "Unmatched"
			? Array.Empty<string>()
			: Prediction.TopThree.Concat(
					(Prediction.ScoreLabels ?? ClassLabels)
					.Zip(Prediction.Scores, (key, score) => (key, score))
					.OrderByDescending(x => x.score)
					.Select(x => x.key))
				.Distinct(StringComparer.Ordinal)
				.ToArray();

		/// <summary>Ranking published by the last evaluated script invocation.</summary>
		public string[] OutputFullRanking =>
			scriptOutput is not null && scriptOutput.TryGetValue("FullRanking", out var json)
				? JsonSerializer.Deserialize<string[]>(json ?? "[]")
				: FullRanking;

		/// <summary>
		/// Handles FullRanking and names ending in 2 or 3 that GetOriginalValue did not match. For
		/// "WorkProcessStatus2", rank = '2' - '1' = 1, so it reads TopThree[1] and looks that key
		/// up in WorkProcesses. A key missing from WorkProcesses gives the Disabled recognition,
		/// and an unknown prefix returns null so CrossmatchValue is tried next.
		/// </summary>
		private string ProposalValue(string name)
		{
			if (name == "FullRanking") return JsonSerializer.Serialize(FullRanking);
			if (name.Length == 0 || name[^1] is not ('2' or '3')) return null;
			var rank = name[^1] - '1';
			var key = Prediction.TopThree.ElementAtOrDefault(rank);
			if (key is null) return null;
			var wp = WorkProcesses.GetValueOrDefault(key) ?? WorkProcessRecognition.Disabled;
			var sg = wp.Status == "Resolved" ? wp.Candidates.Single() : null;
			return name[..^1] switch
			{
				"SuggestedWorkProcess" => sg?.Name,
				"SuggestedWorkProcessKey" => sg?.Key,
				"SuggestedWorkProcessId" => sg?.SourceRecordId,
				"WorkProcessStatus" => wp.Status,
				"WorkProcessReason" => wp.Reason,
				_ => null
			};
		}
		public ModelPrediction OutputPrediction =>
			outputPrediction ?? Prediction;

		public WorkProcessRecognition OutputWorkProcess =>
			outputWorkProcess ?? WorkProcess;

		/// <summary>
		/// Assigned only by PublishScriptOutput and records what the script changed.
		/// </summary>
		[JsonProperty] public SelectionListScriptAudit ScriptAudit { get; private set; }

		/// <summary>
		/// A key present in the script output wins even when its value is null.
		/// </summary>
		public string GetValue(string name) =>
			scriptOutput is not null && scriptOutput.TryGetValue(name, out var value)
				? value
				: GetOriginalValue(name);

		/// <summary>
		/// Keyed by process key with case-sensitive ordinal comparison, as ProposalValue expects
		/// for TopThree entries.
		/// </summary>
		public Dictionary<string, WorkProcessRecognition> WorkProcesses { get; set; } =
			new Dictionary<string, WorkProcessRecognition>(StringComparer.Ordinal);
		/// <summary>
		/// Here c returns null for a missing key or a null output, and number returns null for text
		/// that does not parse as an invariant-culture float. A key counts as modified when its
		/// original value differs from the output value, including a key absent from the output
		/// while its original is non-null.
		/// </summary>
		internal void PublishScriptOutput(
			IReadOnlyDictionary<string, string> output,
			IReadOnlyDictionary<string, string> original,
			string fingerprint,
			bool explicitAcceptance)
		{
			string c(string key) => output?.GetValueOrDefault(key);
			double? number(string key) => double.TryParse(c(key),
				System.Globalization.NumberStyles.Float,
				CultureInfo.InvariantCulture, out var value) ? value : null;
			var topThree = new[] { c("SuggestedProcessKey"), c("SuggestedProcessKey2"),
				c("SuggestedProcessKey3") }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
			var modifiedValues = original.Keys.Where(k => original[k] != c(k))
				.Order(StringComparer.Ordinal).ToArray();
			// Keeps process keys, statuses and numeric or count fields readable in the audit.
			// Every other non-null value is replaced by its sha256 hash, and null values stay
			// null.
			IReadOnlyDictionary<string, string> Redact(IReadOnlyDictionary<string, string> values) =>
				values.ToDictionary(kv => kv.Key, kv => kv.Value is null ? null
					: kv.Key is "ProcessKey" or "SuggestedProcessKey" or "SuggestedProcessKey2" or "SuggestedProcessKey3"
						or "SuggestedWorkProcessKey"
						or "DecisionStatus" or "WorkProcessStatus"
						? kv.Value
						: kv.Key is "DecisionScore" or "ScoreMargin" or "SuggestedScore2" or "SuggestedScore3"
							or "ClassifierConfidence" or "ClassifierAgreement" or "WorkProcessScore" or "WorkProcessMargin"
							or "CandidateTypeFilterApplied" or "CandidateTypeValueCount"
							or "CandidateTypeCatalogMatchCount" or "CandidateTypeModelMatchCount"
							? kv.Value
							: "sha256:" + ModelJson.Hash(kv.Value));
			// Builds the script's prediction from the output's text fields; suggested keys that
			// are empty are left out of the top three.
			var prediction = Prediction with
			{
				ProcessKey = c("ProcessKey"),
				TopThree = topThree,
				Score = number("DecisionScore"),
				Margin = number("ScoreMargin"),
				DecisionStatus = c("DecisionStatus"),
				Reason = c("DecisionReason"),
				ModelId = c("ModelId"),
				VersionId = c("ModelVersion"),
				Method = c("PredictionMethod")
			};
			var work = new WorkProcessRecognition(c("WorkProcessStatus"),
				JsonSerializer.Deserialize<WorkProcessSuggestion[]>(
					c("WorkProcessAlternatives") ?? "[]", ModelJson.Options)!)
			{
				Reason = c("WorkProcessReason"),
				Method = c("WorkProcessMethod"),
				Score = number("WorkProcessScore"),
				Margin = number("WorkProcessMargin"),
				RankedCandidates = JsonSerializer.Deserialize<
					RankedWorkProcessCandidate[]>(c("WorkProcessTopThree") ?? "[]",
					ModelJson.Options)!
			};
			// A resolved work process gets exactly one candidate built from the script's suggested
			// key, id and name, which ResolvedWorkProcess relies on.
			if (work.Status == "Resolved")
				work = work with
				{
					Candidates = new[] { new WorkProcessSuggestion(
						c("SuggestedWorkProcessKey"), c("SuggestedWorkProcessId"),
						c("SuggestedWorkProcess")) }
				};
			var audit = new SelectionListScriptAudit(
				fingerprint, modifiedValues, Redact(original), Redact(output),
				explicitAcceptance);
			// When nothing was modified, the original prediction and work process are published
			// unchanged, but the audit and the output dictionary are still stored.
			outputPrediction = modifiedValues.Length == 0 ? Prediction : prediction;
			outputWorkProcess = modifiedValues.Length == 0 ? WorkProcess : work;
			ScriptAudit = audit;
			// Copying the entries means later changes to the caller's dictionary do not alter the
			// values GetValue returns.
			scriptOutput = new Dictionary<string, string>(output);
		}
	}
}
