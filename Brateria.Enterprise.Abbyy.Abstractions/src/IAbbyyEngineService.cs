using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Activities.Redaction;
using Brateria.Enterprise.Activities.Redaction.Settings;

namespace Brateria.Enterprise.Abbyy.Abstractions;

/// <summary>
/// Defines a unified interface for Abbyy automation operations.
/// Activities should use this interface for all ABBYY automation needs.
/// </summary>
public interface IAbbyyEngineService
{
    /// <summary>
    /// Performs the recognition process on the specified document.
    /// </summary>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="settings">The recognition settings controlling the engine behavior.</param>
    /// <param name="pop">The field populator used during recognition.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    /// <param name="separatePages">A callback function separating the document into individual pages.</param>
    /// <param name="mergePages">A callback function merging the document pages into a single file.</param>
    /// <returns>Returns the result reported by the recognition processor.</returns>
    bool Recognize(
        IDocumentProcess docProcess,
        RecognitionSettings settings,
        IFieldPopulator pop,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct,
        Action<WorkflowDocument> separatePages,
        Action<WorkflowDocument> mergePages);

    /// <summary>
    /// Executes zone recognition for the supplied zone locator fields on the specified documents.
    /// </summary>
    /// <param name="docs">The workflow documents to be recognized.</param>
    /// <param name="fields">The zone locator fields that will be recognized.</param>
    /// <param name="regFields">The zone locator registration fields.</param>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="cleanupSettings">The advanced cleanup settings applied during zone recognition.</param>
    /// <param name="locRegion">The locator region used for zone recognition.</param>
    /// <param name="valExportQuality">The validation export qualities.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    void RecognizeZones(
        List<WorkflowDocument> docs,
        List<IZoneLocatorItem> fields,
        List<IZoneLocatorRegField> regFields,
        IDocumentProcess docProcess,
        CleanupAdvancedSettings cleanupSettings,
        Region locRegion,
        ValidationExportQualities valExportQuality,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);

    /// <summary>
    /// Performs the redaction process on the specified document.
    /// </summary>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="settings">The redaction settings controlling the engine behavior.</param>
    /// <param name="pop">The field populator used during redaction.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    /// <returns>Returns the result reported by the redactor.</returns>
    bool Redact(
        IDocumentProcess docProcess,
        RedactionSettings settings,
        IFieldPopulator pop,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);

    /// <summary>
    /// Executes blank page detection on the specified document file and returns blank page indices.
    /// </summary>
    /// <param name="srcFile">The source file that will be recognized.</param>
    /// <param name="settings">The settings containing blank page removal details.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    /// <returns>Returns a list of <see cref="IAlternative"/> containing processing results.</returns>
    List<IAlternative> DetectBlankPages(
        string srcFile, 
        BlankPageRemoval settings,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);

    /// <summary>
    /// Executes OCR recognition on the specified full-path file on the Abbyy OCR Engine.
    /// </summary>
    /// <param name="srcFile">The full path to the source file that will be recognized.</param>
    /// <param name="settings">The recognition settings containing all text and page recognition configuration.</param>
    /// <param name="includedPages">A list of file page indices that will be processed by the OCR engine.</param>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="wfd">The workflow document being recognized.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    /// <returns>Returns a list of <see cref="OcrResult"/> containing processing results.</returns>
    List<OcrResult> PerformRecognition(
        string srcFile,
        BaseRecognitionSettings settings,
        List<int>? includedPages,
        IDocumentProcess docProcess,
        WorkflowDocument wfd,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);
    
    /// <summary>
    /// Executes PDF export on the specified document file using the Abbyy OCR Engine.
    /// </summary>
    /// <param name="srcFile">The source file that will be exported to PDF.</param>
    /// <param name="pdfExportSettings">The settings containing PDF export configuration.</param>
    /// <param name="ocrSettings">The OCR settings used for the export.</param>
    /// <param name="wfd">The workflow document being exported.</param>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    void ExportPdf(
        string srcFile,
        AbbyyPdfExportSettings pdfExportSettings,
        OcrSettings? ocrSettings,
        WorkflowDocument wfd,
        IDocumentProcess docProcess,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);

    /// <summary>
    /// Normalizes and anonymizes the specified documents.
    /// </summary>
    /// <param name="docs">The list of workflow documents to process.</param>
    /// <param name="settings">The recognition settings containing anonymization and normalization configuration.</param>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="separatePages">The delegate callback to separate document pages.</param>
    /// <param name="mergePages">The delegate callback to merge separated pages.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    void NormalizeAnonymize(
        List<WorkflowDocument> docs,
        RecognitionSettings settings,
        IDocumentProcess docProcess,
        Action<WorkflowDocument> separatePages,
        Action<WorkflowDocument> mergePages,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);
    
    /// <summary>
    /// Processes a single document with OCR (Normalize/Anonymize).
    /// </summary>
    /// <param name="wfd">The document to process.</param>
    /// <param name="settings">The recognition settings controlling the engine behavior.</param>
    /// <param name="docProcess">The document process containing the document data, validation session and processing state.</param>
    /// <param name="progress">An interface for reporting progress messages to the UI.</param>
    /// <param name="processId">The identifier of the current busy operation used for invoking the OCR engine.</param>
    /// <param name="ct">The cancellation token used to cancel the process.</param>
    List<OcrResult> ProcessDocument(
        WorkflowDocument wfd,
        BaseRecognitionSettings settings,
        IDocumentProcess docProcess,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct);
}
