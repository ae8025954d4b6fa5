/*
 * Runs a secondary selection-list locator on each document and merges its answer with the primary
 * prediction through a crossmatch mapping, rewriting the primary result in place. The constructor
 * leases the secondary model from ModelCache, checks the secondary's prediction and work-process
 * modes against it, parses the mapping against both catalogs and opens one classification session
 * that all later calls share. Apply then runs the secondary once per document and lets
 * CatalogCrossmatch decide. Dispose releases the lease, so it belongs after the last Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

public sealed class SelectionListCrossmatchRun : IDisposable
{
	private readonly SelectionListModelLocator secondary;
	private readonly ModelSnapshot model;
	private readonly ModelCache.Lease modelLease;
	private readonly CrossmatchMapping mapping;
	private readonly SelectionListCatalog primaryCatalog;
	private readonly SelectionListClassificationSession session;
	private readonly IDocumentProcess process;
	private readonly IProgress<ProgressMessage> progress;
	private readonly CancellationToken ct;
	/// <summary>
	/// Secondary results keyed by document, so a second Apply on the same document reuses the first
	/// run together with the targetText and ignorePages it was given.
	/// </summary>
	private readonly Dictionary<WorkflowDocument, SelectionListModelLocatorResult> completed = new();
	private readonly string mappingHash, primaryHash;
	private readonly CrossmatchMode mode;
	internal SelectionListCrossmatchRun(SelectionListModelLocator primary, SelectionListModelLocator secondary,
		ModelSnapshot primaryModel, string json, IDocumentProcess process, IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
	{
		this.secondary = secondary;
		this.process = process;
		this.progress = progress;
		this.ct = ct;
		mode = primary.CrossmatchMode;
		primaryHash = primaryModel.ManifestHash;
		primaryCatalog = SelectionListModelLocator.CatalogCrossmatchRunCatalog(primaryModel);
		modelLease = ModelCache.Acquire(secondary.ModelFolder,
			message => progress?.Report(new ProgressMessage(message, processId, ProgressTypes.Normal)));
		model = modelLease.Snapshot;
		// If validation, mapping parsing or session creation throws, no object is returned and
		// Dispose can never run, so the catch releases the lease before rethrowing.
		try
		{
			model.ValidateMethod(secondary.PredictionMethod);
			model.ValidateWorkProcessMode(secondary.WorkProcessRecognitionMode);
			mapping = CrossmatchMapping.Parse(json, primaryModel.CatalogBytes, model.CatalogBytes);
			mappingHash = ModelJson.Hash(json);
			// Cancellation passes through unchanged; any other failure is rewrapped with the
			// secondary locator's name so callers can tell which locator failed.
			try { session = secondary.CreateClassificationSession(process, progress, processId, ct); }
			catch (OperationCanceledException) { throw; }
			catch (Exception error)
			{
				throw new InvalidOperationException($"Secondary locator '{secondary.Name}': {error.Message}", error);
			}
		}
		catch { modelLease.Dispose(); throw; }
	}
	public void Apply(SelectionListModelLocatorResult result, List<string>? targetText = null, bool ignorePages = false)
	{
		ct.ThrowIfCancellationRequested();
		if (!completed.TryGetValue(result.Document, out var secondaryResult))
		{
			try
			{
				secondaryResult = secondary.ExecutePreparedTestDocument(result.Document, model, progress, ct, null, null,
					session: session, documentProcess: process, targetText: targetText, ignorePageRestrictions: ignorePages);
				completed.Add(result.Document, secondaryResult);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception error)
			{
				throw new InvalidOperationException($"Secondary locator '{secondary.Name}': {error.Message}", error);
			}
		}
		var primary = result.Prediction;
		// An "Unmatched" status on either side becomes an empty ranking, so that side offers no
		// candidates; the primary offers only its top three, the secondary its full ranking.
		var decision = CatalogCrossmatch.Decide(mapping,
			primary.DecisionStatus == "Unmatched" ? Array.Empty<string>() : primary.TopThree,
			secondaryResult.OutputPrediction.DecisionStatus == "Unmatched" ? Array.Empty<string>() : secondaryResult.OutputFullRanking, mode);
		// Keeps both original predictions, the decision and the hashes of the mapping and both
		// manifests, so the merged result can be traced to its exact inputs.
		result.Crossmatch = new(primary, secondaryResult.Prediction, secondaryResult.OutputPrediction,
			secondaryResult.OutputWorkProcess, secondaryResult.ScriptAudit, decision, mode, mappingHash, primaryHash, model.ManifestHash) { SecondaryRanking = secondaryResult.OutputFullRanking };
		// Scores and labels from the primary model no longer describe the merged ranking and are
		// cleared; the status is "Unmatched" when the decision yields no process and otherwise
		// "Review", never a direct match.
		result.Prediction = primary with
		{
			ProcessKey = null, TopThree = decision.MainTopThree, Scores = Array.Empty<double>(), ScoreLabels = Array.Empty<string>(),
			Score = null, Margin = null, Method = "crossmatch",
			DecisionStatus = decision.MainTopThree.Length == 0 ? "Unmatched" : "Review", Reason = decision.Reason
		};
		result.ClassLabels = Array.Empty<string>();
		// ToDictionary throws on duplicate process keys, and the lookups below throw if the
		// decision returns a key missing from the primary catalog.
		var processes = primaryCatalog.Processes.ToDictionary(p => p.ProcessKey);
		result.ProcessTitles = decision.MainTopThree.Select(k => processes[k].Official.Title).ToArray();
		var selected = decision.MainTopThree.Length == 0 ? null : processes[decision.MainTopThree[0]];
		result.SuggestedSelectionList = selected?.SelectionListTitle;
		result.SuggestedMainProcess = selected?.Official.Title;
		result.ProcessCode = null;
		// Suggestions are the decision's candidates for this process, one per primary work-process
		// key, narrowed to the proposal's own key when it has one; candidates with keys A, A, B
		// and a proposal key B give one suggestion, B.
		result.WorkProcesses = decision.Proposals.ToDictionary(p => p.ProcessKey, p =>
		{
			var works = processes[p.ProcessKey].Subprocesses.ToDictionary(w => w.SubprocessKey);
			var suggestions = decision.Candidates.Where(c => c.PrimaryProcessKey == p.ProcessKey)
				.DistinctBy(c => c.PrimaryWorkProcessKey).Where(c => p.WorkProcessKey is null || c.PrimaryWorkProcessKey == p.WorkProcessKey)
				.Select(c => { var w = works[c.PrimaryWorkProcessKey!]; return new WorkProcessSuggestion(w.SubprocessKey, w.SourceRecordId, w.Name); }).ToArray();
			return new WorkProcessRecognition(p.Status, suggestions) { Method = "Crossmatch", Reason = p.Reason, Score = p.Score, Margin = p.Margin };
		}, StringComparer.Ordinal);
		// Falls back to Disabled when nothing is selected or the selected process has no proposal.
		result.WorkProcess = result.WorkProcesses.GetValueOrDefault(selected?.ProcessKey ?? "") ?? WorkProcessRecognition.Disabled;
	}
	public void Dispose() => modelLease.Dispose();
}
/// <summary>
/// SecondaryRanking defaults to an empty array, so evidence built without it still has a non-null
/// ranking.
/// </summary>
public sealed record SelectionListCrossmatchEvidence(ModelPrediction Primary, ModelPrediction SecondaryModel, ModelPrediction SecondaryFinal,
	WorkProcessRecognition SecondaryWork, SelectionListScriptAudit? SecondaryScript, CrossmatchDecision Decision, CrossmatchMode Mode,
	string MappingHash, string PrimaryManifestHash, string SecondaryManifestHash)
{ public string[] SecondaryRanking { get; init; } = Array.Empty<string>(); }
