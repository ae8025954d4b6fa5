/*
 * Holds the result fields of one selection-list match as a flat string map, seeded from initial
 * values and checked against catalogs of main processes and work processes given at construction.
 * Typed properties read and write that map, parsing numbers, integers and booleans in the
 * invariant culture. The setters for process keys, decision status, ranking and work-process keys
 * route through methods that rewrite dependent titles, catalog fields, scores and per-rank work
 * assessments together. Reordering the top-three main-process proposals saves each proposal's work
 * assessment in a cache keyed by main process and restores it at the proposal's new rank.
 * ValidateAndSnapshot checks the cross-field rules, stores the reconciled full ranking and returns
 * a copy of the map.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Every field is a string or null in the map; an absent key and a key holding null both read as
/// null.
/// </summary>
public sealed class SCSelectionListResult
{
    /// <summary>
    /// Working field map behind every property; ordinal keys make field names case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> values;
    /// <summary>
    /// Main-process catalog keyed by Key; every proposal, accepted key and RawScores entry must be
    /// found here.
    /// </summary>
    private readonly Dictionary<string, SCSelectionListMainProcess> mains;
    private readonly Dictionary<string, SCSelectionListWorkProcess> works;
    /// <summary>
    /// Work-assessment rows per main-process key, filled by CaptureWorkFields and only overwritten,
    /// so a key that leaves the top three and later returns gets its earlier assessment back.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> knownWorks = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Unsuffixed names of the fields making up one proposal's work assessment; rank 2 and rank 3
    /// use the same names with suffix "2" or "3", and they are captured and restored as one unit.
    /// </summary>
    private static readonly string[] WorkFields = { "SuggestedWorkProcess", "SuggestedWorkProcessId", "SuggestedWorkProcessKey", "WorkProcessStatus", "WorkProcessReason", "WorkProcessAlternatives", "WorkProcessTopThree", "WorkProcessMethod", "WorkProcessScore", "WorkProcessMargin" };

    /// <summary>
    /// Copies the initial values so later edits do not reach the caller's dictionary; Original is a
    /// second copy that never changes.
    /// </summary>
    public SCSelectionListResult(IReadOnlyDictionary<string, string> initial,
        IEnumerable<SCSelectionListMainProcess> mainProcesses,
        IEnumerable<SCSelectionListWorkProcess> workProcesses)
    {
        values = new Dictionary<string, string>(initial, StringComparer.Ordinal);
        Original = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(values));
        // ToDictionary throws when two catalog entries share a key, so each catalog must have
        // unique keys.
        mains = mainProcesses.ToDictionary(p => p.Key, StringComparer.Ordinal);
        works = workProcesses.ToDictionary(p => p.Key, StringComparer.Ordinal);
    }
    /// <summary>
    /// ReconcileRanking compares against this to tell which originally suggested keys have since
    /// been dropped.
    /// </summary>
    public IReadOnlyDictionary<string, string> Original { get; }
    /// <summary>
    /// Becomes true only when SetDecisionStatus receives "AutoMatch"; it starts false even if the
    /// initial values already say AutoMatch, and any status change through the setter resets it.
    /// </summary>
    public bool ExplicitScriptAcceptance { get; private set; }
    private string Get(string name) => values.GetValueOrDefault(name);
    private void Put(string name, string value) => values[name] = value;
    /// <summary>
    /// Missing or unparsable text reads as null; with NumberStyles.Float a comma is rejected, so
    /// "0,5" reads as null while "0.5" reads as 0.5.
    /// </summary>
    private double? Number(string name) => double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Missing or unparsable text reads as 0, so an absent count and a zero count look the same.
    /// </summary>
    private int Integer(string name) => int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// bool.TryParse accepts "True" or "false" in any case; anything else reads as null.
    /// </summary>
    private bool? Boolean(string name) => bool.TryParse(Get(name), out var v) ? v : null;
    private void PutNumber(string name, double? value)
    {
        // NaN and infinities are rejected before storing; null stores null, and "R" writes text
        // that parses back to the same double.
        if (value is not null && !double.IsFinite(value.Value)) throw new ArgumentException(name + " must be finite.");
        Put(name, value?.ToString("R", CultureInfo.InvariantCulture));
    }
    private void PutInteger(string name, int value) => Put(name, value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Writes "True" or "False", which Boolean parses back.
    /// </summary>
    private void PutBoolean(string name, bool? value) => Put(name, value?.ToString());

    /// <summary>
    /// Returns a read-only copy sorted by key with ordinal comparison, so callers cannot change the
    /// catalog.
    /// </summary>
    public IReadOnlyList<SCSelectionListMainProcess> GetMainProcesses() =>
        Array.AsReadOnly(mains.Values.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray());
    /// <summary>
    /// Matches the main key exactly; an unknown or null key yields an empty list.
    /// </summary>
    public IReadOnlyList<SCSelectionListWorkProcess> GetWorkProcesses(string mainProcessKey) =>
        Array.AsReadOnly(works.Values.Where(p => p.MainProcessKey == mainProcessKey)
            .OrderBy(p => p.Key, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Makes processKey the rank-1 proposal and shifts the earlier proposals down, keeping at most
    /// three: with proposals [A,B,C], selecting B gives [B,A,C] and selecting D gives [D,A,B],
    /// while C's work row stays cached. Any acceptance is withdrawn and the status becomes Review,
    /// or Unmatched when processKey is blank.
    /// </summary>
    public void SetMainProcess(string processKey)
    {
        processKey = string.IsNullOrWhiteSpace(processKey) ? null : processKey;
        if (processKey is not null && !mains.ContainsKey(processKey))
            throw new ArgumentException("Unknown main process: " + processKey);
        // Re-selecting the current suggestion changes nothing, not even ProcessKey or AutoMatch;
        // SetAcceptedProcess relies on this to accept the current suggestion without losing its
        // scores or work rows.
        if (processKey == SuggestedProcessKey) return;
        // Captured before any key is overwritten, because work fields are read by rank suffix and
        // would otherwise be attached to the wrong process.
        var proposals = CaptureWorkFields();
        var oldKeys = new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 };
        // Scores are read here, before DecisionScore is cleared further down.
        var oldScores = new[] { DecisionScore, SuggestedScore2, SuggestedScore3 };
        // New key first, then the old order, with blanks and duplicates dropped and the list cut
        // to three.
        var newKeys = processKey is null ? Array.Empty<string>()
            : new[] { processKey }.Concat(oldKeys).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).Take(3).ToArray();
        for (var i = 0; i < 3; i++)
        {
            // Suffix "" for rank 1, "2" and "3" for ranks 2 and 3, the same mapping as Suffix.
            var s = i == 0 ? "" : (i + 1).ToString(CultureInfo.InvariantCulture);
            var key = newKeys.ElementAtOrDefault(i);
            Put("SuggestedProcessKey" + s, key);
            Put("SuggestedProcessTitle" + s, key is null ? null : mains[key].Name);
            // Ranks 2 and 3 keep the score from their old position: old [A,B,C] and new [B,A,C]
            // give A the old DecisionScore (index 0) as SuggestedScore2, and C keeps
            // SuggestedScore3.
            if (i > 0) PutNumber("SuggestedScore" + (i + 1), key is null ? null : oldScores.ElementAtOrDefault(Array.IndexOf(oldKeys, key)));
        }
        // Derived fields come from the catalog so that the Match checks in ValidateAndSnapshot
        // hold.
        Put("SuggestedSelectionList", processKey is null ? null : mains[processKey].SelectionList);
        Put("SuggestedMainProcess", processKey is null ? null : mains[processKey].Name);
        // ProcessKey is written with Put because its property setter calls SetAcceptedProcess,
        // which calls back into this method.
        Put("ProcessKey", null); ProcessCode = ProcessTitle = SelectionList = MainProcess = null;
        ScoreMargin = DecisionScore = null;
        // This assignment runs SetDecisionStatus, which again clears the accepted fields and
        // resets ExplicitScriptAcceptance.
        DecisionStatus = processKey is null ? "Unmatched" : "Review";
        DecisionReason = "SCRIPT_MAIN_PROCESS";
        // Each key's saved row moves to its new rank; a new key without a saved row gets
        // InsufficientEvidence, and an empty rank gets Disabled.
        RestoreWorkFields(proposals, newKeys);
    }

    /// <summary>
    /// Backs the ProcessKey setter: a non-blank key first becomes the rank-1 proposal (an unknown
    /// key throws), and then AutoMatch publishes it. A blank key withdraws acceptance but keeps the
    /// proposals, giving Review while a suggestion remains and Unmatched otherwise.
    /// </summary>
    private void SetAcceptedProcess(string key)
    {
        if (!string.IsNullOrWhiteSpace(key)) SetMainProcess(key);
        SetDecisionStatus(string.IsNullOrWhiteSpace(key) ? (SuggestedProcessKey is null ? "Unmatched" : "Review") : "AutoMatch");
    }
    /// <summary>
    /// Stores any status string; values outside AutoMatch, Review and Unmatched are rejected only
    /// by ValidateAndSnapshot. AutoMatch with no suggestion leaves ProcessKey empty, which
    /// validation rejects.
    /// </summary>
    private void SetDecisionStatus(string status)
    {
        ExplicitScriptAcceptance = status == "AutoMatch";
        Put("DecisionStatus", status);
        var key = status == "AutoMatch" ? SuggestedProcessKey : null;
        // Only AutoMatch looks up the rank-1 suggestion, and the indexer throws
        // KeyNotFoundException if that key is not in the catalog.
        var accepted = key is null ? null : mains[key];
        // ProcessKey is the published match. Auto-matching may confirm the current suggestion;
        // manual selection must pass an explicit accepted process to SetAcceptedProcess.
        Put("ProcessKey", accepted?.Key);
        ProcessCode = accepted?.Code;
        ProcessTitle = accepted?.Name;
        SelectionList = accepted?.SelectionList;
        MainProcess = accepted?.Name;
    }

    /// <summary>
    /// Resolves the rank-1 work process, which must belong to SuggestedProcessKey rather than
    /// ProcessKey, so the main process has to be selected first.
    /// </summary>
    public void SetWorkProcess(string workProcessKey)
    {
        if (string.IsNullOrWhiteSpace(workProcessKey)) { ClearWorkProcess(); return; }
        if (!works.TryGetValue(workProcessKey, out var row) || row.MainProcessKey != SuggestedProcessKey)
            throw new ArgumentException("Work process does not belong to the selected main process: " + workProcessKey);
        // Returns before writing anything when the same key is already resolved, which keeps the
        // existing alternatives, top three and method.
        if (workProcessKey == SuggestedWorkProcessKey && WorkProcessStatus == "Resolved") return;
        // Written with Put because the SuggestedWorkProcessKey setter routes back into this
        // method.
        Put("SuggestedWorkProcessKey", row.Key);
        SuggestedWorkProcessId = row.SourceRecordId;
        SuggestedWorkProcess = row.Name;
        WorkProcessStatus = "Resolved";
        WorkProcessReason = "SCRIPT_WORK_PROCESS";
        WorkProcessMethod = "Script";
        WorkProcessMargin = WorkProcessScore = null;
        // A one-element array of lower-case key, sourceRecordId and name, the shape
        // ValidateAndSnapshot reads back.
        WorkProcessAlternatives = JsonSerializer.Serialize(new[] { new { key = row.Key, sourceRecordId = row.SourceRecordId, name = row.Name } }, JsonOptions);
        // A script choice has no ranked candidates; an empty array passes validation.
        WorkProcessTopThree = "[]";
    }
    /// <summary>
    /// Leaves the status InsufficientEvidence with empty arrays, because validation requires key,
    /// name and ID to be empty for any unresolved status.
    /// </summary>
    private void ClearWorkProcess()
    {
        Put("SuggestedWorkProcessKey", null);
        SuggestedWorkProcessId = SuggestedWorkProcess = null;
        WorkProcessStatus = "InsufficientEvidence";
        WorkProcessReason = "SCRIPT_WORK_PROCESS_CLEARED";
        WorkProcessMethod = "Script";
        WorkProcessMargin = WorkProcessScore = null;
        WorkProcessTopThree = WorkProcessAlternatives = "[]";
    }

    /// <summary>
    /// Checks the rules in order and throws ArgumentException at the first one broken; malformed
    /// JSON in the three array fields throws from JsonDocument.Parse instead. Before copying, it
    /// stores the reconciled FullRanking, so the returned snapshot contains it.
    /// </summary>
    public IReadOnlyDictionary<string, string> ValidateAndSnapshot()
    {
        void Require(bool valid, string message)
        {
            if (!valid) throw new ArgumentException(message);
        }
        // Null and "" count as equal, so an empty title passes when there is no catalog row to
        // compare with.
        void Match(string actual, string expected, string field) =>
            Require((actual ?? "") == (expected ?? ""), field + " conflicts with the catalog selection.");

        Require(DecisionStatus is "AutoMatch" or "Review" or "Unmatched", "Invalid DecisionStatus.");
        var candidates = new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 };
        var titles = new[] { SuggestedProcessTitle, SuggestedProcessTitle2, SuggestedProcessTitle3 };
        // Compares the count of non-empty keys with and without duplicates: [A,A,null] gives 1
        // against 2 and fails.
        Require(candidates.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).Count() ==
            candidates.Count(k => !string.IsNullOrEmpty(k)), "Duplicate main-process proposals.");
        for (var i = 0; i < candidates.Length; i++)
        {
            Require(string.IsNullOrEmpty(candidates[i]) || mains.ContainsKey(candidates[i]), "Unknown main-process proposal.");
            // Proposals may not skip a rank: [A,null,C] fails because rank 3 needs rank 2.
            Require(i == 0 || string.IsNullOrEmpty(candidates[i]) || !string.IsNullOrEmpty(candidates[i - 1]),
                "Main-process proposals must be consecutive.");
            // Field labels count from 1, so the rank-1 message names SuggestedProcessTitle1.
            Match(titles[i], string.IsNullOrEmpty(candidates[i]) ? null : mains[candidates[i]].Name,
                "SuggestedProcessTitle" + (i + 1));
        }
        // Together with the next check, ProcessKey is set exactly when the status is AutoMatch.
        Require(DecisionStatus != "AutoMatch" || !string.IsNullOrEmpty(ProcessKey), "AutoMatch requires ProcessKey.");
        Require(DecisionStatus == "AutoMatch" || string.IsNullOrEmpty(ProcessKey), "Only AutoMatch may set ProcessKey.");
        // An accepted key must equal the rank-1 proposal.
        if (!string.IsNullOrEmpty(ProcessKey))
            Match(ProcessKey, SuggestedProcessKey, "ProcessKey");
        Require(DecisionStatus != "Review" || !string.IsNullOrEmpty(SuggestedProcessKey), "Review requires a main-process proposal.");
        // Component keys may be empty, the literal "__unknown__", or a catalog key.
        foreach (var key in new[] { BaseSuggestedProcessKey, ClassifierSuggestedProcessKey })
            Require(string.IsNullOrEmpty(key) || key == "__unknown__" || mains.ContainsKey(key), "Unknown component main-process key.");
        // The indexers here cannot miss, because the candidate checks above already found these
        // keys in the catalog.
        var suggested = string.IsNullOrEmpty(SuggestedProcessKey) ? null : mains[SuggestedProcessKey];
        var accepted = string.IsNullOrEmpty(ProcessKey) ? null : mains[ProcessKey];
        Match(SuggestedSelectionList, suggested?.SelectionList, "SuggestedSelectionList");
        Match(SuggestedMainProcess, suggested?.Name, "SuggestedMainProcess");
        Match(ProcessCode, accepted?.Code, "ProcessCode");
        Match(ProcessTitle, accepted?.Name, "ProcessTitle");
        Match(SelectionList, accepted?.SelectionList, "SelectionList");
        Match(MainProcess, accepted?.Name, "MainProcess");

        Require(WorkProcessStatus is "Resolved" or "Ambiguous" or "InsufficientEvidence" or "NotConfigured" or "Disabled",
            "Invalid WorkProcessStatus.");
        // A resolved work process must belong to the current rank-1 proposal and match its catalog
        // name and source record ID.
        if (WorkProcessStatus == "Resolved")
        {
            Require(DecisionStatus != "Unmatched", "Unmatched cannot resolve a work process.");
            Require(!string.IsNullOrEmpty(SuggestedWorkProcessKey) && works.TryGetValue(SuggestedWorkProcessKey, out var work) && work.MainProcessKey == SuggestedProcessKey,
                "Invalid work-process/main-process combination.");
            var resolved = works[SuggestedWorkProcessKey];
            Match(SuggestedWorkProcess, resolved.Name, "SuggestedWorkProcess");
            Match(SuggestedWorkProcessId, resolved.SourceRecordId, "SuggestedWorkProcessId");
        }
        else Require(string.IsNullOrEmpty(SuggestedWorkProcessKey) && string.IsNullOrEmpty(SuggestedWorkProcess) && string.IsNullOrEmpty(SuggestedWorkProcessId),
            "An unresolved work process cannot have a selected key, ID or name.");

        // Each of these fields, when non-empty, must be a JSON array of objects.
        foreach (var name in new[] { "RawScores", "WorkProcessAlternatives", "WorkProcessTopThree" })
        {
            if (string.IsNullOrEmpty(Get(name))) continue;
            using var json = JsonDocument.Parse(Get(name));
            Require(json.RootElement.ValueKind == JsonValueKind.Array, name + " must be a JSON array.");
            if (name == "WorkProcessTopThree")
                Require(json.RootElement.GetArrayLength() <= 3, "WorkProcessTopThree has more than three candidates.");
            foreach (var item in json.RootElement.EnumerateArray())
            {
                // Finds a property by case-insensitive name and returns only string values, so a
                // numeric sourceRecordId reads as null and fails Match unless the catalog ID is
                // empty.
                string Read(string value)
                {
                    foreach (var p in item.EnumerateObject())
                        if (p.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
                            return p.Value.ValueKind is JsonValueKind.String ? p.Value.GetString() : null;
                    return null;
                }
                Require(item.ValueKind == JsonValueKind.Object, name + " must contain objects.");
                if (name is "RawScores" or "WorkProcessTopThree")
                {
                    // Without a score property, FirstOrDefault yields a default JsonProperty whose
                    // value has kind Undefined, which fails the check.
                    var scoreElement = item.EnumerateObject().FirstOrDefault(p => p.Name.Equals("score", StringComparison.OrdinalIgnoreCase)).Value;
                    Require(scoreElement.ValueKind == JsonValueKind.Number &&
                        scoreElement.TryGetDouble(out var score) && double.IsFinite(score),
                        name + " requires finite numeric scores.");
                }
                if (name == "RawScores")
                {
                    var key = Read("processKey");
                    // RawScores entries may name any catalog main process, not only the top three.
                    Require(key is not null && mains.ContainsKey(key), "RawScores contains an unknown main process.");
                }
                else
                {
                    var key = Read("key");
                    // Alternatives and top-three entries must be work processes of the current
                    // rank-1 proposal, so a changed proposal whose arrays still list the old
                    // process's work rows fails here.
                    Require(key is not null && works.TryGetValue(key, out var expected) && expected.MainProcessKey == SuggestedProcessKey,
                        name + " contains an invalid work process.");
                    // The lookup cannot miss, because the check above already found this key.
                    var expectedWork = works[Read("key")];
                    Match(Read("name"), expectedWork.Name, name + ".name");
                    Match(Read("sourceRecordId"), expectedWork.SourceRecordId, name + ".sourceRecordId");
                }
            }
        }
        // Ranks 2 and 3 and the full ranking are checked last, and this call also stores the
        // reconciled ranking.
        ValidateProposalsAndRanking();
        return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(values));
    }

    /// <summary>
    /// Ordered list of every field name in the result; the second group adds the crossmatch fields,
    /// the rank-2 and rank-3 work-process fields and the ranking fields.
    /// </summary>
    public static IReadOnlyList<string> FieldNames { get; } = Array.AsReadOnly(new[] {
        "CatalogId","CatalogVersion","ModelId","ModelVersion","ProcessKey","ProcessCode","ProcessTitle",
        "SuggestedProcessKey","SuggestedProcessTitle","SuggestedProcessKey2","SuggestedProcessTitle2",
        "SuggestedProcessKey3","SuggestedProcessTitle3","DecisionScore","ScoreMargin","DecisionStatus",
        "DecisionReason","SuggestedScore2","SuggestedScore3","RawScores","PredictionMethod",
        "CandidateTypeFilterApplied","CandidateTypeValueCount","CandidateTypeCatalogMatchCount",
        "CandidateTypeModelMatchCount","BaseSuggestedProcessKey","ClassifierSuggestedProcessKey",
        "ClassifierConfidence","ClassifierAgreement","FusionPairId","SelectionList","MainProcess",
        "SuggestedSelectionList","SuggestedMainProcess","SuggestedWorkProcess","SuggestedWorkProcessId",
        "SuggestedWorkProcessKey","WorkProcessStatus","WorkProcessAlternatives","WorkProcessScore",
        "WorkProcessMargin","WorkProcessReason","WorkProcessTopThree","WorkProcessMethod"
    }.Concat(new[] { "CrossmatchStatus","CrossmatchReason","CrossmatchScore","CrossmatchMode","CrossmatchPrimaryTopThree",
        "CrossmatchSecondaryTopThree","CrossmatchAlternatives","SuggestedWorkProcess2","SuggestedWorkProcessId2",
        "SuggestedWorkProcessKey2","WorkProcessStatus2","WorkProcessReason2","SuggestedWorkProcess3",
        "SuggestedWorkProcessId3","SuggestedWorkProcessKey3","WorkProcessStatus3","WorkProcessReason3",
        "FullRanking","CrossmatchSecondaryRanking" }).ToArray());

    /// <summary>
    /// Crossmatch fields are stored as given, with no checks in this class.
    /// </summary>
    public string CrossmatchSecondaryRanking { get => Get("CrossmatchSecondaryRanking"); set => Put("CrossmatchSecondaryRanking", value); }

    public string CrossmatchStatus { get => Get("CrossmatchStatus"); set => Put("CrossmatchStatus", value); }
    public string CrossmatchReason { get => Get("CrossmatchReason"); set => Put("CrossmatchReason", value); }
    public double? CrossmatchScore { get => Number("CrossmatchScore"); set => PutNumber("CrossmatchScore", value); }
    public string CrossmatchMode { get => Get("CrossmatchMode"); set => Put("CrossmatchMode", value); }
    public string CrossmatchPrimaryTopThree { get => Get("CrossmatchPrimaryTopThree"); set => Put("CrossmatchPrimaryTopThree", value); }
    public string CrossmatchSecondaryTopThree { get => Get("CrossmatchSecondaryTopThree"); set => Put("CrossmatchSecondaryTopThree", value); }
    public string CrossmatchAlternatives { get => Get("CrossmatchAlternatives"); set => Put("CrossmatchAlternatives", value); }
    public string CatalogId { get => Get("CatalogId"); set => Put("CatalogId", value); }
    public string CatalogVersion { get => Get("CatalogVersion"); set => Put("CatalogVersion", value); }
    public string ModelId { get => Get("ModelId"); set => Put("ModelId", value); }
    public string ModelVersion { get => Get("ModelVersion"); set => Put("ModelVersion", value); }
    /// <summary>
    /// Setting ProcessKey selects and accepts a main process in one step through
    /// SetAcceptedProcess.
    /// </summary>
    public string ProcessKey { get => Get("ProcessKey"); set => SetAcceptedProcess(value); }
    public string ProcessCode { get => Get("ProcessCode"); set => Put("ProcessCode", value); }
    public string ProcessTitle { get => Get("ProcessTitle"); set => Put("ProcessTitle", value); }
    /// <summary>
    /// Setting the rank-1 key reorders all three proposals through SetMainProcess.
    /// </summary>
    public string SuggestedProcessKey { get => Get("SuggestedProcessKey"); set => SetMainProcess(value); }
    public string SuggestedProcessTitle { get => Get("SuggestedProcessTitle"); set => Put("SuggestedProcessTitle", value); }
    /// <summary>
    /// Index 1 means rank 2 (suffix "2"); the setter changes only this rank.
    /// </summary>
    public string SuggestedProcessKey2 { get => Get("SuggestedProcessKey2"); set => SetRankedProcess(1, value); }
    public string SuggestedProcessTitle2 { get => Get("SuggestedProcessTitle2"); set => Put("SuggestedProcessTitle2", value); }
    public string SuggestedProcessKey3 { get => Get("SuggestedProcessKey3"); set => SetRankedProcess(2, value); }
    public string SuggestedProcessTitle3 { get => Get("SuggestedProcessTitle3"); set => Put("SuggestedProcessTitle3", value); }
    /// <summary>
    /// Cleared by SetMainProcess whenever the rank-1 proposal changes.
    /// </summary>
    public double? DecisionScore { get => Number("DecisionScore"); set => PutNumber("DecisionScore", value); }
    public double? ScoreMargin { get => Number("ScoreMargin"); set => PutNumber("ScoreMargin", value); }
    public string DecisionStatus { get => Get("DecisionStatus"); set => SetDecisionStatus(value); }
    public string DecisionReason { get => Get("DecisionReason"); set => Put("DecisionReason", value); }
    public double? SuggestedScore2 { get => Number("SuggestedScore2"); set => PutNumber("SuggestedScore2", value); }
    public double? SuggestedScore3 { get => Number("SuggestedScore3"); set => PutNumber("SuggestedScore3", value); }
    /// <summary>
    /// Raw JSON text; ValidateAndSnapshot checks that it is an array of objects with finite scores
    /// and catalog process keys.
    /// </summary>
    public string RawScores { get => Get("RawScores"); set => Put("RawScores", value); }
    public string PredictionMethod { get => Get("PredictionMethod"); set => Put("PredictionMethod", value); }
    /// <summary>
    /// A missing or unparsable value reads as false.
    /// </summary>
    public bool CandidateTypeFilterApplied { get => Boolean("CandidateTypeFilterApplied") == true; set => PutBoolean("CandidateTypeFilterApplied", value); }
    public int CandidateTypeValueCount { get => Integer("CandidateTypeValueCount"); set => PutInteger("CandidateTypeValueCount", value); }
    public int CandidateTypeCatalogMatchCount { get => Integer("CandidateTypeCatalogMatchCount"); set => PutInteger("CandidateTypeCatalogMatchCount", value); }
    public int CandidateTypeModelMatchCount { get => Integer("CandidateTypeModelMatchCount"); set => PutInteger("CandidateTypeModelMatchCount", value); }
    public string BaseSuggestedProcessKey { get => Get("BaseSuggestedProcessKey"); set => Put("BaseSuggestedProcessKey", value); }
    public string ClassifierSuggestedProcessKey { get => Get("ClassifierSuggestedProcessKey"); set => Put("ClassifierSuggestedProcessKey", value); }
    public double? ClassifierConfidence { get => Number("ClassifierConfidence"); set => PutNumber("ClassifierConfidence", value); }
    public bool? ClassifierAgreement { get => Boolean("ClassifierAgreement"); set => PutBoolean("ClassifierAgreement", value); }
    public string FusionPairId { get => Get("FusionPairId"); set => Put("FusionPairId", value); }
    public string SelectionList { get => Get("SelectionList"); set => Put("SelectionList", value); }
    public string MainProcess { get => Get("MainProcess"); set => Put("MainProcess", value); }
    public string SuggestedSelectionList { get => Get("SuggestedSelectionList"); set => Put("SuggestedSelectionList", value); }
    public string SuggestedMainProcess { get => Get("SuggestedMainProcess"); set => Put("SuggestedMainProcess", value); }
    public string SuggestedWorkProcess { get => Get("SuggestedWorkProcess"); set => Put("SuggestedWorkProcess", value); }
    public string SuggestedWorkProcessId { get => Get("SuggestedWorkProcessId"); set => Put("SuggestedWorkProcessId", value); }
    /// <summary>
    /// Setting this key resolves or clears the rank-1 work process through SetWorkProcess.
    /// </summary>
    public string SuggestedWorkProcessKey { get => Get("SuggestedWorkProcessKey"); set => SetWorkProcess(value); }
    public string WorkProcessStatus { get => Get("WorkProcessStatus"); set => Put("WorkProcessStatus", value); }
    public string WorkProcessAlternatives { get => Get("WorkProcessAlternatives"); set => Put("WorkProcessAlternatives", value); }
    public double? WorkProcessScore { get => Number("WorkProcessScore"); set => PutNumber("WorkProcessScore", value); }
    public double? WorkProcessMargin { get => Number("WorkProcessMargin"); set => PutNumber("WorkProcessMargin", value); }
    public string WorkProcessReason { get => Get("WorkProcessReason"); set => Put("WorkProcessReason", value); }
    public string WorkProcessTopThree { get => Get("WorkProcessTopThree"); set => Put("WorkProcessTopThree", value); }
    public string WorkProcessMethod { get => Get("WorkProcessMethod"); set => Put("WorkProcessMethod", value); }
    public string SuggestedWorkProcess2 { get => Get("SuggestedWorkProcess2"); set => Put("SuggestedWorkProcess2", value); }
    public string SuggestedWorkProcessId2 { get => Get("SuggestedWorkProcessId2"); set => Put("SuggestedWorkProcessId2", value); }
    /// <summary>
    /// Ranks 2 and 3 change only their own work fields, through SetProposalWorkProcess.
    /// </summary>
    public string SuggestedWorkProcessKey2 { get => Get("SuggestedWorkProcessKey2"); set => SetProposalWorkProcess(2, value); }
    public string WorkProcessStatus2 { get => Get("WorkProcessStatus2"); set => Put("WorkProcessStatus2", value); }
    public string WorkProcessReason2 { get => Get("WorkProcessReason2"); set => Put("WorkProcessReason2", value); }
    public string SuggestedWorkProcess3 { get => Get("SuggestedWorkProcess3"); set => Put("SuggestedWorkProcess3", value); }
    public string SuggestedWorkProcessId3 { get => Get("SuggestedWorkProcessId3"); set => Put("SuggestedWorkProcessId3", value); }
    public string SuggestedWorkProcessKey3 { get => Get("SuggestedWorkProcessKey3"); set => SetProposalWorkProcess(3, value); }
    public string WorkProcessStatus3 { get => Get("WorkProcessStatus3"); set => Put("WorkProcessStatus3", value); }
    public string WorkProcessReason3 { get => Get("WorkProcessReason3"); set => Put("WorkProcessReason3", value); }
    /// <summary>
    /// Maps rank index 0, 1, 2 to suffix "", "2", "3".
    /// </summary>
    private static string Suffix(int i) => i == 0 ? "" : (i + 1).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps rank order and drops blanks: [A,null,C] gives [A,C].
    /// </summary>
    private string[] TopKeys() => new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
    /// <summary>
    /// Built fresh on each read, with one entry per non-empty rank pairing its main key with that
    /// rank's work key, status and reason.
    /// </summary>
    public IReadOnlyList<SCSelectionListProposal> Proposals => new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 }
        .Select((key,i) => (key,i)).Where(x => !string.IsNullOrEmpty(x.key))
        .Select(x => new SCSelectionListProposal(x.key, Get("SuggestedWorkProcessKey" + Suffix(x.i)),
            Get("WorkProcessStatus" + Suffix(x.i)), Get("WorkProcessReason" + Suffix(x.i)))).ToArray();
    /// <summary>
    /// The getter returns the reconciled list without storing it; the setter replaces the top three
    /// and the stored full list.
    /// </summary>
    public IReadOnlyList<string> FullRanking
    {
        get => ReconcileRanking();
        set
        {
            // Null counts as an empty list, which clears all three proposals.
            var keys = (value ?? Array.Empty<string>()).ToArray();
            if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length || keys.Any(k => !mains.ContainsKey(k)))
                throw new ArgumentException("FullRanking must contain unique catalog keys.");
            // Rank 1 is set first because SetMainProcess shifts old keys into ranks 2 and 3, and
            // the next two calls then overwrite them: old [A,B,C] set to [D,E] passes through
            // [D,A,B] and ends as [D,E].
            SetMainProcess(keys.FirstOrDefault());
            SetRankedProcess(1, keys.ElementAtOrDefault(1));
            SetRankedProcess(2, keys.ElementAtOrDefault(2));
            // The whole list is stored, including keys past rank three, for ReconcileRanking to
            // merge later.
            Put("FullRanking", JsonSerializer.Serialize(keys));
        }
    }
    /// <summary>
    /// Rank 1 gets the full rank-1 bookkeeping of SetWorkProcess; ranks 2 and 3 write only key, ID,
    /// name, status and reason under suffix "2" or "3".
    /// </summary>
    public void SetProposalWorkProcess(int rank, string workProcessKey)
    {
        if (rank is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(rank));
        if (rank == 1) { SetWorkProcess(workProcessKey); return; }
        var suffix = Suffix(rank - 1); var proposal = Get("SuggestedProcessKey" + suffix);
        SCSelectionListWorkProcess row = null;
        // The work process must belong to the main process proposed at this rank; a blank key
        // clears the rank.
        if (!string.IsNullOrEmpty(workProcessKey) && (!works.TryGetValue(workProcessKey, out row) || row.MainProcessKey != proposal))
            throw new ArgumentException("Work process does not belong to proposal " + rank);
        Put("SuggestedWorkProcessKey" + suffix, row?.Key);
        Put("SuggestedWorkProcessId" + suffix, row?.SourceRecordId);
        Put("SuggestedWorkProcess" + suffix, row?.Name);
        Put("WorkProcessStatus" + suffix, row == null ? "InsufficientEvidence" : "Resolved");
        Put("WorkProcessReason" + suffix, row == null ? "SCRIPT_WORK_PROCESS_CLEARED" : "SCRIPT_WORK_PROCESS");
    }

    /// <summary>
    /// Saves each current proposal's work fields from its rank into knownWorks, replacing any
    /// earlier row for that key. It returns a copy of the outer map, so the rows read later by
    /// RestoreWorkFields do not change while keys are being rewritten.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> CaptureWorkFields()
    {
        // Keep saved rows keyed by main process across nested selection events.
        foreach (var group in new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 }
            .Select((key, i) => (key, i)).Where(x => !string.IsNullOrEmpty(x.key)).GroupBy(x => x.key, StringComparer.Ordinal))
            knownWorks[group.Key] = WorkFields.ToDictionary(f => f, f => Get(f + Suffix(group.First().i)));
        return new(knownWorks, StringComparer.Ordinal);
    }
    /// <summary>
    /// Writes the saved row for keys[i] into rank i's suffixed fields; ranks beyond the end of keys
    /// get no row.
    /// </summary>
    private void RestoreWorkFields(Dictionary<string, Dictionary<string, string>> saved, string[] keys)
    {
        for (var i = 0; i < 3; i++)
        {
            var key = keys.ElementAtOrDefault(i); var suffix = Suffix(i);
            var row = key is null ? null : saved.GetValueOrDefault(key);
            foreach (var field in WorkFields) Put(field + suffix, row?.GetValueOrDefault(field));
            // The saved status is used when present; otherwise a key without a saved row gets
            // InsufficientEvidence and an empty rank gets Disabled.
            Put("WorkProcessStatus" + suffix, row?.GetValueOrDefault("WorkProcessStatus") ?? (key is null ? "Disabled" : "InsufficientEvidence"));
            // Only rank 1 has top-three, alternatives and method fields with defaults.
            if (i == 0)
            {
                Put("WorkProcessTopThree", row?.GetValueOrDefault("WorkProcessTopThree") ?? "[]");
                var resolved = Get("SuggestedWorkProcessKey");
                // A saved row without alternatives, such as one set through SetProposalWorkProcess
                // at rank 2 or 3, gets them rebuilt from its resolved key in the same one-element
                // shape SetWorkProcess writes.
                Put("WorkProcessAlternatives", row?.GetValueOrDefault("WorkProcessAlternatives")
                    ?? (resolved is not null && works.TryGetValue(resolved, out var work)
                        ? JsonSerializer.Serialize(new[] { new { key = work.Key, sourceRecordId = work.SourceRecordId, name = work.Name } }, JsonOptions)
                        : "[]"));
                Put("WorkProcessMethod", row?.GetValueOrDefault("WorkProcessMethod") ?? "Script");
            }
        }
    }
    /// <summary>
    /// Index 1 sets rank 2 and index 2 sets rank 3, without reordering or deduplicating the other
    /// ranks; a duplicate or a gap passes here and is rejected by ValidateAndSnapshot. The rank's
    /// score is cleared.
    /// </summary>
    private void SetRankedProcess(int index, string key)
    {
        key = string.IsNullOrWhiteSpace(key) ? null : key;
        if (key is not null && !mains.ContainsKey(key)) throw new ArgumentException("Unknown main process: " + key);
        var proposals = CaptureWorkFields();
        var s = Suffix(index);
        Put("SuggestedProcessKey" + s, key);
        Put("SuggestedProcessTitle" + s, key is null ? null : mains[key].Name);
        PutNumber("SuggestedScore" + (index + 1), null);
        // Vacating a top-three row must not erase its independent child assessment.
        RestoreWorkFields(proposals, new[] { SuggestedProcessKey, SuggestedProcessKey2, SuggestedProcessKey3 });
    }
    /// <summary>
    /// Puts the current top three first, then the stored ranking without the originally suggested
    /// keys that are no longer in the top three. With original [A,B,C], stored [A,B,C,D,E] and rank
    /// 3 changed to E, C is removed and the result is [A,B,E,D].
    /// </summary>
    private string[] ReconcileRanking()
    {
        var top = TopKeys();
        // No proposals or an Unmatched status gives an empty ranking.
        if (top.Length == 0 || DecisionStatus == "Unmatched") return Array.Empty<string>();
        // Preserve explicit operator removals from the complete list while ensuring
        // the cascade's visible top three, in order, always remain present.
        var original = new[] { "SuggestedProcessKey", "SuggestedProcessKey2", "SuggestedProcessKey3" }
            .Select(k => Original.GetValueOrDefault(k)).Where(k => k is not null).ToArray();
        var removed = original.Except(top, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // A missing stored ranking reads as an empty list.
        var current = JsonSerializer.Deserialize<string[]>(Get("FullRanking") ?? "[]") ?? Array.Empty<string>();
        return top.Concat(current.Where(k => !removed.Contains(k))).Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Ranks 2 and 3 allow a null status, but a resolved rank must name a work process of that
    /// rank's proposal with exactly equal name and ID; here null and "" differ, unlike Match.
    /// </summary>
    private void ValidateProposalsAndRanking()
    {
        for (var i = 1; i < 3; i++)
        {
            var suffix = Suffix(i);
            var proposal = Get("SuggestedProcessKey" + suffix);
            var key = Get("SuggestedWorkProcessKey" + suffix);
            var status = Get("WorkProcessStatus" + suffix);
            if (status is not null and not ("Resolved" or "Ambiguous" or "InsufficientEvidence" or "NotConfigured" or "Disabled"))
                throw new ArgumentException("Invalid work process status for proposal " + (i + 1));
            if (status == "Resolved")
            {
                if (key is null || !works.TryGetValue(key, out var expected) || expected.MainProcessKey != proposal ||
                    Get("SuggestedWorkProcess" + suffix) != expected.Name || Get("SuggestedWorkProcessId" + suffix) != expected.SourceRecordId)
                    throw new ArgumentException("Invalid work process for proposal " + (i + 1));
            }
            else if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(Get("SuggestedWorkProcess" + suffix)) || !string.IsNullOrEmpty(Get("SuggestedWorkProcessId" + suffix)))
                throw new ArgumentException("Unresolved work process cannot have a selected key, ID or name.");
        }
        // Stores the reconciled ranking so the snapshot taken by the caller contains it.
        var ranking = ReconcileRanking();
        if (ranking.Any(k => !mains.ContainsKey(k))) throw new ArgumentException("FullRanking contains an unknown main process.");
        Put("FullRanking", JsonSerializer.Serialize(ranking));
    }
}
