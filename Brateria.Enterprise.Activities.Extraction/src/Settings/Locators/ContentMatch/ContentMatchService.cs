using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Text.Json;
using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

/// <summary>
/// One method's view of one process. Score -1 and Rank 0 mark absence, so check these before
/// averaging or comparing across methods.
/// </summary>
public sealed class MethodScore
{
    /// <summary>Process id of the ranked entry.</summary>
    public string ProcessId { get; init; } = "";
    /// <summary>Method confidence 0..100 (or -1 if this method did not emit it).</summary>
    public double Score { get; init; }
    /// <summary>1-based rank within this method's own ordering (0 if absent).</summary>
    public int Rank { get; init; }
    /// <summary>Whether this method considered the score confident.</summary>
    public bool IsConfident { get; init; }
}

/// <summary>
/// The -1 defaults on the per-method scores mark channels that did not score this entry, so they
/// are distinct from a genuine 0.
/// </summary>
public sealed class ContentMatchResult
{
    public string ProcessId { get; set; } = "";
    public string Titel { get; set; } = "";

    /// <summary>Final fused confidence 0..100 across all participating methods.</summary>
    public int Confidence { get; set; }

    /// <summary>Raw lexical score, -1 if this entry did not reach the lexical engine's output.</summary>
    public double LexicalScore { get; set; } = -1.0;
    /// <summary>Cosine similarity to the embedding model, -1 if this entry was not reranked by embedding.</summary>
    public double EmbeddingScore { get; set; } = -1.0;
    /// <summary>Normalized LLM rerank score (0..1), -1 if LLM reranking did not produce this entry.</summary>
    public double RerankScore { get; set; } = -1.0;
    /// <summary>Normalized classifier score (0..1), -1 if classifier did not produce this entry.</summary>
    public double ClassifierScore { get; set; } = -1.0;
    /// <summary>Reciprocal-rank-fusion score across all methods that scored this entry.</summary>
    public double FusedScore { get; set; }
    /// <summary>
    /// Initialized empty, so consumers can enumerate it without a null check.
    /// </summary>
    public List<string> MatchedTerms { get; set; } = new();
}

public sealed class ContentMatchOutput
{
    /// <summary>
    /// Empty rather than null when nothing matched.
    /// </summary>
    public List<ContentMatchResult> Results { get; set; } = new();

    /// <summary>True when any supporting classifier influenced ordering, abstention, or acceptance.</summary>
    public bool ClassifierUsed { get; set; }
    /// <summary>True when a supporting classifier actually returned a score this call.</summary>
    public bool ClassifierEvaluated { get; set; }
    public bool ClassifierAbstained { get; set; }
    /// <summary>True when the classifier's top prediction is both independent and above the
    /// calibrated per-process threshold, making it eligible to support or correct the
    /// deterministic ordering. Weak classifier opinions are diagnostic only.</summary>
    public bool ClassifierAgreement { get; set; }
    /// <summary>Top-label softmax confidence (0..1) from the classifier that scored this request.</summary>
    public double ClassifierConfidence { get; set; }
    public string ClassifierTopLabel { get; set; } = "";
    public bool ClassifierIsConfident { get; set; }
    /// <summary>True only when ensemble voting made the classifier the selected top result.</summary>
    public bool ClassifierSelected { get; set; }
    /// <summary>
    /// Null together with the "unavailable" source below means no threshold applied. Keep the two
    /// in step.
    /// </summary>
    public double? ClassifierSelectionThreshold { get; set; }
    public string ClassifierSelectionThresholdSource { get; set; } = "unavailable";

    /// <summary>True when the adaptive lexical document prior replaced the popularity prior.</summary>
    public bool AdaptiveLexicalUsed { get; set; }
    /// <summary>Softmax confidence from the adaptive lexical evidence model (0..1).</summary>
    public double LexicalConfidence { get; set; }
    public string LexicalTopLabel { get; set; } = "";
    public bool LexicalIsConfident { get; set; }
    public int LexicalMaturityObservations { get; set; }
    /// <summary>
    /// Nullable so that "not yet measured" stays distinct from a measured precision of 0.
    /// </summary>
    public double? LexicalMaturityPrecision { get; set; }
    public double? LexicalMaturityPrecisionLowerBound { get; set; }
    public bool LexicalMature { get; set; }
    /// <summary>Calibrated confidence in the selected result, 0..100.</summary>
    public double ConfidenceScore { get; set; }
    /// <summary>
    /// Null with the "unavailable" source means no calibrated threshold existed for this call.
    /// </summary>
    public double? ConfidenceThreshold { get; set; }
    public string ConfidenceThresholdSource { get; set; } = "unavailable";
    public int ConfidenceCalibrationObservations { get; set; }

    /// <summary>Top-1 of classifier and lexical agree on this document.</summary>
    public bool Agreement { get; set; }
    /// <summary>True when no method is confident enough; LLM stages are invoked.</summary>
    public bool NeedsEscalation { get; set; }
    public bool EmbeddingUsed { get; set; }
    public bool LlmUsed { get; set; }
    public bool RerankUsed { get; set; }
    /// <summary>
    /// Backend names default to "none" so output reads sensibly when a stage never ran. Lexical
    /// defaults to "catalog".
    /// </summary>
    public string EmbeddingBackendUsed { get; set; } = "none";
    public string LlmBackendUsed { get; set; } = "none";
    public string RerankBackendUsed { get; set; } = "none";
    public string LexicalBackendUsed { get; set; } = "catalog";
}
