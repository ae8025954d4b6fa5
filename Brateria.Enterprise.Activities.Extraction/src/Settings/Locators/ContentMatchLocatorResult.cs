/*
 * Carries the diagnostics of a content-based class match: a fused score, flags for which scoring
 * stages ran, each stage's score, confidence and calibration figures, and backend names. Stage
 * scores are kept raw and also exposed as fixed-format display text.
 */
using System;
using System.Globalization;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
  [Serializable]
  public class ContentMatchLocatorResult : ClassLocatorResult
  {
    public double FusedScore { get; set; }
    public bool AdaptiveLexicalUsed { get; set; }
    public bool EmbeddingUsed { get; set; }
    public bool ClassifierEvaluated { get; set; }
    public bool ClassifierUsed { get; set; }
    public bool ClassifierAbstained { get; set; }
    public bool ClassifierAgreement { get; set; }
    public double ClassifierConfidence { get; set; }
    public bool ClassifierIsConfident { get; set; }
    public bool ClassifierSelected { get; set; }
    public double? ClassifierSelectionThreshold { get; set; }
    public int LexicalMaturityObservations { get; set; }
    public double? LexicalMaturityPrecision { get; set; }
    public double? LexicalMaturityPrecisionLowerBound { get; set; }
    public bool LexicalMature { get; set; }
    public bool RerankUsed { get; set; }
    public bool LlmUsed { get; set; }
    public bool NeedsEscalation { get; set; }
    public double ConfidenceScore { get; set; }
    public double? ConfidenceThreshold { get; set; }
    public int ConfidenceCalibrationObservations { get; set; }
    public double LexicalConfidence { get; set; }
    public bool LexicalIsConfident { get; set; }

    /// <summary>
    /// Stage scores start at -1, so a stage that never sets its score shows "-" in its text
    /// property.
    /// </summary>
    public double LexicalScore { get; set; } = -1;
    public double EmbeddingScore { get; set; } = -1;
    public double ClassifierScore { get; set; } = -1;
    public double RerankScore { get; set; } = -1;

    public string LexicalScoreText => Format(LexicalScore);
    public string EmbeddingScoreText => Format(EmbeddingScore);
    public string ClassifierScoreText => Format(ClassifierScore);
    public string RerankScoreText => Format(RerankScore);

    /// <summary>
    /// Negative values print as "-". Others use two decimals with invariant culture, so 0.756
    /// becomes "0.76" with a dot separator whatever the thread's locale.
    /// </summary>
    private static string Format(double value) => value < 0 ? "-" : value.ToString("0.00", CultureInfo.InvariantCulture);
    public string MatchedTermsText { get; set; } = "";
    /// <summary>
    /// Backend names and threshold sources start as placeholder strings, not null, so they still
    /// read as text when a stage leaves them unset.
    /// </summary>
    public string LexicalBackendUsed { get; set; } = "catalog";
    public string EmbeddingBackendUsed { get; set; } = "none";
    public string ClassifierTopLabel { get; set; } = "";
    public string ClassifierSelectionThresholdSource { get; set; } = "unavailable";
    public string RerankBackendUsed { get; set; } = "none";
    public string LlmBackendUsed { get; set; } = "none";
    public string ConfidenceThresholdSource { get; set; } = "unavailable";
    public string LexicalTopLabel { get; set; } = "";
  }
}
