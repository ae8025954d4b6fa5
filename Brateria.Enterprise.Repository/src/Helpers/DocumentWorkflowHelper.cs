using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>
/// Thin workflow helper for steps such as Lister, Enricher, Ranker and Mover.
/// Keep example usage outside this helper: service applications should call this API
/// for one batch and let the host service provide the subscription/run loop.
/// </summary>
public sealed class DocumentWorkflowHelper
{
    private readonly IDocumentWorkflowService _workflowService;
    private readonly IDocumentEnrichmentService _enrichmentService;

    public DocumentWorkflowHelper(
        IDocumentWorkflowService workflowService,
        IDocumentEnrichmentService enrichmentService)
    {
        _workflowService = workflowService;
        _enrichmentService = enrichmentService;
    }

    /// <summary>
    /// smallestFirst defaults to true here, while DocumentClaimService makes callers choose.
    /// </summary>
    public Task<IReadOnlyList<Document>> LoadBatchAsync(
        string stepName,
        DocumentState state,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        IReadOnlyCollection<string>? fileExtensions = null,
        CancellationToken cancellationToken = default)
        => _workflowService.LoadBatchAsync(
            stepName,
            state,
            batchSize,
            includeOptions,
            smallestFirst,
            fileExtensions,
            cancellationToken);

    /// <summary>
    /// The source state is fixed to Ready and the claimed state to Processing. Use the service
    /// directly for any other pair.
    /// </summary>
    public Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimReadyBatchAsync(
        string stepName,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        IReadOnlyCollection<string>? fileExtensions = null,
        string changedBy = null,
        string note = null,
        int? statsProcessId = null,
        CancellationToken cancellationToken = default)
        => _workflowService.ClaimBatchAsync(
            stepName,
            batchSize,
            includeOptions,
            smallestFirst,
            DocumentState.Ready,
            DocumentState.Processing,
            fileExtensions,
            changedBy,
            note,
            statsProcessId,
            cancellationToken);

    public Task<WorkflowBulkOperationResult> ImportDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        string stepName,
        DocumentState defaultState = DocumentState.Ready,
        CancellationToken cancellationToken = default)
        => _workflowService.ImportDocumentsAsync(rows, stepName, defaultState, cancellationToken);

    /// <summary>
    /// The transition is guarded by stepName and Processing. A null nextStepName leaves the
    /// document at the same step, now Completed. The returned count comes from the service and may
    /// be compared with documentIds.Count.
    /// </summary>
    public Task<int> CompleteStepAsync(
        IReadOnlyCollection<long> documentIds,
        string stepName,
        string nextStepName = null,
        string changedBy = null,
        string note = null,
        int? statsProcessId = null,
        CancellationToken cancellationToken = default)
        => _workflowService.TransitionDocumentsAsync(new WorkflowTransitionRequest
        {
            DocumentIds = documentIds,
            ExpectedProcessStepName = stepName,
            ExpectedState = DocumentState.Processing,
            ToProcessStepName = nextStepName ?? stepName,
            ToState = DocumentState.Completed,
            ChangedBy = changedBy,
            Note = note,
            StatsProcessId = statsProcessId
        }, cancellationToken);

    /// <summary>
    /// The document stays at its step. The message travels as the Note, and ClearErrorMessage is
    /// false so an existing error text is not cleared.
    /// </summary>
    public Task<int> MarkErrorAsync(
        IReadOnlyCollection<long> documentIds,
        string stepName,
        string errorMessage,
        string changedBy = null,
        int? statsProcessId = null,
        CancellationToken cancellationToken = default)
        => _workflowService.TransitionDocumentsAsync(new WorkflowTransitionRequest
        {
            DocumentIds = documentIds,
            ExpectedProcessStepName = stepName,
            ExpectedState = DocumentState.Processing,
            ToProcessStepName = stepName,
            ToState = DocumentState.Error,
            ChangedBy = changedBy,
            Note = errorMessage,
            StatsProcessId = statsProcessId,
            ClearErrorMessage = false
        }, cancellationToken);

    /// <summary>
    /// Writes run in a fixed order: properties, then common extractions, then extraction rows.
    /// Empty collections are skipped. Only commonExtractions may be null; a null properties or
    /// extractions collection throws on Count.
    /// </summary>
    public async Task StoreRecognitionAndExtractionsAsync(
        IReadOnlyCollection<DocumentPropertiesUpsertRow> properties,
        IReadOnlyCollection<DocumentExtractionWriteRow> extractions,
        IReadOnlyCollection<DocumentExtractionCommonUpsertRow>? commonExtractions = null,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
    {
        if (properties.Count > 0)
        {
            await _enrichmentService.UpsertDocumentPropertiesAsync(
                properties,
                preserveExistingValuesWhenSourceIsNull,
                cancellationToken);
        }

        if (commonExtractions is { Count: > 0 })
        {
            await _enrichmentService.UpsertDocumentExtractionCommonAsync(
                commonExtractions,
                preserveExistingValuesWhenSourceIsNull,
                cancellationToken);
        }

        if (extractions.Count > 0)
            await _enrichmentService.ReplaceDocumentExtractionsAsync(extractions, cancellationToken: cancellationToken);
    }
}
