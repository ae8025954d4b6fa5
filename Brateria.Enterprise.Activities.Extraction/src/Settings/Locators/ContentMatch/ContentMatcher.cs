/*
 * Ranks the processes of a loaded catalog against a document text and decides whether the top
 * candidate can be accepted or needs escalation. Match builds a lexical ranking, either from the
 * catalog matcher or a supplied adaptive list, and may add embedding and classifier rankings. It
 * fuses them by weighted reciprocal-rank sums, or in calibrated linear mode by a normalized linear
 * blend of lexical and classifier scores. Gating modes can force a selected candidate to the
 * front, an optional reranker and LLM can reorder the cards, and one of four confidence policies,
 * chosen by mode and by which sources contributed, sets the escalation flag. Catalog embedding
 * vectors are built lazily once per instance under a lock and persisted to a binary cache file
 * beside the catalog.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

/// <summary>
/// Owns the optional embedding, LLM and reranker providers and disposes them. It also writes
/// computed vectors into the catalog's process objects.
/// </summary>
public sealed class ContentMatcher : IDisposable
{
    private readonly ContentCatalog _catalog;
    private readonly ContentMatchOptions _opt;
    private readonly LexicalMatcher _lexical;
    private readonly IEmbeddingProvider? _embedding;
    private readonly ILlmProvider? _llm;
    // Optional reranker. null = off.
    private readonly IRerankProvider? _reranker;
    /// <summary>
    /// Membership set used to drop externally supplied classifier and adaptive-lexical entries
    /// whose process id is not in this catalog.
    /// </summary>
    private readonly HashSet<string> _catalogIds;
    private readonly object _lock = new();
    /// <summary>
    /// Read once without the lock and again inside it in EnsureVectors. Once true, the vectors are
    /// never rebuilt for this instance.
    /// </summary>
    private bool _vectorsReady;

    /// <summary>
    /// Upper bound on how many header-prefixed passages of one document are embedded as queries.
    /// </summary>
    private const int MaxPassages = 10;
    /// <summary>
    /// Character budget used when packing document lines into one passage.
    /// </summary>
    private const int PassageMaxChars = 800;
    /// <summary>
    /// The header taken from the first usable line is cut to this many characters.
    /// </summary>
    private const int HeaderMaxChars = 150;

    /// <summary>
    /// The catalog is loaded from opt.CatalogPath. The same options configure the lexical matcher
    /// and the three provider factories. The provider fields are nullable, and a null one switches
    /// its stage off throughout Match.
    /// </summary>
    public ContentMatcher(ContentMatchOptions opt)
    {
        _opt = opt;
        _catalog = ContentCatalog.Load(opt.CatalogPath, opt);
        _lexical = new LexicalMatcher(_catalog, opt);
        _embedding = EmbeddingProviderFactory.Create(opt);
        _llm = LlmProviderFactory.Create(opt);
        _reranker = RerankProviderFactory.Create(opt);
        _catalogIds = new HashSet<string>(_catalog.Processes.Select(p => p.Id));
    }

    public string? EmbeddingBackendName => _embedding?.Name;

    public int ProcessCount => _catalog.Processes.Count;

    /// <summary>
    /// Builds a new array on every access.
    /// </summary>
    public IReadOnlyList<string> ProcessIds => _catalog.Processes.Select(process => process.Id).ToArray();

    /// <summary>
    /// classifierRanked and adaptiveLexicalRanked are rankings computed elsewhere. The three
    /// delegates supply calibrated decisions or reliability snapshots per process id. The returned
    /// output holds ordered result cards, per-source diagnostics and the escalation flag.
    /// </summary>
    public ContentMatchOutput Match(
        string documentText,
        IReadOnlyList<MethodScore>? classifierRanked = null,
        IReadOnlyList<MethodScore>? adaptiveLexicalRanked = null,
        Func<string, double, Brateria.Enterprise.ContentMatching.ConfidenceDecision>? fusionConfidenceDecider = null,
        Func<string, double, Brateria.Enterprise.ContentMatching.ConfidenceDecision>? lexicalConfidenceDecider = null,
        Func<string, Brateria.Enterprise.ContentMatching.PredictionReliabilitySnapshot?>? lexicalReliabilityProvider = null,
        string? adaptiveLexicalBackend = null)
    {
        var output = new ContentMatchOutput();
        // Empty or whitespace text, or an empty catalog, returns no results with escalation
        // requested. This also keeps the later divisions by catalog count from running on an empty
        // catalog.
        if (string.IsNullOrWhiteSpace(documentText) || _catalog.Processes.Count == 0)
        {
            output.NeedsEscalation = true;
            return output;
        }

        // 1) Lexical.
        var adaptedLexical = adaptiveLexicalRanked?.Where(score => _catalogIds.Contains(score.ProcessId)).ToList();
        // Any non-null adaptive list replaces the catalog matcher, even when catalog filtering
        // leaves it empty. Only a null argument falls back to _lexical.Rank.
        var lexical = adaptedLexical ?? _lexical.Rank(documentText);
        output.AdaptiveLexicalUsed = adaptiveLexicalRanked is not null;
        output.LexicalBackendUsed = output.AdaptiveLexicalUsed
            ? adaptiveLexicalBackend ?? "replay-pa10-word-char-layout"
            : "catalog";
        var lexTop = lexical.FirstOrDefault();
        output.LexicalTopLabel = lexTop?.ProcessId ?? string.Empty;
        // Clamped into [0,1]. With no lexical candidate the confidence is 0 and the label is
        // empty.
        output.LexicalConfidence = Math.Clamp(lexTop?.Score ?? 0, 0, 1);
        output.LexicalIsConfident = lexTop?.IsConfident ?? false;
        // Calibrated linear mode skips embedding, RRF fusion, reranking and LLM escalation
        // entirely.
        bool calibratedLinearFusion = _opt.ClassifierFusionMode == ClassifierFusionMode.CalibratedLinear;

        // 2) Embedding (optional; null when no provider is configured)
        var embedding = calibratedLinearFusion ? null : TryEmbeddingRank(documentText, output);

        // 3) Weighted RRF fusion of all available lists
        var rrf = new Dictionary<string, double>();
        // Each list adds weight/(RrfK + rank + 1) per process. For example, with RrfK 60 and
        // weight 1, rank 0 adds 1/61 ≈ 0.0164.
        if (!calibratedLinearFusion)
        {
            Fuse(rrf, lexical, _opt.LexicalWeight);
            Fuse(rrf, embedding, _opt.EmbeddingWeight);
        }

        // Classifier RRF contribution.
        // The classifier's ranked list is computed externally and passed in
        // via the optional parameter. Filtered to processes in our catalog so
        // the RRF combines apples-to-apples — a classifier prediction for a
        // process we don't have as a candidate is irrelevant for retrieval
        // refinement and just noise.
        bool classifierWeightActive = calibratedLinearFusion
            ? _opt.ClassifierLinearWeight > 0
            : _opt.ClassifierWeight > 0;
        // Evaluated needs both a supplied list and a positive weight for the active mode.
        // ClassifierUsed is only set when at least one entry survives catalog filtering.
        bool classifierEvaluated = classifierRanked is not null && classifierWeightActive;
        output.ClassifierEvaluated = classifierEvaluated;
        List<MethodScore>? classifier = null;
        if (classifierEvaluated && classifierRanked!.Count > 0)
        {
            classifier = classifierRanked.Where(m => _catalogIds.Contains(m.ProcessId)).ToList();
            if (classifier.Count > 0)
            {
                if (!calibratedLinearFusion)
                {
                    Fuse(rrf, classifier, _opt.ClassifierWeight);
                }
                output.ClassifierUsed = true;
            }
        }

        // The rrf dictionary is still empty here because Fuse was skipped. It therefore becomes
        // exactly the blended distribution, with one entry per catalog process.
        if (calibratedLinearFusion)
        {
            foreach (var blended in BlendLinear(lexical, classifier))
            {
                rrf[blended.Key] = blended.Value;
            }
        }

        // Agreement bonus (embedding ⇒ cross-method confirmation).
        var lexTopId = lexical.FirstOrDefault()?.ProcessId;
        var embTopId = embedding?.FirstOrDefault()?.ProcessId;
        // True only when an embedding ranking exists and its top id equals the lexical top id.
        output.Agreement = embTopId is not null && lexTopId == embTopId;

        var classifierTop = classifier?.FirstOrDefault();
        output.ClassifierTopLabel = classifierTop?.ProcessId ?? string.Empty;
        // Accepts fractions or percentages. For example, a top score of 0.82 and one of 82 both
        // end as 0.82.
        output.ClassifierConfidence = classifierTop is null
            ? 0
            : Math.Clamp(NormalizeClassifierConfidence(classifierTop.Score) / 100, 0, 1);
        output.ClassifierIsConfident = classifierTop?.IsConfident ?? false;
        // In linear mode the classifier abstains only when nothing survived filtering. In the
        // other modes it abstains whenever its top entry is missing or not flagged confident.
        output.ClassifierAbstained = classifierEvaluated
            && (calibratedLinearFusion ? classifierTop is null : classifierTop?.IsConfident != true);
        output.ClassifierAgreement = classifierTop is not null
            && classifierTop.ProcessId == lexTopId;

        // Both gating modes pick one id, either the classifier top or the lexical top, that is
        // pinned to the front of the cards later.
        bool gateClassifier = _opt.ClassifierFusionMode == ClassifierFusionMode.ConfidenceGatedAgreement;
        bool gateAdaptively = _opt.ClassifierFusionMode == ClassifierFusionMode.AdaptiveMaturityGate;
        bool gate = gateClassifier || gateAdaptively;
        string? gatedTop = null;
        if (gateClassifier)
        {
            output.ClassifierSelected = classifierTop?.IsConfident == true;
            // ConfidenceGatedAgreement trusts the classifier's own IsConfident flag. Otherwise the
            // lexical top wins.
            gatedTop = output.ClassifierSelected ? classifierTop!.ProcessId : lexTopId;
        }
        else if (gateAdaptively)
        {
            // The reliability snapshot is looked up for the lexical top label only. Without a
            // label or a provider it stays null, and lexical counts as immature.
            Brateria.Enterprise.ContentMatching.PredictionReliabilitySnapshot? lexicalMaturity = null;
            if (!string.IsNullOrWhiteSpace(lexTopId) && lexicalReliabilityProvider is not null)
                lexicalMaturity = lexicalReliabilityProvider(lexTopId);
            output.LexicalMaturityObservations = lexicalMaturity?.Observations ?? 0;
            output.LexicalMaturityPrecision = lexicalMaturity?.Observations > 0
                ? lexicalMaturity.EstimatedPrecision
                : null;
            output.LexicalMaturityPrecisionLowerBound = lexicalMaturity?.Observations > 0
                ? lexicalMaturity.PrecisionLowerBound
                : null;
            // Mature needs at least max(1, minimum) observations and a precision lower bound at or
            // above the clamped minimum.
            output.LexicalMature = lexicalMaturity is not null
                && lexicalMaturity.Observations >= Math.Max(1, _opt.LexicalMaturityMinimumObservations)
                && lexicalMaturity.PrecisionLowerBound >= Math.Clamp(_opt.LexicalMaturityMinimumPrecisionLowerBound, 0d, 1d);
            // The thresholds are configured as percentages. For example, a mature minimum of 70
            // becomes 0.70, so a classifier confidence of 0.72 is selected.
            double selectThreshold = Math.Clamp((output.LexicalMature
                ? _opt.ClassifierMatureLexicalMinimumConfidence
                : _opt.ClassifierColdStartMinimumConfidence) / 100d, 0d, 1d);
            output.ClassifierSelectionThreshold = classifierEvaluated ? selectThreshold : null;
            output.ClassifierSelectionThresholdSource = classifierEvaluated
                ? output.LexicalMature ? "mature-lexical" : "cold-or-immature-lexical"
                : "unavailable";
            // Selection compares the normalized classifier confidence, not the classifier's
            // IsConfident flag.
            output.ClassifierSelected = classifierTop is not null && output.ClassifierConfidence >= selectThreshold;
            gatedTop = output.ClassifierSelected ? classifierTop!.ProcessId : lexTopId;
        }

        var lexRank = lexical.ToDictionary(m => m.ProcessId, m => m.Score);
        var embRank = embedding?.ToDictionary(m => m.ProcessId, m => m.Score);
        Dictionary<string, double>? classRank = null;
        if (output.ClassifierUsed && classifierRanked is not null)
        {
            // Duplicate classifier entries for one id keep only the first score, normalized to
            // [0,1].
            classRank = classifierRanked
                .Where(m => _catalogIds.Contains(m.ProcessId))
                .GroupBy(m => m.ProcessId)
                .ToDictionary(
                    g => g.Key,
                    g => NormalizeClassifierConfidence(g.First().Score) / 100);
        }

        // 4) Optional cross-encoder re-ranker. Default off.
        bool rerankFullCatalog = !calibratedLinearFusion
            && _reranker is not null
            && _opt.RerankScope == RerankScope.FullCatalog;
        // The full-catalog order is a stable sort, so ties keep catalog order. The other branch
        // lists only fused ids, breaks ties by ordinal id, and is cut to TopN below.
        var preliminary = rerankFullCatalog
            ? _catalog.Processes
                .Select(p => new KeyValuePair<string, double>(p.Id, rrf.TryGetValue(p.Id, out var score) ? score : 0))
                .OrderByDescending(kv => kv.Value)
                .ToList()
            : rrf.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        // The gated id is pinned before the TopN cut so that truncation cannot drop it. An id
        // missing from the list (index -1) leaves the order unchanged.
        if (gate && gatedTop is not null)
        {
            int goldenIndex = preliminary.FindIndex(candidate => candidate.Key == gatedTop);
            if (goldenIndex > 0)
            {
                var goldenCandidate = preliminary[goldenIndex];
                preliminary.RemoveAt(goldenIndex);
                preliminary.Insert(0, goldenCandidate);
            }
        }
        // TopN is treated as at least 1.
        if (!rerankFullCatalog)
            preliminary = preliminary.Take(Math.Max(1, _opt.TopN)).ToList();

        // Lexical score defaults to 0 for processes it did not rank. Embedding and classifier
        // scores use -1 to mark a source that gave no score, which the margin logic below skips.
        foreach (var kv in preliminary)
        {
            var p = _catalog.Processes.First(x => x.Id == kv.Key);
            output.Results.Add(new ContentMatchResult
            {
                ProcessId = p.Id,
                Titel = p.Titel,
                LexicalScore = lexRank.TryGetValue(p.Id, out var l) ? l : 0,
                EmbeddingScore = embRank is not null && embRank.TryGetValue(p.Id, out var e) ? e : -1,
                ClassifierScore = classRank is not null && classRank.TryGetValue(p.Id, out var c) ? c : -1,
                FusedScore = kv.Value,
                // Explain the lexical hit by the learned terms that
                // actually occur in the document.
                MatchedTerms = MatchedTerms(p, documentText)
            });
        }

        // 5) Re-rank the candidates by reranker score when enabled. The
        //    reranker's rank is added as a weighted RRF term.
        if (!calibratedLinearFusion && _reranker is not null && output.Results.Count > 1)
        {
            TryRerank(documentText, output);
        }

        // TryRerank re-sorts by fused score, so the gated id is pinned to the front again
        // afterwards.
        if (gate && gatedTop is not null)
        {
            int selectedCardIndex = output.Results.FindIndex(result => result.ProcessId == gatedTop);
            if (selectedCardIndex > 0)
            {
                var selected = output.Results[selectedCardIndex];
                output.Results.RemoveAt(selectedCardIndex);
                output.Results.Insert(0, selected);
            }
        }
        // Full-catalog scope is trimmed only now, after reranking and gating.
        if (rerankFullCatalog && output.Results.Count > Math.Max(1, _opt.TopN))
            output.Results = output.Results.Take(Math.Max(1, _opt.TopN)).ToList();

        // 6) Abstention / escalation decision.
        if (calibratedLinearFusion)
        {
            // The card confidence is the blended share as a percentage. For example, 0.634 gives
            // 63.
            foreach (var result in output.Results)
                result.Confidence = (int)Math.Round(100d * Math.Clamp(result.FusedScore, 0d, 1d));

            if (output.Results.Count > 0)
            {
                var alternatives = output.Results[0];
                // Without a decider, cal is null, the threshold source is "unavailable", and the
                // top card always escalates.
                Brateria.Enterprise.ContentMatching.ConfidenceDecision? cal = fusionConfidenceDecider is null
                    ? null
                    : fusionConfidenceDecider(alternatives.ProcessId, alternatives.FusedScore);
                output.ConfidenceThreshold = cal?.Threshold;
                output.ConfidenceThresholdSource = cal?.ThresholdSource ?? "unavailable";
                output.ConfidenceCalibrationObservations = cal?.CalibrationObservations ?? 0;
                output.ConfidenceScore = alternatives.FusedScore;
                output.NeedsEscalation = cal?.IsConfident != true;
            }
            else
            {
                output.NeedsEscalation = true;
            }
        }
        else if (gate)
        {
            // Only the top card gets a confidence. Every other card stays at 0.
            foreach (var result in output.Results) result.Confidence = 0;
            if (output.Results.Count > 0)
            {
                bool selectedIsConfident = classifierTop?.IsConfident ?? false;
                bool lexicalIsConfident = lexical.FirstOrDefault()?.IsConfident ?? false;
                // ConfidenceGatedAgreement reuses the classifier IsConfident flag. The adaptive
                // gate reuses the threshold-based selection made earlier.
                bool classifierSelected = gateClassifier
                    ? selectedIsConfident
                    : output.ClassifierSelected;
                // The selected source's confidence is used on a 0 to 100 scale: the classifier
                // score when the classifier was selected, otherwise the lexical top score times
                // 100.
                double selectedConfidence = classifierSelected && classifierTop is not null
                    ? NormalizeClassifierConfidence(classifierTop.Score)
                    : 100d * Math.Clamp(lexical.FirstOrDefault()?.Score ?? 0, 0, 1);
                double classifierConfidence = classifierTop is null ? 0 : NormalizeClassifierConfidence(classifierTop.Score);
                bool classifierAgreementStrong = selectedIsConfident
                    && classifierConfidence >= Math.Clamp(_opt.ClassifierAgreementMinimumConfidence, 0d, 100d);
                output.Results[0].Confidence = (int)Math.Round(Math.Clamp(selectedConfidence, 0d, 100d));
                output.ConfidenceScore = Math.Clamp(selectedConfidence / 100, 0, 1);
                output.ConfidenceThreshold = classifierEvaluated
                    ? Math.Clamp(_opt.ClassifierAgreementMinimumConfidence / 100d, 0, 1)
                    : null;
                output.ConfidenceThresholdSource = classifierEvaluated
                    ? gateAdaptively ? "adaptive-selection; classifier-agreement-autoaccept-policy" : "classifier-agreement-policy"
                    : "unavailable";
                // Without a classifier, the lexical IsConfident flag decides. Otherwise
                // auto-accept needs the classifier top to equal the lexical top, be flagged
                // confident and reach the agreement minimum. For example, with a minimum of 80, a
                // score of 0.85 passes.
                output.NeedsEscalation = !classifierEvaluated
                    ? !lexicalIsConfident
                    : !(output.ClassifierAgreement && classifierAgreementStrong);
            }
            else
            {
                output.NeedsEscalation = true;
            }
        }
        else if (output.AdaptiveLexicalUsed
            && !output.EmbeddingUsed
            && !output.ClassifierUsed
            && !output.RerankUsed
            && lexicalConfidenceDecider is not null)
        {
            // Only the adaptive lexical ranking contributed, so confidence
            // comes solely from the lexical confidence decider.
            foreach (var result in output.Results)
                result.Confidence = (int)Math.Round(100d * Math.Clamp(result.LexicalScore, 0d, 1d));
            if (output.Results.Count > 0)
            {
                var top = output.Results[0];
                var cal = lexicalConfidenceDecider(top.ProcessId, top.LexicalScore);
                output.ConfidenceScore = top.LexicalScore;
                output.ConfidenceThreshold = cal.Threshold;
                output.ConfidenceThresholdSource = cal.ThresholdSource;
                output.ConfidenceCalibrationObservations = cal.CalibrationObservations;
                output.NeedsEscalation = !cal.IsConfident;
            }
            else
            {
                output.NeedsEscalation = true;
            }
        }
        else
        {
            // Fallback heuristic. It takes the widest top-versus-second margin across sources and
            // maps it to 100·min(1, 0.45 + 0.5·margin). For example, lexical scores of 0.8 and 0.5
            // give 60, and agreement lifts that to 70.
            double confidence = 0d;
            if (output.Results.Count > 0)
            {
                var top = output.Results[0];
                var second = output.Results.Count > 1 ? output.Results[1] : null;
                // With a single card, the lexical margin is the top lexical score itself. The
                // other margins are then 0.
                double lexMargin = second is not null ? Math.Max(0, top.LexicalScore - second.LexicalScore) : Math.Max(0, top.LexicalScore);
                double embMargin = second is not null && top.EmbeddingScore >= 0 && second.EmbeddingScore >= 0
                    ? Math.Max(0, top.EmbeddingScore - second.EmbeddingScore) : 0;
                double classMargin = second is not null && top.ClassifierScore >= 0 && second.ClassifierScore >= 0
                    ? Math.Max(0, top.ClassifierScore - second.ClassifierScore) : 0;
                double rerankMargin = second is not null && top.RerankScore >= 0 && second.RerankScore >= 0
                    ? Math.Max(0, top.RerankScore - second.RerankScore) : 0;

                double headMargin = Math.Max(Math.Max(lexMargin, embMargin), Math.Max(classMargin, rerankMargin));
                confidence = 100 * Math.Min(1d, 0.45d + 0.5d * headMargin);
            }
            if (output.Agreement)
                confidence = Math.Min(100, confidence + 10);

            // Without a second retrieval method, confidence is capped so
            // that the lexical head alone does not carry full confidence.
            if (!output.EmbeddingUsed && !output.ClassifierUsed && !output.RerankUsed)
                confidence = Math.Min(confidence, 75);

            // Per-candidate confidence.
            if (output.Results.Count > 0)
            {
                // Each card is scaled by its fused share of the top card. For example, confidence
                // 60 and fused 0.01 versus 0.02 give 30. A non-positive top fused score falls back
                // to a divisor of 1.
                double maxFused = output.Results[0].FusedScore > 0 ? output.Results[0].FusedScore : 1;
                foreach (var r in output.Results)
                    r.Confidence = (int)Math.Round(confidence * (r.FusedScore / maxFused));
                output.ConfidenceScore = Math.Clamp(confidence / 100d, 0d, 1d);
                output.ConfidenceThreshold = Math.Clamp(_opt.AutoAcceptConfidence / 100d, 0d, 1d);
                output.ConfidenceThresholdSource = "configured-content-match-policy";
            }

            // An embedding that ran but disagreed with lexical forces escalation even when
            // confidence clears the threshold.
            output.NeedsEscalation = output.Results.Count == 0
                || output.Results[0].Confidence < _opt.AutoAcceptConfidence
                || (output.EmbeddingUsed && !output.Agreement);
        }

        // The LLM is consulted only for escalating, non-linear runs that have at least one card.
        // ConfidenceScore is refreshed only when the LLM actually picked a card.
        if (!calibratedLinearFusion && output.NeedsEscalation && _llm is not null && output.Results.Count > 0)
        {
            TryLlmEscalation(documentText, output);
            if (output.LlmUsed && output.Results.Count > 0)
                output.ConfidenceScore = Math.Clamp(output.Results[0].Confidence / 100d, 0d, 1d);
        }

        return output;
    }

    /// <summary>
    /// The query is cut to 4000 characters. A null score list, or one whose length differs from the
    /// card count, leaves the cards and flags untouched.
    /// </summary>
    private void TryRerank(string documentText, ContentMatchOutput output)
    {
        string query = documentText.Length > 4000 ? documentText[..4000] : documentText;
        // Each candidate is presented to the cross-encoder by its full embed
        // text, falling back to its title.
        var candidateTexts = output.Results
            .Select(r => _catalog.Processes.FirstOrDefault(p => p.Id == r.ProcessId)?.EmbedText ?? r.Titel)
            .ToList();
        var scores = _reranker!.Rerank(query, candidateTexts);
        if (scores is null || scores.Count != output.Results.Count)
            return;

        // Reranker scores are clamped into [0,1] and paired with cards by position.
        for (int i = 0; i < output.Results.Count; i++)
            output.Results[i].RerankScore = Math.Min(1, Math.Max(0, scores[i]));

        // Compute the reranker's internal ordering across the candidates.
        var rerankerRank = new Dictionary<ContentMatchResult, int>();
        int predictedRank = 0;
        foreach (var item in output.Results.OrderByDescending(x => x.RerankScore))
            rerankerRank[item] = predictedRank++;

        // Re-fuse: existing fused score + reranker rank reward.
        foreach (var r in output.Results)
        {
            // The reranker's rank adds an RRF reward on top of the existing fused score. For
            // example, with RrfK 60 and weight 1, its best card gains 1/61.
            r.FusedScore += _opt.RerankWeight * (1.0 / (_opt.RrfK + rerankerRank[r] + 1));
        }

        // Re-sort by the new fused score.
        output.Results.Sort((a, b) => b.FusedScore.CompareTo(a.FusedScore));

        output.RerankUsed = true;
        output.RerankBackendUsed = _reranker.Name;
    }

    /// <summary>
    /// Candidates carry the process embed text as context, falling back to the title.
    /// </summary>
    private void TryLlmEscalation(string documentText, ContentMatchOutput output)
    {
        var cands = output.Results.Select(r => new LlmCandidate
        {
            Id = r.ProcessId, Titel = r.Titel,
            Context = _catalog.Processes.FirstOrDefault(p => p.Id == r.ProcessId)?.EmbedText ?? r.Titel
        }).ToList();

        var chosen = _llm!.ChooseProcess(documentText, cands);
        // An empty answer, or an id not among the cards, leaves the output unchanged.
        // NeedsEscalation then stays true.
        if (string.IsNullOrEmpty(chosen)) return;

        int idx = output.Results.FindIndex(r => r.ProcessId == chosen);
        if (idx < 0) return;

        output.LlmUsed = true;
        output.LlmBackendUsed = _llm.Name;
        if (idx > 0)
        {
            var picked = output.Results[idx];
            output.Results.RemoveAt(idx);
            output.Results.Insert(0, picked);
        }
        // The chosen card's confidence is raised to at least the auto-accept level, which clears
        // escalation.
        output.Results[0].Confidence = Math.Max(output.Results[0].Confidence, _opt.AutoAcceptConfidence);
        output.NeedsEscalation = false;
    }

    /// <summary>
    /// Returns null, leaving EmbeddingUsed false, when no provider exists or no query vector or
    /// process similarity was produced.
    /// </summary>
    private List<MethodScore>? TryEmbeddingRank(string documentText, ContentMatchOutput output)
    {
        if (_embedding is null) return null;
        EnsureVectors();

        // Structural instrument: header + multiple doc passages -> per-process MaxSim.
        string header = ExtractHeader(documentText);
        // Each passage is prefixed with the header, so every query carries the document's opening
        // line.
        var queries = BuildPassages(documentText, header, PassageMaxChars, MaxPassages);
        // Falls back to the whole text as a single query when no passage was built.
        if (queries.Count == 0) queries.Add(documentText);

        var queryVecs = new List<float[]>(queries.Count);
        // Null vectors returned for individual queries are dropped rather than failing the
        // ranking.
        foreach (var v in _embedding.EmbedBatch(queries, isQuery: true))
            if (v is not null) queryVecs.Add(v);
        if (queryVecs.Count == 0) return null;

        output.EmbeddingUsed = true;
        output.EmbeddingBackendUsed = _embedding.Name;

        var sims = new List<(string id, double s)>(_catalog.Processes.Count);
        foreach (var p in _catalog.Processes)
        {
            if (p.Vectors is null || p.Vectors.Count == 0) continue;
            // The best score over every query-vector and unit-vector pair is kept. Starting at -1
            // with a strict comparison drops any process whose best score never exceeds -1.
            double best = -1;
            foreach (var qv in queryVecs)
                foreach (var pv in p.Vectors)
                {
                    double c = Cosine(qv, pv);
                    if (c > best) best = c;
                }
            if (best > -1) sims.Add((p.Id, best));
        }
        if (sims.Count == 0) return null;

        // Rank is the sorted position, and Fuse uses it for the RRF term.
        return sims.OrderByDescending(s => s.s)
            .Select((s, i) => new MethodScore { ProcessId = s.id, Score = s.s, Rank = i })
            .ToList();
    }

    private void EnsureVectors()
    {
        // Unlocked fast path. The flag is checked again under the lock so that concurrent callers
        // embed only once.
        if (_vectorsReady || _embedding is null) return;
        lock (_lock)
        {
            if (_vectorsReady) return;

            // Persistent cache: keyed by embedding name + catalog unit hash.
            // Build the full unit corpus once, embed it in one batched call, then
            // re-split the resulting vectors back per process (missing vectors are
            // skipped, so the flat list cannot be cut at a fixed stride). The
            // cache reduces warm startup to a single read.
            string embeddingName = _embedding.Name;
            string hash = ComputeUnitsHash(embeddingName);
            if (TryLoadVectorCache(embeddingName, hash))
            {
                _vectorsReady = true;
                return;
            }

            var allUnits = new List<string>();
            foreach (var p in _catalog.Processes) allUnits.AddRange(p.EmbedUnits);
            // All units are embedded in one batch call to avoid one call per process.
            var allVecs = _embedding.EmbedBatch(allUnits, isQuery: false);
            // ofs walks the flat batch result in unit order across processes. If the batch is
            // shorter than the unit list, the trailing units simply get no vector.
            int ofs = 0;
            foreach (var p in _catalog.Processes)
            {
                var list = new List<float[]>(p.EmbedUnits.Count);
                foreach (var _ in p.EmbedUnits)
                {
                    var vec = ofs < allVecs.Count ? allVecs[ofs] : null;
                    ofs++;
                    if (vec is not null) list.Add(vec);
                }
                p.Vectors = list;
            }
            // The flag is set after saving, including when the save silently fails.
            TrySaveVectorCache(embeddingName, hash);
            _vectorsReady = true;
        }
    }

    // --- Persistent embedding-vector cache (<catalog>.vectors.cache) ---
    // Catalog embedding can be slow on large catalogs; vectors are
    // deterministic given the catalog content + model, so we cache and skip
    // the re-embedding on warm starts. Invalidated by name+hash mismatch.
    private string? CacheFilePath => string.IsNullOrWhiteSpace(_opt.CatalogPath)
        ? null : _opt.CatalogPath + ".vectors.cache";

    /// <summary>
    /// The hash covers the format tag, the embedding name and every process id and unit text in
    /// catalog order, separated by control characters. Any change to these changes the hash and
    /// invalidates the cache.
    /// </summary>
    private string ComputeUnitsHash(string embeddingName)
    {
        var sb = new StringBuilder();
        sb.Append(VectorCacheMagic).Append('|').Append(embeddingName).Append('\n');
        foreach (var p in _catalog.Processes)
        {
            sb.Append(p.Id).Append('\u001F');
            foreach (var u in p.EmbedUnits) sb.Append(u).Append('\u001E');
            sb.Append('\n');
        }
        // Produces a SHA-256 digest as an uppercase hex string.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Layout: tag, embedding name and hash as strings, then the process count, then per process a
    /// vector count and per vector its length and floats. Vectors are matched to processes by
    /// index, which is why the hash covers catalog order.
    /// </summary>
    private bool TryLoadVectorCache(string embeddingName, string expectedHash)
    {
        string? file = CacheFilePath;
        if (file is null || !System.IO.File.Exists(file)) return false;
        try
        {
            using var fs = System.IO.File.OpenRead(file);
            using var br = new System.IO.BinaryReader(fs, System.Text.Encoding.UTF8);
            if (br.ReadString() != VectorCacheMagic) return false;
            if (br.ReadString() != embeddingName) return false;
            if (br.ReadString() != expectedHash) return false;
            int n = br.ReadInt32();
            // A process count that differs from the catalog count rejects the cache.
            if (n != _catalog.Processes.Count) return false;
            for (int i = 0; i < n; i++)
            {
                int vc = br.ReadInt32();
                var list = new List<float[]>(vc);
                for (int j = 0; j < vc; j++)
                {
                    int dim = br.ReadInt32();
                    var v = new float[dim];
                    for (int k = 0; k < dim; k++) v[k] = br.ReadSingle();
                    list.Add(v);
                }
                // On a read failure, earlier processes may already hold loaded vectors.
                // EnsureVectors then re-embeds and overwrites every process's vectors.
                _catalog.Processes[i].Vectors = list;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the cache file, so the cache is replaced only
    /// after a complete write.
    /// </summary>
    private void TrySaveVectorCache(string embeddingName, string hash)
    {
        string? file = CacheFilePath;
        if (file is null) return;
        var tmp = file + ".tmp";
        try
        {
            using (var fs = System.IO.File.Create(tmp))
            using (var bw = new System.IO.BinaryWriter(fs, System.Text.Encoding.UTF8))
            {
                bw.Write(VectorCacheMagic);
                bw.Write(embeddingName);
                bw.Write(hash);
                bw.Write(_catalog.Processes.Count);
                foreach (var p in _catalog.Processes)
                {
                    // A process with null vectors is written with a count of 0.
                    var list = p.Vectors ?? new List<float[]>();
                    bw.Write(list.Count);
                    foreach (var v in list)
                    {
                        bw.Write(v.Length);
                        foreach (var x in v) bw.Write(x);
                    }
                }
            }
            System.IO.File.Move(tmp, file, overwrite: true);
        }
        catch
        {
            // On failure the partial temp file is removed, and any error from that cleanup is
            // ignored as well.
            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
        }
    }

    // ---- passage building helpers (structural instrument) ----
    private const string VectorCacheMagic = "BRATERIA_CM_VEC_2";

    /// <summary>
    /// Returns the first line that is at least 4 characters long after trimming, cut to
    /// HeaderMaxChars. An empty string means no such line exists.
    /// </summary>
    private static string ExtractHeader(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var ln = raw.Trim();
            if (ln.Length < 4) continue;
            return ln.Length <= HeaderMaxChars ? ln : ln.Substring(0, HeaderMaxChars);
        }
        return "";
    }

    /// <summary>
    /// Greedily packs trimmed lines, joined by spaces, into passages of up to maxChars. Packing
    /// stops once maxPassages is reached, and any remaining text is never embedded.
    /// </summary>
    private static List<string> BuildPassages(string text, string header, int maxChars, int maxPassages)
    {
        var passages = new List<string>();
        var buf = new StringBuilder();
        void Flush()
        {
            string p = buf.ToString().Trim();
            buf.Clear();
            if (p.Length == 0) return;
            passages.Add(string.IsNullOrEmpty(header) ? p : header + " | " + p);
        }
        foreach (var raw in text.Split('\n'))
        {
            if (passages.Count >= maxPassages) break;
            var ln = raw.Trim();
            // A blank line ends a passage only when the buffer already exceeds a quarter of
            // maxChars, which is 200 for 800. This keeps short paragraphs together.
            if (ln.Length == 0) { if (buf.Length > maxChars / 4) Flush(); continue; }
            // The buffer is flushed before appending, so a single line longer than maxChars
            // becomes its own passage without being cut.
            if (buf.Length + ln.Length + 1 > maxChars) Flush();
            if (passages.Count >= maxPassages) break;
            if (buf.Length > 0) buf.Append(' ');
            buf.Append(ln);
        }
        // The final flush is skipped when the cap is already reached.
        if (passages.Count < maxPassages) Flush();
        return passages;
    }

    /// <summary>
    /// Uses each entry's Rank field, not its list position. A weight of 0 still inserts the id with
    /// 0, which places it among the fused candidates.
    /// </summary>
    private void Fuse(Dictionary<string, double> rrf, List<MethodScore>? list, double weight)
    {
        if (list is null) return;
        foreach (var m in list)
            rrf[m.ProcessId] = (rrf.TryGetValue(m.ProcessId, out var v) ? v : 0.0)
                + weight * (1.0 / (_opt.RrfK + m.Rank + 1));
    }

    /// <summary>
    /// Lexical scores are normalized to sum to 1 over the catalog, which is returned unchanged when
    /// no classifier applies. Otherwise the top-N classifier entries by rank are normalized and
    /// blended with the clamped weight, then normalized again. For example, weight 0.3 with shares
    /// 0.5 and 0.8 gives 0.59 before renormalizing.
    /// </summary>
    private Dictionary<string, double> BlendLinear(
        IReadOnlyList<MethodScore> lexical,
        IReadOnlyList<MethodScore>? classifier)
    {
        var lexicalScores = NormalizeScores(lexical, int.MaxValue);
        if (classifier is null || classifier.Count == 0 || _opt.ClassifierLinearWeight <= 0)
            return lexicalScores;
        var classifierScores = NormalizeScores(
            classifier.OrderBy(item => item.Rank).Take(Math.Max(1, _opt.ClassifierLinearTopN)),
            Math.Max(1, _opt.ClassifierLinearTopN));
        double classifierWeight = Math.Clamp(_opt.ClassifierLinearWeight, 0d, 1d);
        return NormalizeScores(_catalog.Processes.Select((process, rank) => new MethodScore
        {
            ProcessId = process.Id,
            Rank = rank,
            Score = (1d - classifierWeight) * lexicalScores.GetValueOrDefault(process.Id)
                + classifierWeight * classifierScores.GetValueOrDefault(process.Id)
        }), int.MaxValue);
    }

    /// <summary>
    /// Keeps catalog ids only and takes the first `maximum` entries. It uses the first score per
    /// id, turns negative and non-finite scores into 0, and divides by the sum. For example, 3 and
    /// 1 become 0.75 and 0.25. A non-positive sum gives a uniform 1/count to every process.
    /// </summary>
    private Dictionary<string, double> NormalizeScores(IEnumerable<MethodScore> scores, int maximum)
    {
        var known = scores.Where(item => _catalogIds.Contains(item.ProcessId)).Take(maximum)
            .GroupBy(item => item.ProcessId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => Math.Max(0, double.IsFinite(group.First().Score) ? group.First().Score : 0), StringComparer.Ordinal);
        double sum = known.Values.Sum();
        if (sum <= 0) return _catalog.Processes.ToDictionary(process => process.Id, _ => 1d / _catalog.Processes.Count, StringComparer.Ordinal);
        return _catalog.Processes.ToDictionary(process => process.Id,
            process => known.GetValueOrDefault(process.Id) / sum, StringComparer.Ordinal);
    }


    /// <summary>
    /// Scores above 1 are read as percentages, capped at 100. Anything else is read as a fraction.
    /// For example, 0.9 gives 90, exactly 1 gives 100, and 42 gives 42.
    /// </summary>
    private static double NormalizeClassifierConfidence(double score)
        => score > 1 ? Math.Clamp(score, 0, 100) : 100 * Math.Clamp(score, 0, 1);

    /// <summary>
    /// Returns up to 8 learned term keys that also occur among the document's tokens, in the term
    /// dictionary's enumeration order.
    /// </summary>
    private static List<string> MatchedTerms(CatalogProcess p, string documentText)
    {
        var docTokens = new HashSet<string>(DutchTextNormalizer.Tokenize(documentText));
        return p.TermWeights.Keys.Where(docTokens.Contains).Take(8).ToList();
    }

    /// <summary>
    /// Returns the dot product over the shorter vector's length. This equals cosine similarity only
    /// when both vectors have unit length.
    /// </summary>
    private static double Cosine(float[] a, float[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        double dot = 0;
        for (int i = 0; i < n; i++) dot += a[i] * b[i];
        return dot;
    }

    /// <summary>
    /// Disposes only the three optional providers. The catalog and the lexical matcher are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        _embedding?.Dispose();
        _llm?.Dispose();
        _reranker?.Dispose();
    }
}
