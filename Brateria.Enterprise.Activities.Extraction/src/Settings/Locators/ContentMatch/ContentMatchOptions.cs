namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

/// <summary>
/// Runtime options for the content-matching locator: catalog source, hybrid
/// retrieval (embedding backends), and the two LLM escalation stages.
/// </summary>
public sealed class ContentMatchOptions
{
    /// <summary>Absolute path of a catalog file; overrides the compiled collection.</summary>
    public string CatalogPath { get; set; } = "";
    /// <summary>
    /// Default number of entries returned per call.
    /// </summary>
    public int TopN { get; set; } = 5;

    /// <summary>Field weights for the lexical engine.</summary>
    public double WeightTitle { get; set; } = 3;
    public double WeightKeyword { get; set; } = 2;
    public double WeightVoorbeeld { get; set; } = 2;
    public double WeightToelichting { get; set; } = 1;

    /// <summary>Weight of the catalog Trigger field in lexical scoring. The Trigger lists alternative phrasings of the same concept.</summary>
    public double WeightTrigger { get; set; } = 5;

    /// <summary>auto | ollama | none. Auto probes Ollama and falls back to lexical-only.</summary>
    public EmbeddingBackendMode EmbeddingBackend { get; set; } = EmbeddingBackendMode.Auto;
    /// <summary>
    /// Default local Ollama address. The provider trims a trailing slash before appending API
    /// paths.
    /// </summary>
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";

    /// <summary>Embedding model.</summary>
    public string OllamaModel { get; set; } = "bge-m3";

    /// <summary>Optional prefix for instruct-style embedding models on queries.</summary>
    public string EmbedQueryPrefix { get; set; } = "";

    /// <summary>Optional prefix for instruct-style embedding models on catalog passages.</summary>
    public string EmbedPassagePrefix { get; set; } = "";

    /// <summary>Reciprocal rank fusion constant.</summary>
    public int RrfK { get; set; } = 60;

    /// <summary>Fusion channel weights.</summary>
    public double LexicalWeight { get; set; } = 1;
    /// <summary>
    /// Standard reciprocal rank fusion adds 1 / (RrfK + rank) per channel. With RrfK 60, rank 1
    /// gives about 0.0164 and rank 2 about 0.0161, so appearing in several channels counts for more
    /// than the exact rank.
    /// </summary>
    public double EmbeddingWeight { get; set; } = 1;
    public double ClassifierWeight { get; set; } = 1;

    /// <summary>
    /// There is no initializer, so this takes the enum's zero value. The training-document minimum
    /// defaults to 0.
    /// </summary>
    public ClassifierFusionMode ClassifierFusionMode { get; set; }
    public int ClassifierMinimumTrainingDocuments { get; set; }

    public double ClassifierLinearWeight { get; set; } = 0.05;
    public int ClassifierLinearTopN { get; set; } = 3;

    /// <summary>
    /// Structural classifiers must clear this probability margin before their
    /// ordinary ranking can agree with lexical evidence. Very high-confidence
    /// identifier hits remain eligible in every maturity phase.
    /// </summary>
    public double ClassifierAgreementMinimumConfidence { get; set; } = 98;

    /// <summary>Process-relative classifier confidence floors by lexical maturity.</summary>
    public int ClassifierColdStartMinimumConfidence { get; set; } = 50;
    /// <summary>
    /// The floor rises from 50 to 90 once lexical scoring counts as mature, so a classifier needs
    /// more confidence to compete with a proven lexical engine.
    /// </summary>
    public int ClassifierMatureLexicalMinimumConfidence { get; set; } = 90;

    /// <summary>Lexical precision maturity model.</summary>
    public int LexicalMaturityMinimumObservations { get; set; } = 20;
    /// <summary>
    /// Maturity needs at least 20 observations and a precision lower bound of at least 0.75.
    /// </summary>
    public double LexicalMaturityMinimumPrecisionLowerBound { get; set; } = 0.75;
    /// <summary>
    /// A larger z-score widens the margin below observed precision, so more observations are needed
    /// to reach the floor.
    /// </summary>
    public double LexicalMaturityPrecisionZScore { get; set; } = 1.2815515655446004;
    /// <summary>
    /// Twice the default weight of the other fusion channels.
    /// </summary>
    public double RerankWeight { get; set; } = 2.0;

    /// <summary>In fusion mode an entry is auto-accepted when its confidence reaches this.</summary>
    public int AutoAcceptConfidence { get; set; } = 70;

    /// <summary>none | api | cli | bundled | ollama. Bundled runs a local quantized model through ONNX Runtime.</summary>
    public LlmBackendMode LlmBackend { get; set; }

    /// <summary>Ollama tag e.g. "gpt-oss:20b", used when no RerankModel is configured.</summary>
    public string LlmModel { get; set; } = "gpt-oss:20b";

    /// <summary>API backend: Responses API endpoint + credential (REST only).</summary>
    public string LlmApiEndpoint { get; set; } = "";
    public string LlmApiKey { get; set; } = "";

    /// <summary>none | ollama | api where api is a Jina-compatible /v1/rerank cross-encoder endpoint.</summary>
    public RerankBackendMode RerankBackend { get; set; }
    /// <summary>
    /// Empty by default. It only matters when RerankBackend selects an endpoint.
    /// </summary>
    public string RerankEndpoint { get; set; } = "";
    public string RerankModel { get; set; } = "BAAI/bge-reranker-v2-m3";
    public string RerankApiKey { get; set; } = "";

    /// <summary>None reranks the final top-N; TopTen reranks up to ten candidates for comparison studies.</summary>
    public RerankScope RerankScope { get; set; }

    /// <summary>Local ONNX int8 cross-encoder (HF Optimum export) used in scope TopTen.</summary>
    public string? OnnxModelPath { get; set; }
}
