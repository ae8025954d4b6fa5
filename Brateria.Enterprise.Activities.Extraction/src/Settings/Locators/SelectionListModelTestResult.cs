/*
 * Turns one locator run, paired with an optional golden row, into flat report values, and
 * condenses a batch of such pairs into a one-line accuracy summary. Most properties read straight
 * through to the locator result, its prediction, its work-process output, or named string values
 * fetched with GetValue, parsing a few of those into numbers or booleans. Summarize first builds
 * the coverage head and a caveat chain of optional sections for fusion, crossmatch, additional
 * signals, scripts and work processes. It then scores labelled rows for top-1, top-3, macro-F1 and
 * AutoMatch precision.
 */
using System.Globalization;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;
/// <summary>Locator output paired with an optional human label for reporting.</summary>
/// <param name="Actual">Locator result.</param>
/// <param name="Golden">Golden row, if present.</param>
public sealed record SelectionListModelTestResult(SelectionListModelLocatorResult Actual, SelectionListGoldenRow? Golden)
{
    /// <summary>
    /// Every label comparison in the record uses this ordinal, case-insensitive comparer, so gold
    /// "Invoice" matches prediction "invoice".
    /// </summary>
    private static readonly StringComparer Labels = StringComparer.OrdinalIgnoreCase;

    /// <summary>File path.</summary>
    public string FileName => Actual.FileName;

    /// <summary>Expected key.</summary>
    public string? Expected => Golden?.ExpectedProcessKey;

    /// <summary>Current process label.</summary>
    public string? Process => Actual.OutputPrediction.ProcessKey;

    /// <summary>Suggested process label.</summary>
    public string? Suggested => Actual.SuggestedProcessKey;

    /// <summary>Alternative process label.</summary>
    public string? Suggested2 => Actual.OutputPrediction.TopThree.ElementAtOrDefault(1);

    /// <summary>Alternative process label.</summary>
    public string? Suggested3 => Actual.OutputPrediction.TopThree.ElementAtOrDefault(2);

    /// <summary>Resolution status.</summary>
    public string Status => Actual.DecisionStatus;

    /// <summary>Decision reason.</summary>
    public string Reason => Actual.OutputPrediction.Reason;

    /// <summary>Top score.</summary>
    public double? Score => Actual.OutputPrediction.Score;

    /// <summary>Decision margin.</summary>
    public double? Margin => Actual.OutputPrediction.Margin;

    /// <summary>Model version.</summary>
    public string ModelVersion => Actual.OutputPrediction.VersionId;

    /// <summary>Resolved selection-list value.</summary>
    public string? SuggestedSelectionList => Actual.GetValue("SuggestedSelectionList");

    /// <summary>Resolved main-process label.</summary>
    public string? SuggestedMainProcess => Actual.GetValue("SuggestedMainProcess");

    /// <summary>Expected work-process label.</summary>
    public string? ExpectedWorkProcess => Golden?.ExpectedWorkProcess ?? Golden?.ExpectedWorkProcessKey;

    /// <summary>Name of the resolved work process.</summary>
    public string? SuggestedWorkProcess => Actual.ResolvedWorkProcess?.Name;

    /// <summary>Second-ranked work-process candidate.</summary>
    public string? SuggestedWorkProcess2 => Actual.GetValue("SuggestedWorkProcess2");

    /// <summary>Third-ranked work-process candidate.</summary>
    public string? SuggestedWorkProcess3 => Actual.GetValue("SuggestedWorkProcess3");

    /// <summary>Decision reason for the second work-process candidate.</summary>
    public string? WorkProcessReason2 => Actual.GetValue("WorkProcessReason2");

    /// <summary>Decision reason for the third work-process candidate.</summary>
    public string? WorkProcessReason3 => Actual.GetValue("WorkProcessReason3");

    /// <summary>Status for the second work-process candidate.</summary>
    public string? WorkProcessStatus2 => Actual.GetValue("WorkProcessStatus2");

    /// <summary>Status for the third work-process candidate.</summary>
    public string? WorkProcessStatus3 => Actual.GetValue("WorkProcessStatus3");

    /// <summary>Source record ID of the resolved work process.</summary>
    public string? SuggestedWorkProcessId => Actual.ResolvedWorkProcess?.SourceRecordId;

    /// <summary>Work-process resolution status.</summary>
    public string WorkProcessStatus => Actual.OutputWorkProcess.Status;

    /// <summary>Primary crossmatch top three.</summary>
    public string? CrossmatchPrimary => Actual.GetValue("CrossmatchPrimaryTopThree");

