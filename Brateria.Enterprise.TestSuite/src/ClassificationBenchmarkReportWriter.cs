/*
 * Each of the four paths goes into result.Artifacts before any file is written. The report is
 * serialized last, so its Artifacts entry lists all four files, report.json included. An existing
 * file at any of these paths is overwritten.
 */
using System.Text.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Writes the report of a classification benchmark run into its output folder: report.json (the
/// summary), predictions.jsonl (one BenchmarkPredictionRecord per line), ocr-audit.json (the OCR
/// sidecar of each document, which the analysis commands read beside the predictions) and
/// stream-manifest.json. Each file is recorded in result.Artifacts.
/// </summary>
public static class ClassificationBenchmarkReportWriter
{
    /// <summary>
    /// The indented options are used for the three single-document files. The compact LineOptions
    /// are needed for predictions.jsonl, because an indented record would span several lines and
    /// break the one-record-per-line format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly JsonSerializerOptions LineOptions = new(JsonSerializerDefaults.Web);

    public static void Write(TestSuiteDefinition definition, ClassificationBenchmarkContext context, ClassificationBenchmarkResult result)
    {
        // This creates the folder and any missing parent folders, and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(result.OutputFolder);
        var reportPath = Path.Combine(result.OutputFolder, "report.json");
        var predictionsPath = Path.Combine(result.OutputFolder, "predictions.jsonl");
        var ocrAuditPath = Path.Combine(result.OutputFolder, "ocr-audit.json");
        var streamManifestPath = Path.Combine(result.OutputFolder, "stream-manifest.json");
        // These keys are set before any write. If a later write throws, the result can still name
        // files that were never produced.
        result.Artifacts["report"] = reportPath;
        result.Artifacts["predictions"] = predictionsPath;
        result.Artifacts["ocr-audit"] = ocrAuditPath;
        result.Artifacts["stream-manifest"] = streamManifestPath;

        // Each prediction becomes one compact line. With no predictions the file is created empty.
        File.WriteAllLines(predictionsPath, result.Predictions.Select(prediction => JsonSerializer.Serialize(prediction, LineOptions)));
        // The anonymous projection keeps only each document's metadata; its Text and Layout are
        // not written. CanonicalLabel is written as Label and CachePath as OcrSidecarPath.
        File.WriteAllText(ocrAuditPath, JsonSerializer.Serialize(new
        {
            result.OcrAudit.CacheHits,
            result.OcrAudit.Generated,
            result.OcrAudit.EmptyDocuments,
            result.OcrAudit.Pages,
            result.OcrAudit.ExtractionMilliseconds,
            Documents = result.OcrAudit.Documents.Select(document => new
            {
                document.Source.RelativePath,
                Label = document.Source.CanonicalLabel,
                document.Source.FileHash,
                document.ContentId,
                OcrSidecarPath = document.CachePath,
                document.CacheHit,
                document.PageCount,
                document.ExtractionMilliseconds
            }).ToArray()
        }, Options));
        File.WriteAllText(streamManifestPath, JsonSerializer.Serialize(result.StreamManifest, Options));
        // Written last so that Artifacts is complete. Only the listed context and result members
        // appear; the predictions and the OCR documents stay in their own files.
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new
        {
            definition.Mode,
            WorkflowId = context.Workflow.Id,
            WorkflowName = context.Workflow.Name,
            ContentMatchLocatorId = context.ContentMatchLocator.Id,
            context.CatalogPath,
            context.CatalogLabels,
            result.DatasetAudit,
            result.Accuracy,
            result.FinalProbeAccuracy,
            result.CorrectionsBelowThreshold,
            result.CorrectionsAboveThreshold,
            result.CorrectBelowThresholdApprovals,
            result.ReviewActions,
            result.GatesPassed,
            result.GateFailures,
            result.TypeMetrics,
            result.Cycles,
            result.ActivityTimings,
            result.FusionPolicyOptimization,
            result.FusionPolicyCrossValidation,
            result.LabelQualityAudit,
            result.Artifacts
        }, Options));
    }
}
