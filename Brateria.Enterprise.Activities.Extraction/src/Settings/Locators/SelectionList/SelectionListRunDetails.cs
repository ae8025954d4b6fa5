using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>How long each stage of one selection-list classification took.</summary>
[Serializable]
public sealed class SelectionListTimings
{
    public double TextExtractionMilliseconds { get; set; }
    public double FeatureExtractionMilliseconds { get; set; }
    public double MatchingMilliseconds { get; set; }
    public double CandidateScriptMilliseconds { get; set; }
    /// <summary>True when the document text came from the cache instead of being read again.</summary>
    public bool CacheHit { get; set; }
}

/// <summary>
/// The preselection of one document: which selection lists were allowed by the matched rules,
/// whether they filtered hard, and the scores per selection list and per process.
/// </summary>
public sealed class SelectionListPreselectionResult
{
    public List<string> AllowedSelectionListIds { get; set; } = new();
    public bool HardFilterApplied { get; set; }
    public List<SelectionListPreselectionRuleMatch> MatchedRules { get; set; } = new();
    public Dictionary<string, double> SelectionListScores { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, double> ProcessScores { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One preselection rule that matched a document: its group, whether it may filter hard, and the signals and channels that matched.</summary>
public sealed class SelectionListPreselectionRuleMatch
{
    public string RuleId { get; set; }
    public string Group { get; set; }
    public bool AllowHardFilter { get; set; }
    public List<string> MatchedSignalIds { get; set; } = new();
    public List<string> Channels { get; set; } = new();
}

/// <summary>
/// The calibrated decision of one document: the calibration model used, the top process with its
/// score and margins, and why an automatic match was refused.
/// </summary>
public sealed class SelectionListCalibrationResult
{
    public string ModelId { get; set; }
    public string ModelVersion { get; set; }
    public string FeatureHashKeyId { get; set; }
    public string TopProcessKey { get; set; }
    public double? TopScore { get; set; }
    public double? ScoreMargin { get; set; }
    public double UnfilteredScoreMargin { get; set; }
    public bool RuleAutoMatchAgreementRequired { get; set; }
    public string AutoMatchRejectionReason { get; set; }
}

/// <summary>The diagnostic probes run on one document, with their outcome.</summary>
public sealed class SelectionListDiagnosticProbeResult
{
    public string ProbeSetId { get; set; }
    public string Scope { get; set; }
    public string Status { get; set; }
    public List<SelectionListDiagnosticProbeObservation> Observations { get; set; } = new();
}

/// <summary>The outcome of one probe on one document (Matched, NotMatched, NoContent, TimedOut or BudgetExceeded).</summary>
public sealed class SelectionListDiagnosticProbeObservation
{
    public string ProbeId { get; set; }
    public string Status { get; set; }
}

/// <summary>The size of one text channel (filename, path, metadata, page1, ...) of a document.</summary>
public sealed class SelectionListDiagnosticChannel
{
    public string Name { get; set; }
    public int CharacterCount { get; set; }
    public int TokenCount { get; set; }
    public List<SelectionListFeatureBucket> FeatureBuckets { get; set; } = new();
}

/// <summary>One hashed feature bucket of a channel with its value.</summary>
public sealed class SelectionListFeatureBucket
{
    public int Bucket { get; set; }
    public double Value { get; set; }
}

/// <summary>
/// The hashed feature view of one document for diagnostics: its channels, the hashing key and
/// bucket count, and the text normalisation it used.
/// </summary>
public sealed class SelectionListDiagnosticFeatureSnapshot
{
    public string KeyId { get; set; }
    public int BucketCount { get; set; }
    public string TextNormalizationSource { get; set; }
    public string TextNormalizationSha256 { get; set; }
    public List<SelectionListDiagnosticChannel> Channels { get; set; } = new();
}
