/*
 * Declares two immutable records for benchmark output: one row per streamed benchmark item, and a
 * typed summary of which lexical, embedding, classifier, rerank and LLM paths a decision took.
 * Being records, both compare by value.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Cycle is nullable, so a row may carry no cycle; the positional parameters become init-only
/// properties and deconstruct in this order.
/// </summary>
public sealed record BenchmarkStreamRecord(string Scenario, int Seed, string Set, int? Cycle, string ContentId, string RelativePath, string Label);

/// <summary>
/// Typed machine-readable description of the runtime path a benchmark decision used.
/// </summary>
public sealed record BenchmarkComponentUsage(
    string LexicalBackend,
    bool AdaptiveLexicalUsed,
    bool EmbeddingUsed,
    string EmbeddingBackend,
    bool ClassifierUsed,
    bool RerankUsed,
    string RerankBackend,
    bool LlmUsed,
    string LlmBackend,
    bool NeedsEscalation,
    string FallbackReason,
    string ClassifierTopLabel,
    double ClassifierConfidence,
    bool ClassifierIsConfident,
    bool ClassifierAbstained,
    bool ClassifierAgreement,
    bool ClassifierSelected,
    double? ClassifierSelectionThreshold,
    string ClassifierSelectionThresholdSource,
    int LexicalMaturityObservations,
    double? LexicalMaturityPrecision,
    double? LexicalMaturityPrecisionLowerBound,
    bool LexicalMature);