    /// <summary>Secondary crossmatch top three.</summary>
    public string? CrossmatchSecondary => Actual.GetValue("CrossmatchSecondaryTopThree");

    /// <summary>Crossmatch decision status.</summary>
    public string? CrossmatchStatus => Actual.GetValue("CrossmatchStatus");

    /// <summary>Crossmatch decision score as text.</summary>
    public string? CrossmatchScore => Actual.GetValue("CrossmatchScore");

    /// <summary>Crossmatch alternative labels.</summary>
    public string? CrossmatchAlternatives => Actual.GetValue("CrossmatchAlternatives");

    /// <summary>Work-process top score.</summary>
    public double? WorkProcessScore => Actual.OutputWorkProcess.Score;

    /// <summary>Work-process decision margin.</summary>
    public double? WorkProcessMargin => Actual.OutputWorkProcess.Margin;

    /// <summary>Work-process decision reason.</summary>
    public string? WorkProcessReason => Actual.OutputWorkProcess.Reason;

    /// <summary>Work-process ranked output.</summary>
    public string WorkProcessTopThree =>
        string.Join("; ", Actual.OutputWorkProcess.RankedCandidates.Select(c => $"{c.Name} ({c.Score})"));

    /// <summary>Work-process alternative candidate names.</summary>
    public string WorkProcessAlternatives =>
        string.Join("; ", Actual.OutputWorkProcess.Candidates.Select(c => c.Name));

    /// <summary>Whether a usable work-process label was supplied.</summary>
    public bool HasWorkProcessLabel => IsLabelled && !string.IsNullOrEmpty(Golden!.ExpectedWorkProcessKey);

    /// <summary>Whether the full hierarchical label is correct.</summary>
    public bool? WorkProcessCorrect =>
        HasWorkProcessLabel ? Correct == true && Labels.Equals(Golden!.ExpectedWorkProcessKey, Actual.ResolvedWorkProcess?.Key) : null;

    /// <summary>Selected ranking method.</summary>
    public string Method => Actual.OutputPrediction.Method;

    /// <summary>Base suggested process key.</summary>
    public string? BaseSuggested => Actual.GetValue("BaseSuggestedProcessKey");

    /// <summary>BERT classifier key.</summary>
    public string? ClassifierSuggested => Actual.GetValue("ClassifierSuggestedProcessKey");

