/*
 * Exposes the ABBYY operations through one service object that the static factory creates. Each
 * service method builds a new engine object from the caller's progress reporter, process id and
 * cancellation token, hands it the remaining arguments and returns whatever that engine returns.
 * The service has no fields, so calls share no state and can be made in any order. Recognize and
 * NormalizeAnonymize both go through the pooled processor, which also receives the page split and
 * merge callbacks. The single-file and whole-document recognition methods both end in the same OCR
 * engine call and differ only in which files and page filter they pass.
 */
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Activities.Redaction;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Runtime.Versioning;

namespace Brateria.Enterprise.Abbyy.Abstractions;

/// <summary>
/// Factory for creating IAbbyyEngineService instances.
/// </summary>
public static class AbbyyEngineServiceFactory
{
    /// <summary>
    /// Creates an IAbbyyEngineService instance.
    /// This abstraction layer implementation only supports local execution.
    /// </summary>
    public static IAbbyyEngineService Create()
    {
        // Every call returns a new instance, but since the class holds no state, one instance can
        // be kept and reused. The class is marked Windows-only, so platform compatibility analysis
        // will flag callers that are not guarded for Windows.
        return new LocalAbbyyEngineService();
    }
}

/// <summary>
/// Local implementation of IAbbyyEngineService that performs
/// ABBYY engine calls on the local machine.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LocalAbbyyEngineService : IAbbyyEngineService
{
    /// <inheritdoc />
    public bool Recognize(
        IDocumentProcess docProcess,
        RecognitionSettings settings,
        IFieldPopulator pop,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct,
        Action<WorkflowDocument> separatePages,
        Action<WorkflowDocument> mergePages)
    {
        // The split and merge delegates are only forwarded here, so the processor decides whether
        // and when they run.
        var processor = new EnginePoolProcessor(progress, processId, ct, separatePages, mergePages);
        return processor.Execute(docProcess, settings, pop);
    }

    /// <inheritdoc />
    public void RecognizeZones(
        List<WorkflowDocument> docs,
        List<IZoneLocatorItem> fields,
        List<IZoneLocatorRegField> regFields,
        IDocumentProcess docProcess,
        CleanupAdvancedSettings cleanupSettings,
        Region locRegion,
        ValidationExportQualities valExportQuality,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        var engine = new ZoneEngineAbbyy(progress, processId, ct);
        engine.PerformZoneRecog(docs, fields, regFields, docProcess, cleanupSettings, locRegion, valExportQuality);
    }

    /// <inheritdoc />
    public bool Redact(
        IDocumentProcess docProcess,
        RedactionSettings settings,
        IFieldPopulator pop,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        var redactor = new Redactor(progress, processId, ct);
        return redactor.Execute(docProcess, settings, pop);
    }

    /// <inheritdoc />
    public List<IAlternative> DetectBlankPages(
        string srcFile,
        BlankPageRemoval settings,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        // The engine's list of blank-page results is returned as is.
        var ocrProcessor = new OcrEngineAbbyy(progress, processId, ct);
        return ocrProcessor.GetBlankPagesIndices(srcFile, settings);
    }

    /// <inheritdoc />
    public List<OcrResult> PerformRecognition(
        string srcFile,
        BaseRecognitionSettings settings,
        List<int>? includedPages,
        IDocumentProcess docProcess,
        WorkflowDocument wfd,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        // Wraps the one path in a list because the OCR engine accepts a list of files; for example
        // "scan.tif" becomes a one-element list.
        var files = new List<string> { srcFile };
        var ocrProcessor = new OcrEngineAbbyy(progress, processId, ct);
        // The region comes from settings.Region rather than from a separate argument, and
        // includedPages is forwarded unchanged, including when it is null.
        return ocrProcessor.PerformRecog(files, settings, settings.Region, includedPages, docProcess, wfd);
    }
    
    /// <inheritdoc />
    public void ExportPdf(
        string srcFile,
        AbbyyPdfExportSettings pdfExportSettings,
        OcrSettings? ocrSettings,
        WorkflowDocument wfd,
        IDocumentProcess docProcess,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        // ocrSettings is nullable and is passed on unchanged when null.
        var ocrProcessor = new OcrEngineAbbyy(progress, processId, ct);
        ocrProcessor.ExportPdfDocument(srcFile, pdfExportSettings, ocrSettings, wfd, docProcess);
    }

    /// <inheritdoc />
    public void NormalizeAnonymize(
        List<WorkflowDocument> docs,
        RecognitionSettings settings,
        IDocumentProcess docProcess,
        Action<WorkflowDocument> separatePages,
        Action<WorkflowDocument> mergePages,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        // Uses the same processor type as Recognize but calls its batch normalize and anonymize
        // entry point, which takes the whole document list.
        var processor = new EnginePoolProcessor(progress, processId, ct, separatePages, mergePages);
        processor.NormalizeAnonymizeDocuments(docs, settings, docProcess);
    }
    
    /// <inheritdoc />
    public List<OcrResult> ProcessDocument(
        WorkflowDocument wfd,
        BaseRecognitionSettings settings,
        IDocumentProcess docProcess,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct)
    {
        var ocrProcessor = new OcrEngineAbbyy(progress, processId, ct);
        // Produces one path per media entry, in media order; a document with three media items
        // yields three paths, and an empty Media collection yields an empty list.
        var files = wfd.Media.Select(m => m.FileName).ToList();
        // Passes null for the page filter, unlike PerformRecognition, which forwards the caller's
        // list.
        return ocrProcessor.PerformRecog(files, settings, settings.Region, null, docProcess, wfd);
    }
}
