/*
 * Scores the trained model on a dataset snapshot's documents and merges a hierarchyComparison
 * section into an existing JSON report. SVM is always scored, and Hybrid only when the model has
 * one. Each document gets a predicted parent label and a work-process recognition within that
 * parent. These feed per-label precision, recall and F1, top-three accuracy, and work-process
 * resolution figures, all grouped by method name.
 */
namespace Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class HierarchyEvaluation
{
    public static void Append(string modelFolder, DatasetSnapshot snapshot, string reportPath, CancellationToken ct)
    {
        // Skips everything when no row carries a work-process key, so the report file is left
        // untouched.
        if (!snapshot.Rows.Any(r => !string.IsNullOrEmpty(r.WorkProcessKey))) return;
        using var model = new ModelSnapshot(modelFolder);
        var methods = model.Hybrid is null ? new[] { PredictionMethod.Svm } : new[] { PredictionMethod.Svm, PredictionMethod.Hybrid };
        var releases = new Dictionary<string, object>();
        foreach (var method in methods)
        {
            var rows = new List<Row>(); var actual = new List<WorkProcessComparison>();
            foreach (var row in snapshot.Rows)
            {
                ct.ThrowIfCancellationRequested();
                string text = File.ReadAllText(row.TextPath);
                var pages = row.PageLengths is null ? null : row.ReadPages(text);
                // Automatic acceptance is off, so every row gets a prediction and is scored rather
                // than being auto-accepted.
                var p = model.Predict(text, enableAutomaticAcceptance: false, row.ExtractionProfile ?? "", method, pages);
                // Both an "Unmatched" decision and an empty top three map to the same sentinel, so
                // either counts as correct when the expected label is that sentinel.
                string predicted = p.DecisionStatus == "Unmatched" ? "__SELECTIONLIST_UNMATCHED__" : (p.TopThree.FirstOrDefault() ?? "__SELECTIONLIST_UNMATCHED__");
                var recognition = pages is null ? new WorkProcessRecognition("PageBoundariesUnavailable", []) : model.WorkProcesses.Recognize(predicted, pages);
                rows.Add(new Row(row.Label, predicted, p.TopThree, row.WorkProcessKey, recognition));
                if (pages is not null && !string.IsNullOrWhiteSpace(row.WorkProcessKey)) actual.Add(WorkProcessEvaluation.Compare(model, predicted, row.Label, row.WorkProcessKey, pages));
            }
            var labeledWork = rows.Where(r => !string.IsNullOrEmpty(r.WorkLabel)).ToArray(); var actionable = labeledWork.Where(r => r.ParentCorrect).ToArray(); var labels = rows.Select(r => r.Expected).Concat(rows.Select(r => r.Predicted)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
                .Select(label => { int tp = rows.Count(r => r.Expected == label && r.Predicted == label), actualCount = rows.Count(r => r.Expected == label), predictedCount = rows.Count(r => r.Predicted == label); return new { label, actual = actualCount, correct = tp, precision = Ratio(tp, predictedCount), recall = Ratio(tp, actualCount), f1 = Ratio(2 * tp, actualCount + predictedCount) }; }).ToArray();
            // endToEndAccuracy divides by all labeled rows, so rows with a wrong parent count
            // against it. The "WhenParentCorrect" figures are null when no row has a correct
            // parent.
            releases[method.ToString().ToLowerInvariant()] = new { summary = WorkProcessEvaluation.Summary(actual), rows = rows.Count, parentAccuracy = Ratio(rows.Count(r => r.ParentCorrect), rows.Count), topThreeAccuracy = Ratio(rows.Count(r => r.Top.Contains(r.Expected) || (r.Expected == "__SELECTIONLIST_UNMATCHED__" && r.ParentCorrect)), rows.Count), macroF1 = labels.Length == 0 ? 0 : labels.Average(r => r.f1), labels, labeledWork = new { rows = labeledWork.Length, resolution = Ratio(labeledWork.Count(r => r.Work.Status == "Resolved"), labeledWork.Length), actionableRows = actionable.Length, resolutionWhenParentCorrect = actionable.Length == 0 ? (double?)null : Ratio(actionable.Count(r => r.Work.Status == "Resolved"), actionable.Length), topOneAccuracyWhenParentCorrect = actionable.Length == 0 ? (double?)null : Ratio(actionable.Count(r => r.WorkCorrect), actionable.Length), endToEndAccuracy = Ratio(actionable.Count(r => r.WorkCorrect), labeledWork.Length), unavailable = labeledWork.Count(r => r.Work.Status == "PageBoundariesUnavailable"), qualityGateReleased = false } };
        }
        // The report must already exist and hold a JSON object. Any earlier hierarchyComparison
        // entry is replaced.
        var doc = JsonNode.Parse(File.ReadAllText(reportPath))!.AsObject();
        doc["hierarchyComparison"] = JsonSerializer.SerializeToNode(new { datasetId = snapshot.DatasetId, methods = releases, scope = "Same documents and SVM weights for both methods. Unresolved work processes count as incorrect. No work-process statistical release." }, Brateria.Enterprise.SelectionListModel.ModelJson.Options);
        File.WriteAllText(reportPath, doc.ToJsonString(Brateria.Enterprise.SelectionListModel.ModelJson.Options));
    }
    /// <summary>
    /// A zero denominator yields 0 instead of NaN, so empty groups report 0.
    /// </summary>
    private static double Ratio(int n, int d) => d == 0 ? 0 : (double)n / d;
    private sealed record Row(string Expected, string Predicted, string[] Top, string WorkLabel, WorkProcessRecognition Work)
    {
        public bool ParentCorrect => Expected == Predicted;
        /// <summary>
        /// A resolved recognition is read as exactly one candidate, whose key must equal the
        /// labeled work process.
        /// </summary>
        public bool WorkCorrect => Work.Status == "Resolved" && Work.Candidates.Single().Key == WorkLabel;
    }
}