    /// <summary>BERT confidence.</summary>
    public double? ClassifierConfidence => double.TryParse(Actual.GetValue("ClassifierConfidence"), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;

    /// <summary>Whether SVM and BERT agreed.</summary>
    public bool? ClassifierAgreement => bool.TryParse(Actual.GetValue("ClassifierAgreement"), out bool value) ? value : null;

    /// <summary>Whether the script stage accepted the final decision.</summary>
    public bool ScriptAcceptance => Actual.ScriptAudit?.ScriptAcceptance == true;

    /// <summary>
    /// When there is no fusion data or the SVM was unavailable, the base label falls back to the
    /// unmatched sentinel, so a row whose gold label is that sentinel counts as base-correct.
    /// </summary>
    private string? BaseLabel => Actual.Fusion?.Evidence.SvmAvailable == true
        ? Actual.Fusion.Original.TopThree.FirstOrDefault()
        : "__SELECTIONLIST_UNMATCHED__";
    /// <summary>
    /// The BERT label is used only when BERT was available and did not report unknown; otherwise
    /// the sentinel stands in, just as for the base label.
    /// </summary>
    private string? ClassifierLabel => Actual.Fusion?.Evidence.BertAvailable == true && !Actual.Fusion.Evidence.BertUnknown
        ? Actual.Fusion.BertTop?.DocumentType
        : "__SELECTIONLIST_UNMATCHED__";

    /// <summary>Additional-signals mode; disabled when absent.</summary>
    public string AdditionalSignalsMode => Actual.OutputPrediction.Diagnostics?.AdditionalSignals?.Mode ?? "disabled";

    /// <summary>Number of distinct corroborating signal hits.</summary>
    public int AdditionalSignalHits => Actual.OutputPrediction.Diagnostics?.AdditionalSignals?.Hits
        .Select(h => h.RuleRef).Distinct().Count() ?? 0;

    /// <summary>Whether the golden row can be scored.</summary>
    public bool IsLabelled => Golden is { Ignore: false };

    /// <summary>Whether suggestion equals gold when labelled.</summary>
    public bool? Correct => IsLabelled ? Labels.Equals(Expected, PredictedLabel) : null;

    /// <summary>Whether the top three contain the gold label.</summary>
    public bool? TopThreeCorrect => IsLabelled
        ? (Labels.Equals(Expected, "__SELECTIONLIST_UNMATCHED__")
            ? Status == "Unmatched"
            : Actual.OutputPrediction.TopThree.Contains(Expected!, Labels))
        : null;

    /// <summary>
    /// An Unmatched status maps to the sentinel so it can equal a gold sentinel label; any other
    /// status uses Suggested as the prediction for Correct and macro-F1.
    /// </summary>
    private string PredictedLabel => Status == "Unmatched" ? "__SELECTIONLIST_UNMATCHED__" : Suggested!;
    /// <summary>Summarizes AutoMatch precision and agreement with supplied labels.</summary>
    public static string Summarize(IReadOnlyCollection<SelectionListModelTestResult> results)
    {
        // Only rows with a golden row not marked Ignore feed the accuracy figures; coverage and
        // the script and signal counts use every result.
        List<SelectionListModelTestResult> rows = results.Where(row => row.IsLabelled).ToList();
        // AutoMatch coverage counts unlabelled rows too, e.g. 8 AutoMatch among 10 documents gives
        // 80.0%.
        int autoMatch = results.Count(row => row.Status == "AutoMatch");
        string head = $"{results.Count} documents; AutoMatch coverage={Ratio(autoMatch, results.Count):P1}. ";
        // The default caveat depends on whether any row used the "hybrid" method; later sections
        // may replace or extend it.
        string caveat = results.Any(row => row.Actual.OutputPrediction.Method == "hybrid")
            ? "Hybrid ranking scores are not probabilities."
            : "SVM scores are not probabilities.";
        // If any result carries fusion data, the caveat is replaced by a comparison against the
        // pre-fusion base. Improved counts rows where the base was wrong and the final prediction
        // is right; worsened counts the reverse.
        if (results.Any(row => row.Actual.Fusion is not null))
        {
            caveat = "Fusion rank scores are not probabilities. "
                + $"Base correct={rows.Count(r => Labels.Equals(r.Expected, r.BaseLabel))}/{rows.Count}; "
                + $"BERT correct={rows.Count(r => Labels.Equals(r.Expected, r.ClassifierLabel))}/{rows.Count}; "
                + $"improved={rows.Count(r => !Labels.Equals(r.Expected, r.BaseLabel) && r.Correct == true)}; "
                + $"worsened={rows.Count(r => Labels.Equals(r.Expected, r.BaseLabel) && r.Correct == false)}.";
        }

        // Rows count as using additional signals when their mode is anything other than
        // "disabled", which is also the value reported when diagnostics are absent.
        var additionalRows = results.Where(row => row.AdditionalSignalsMode != "disabled").ToArray();
        // Only labelled rows with crossmatch data enter the crossmatch counts, so SameGold and
        // Improved never see a null Crossmatch here.
        var crossmatchRows = rows.Where(r => r.Actual.Crossmatch is not null).ToArray();
        // Plain assignment: crossmatch figures discard any fusion or SVM caveat built above. The
        // first pair compares the primary top label with the crossmatch decision; the second
        // compares the decision with the final top-1 correctness.
        if (crossmatchRows.Length > 0)
            caveat = "Crossmatch rank scores are not probabilities. "
                + $"Crossmatch improved={crossmatchRows.Count(r => !SameGold(r) && Improved(r))}; "
                + $"worsened={crossmatchRows.Count(r => SameGold(r) && !Improved(r))}; "
                + $"primary after-classify improved={crossmatchRows.Count(r => !Improved(r) && r.Correct == true)}; "
                + $"worsened={crossmatchRows.Count(r => Improved(r) && r.Correct == false)}. ";

        // Only the first such row's mode is printed, and a document counts once if it has at least
        // one distinct rule hit.
        if (additionalRows.Length > 0)
            caveat += $" Additional signals ({additionalRows[0].AdditionalSignalsMode}): "
                + $"{additionalRows.Count(row => row.AdditionalSignalHits > 0)}/{additionalRows.Length} documents have rule hits.";

        int scripts = results.Count(r => r.Actual.ScriptAudit is not null);
        // Rows without a script audit give a null comparison, so they count neither as changed nor
        // as script AutoMatch.
        if (scripts > 0)
            caveat += $" After classify script: {scripts} documents, "
                + $"{results.Count(static r => r.Actual.ScriptAudit?.ChangedFields.Length > 0)} changed; "
                + $"{results.Count(r => r.Actual.ScriptAudit?.ScriptAcceptance == true)} script AutoMatch decisions (not model certification).";

        // Work-process scoring needs a labelled row with a non-empty expected work-process key and
        // a status other than "Disabled".
        var workRows = rows.Where(r => r.HasWorkProcessLabel && r.WorkProcessStatus != "Disabled").ToArray();
        if (workRows.Length > 0)
        {
            var correctMain = workRows.Where(r => r.Correct == true).ToArray();
            int resolved = correctMain.Count(r => r.WorkProcessStatus == "Resolved");
            // WorkProcessCorrect already requires the main process to be correct, so correctWork
            // is a subset of correctMain and can serve as the numerator for both ratios.
            int correctWork = workRows.Count(r => r.WorkProcessCorrect == true);
            caveat += $" Work processes: full combination correct={correctWork}/{workRows.Length}; "
                + $"within correct main processes: correct={correctWork}/{correctMain.Length}, resolved={resolved}/{correctMain.Length}. "
                + "Work processes are suggestions only.";
        }

        // With no labelled rows the metrics are skipped, but the head and every caveat section are
        // still returned.
        if (rows.Count == 0)
            return head + "No usable golden labels matched. " + caveat;

        List<SelectionListModelTestResult> autoGroup = rows.Where(row => row.Status == "AutoMatch").ToList();
        // Precision compares the prediction's ProcessKey rather than PredictedLabel, over labelled
        // AutoMatch rows only.
        int precisionNumerator = autoGroup.Count(row => Labels.Equals(row.Process, row.Expected));
        // The class set is the case-insensitive union of gold and predicted labels with empties
        // removed, so a class only ever predicted still lowers macro-F1.
        List<string> classLabels = rows.Select(row => row.Expected)
            .Concat(rows.Select(row => row.PredictedLabel))
            .Where(label => !string.IsNullOrEmpty(label))
            .Distinct(Labels)
            .ToList()!;
        // Macro-F1 is the unweighted mean of per-class F1 = 2·TP/(expected+predicted); e.g. 3
        // hits, 4 gold and 5 predicted give 6/9 ≈ 0.667.
        double macroF1 = classLabels.Average(label =>
        {
            int truePositives = rows.Count(row => Labels.Equals(row.Expected, label) && Labels.Equals(row.PredictedLabel, label));
            int expected = rows.Count(row => Labels.Equals(row.Expected, label));
            int predicted = rows.Count(row => Labels.Equals(row.PredictedLabel, label));
            return Ratio(2 * truePositives, expected + predicted);
        });
        // "n/a" is shown when no labelled row reached AutoMatch, instead of the 0.0 that Ratio
        // would give.
        string precision = autoGroup.Count == 0 ? "n/a" : Ratio(precisionNumerator, autoGroup.Count).ToString("P1");
        // Top-1 and top-3 ratios share the labelled-row denominator, and the caveat chain is
        // always appended last.
        return head
            + $"Labelled={rows.Count}; suggested correct (top-1)={rows.Count(row => row.Correct == true)}/{rows.Count} "
            + $"({Ratio(rows.Count(row => row.Correct == true), rows.Count):P1}); "
            + $"top-3={Ratio(rows.Count(row => row.TopThreeCorrect == true), rows.Count):P1}; "
            + $"macro-F1={macroF1:P1}; AutoMatch precision={precision} ({precisionNumerator}/{autoGroup.Count} labelled). "
            + caveat;
    }
    /// <summary>
    /// True when the gold label equals the primary crossmatch's first candidate; an empty list
    /// yields null.
    /// </summary>
    internal static bool SameGold(SelectionListModelTestResult r) =>
        Labels.Equals(r.Expected, r.Actual.Crossmatch!.Primary.TopThree.FirstOrDefault());
    /// <summary>
    /// True when the gold label equals the crossmatch decision's first main candidate.
    /// </summary>
    internal static bool Improved(SelectionListModelTestResult r) =>
        Labels.Equals(r.Expected, r.Actual.Crossmatch!.Decision.MainTopThree.FirstOrDefault());
    /// <summary>
    /// A zero denominator yields 0.0 rather than NaN, e.g. Ratio(3, 0) = 0 and Ratio(3, 4) = 0.75.
    /// </summary>
    private static double Ratio(int numerator, int denominator) => denominator == 0 ? 0.0 : numerator / (double)denominator;
}
