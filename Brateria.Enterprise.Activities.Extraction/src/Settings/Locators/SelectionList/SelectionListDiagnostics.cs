/*
 * Turns a batch of selection-list locator results into diagnostic files on disk. Write stores one
 * CSV and/or JSON Lines dump per call under a unique base name. WriteTestRun makes a fresh run
 * folder holding the same dumps plus an evaluation against a golden set: probe statistics,
 * per-document failure stages, per-class and confusion tables, and a run manifest. Both CSV and
 * JSON Lines output come from the shared builders BuildCsv and BuildJsonLines, and every file goes
 * through WriteAtomic. The output mode decides which result dumps appear, and Disabled writes
 * nothing at all.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
/// <summary>
/// Holds no state apart from the shared serializer options, so both public methods can be called
/// concurrently as long as they target names that do not collide.
/// </summary>
public static class SelectionListDiagnostics
{
    /// <summary>
    /// Compact output keeps each serialized object on a single line, which JSON Lines needs and
    /// which keeps JSON embedded in CSV cells on the row's line; the pretty-printed run files build
    /// their own indented options instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Writes one dump per call; values is enumerated exactly once, and an empty sequence still
    /// produces files containing only the CSV header or an empty JSON Lines file.
    /// </summary>
    public static void Write(string directory, SelectionListDiagnosticOutputMode mode, Guid locatorId, SelectionListCatalogSnapshot catalog, IEnumerable<SelectionListLocatorResult> values)
    {
        // The Disabled check comes before CreateDirectory, so a disabled call leaves the file
        // system untouched; CreateDirectory does nothing if the folder already exists.
        if (mode == SelectionListDiagnosticOutputMode.Disabled) return; Directory.CreateDirectory(directory);
        // The name combines a UTC timestamp with milliseconds, the locator id as 32 hex digits,
        // and a new Guid, so two calls for the same locator in the same millisecond still get
        // distinct names, which WriteAtomic's non-overwriting move relies on.
        var baseName = $"selectionlist-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}-{locatorId:N}-{Guid.NewGuid():N}";
        // Materialising once means both builders see the same items even if the caller passed a
        // lazy or single-pass sequence.
        var results = values.ToList();
        // Csv and Both produce the .csv file; JsonLines and Both produce the .jsonl file, and both
        // share the base name so the pair can be matched up.
        if (mode is SelectionListDiagnosticOutputMode.Csv or SelectionListDiagnosticOutputMode.Both) WriteAtomic(Path.Combine(directory, baseName + ".csv"), BuildCsv(catalog, results));
        if (mode is SelectionListDiagnosticOutputMode.JsonLines or SelectionListDiagnosticOutputMode.Both) WriteAtomic(Path.Combine(directory, baseName + ".jsonl"), BuildJsonLines(catalog, locatorId, results));
    }
    /// <summary>
    /// Produces a semicolon-separated table with one header line and one row per result, in the
    /// same column order.
    /// </summary>
    private static string BuildCsv(SelectionListCatalogSnapshot catalog, IEnumerable<SelectionListLocatorResult> results)
    {
        var builder = new StringBuilder();
        // The header is split across three AppendLine calls, and the field order in the row below
        // must match it exactly; adding a column means changing both places at the same position.
        builder.AppendLine("CatalogId;CatalogVersion;CatalogSha256;CandidateTypeFilterApplied;CandidateTypeValueCount;CandidateTypeCatalogMatchCount;PreselectionId;PreselectionVersion;PreselectionSha256;PreselectionHardFilterApplied;PreselectedSelectionListIds;MatchedPreselectionRuleIds;CalibrationModelId;CalibrationModelVersion;CalibrationTopProcessKey;CalibrationTopScore;CalibrationScoreMargin;ConfigurationSha256;FileName;OriginalPath;DecisionStatus;ProcessKey;SuggestedProcessKey;ValuationRuleId;ValuationStatus;Confidence;ScoreMargin;ElapsedMilliseconds;TopCandidateProcessKeys;FeatureHashKeyId;FeatureBucketCount;FilenameCharacters;FilenameTokens;PathCharacters;PathTokens;MetadataCharacters;MetadataTokens;Page1Characters;Page1Tokens;Page2Characters;Page2Tokens;Page3Characters;Page3Tokens;RemainingCharacters;RemainingTokens");
        // AppendLine added Environment.NewLine, so cutting that many characters joins the next
        // segment, which starts with ';', onto the same header line.
        builder.Length -= Environment.NewLine.Length;
        builder.AppendLine(";SubprocessKeys;SubprocessNames;SubprocessStatus;ValuationRuleIds;ValuationRaw;ValuationAction;RetentionPeriod;RetentionTrigger;DecisionReasons;EvaluationTopThreeProcessKeys;CandidateScriptMilliseconds;TextExtractionMilliseconds;FeatureExtractionMilliseconds;MatchingMilliseconds;CacheHit;CalibrationUnfilteredScoreMargin;CalibrationAutoMatchRejectionReason;DiagnosticProbesJson;CalibrationRuleAutoMatchAgreementRequired;ProcessDiagnosticsJson;SuggestedProcessKey2;SuggestedProcessTitle2;SuggestedConfidence2;SuggestedProcessKey3;SuggestedProcessTitle3;SuggestedConfidence3;TopThreeValuationRaw;TopThreeValuationAction;TopThreeRetentionPeriod;TopThreeRetentionTrigger;TopThreeValuationStatus;TopThreeValuationRuleIds;TopThreeCandidateValuationsJson");
        // Same trim again, so all three segments form a single header line and only the last one
        // ends with a newline.
        builder.Length -= Environment.NewLine.Length;
        builder.AppendLine(";FeatureTextNormalizationSource;FeatureTextNormalizationSha256;SuggestedValuationRaw;SuggestedValuationAction;SuggestedRetentionPeriod;SuggestedRetentionTrigger;SuggestedValuationStatus;SuggestedValuationRuleIds");
        // Text goes through Quote and numbers use the invariant culture, so a value such as 0.25
        // is always written as "0.25". The "0.####" pattern drops trailing zeros, so 3 becomes
        // "3". A missing Preselection yields False and empty quoted lists, and a missing
        // Calibration yields 0 for TopScore and ScoreMargin but an empty field for
        // UnfilteredScoreMargin. Id lists are sorted ordinally and joined with '|', and the probe
        // and process diagnostics are embedded as quoted compact JSON.
        foreach (var item in results) { var diagnostic=item.DiagnosticFeatures; builder.AppendLine(string.Join(";", Quote(catalog.Catalog.CatalogId), Quote(catalog.Catalog.CatalogVersion), Quote(catalog.Sha256), item.CandidateTypeFilterApplied.ToString(CultureInfo.InvariantCulture), item.CandidateTypeValueCount.ToString(CultureInfo.InvariantCulture), item.CandidateTypeCatalogMatchCount.ToString(CultureInfo.InvariantCulture), Quote(item.PreselectionId), Quote(item.PreselectionVersion), Quote(item.PreselectionSha256), (item.Preselection?.HardFilterApplied??false).ToString(CultureInfo.InvariantCulture), Quote(string.Join("|", item.Preselection?.AllowedSelectionListIds.OrderBy(value=>value, StringComparer.Ordinal)??Enumerable.Empty<string>())), Quote(string.Join("|", item.Preselection?.MatchedRules.Select(value=>value.RuleId).OrderBy(value=>value, StringComparer.Ordinal)??Enumerable.Empty<string>())), Quote(item.Calibration?.ModelId), Quote(item.Calibration?.ModelVersion), Quote(item.Calibration?.TopProcessKey), (item.Calibration?.TopScore??0).ToString("0.########", CultureInfo.InvariantCulture), (item.Calibration?.ScoreMargin??0).ToString("0.########", CultureInfo.InvariantCulture), Quote(item.ConfigurationHash), Quote(item.FileName), Quote(item.OriginalPath), Quote(item.DecisionStatus.ToString()), Quote(item.ProcessKey), Quote(item.SuggestedProcessKey), Quote(item.ValuationRuleId), Quote(item.ValuationStatus.ToString()), item.Confidence.ToString("0.####", CultureInfo.InvariantCulture), item.ScoreMargin.ToString("0.####", CultureInfo.InvariantCulture), item.ElapsedMilliseconds.ToString("0.###", CultureInfo.InvariantCulture), Quote(string.Join("|", item.TopCandidateProcessKeys)), Quote(diagnostic?.KeyId), (diagnostic?.BucketCount??0).ToString(CultureInfo.InvariantCulture), ChannelValue(diagnostic,"filename",channel=>channel.CharacterCount), ChannelValue(diagnostic,"filename",channel=>channel.TokenCount), ChannelValue(diagnostic,"path",channel=>channel.CharacterCount), ChannelValue(diagnostic,"path",channel=>channel.TokenCount), ChannelValue(diagnostic,"metadata",channel=>channel.CharacterCount), ChannelValue(diagnostic,"metadata",channel=>channel.TokenCount), ChannelValue(diagnostic,"page1",channel=>channel.CharacterCount), ChannelValue(diagnostic,"page1",channel=>channel.TokenCount), ChannelValue(diagnostic,"page2",channel=>channel.CharacterCount), ChannelValue(diagnostic,"page2",channel=>channel.TokenCount), ChannelValue(diagnostic,"page3",channel=>channel.CharacterCount), ChannelValue(diagnostic,"page3",channel=>channel.TokenCount), ChannelValue(diagnostic,"remaining",channel=>channel.CharacterCount), ChannelValue(diagnostic,"remaining",channel=>channel.TokenCount), Quote(item.SubprocessKeys), Quote(item.SubprocessNames), Quote(item.SubprocessStatus.ToString()), Quote(item.ValuationRuleIds), Quote(item.ValuationRaw), Quote(item.ValuationAction), Quote(item.RetentionPeriod), Quote(item.RetentionTrigger), Quote(string.Join("|", item.DecisionReasons)), Quote(string.Join("|", item.TopThreeProcessKeys)), item.Timings.CandidateScriptMilliseconds.ToString("0.###", CultureInfo.InvariantCulture), item.Timings.TextExtractionMilliseconds.ToString("0.###", CultureInfo.InvariantCulture), item.Timings.FeatureExtractionMilliseconds.ToString("0.###", CultureInfo.InvariantCulture), item.Timings.MatchingMilliseconds.ToString("0.###", CultureInfo.InvariantCulture), item.Timings.CacheHit.ToString(CultureInfo.InvariantCulture), item.Calibration?.UnfilteredScoreMargin.ToString("0.########", CultureInfo.InvariantCulture)??string.Empty, Quote(item.Calibration?.AutoMatchRejectionReason), Quote(JsonSerializer.Serialize(item.DiagnosticProbes,JsonOptions)), (item.Calibration?.RuleAutoMatchAgreementRequired??false).ToString(CultureInfo.InvariantCulture), Quote(JsonSerializer.Serialize(item.ProcessDiagnostics,JsonOptions)), Quote(item.SuggestedProcessKey2), Quote(item.SuggestedProcessTitle2), Quote(item.GetValue("SuggestedConfidence2")), Quote(item.SuggestedProcessKey3), Quote(item.SuggestedProcessTitle3), Quote(item.GetValue("SuggestedConfidence3")), Quote(item.TopThreeValuationRaw), Quote(item.TopThreeValuationAction), Quote(item.TopThreeRetentionPeriod), Quote(item.TopThreeRetentionTrigger), Quote(item.TopThreeValuationStatus.ToString()), Quote(item.TopThreeValuationRuleIds), Quote(JsonSerializer.Serialize(TopThreeCandidatePayload(item),JsonOptions)), Quote(diagnostic?.TextNormalizationSource), Quote(diagnostic?.TextNormalizationSha256), Quote(item.SuggestedValuationRaw), Quote(item.SuggestedValuationAction), Quote(item.SuggestedRetentionPeriod), Quote(item.SuggestedRetentionTrigger), Quote(item.SuggestedValuationStatus?.ToString()), Quote(item.SuggestedValuationRuleIds))); }
        return builder.ToString();
    }
    /// <summary>
    /// Emits one compact JSON object per result, each on its own line, with property names exactly
    /// as written in the anonymous types, since no naming policy is set.
    /// </summary>
    private static string BuildJsonLines(SelectionListCatalogSnapshot catalog, Guid locatorId, IEnumerable<SelectionListLocatorResult> results)
    {
        var builder = new StringBuilder();
        // timestampUtc is read per record while serializing, so records in one file can differ
        // slightly. Nested blocks become null when their source is absent. candidateTypeFilter
        // appears only when the filter was applied, and preselection only when PreselectionId is
        // not blank, even if a Preselection object exists. featureDiagnostics appears only when
        // BucketCount is above zero, and a null DiagnosticFeatures makes that comparison false.
        // Score lists are ordered by descending value, with ties broken ordinally by key.
        foreach (var result in results) builder.AppendLine(JsonSerializer.Serialize(new
        {
            timestampUtc = DateTime.UtcNow,
            locatorId,
            catalogId = catalog.Catalog.CatalogId,
            catalogVersion = catalog.Catalog.CatalogVersion,
            catalogSha256 = catalog.Sha256,
            candidateTypeFilter = result.CandidateTypeFilterApplied ? new { result.CandidateTypeValueCount, result.CandidateTypeCatalogMatchCount } : null,
            preselection = string.IsNullOrWhiteSpace(result.PreselectionId) ? null : new
            {
                id = result.PreselectionId,
                version = result.PreselectionVersion,
                sha256 = result.PreselectionSha256,
                hardFilterApplied = result.Preselection?.HardFilterApplied ?? false,
                allowedSelectionListIds = result.Preselection?.AllowedSelectionListIds.OrderBy(value => value, StringComparer.Ordinal),
                selectionListScores = result.Preselection?.SelectionListScores.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Select(item => new { selectionListId = item.Key, score = item.Value }),
                processScores = result.Preselection?.ProcessScores.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Select(item => new { processKey = item.Key, score = item.Value }),
                matchedRules = result.Preselection?.MatchedRules.Select(match => new { ruleId = match.RuleId, group = match.Group, allowHardFilter = match.AllowHardFilter, matchedSignalIds = match.MatchedSignalIds, channels = match.Channels })
            },
            calibration = result.Calibration is null ? null : new
            {
                modelId = result.Calibration.ModelId,
                modelVersion = result.Calibration.ModelVersion,
                keyId = result.Calibration.FeatureHashKeyId,
                topProcessKey = result.Calibration.TopProcessKey,
                topScore = result.Calibration.TopScore,
                scoreMargin = result.Calibration.ScoreMargin,
                unfilteredScoreMargin = result.Calibration.UnfilteredScoreMargin,
                autoMatchRejectionReason = result.Calibration.AutoMatchRejectionReason,
                ruleAutoMatchAgreementRequired = result.Calibration.RuleAutoMatchAgreementRequired
            },
            configurationSha256 = result.ConfigurationHash,
            fileName = result.FileName,
            originalPath = result.OriginalPath,
            decisionStatus = result.DecisionStatus.ToString(),
            processKey = result.ProcessKey,
            suggestedProcessKey = result.SuggestedProcessKey,
            suggestedValuationRaw = result.SuggestedValuationRaw,
            suggestedValuationAction = result.SuggestedValuationAction,
            suggestedRetentionPeriod = result.SuggestedRetentionPeriod,
            suggestedRetentionTrigger = result.SuggestedRetentionTrigger,
            suggestedValuationStatus = result.SuggestedValuationStatus?.ToString(),
            suggestedValuationRuleIds = result.SuggestedValuationRuleIds,
            suggestedProcessKey2 = result.SuggestedProcessKey2,
            suggestedProcessTitle2 = result.SuggestedProcessTitle2,
            suggestedConfidence2 = result.SuggestedConfidence2,
            suggestedProcessKey3 = result.SuggestedProcessKey3,
            suggestedProcessTitle3 = result.SuggestedProcessTitle3,
            suggestedConfidence3 = result.SuggestedConfidence3,
            topThreeValuationRaw = result.TopThreeValuationRaw,
            topThreeValuationAction = result.TopThreeValuationAction,
            topThreeRetentionPeriod = result.TopThreeRetentionPeriod,
            topThreeRetentionTrigger = result.TopThreeRetentionTrigger,
            topThreeValuationStatus = result.TopThreeValuationStatus.ToString(),
            topThreeValuationRuleIds = result.TopThreeValuationRuleIds,
            topThreeCandidateValuations = TopThreeCandidatePayload(result),
            valuationRuleId = result.ValuationRuleId,
            valuationRuleIds = result.ValuationRuleIds,
            valuationRaw = result.ValuationRaw,
            valuationAction = result.ValuationAction,
            retentionPeriod = result.RetentionPeriod,
            retentionTrigger = result.RetentionTrigger,
            subprocessKeys = result.SubprocessKeys,
            subprocessNames = result.SubprocessNames,
            subprocessStatus = result.SubprocessStatus.ToString(),
            subprocessEvidence = result.SubprocessEvidence.Select(evidence => new { signalId = evidence.SignalId, channel = evidence.Channel, group = evidence.Group }),
            valuationStatus = result.ValuationStatus.ToString(),
            confidence = result.Confidence,
            scoreMargin = result.ScoreMargin,
            elapsedMilliseconds = result.ElapsedMilliseconds,
            timings = result.Timings,
            decisionReasons = result.DecisionReasons,
            topCandidateProcessKeys = result.TopThreeProcessKeys,
            processDiagnostics = result.ProcessDiagnostics,
            diagnosticProbes = result.DiagnosticProbes,
            featureTextNormalization = result.DiagnosticFeatures is null ? null : new
            {
                source = result.DiagnosticFeatures.TextNormalizationSource,
                sha256 = result.DiagnosticFeatures.TextNormalizationSha256
            },
            featureChannels = result.DiagnosticFeatures?.Channels.Select(channel => new
            {
                name = channel.Name,
                characters = channel.CharacterCount,
                tokens = channel.TokenCount,
                features = channel.FeatureBuckets.Select(feature => new[] { feature.Bucket, feature.Value })
            }),
            featureDiagnostics = result.DiagnosticFeatures?.BucketCount > 0 ? new
            {
                algorithm = "HMAC-SHA256-feature-hashing-v1",
                keyId = result.DiagnosticFeatures.KeyId,
                bucketCount = result.DiagnosticFeatures.BucketCount,
                hashesPerToken = 1,
                hashesPerAdjacentBigram = 2
            } : null,
            candidates = result.Candidates.Select(candidate => new
            {
                processKey = candidate.Process.ProcessKey,
                score = candidate.Score,
                rawScore = candidate.RawScore,
                preselectionScore = candidate.PreselectionScore,
                calibrationScore = candidate.CalibrationScore,
                ruleScore = candidate.RuleScore,
                ruleRawScore = candidate.RuleRawScore,
                contentPositiveSignals = candidate.ContentPositiveSignals,
                distinctPositiveSignals = candidate.DistinctPositiveSignals,
                uniquePositiveSignals = candidate.UniquePositiveSignals,
                matchedGroups = candidate.MatchedGroups.OrderBy(group => group, StringComparer.Ordinal),
                evidence = candidate.Evidence.Select(evidence => new
                {
                    signalId = evidence.SignalId,
                    channel = evidence.Channel,
                    group = evidence.Group,
                    negative = evidence.Negative,
                    contribution = evidence.Contribution
                })
            })
        }, JsonOptions));
        // Every line, including the last, ends with Environment.NewLine.
        return builder.ToString();
    }

    /// <summary>
    /// A null TopThreeCandidateValuations becomes an empty sequence, and the projection is lazy, so
    /// it runs only when serialized in either output. Scores are multiplied by 100, so 0.873 is
    /// written as 87.3. When ValuationRule is null, the raw, action, period and trigger fields are
    /// null.
    /// </summary>
    private static object TopThreeCandidatePayload(SelectionListLocatorResult result) => (result.TopThreeCandidateValuations ?? []).Select(candidate => new
    {
        rank = candidate.Rank,
        processKey = candidate.ProcessKey,
        processTitle = candidate.ProcessTitle,
        score = candidate.Score * 100d,
        valuationStatus = candidate.ValuationStatus.ToString(),
        valuationRaw = candidate.ValuationRule?.Raw,
        valuationAction = candidate.ValuationRule?.Action,
        retentionPeriod = candidate.ValuationRule?.Period,
        retentionTrigger = candidate.ValuationRule?.Trigger,
        valuationRuleIds = candidate.ValuationRuleIds,
        subprocessStatus = candidate.SubprocessStatus.ToString()
    });

    /// <summary>
    /// Returns the created run folder, or null when disabled. Result dumps follow the mode, but the
    /// evaluation, per-class, confusion and run files are written for every other mode. golden is
    /// accessed with ?., so a null golden set leaves no labelled rows.
    /// </summary>
    public static string? WriteTestRun(string directory, SelectionListDiagnosticOutputMode mode, Guid locatorId, SelectionListCatalogSnapshot catalog, IReadOnlyList<SelectionListLocatorResult> results, SelectionListGoldenSet golden, int selectedCount, int filteredOutCount, string? typeFilterRegex, string goldenSetSha256, double executionMilliseconds)
    {
        if (mode == SelectionListDiagnosticOutputMode.Disabled) return null;
        // Run folders are named by UTC timestamp plus a new Guid, without the locator id, so each
        // call gets its own folder.
        var runDirectory = Path.Combine(directory, $"selectionlist-run-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(runDirectory);
        // Started after the folder exists, so reportingMilliseconds covers writing the dumps and
        // evaluation files but not the run.json write itself.
        var reportingStopwatch = Stopwatch.StartNew();
        if (mode is SelectionListDiagnosticOutputMode.Csv or SelectionListDiagnosticOutputMode.Both) WriteAtomic(Path.Combine(runDirectory, "results.csv"), BuildCsv(catalog, results));
        if (mode is SelectionListDiagnosticOutputMode.JsonLines or SelectionListDiagnosticOutputMode.Both) WriteAtomic(Path.Combine(runDirectory, "results.jsonl"), BuildJsonLines(catalog, locatorId, results));
        // Pairs each result with its golden entry by file name and drops results that have none;
        // entries marked Ignore stay in rows, and the later counts filter them out where needed.
        var rows = results.Select(actual => (actual, expected: golden?.Find(actual.FileName)))
            .Where(item => item.expected is not null)
            .Select(item => new SelectionListEvaluationRow { Actual = item.actual, Golden = item.expected! }).ToList();
        // summary.Count later feeds documentsWithExpectedLabel in run.json.
        var summary = SelectionListEvaluationSummary.Calculate(rows);
        // The probe report exists only when the catalog defines diagnostic probes.
        if (catalog.Catalog.DiagnosticProbes is not null)
        {
            // Any scope other than "allDocuments", compared case-insensitively and including a
            // null scope, sets scopedToUnambiguousGoldenRows to true. documentStatusCounts covers
            // every executed result and labels those without probes "NotConfigured". The probe
            // rows use only non-ignored golden rows, grouped by probe id and expected key.
            // Statuses are compared case-sensitively, and TimedOut and BudgetExceeded both count
            // as incomplete. For example, a group with one Matched correct row, one Matched wrong
            // row whose expected key is in the top three, and one TimedOut row gives rows 3,
            // matched 2, incomplete 1, decisionBlockedCorrect 1 and
            // decisionBlockedCorrectWhenShortlisted 1.
            WriteAtomic(Path.Combine(runDirectory, "probe-evaluation.json"), JsonSerializer.Serialize(new {
                safetyMode="ObservationOnly",
                catalogSha256=catalog.Sha256,
                probeSetId=catalog.Catalog.DiagnosticProbes.ProbeSetId,
                scope=catalog.Catalog.DiagnosticProbes.Scope,
                scopedToUnambiguousGoldenRows=!string.Equals(catalog.Catalog.DiagnosticProbes.Scope,"allDocuments",StringComparison.OrdinalIgnoreCase),
                coverageNote=string.Equals(catalog.Catalog.DiagnosticProbes.Scope,"allDocuments",StringComparison.OrdinalIgnoreCase)
                    ? "All executed documents are in scope, including those without candidates. Incomplete observations are not reliable absences. No reranking or accuracy gain is inferred."
                    : "Counts apply only to documents where the probe scope intersected the shortlist. No reranking or accuracy gain is inferred.",
                documentsExecuted=results.Count,
                documentsWithUnambiguousGold=rows.Count(row=>!row.Golden.Ignore),
                documentStatusCounts=results.GroupBy(row=>row.DiagnosticProbes?.Status??"NotConfigured",StringComparer.Ordinal).OrderBy(group=>group.Key,StringComparer.Ordinal).Select(group=>new{status=group.Key,count=group.Count()}),
                rows=rows.Where(row=>!row.Golden.Ignore).SelectMany(row=>(row.Actual.DiagnosticProbes?.Observations??[]).Select(observation=>new{row,observation})).GroupBy(item=>new{item.observation.ProbeId,item.row.Golden.ExpectedProcessKey}).OrderBy(group=>group.Key.ProbeId,StringComparer.Ordinal).ThenBy(group=>group.Key.ExpectedProcessKey,StringComparer.Ordinal).Select(group=>new{
                    probeId=group.Key.ProbeId, expectedProcessKey=group.Key.ExpectedProcessKey, rows=group.Count(),
                    matched=group.Count(item=>item.observation.Status=="Matched"), notMatched=group.Count(item=>item.observation.Status=="NotMatched"),
                    noContent=group.Count(item=>item.observation.Status=="NoContent"), incomplete=group.Count(item=>item.observation.Status is "TimedOut" or "BudgetExceeded"),
                    decisionBlockedCorrect=group.Count(item=>item.observation.Status=="Matched" && !item.row.ProcessCorrect),
                    decisionBlockedCorrectWhenShortlisted=group.Count(item=>item.observation.Status=="Matched" && !item.row.ProcessCorrect && item.row.Actual.TopThreeProcessKeys.Contains(item.row.Golden.ExpectedProcessKey,StringComparer.OrdinalIgnoreCase))
                })
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Unlike rows, this covers every executed result, so unlabelled documents also appear in
        // evaluation.json.
        var evaluationRows = results.Select(actual => {
            var expected=golden?.Find(actual.FileName);
            // Finds the process trace for the expected key, compared case-insensitively; without a
            // golden entry the comparison is against null.
            var expectedDiagnostic=actual.ProcessDiagnostics.FirstOrDefault(item=>string.Equals(item.ProcessKey,expected?.ExpectedProcessKey,StringComparison.OrdinalIgnoreCase));
            // Uses the same ProcessCorrect definition as the summary rows, so per-document and
            // summary correctness agree.
            var correct=expected is not null && new SelectionListEvaluationRow{Actual=actual,Golden=expected}.ProcessCorrect;
            // Checks run in order: no golden entry, then ignored label, then correct. If the
            // expected process was Ranked, a rank above 1 gives "LowerRanked", and otherwise it
            // ranked first yet was not chosen, giving "DecisionRejected". Any other trace stage is
            // reported as-is, and a missing trace gives "NoExpectedProcessTrace". For example, an
            // expected key ranked 2 gives LowerRanked.
            var stage=expected is null?"NoUnambiguousGoldenLabel":expected.Ignore?"IgnoredGoldenLabel":correct?"Correct":expectedDiagnostic?.Stage=="Ranked"?expectedDiagnostic.Rank>1?"LowerRanked":"DecisionRejected":expectedDiagnostic?.Stage??"NoExpectedProcessTrace";
            // ActualProcessKey is the accepted key, while PredictedProcessKey carries the
            // suggested key, so the two can differ when the decision was not accepted.
            return new{FileName=actual.FileName,ExpectedProcessKey=expected?.ExpectedProcessKey,ActualProcessKey=actual.ProcessKey,PredictedProcessKey=actual.SuggestedProcessKey,FailureStage=stage,ExpectedRank=expectedDiagnostic?.Rank,ExpectedScore=expectedDiagnostic?.Score,DecisionReasons=actual.DecisionReasons};
        }).ToList();
        // The manifest is a durable execution audit trail. Keep every evaluated file, rank, score and
        // rejection reason; useful labels for review/retraining are separated into evaluation.json.
        WriteAtomic(Path.Combine(runDirectory, "evaluation.json"), JsonSerializer.Serialize(new { summary, documents = evaluationRows }, new JsonSerializerOptions { WriteIndented = true }));
        // Lines here end with "\n" instead of Environment.NewLine. Doubles use the round-trip "R"
        // format with the invariant culture, and an empty PerClass yields the header followed by a
        // single newline.
        WriteAtomic(Path.Combine(runDirectory, "per-class.csv"), "ProcessKey;Support;TopOneCorrect;Precision;Recall;F1;AutoMatchPredictions;AutoMatchPrecision;AutoMatchCoverage\n" + string.Join("\n", summary.PerClass.Select(item => string.Join(";", Quote(item.ProcessKey), item.Support, item.TopOneCorrect, item.Precision.ToString("R", CultureInfo.InvariantCulture), item.Recall.ToString("R", CultureInfo.InvariantCulture), item.F1.ToString("R", CultureInfo.InvariantCulture), item.AutoMatchPredictions, item.AutoMatchPrecision.ToString("R", CultureInfo.InvariantCulture), item.AutoMatchCoverage.ToString("R", CultureInfo.InvariantCulture)))));
        // One line per expected/actual pair from the summary, with both keys quoted and the same
        // "\n" separator.
        WriteAtomic(Path.Combine(runDirectory, "confusion.csv"), "ExpectedProcessKey;ActualProcessKey;Count\n" + string.Join("\n", summary.ConfusionMatrix.Select(item => $"{Quote(item.ExpectedProcessKey)};{Quote(item.ActualProcessKey)};{item.Count}")));
        // Written last. preselectionConfigurations relies on anonymous-type value equality in
        // Distinct, giving one entry per distinct combination of the four values.
        // noUnambiguousGoldenLabel counts results with no golden entry at all.
        // reportingMilliseconds is read while this object is built, before serialization and
        // writing.
        WriteAtomic(Path.Combine(runDirectory, "run.json"), JsonSerializer.Serialize(new {
            timestampUtc = DateTime.UtcNow, status = "Completed",
            locatorId, engineVersion = typeof(SelectionListLocator).Assembly.GetName().Version?.ToString(),
            engineAssemblySha256 = EngineHash(), catalogId = catalog.Catalog.CatalogId,
            catalogVersion = catalog.Catalog.CatalogVersion, catalogSha256 = catalog.Sha256,
            preselectionConfigurations = results.Select(item => new { item.ConfigurationHash, item.PreselectionId, item.PreselectionVersion, item.PreselectionSha256 }).Distinct(),
            goldenSetSha256, candidateTypeRegexFilter = typeFilterRegex, selectedFileCount = selectedCount,
            preselectionFilteredOutCount = filteredOutCount, executedDocuments = results.Count,
            documentsWithExpectedLabel = summary.Count, documentsWithIgnoredGoldenLabel = rows.Count(item => item.Golden.Ignore),
            noUnambiguousGoldenLabel = results.Count - rows.Count,
            executionMilliseconds,
            reportingMilliseconds = reportingStopwatch.Elapsed.TotalMilliseconds,
            timingNote = "Execution includes Designer loading/storing recognition results. Per-document matching includes preselection and subprocess resolution; writing time excludes this manifest." }, new JsonSerializerOptions { WriteIndented = true }));
        // The caller receives the folder path to locate all files written above.
        return runDirectory;
    }
    /// <summary>
    /// Hashes the assembly that contains SelectionListLocator, giving lowercase hex SHA-256, or
    /// null when the assembly has no file location, such as when it is loaded from bytes or bundled
    /// into a single file.
    /// </summary>
    private static string? EngineHash()
    {
        var path=typeof(SelectionListLocator).Assembly.Location; if (string.IsNullOrWhiteSpace(path)) return null;
        // Reads the whole assembly file; an IO failure here propagates out of WriteTestRun, and
        // run.json is then not written.
        using var stream=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Every field is wrapped in double quotes and embedded quotes are doubled, so a"b becomes
    /// "a""b" and semicolons inside values do not split columns; null becomes an empty quoted
    /// field.
    /// </summary>
    private static string Quote(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Returns a per-channel count as invariant text, taking the first channel whose name matches
    /// case-insensitively; a missing snapshot or channel yields "0", so a document without page3
    /// writes 0 in both page3 columns.
    /// </summary>
    private static string ChannelValue(SelectionListDiagnosticFeatureSnapshot? snapshot,string name,Func<SelectionListDiagnosticChannel,int> selector)
    {
        var channel=snapshot?.Channels.FirstOrDefault(value=>string.Equals(value.Name,name,StringComparison.OrdinalIgnoreCase));
        return (channel is null?0:selector(channel)).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Writes UTF-8 without a byte-order mark to a .partial file, then renames it, so the final
    /// name appears only once its content is complete. File.Move without overwrite throws if the
    /// target exists, while an earlier leftover .partial is simply overwritten.
    /// </summary>
    private static void WriteAtomic(string path, string contents)
    { var partial = path + ".partial"; File.WriteAllText(partial, contents, new UTF8Encoding(false)); File.Move(partial, path); }
}
