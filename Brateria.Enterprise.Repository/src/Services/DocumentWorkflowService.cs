/*
 * Forwards document workflow operations to a workflow document repository, adding no logic of its
 * own beyond assembling request objects. Batch loading, loading by id, claiming, state transitions
 * and bulk import all go straight to the repository, and their results come back unchanged.
 * Overloads that take loose parameters pack them into a WorkflowBatchRequest or
 * WorkflowClaimRequest and call the request-based repository method. The only state is the
 * injected repository, and no method caches anything between calls.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Services;

public sealed class DocumentWorkflowService : IDocumentWorkflowService
{
    /// <summary>
    /// The single dependency, used by every method; results are never cached, so each call reaches
    /// the repository.
    /// </summary>
    private readonly IWorkflowDocumentRepository _workflowDocumentRepository;

    public DocumentWorkflowService(IWorkflowDocumentRepository workflowDocumentRepository)
    {
        _workflowDocumentRepository = workflowDocumentRepository;
    }

    public Task<long?> GetProcessStepIdAsync(string stepName, CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.GetProcessStepIdAsync(stepName, cancellationToken);
    }

    public Task<IReadOnlyList<Document>> LoadBatchAsync(
        WorkflowBatchRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.LoadBatchAsync(request, includeOptions, cancellationToken);
    }

    /// <summary>
    /// Builds a WorkflowBatchRequest from the arguments; any request property not set here keeps
    /// the request type's default. smallestFirst defaults to true, so callers who omit it get the
    /// same ordering flag as the request-based overload would need set explicitly.
    /// </summary>
    public Task<IReadOnlyList<Document>> LoadBatchAsync(
        string stepName,
        DocumentState state,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        IReadOnlyCollection<string>? fileExtensions = null,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.LoadBatchAsync(
            new WorkflowBatchRequest
            {
                ProcessStepName = stepName,
                State = state,
                BatchSize = batchSize,
                SmallestFirst = smallestFirst,
                FileExtensions = fileExtensions,
            },
            includeOptions,
            cancellationToken);
    }

    public Task<IReadOnlyList<Document>> LoadByIdsAsync(
        IReadOnlyCollection<long> documentIds,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.LoadByIdsAsync(documentIds, includeOptions, cancellationToken);
    }

    public Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
        WorkflowClaimRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.ClaimBatchAsync(request, includeOptions, cancellationToken);
    }

    /// <summary>
    /// With only a step name and batch size, this claims documents in DocumentState.Ready and asks
    /// the repository to move them to DocumentState.Processing, smallest first, with no extension
    /// filter, audit text or stats process id.
    /// </summary>
    public Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
        string stepName,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        DocumentState sourceState = DocumentState.Ready,
        DocumentState claimedState = DocumentState.Processing,
        IReadOnlyCollection<string>? fileExtensions = null,
        string? changedBy = null,
        string? note = null,
        int? statsProcessId = default,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.ClaimBatchAsync(
            new WorkflowClaimRequest
            {
                ProcessStepName = stepName,
                BatchSize = batchSize,
                SmallestFirst = smallestFirst,
                SourceState = sourceState,
                ClaimedState = claimedState,
                FileExtensions = fileExtensions,
                ChangedBy = changedBy,
                Note = note,
                StatsProcessId = statsProcessId,
            },
            includeOptions,
            cancellationToken);
    }

    /// <summary>
    /// Returns whatever count the repository reports for the transition, without checking it.
    /// </summary>
    public Task<int> TransitionDocumentsAsync(
        WorkflowTransitionRequest request,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.TransitionDocumentsAsync(request, cancellationToken);
    }

    /// <summary>
    /// Import is a bulk upsert in the repository; both defaults may be null and are passed on as
    /// given.
    /// </summary>
    public Task<WorkflowBulkOperationResult> ImportDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        long? defaultProcessStepId = null,
        DocumentState? defaultState = null,
        CancellationToken cancellationToken = default)
    {
        return _workflowDocumentRepository.BulkUpsertDocumentsAsync(
            rows,
            defaultProcessStepId,
            defaultState,
            cancellationToken);
    }

    /// <summary>
    /// Resolves the step id from its name, then upserts the rows with that id and a state that is
    /// always supplied here, unlike the nullable-state overload.
    /// </summary>
    public async Task<WorkflowBulkOperationResult> ImportDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        string processStepName,
        DocumentState defaultState,
        CancellationToken cancellationToken = default)
    {
        // The lookup has to finish before the upsert because its result becomes the default step
        // id; a name the lookup cannot resolve yields null, which is forwarded unchanged.
        var defaultProcessStepId = await _workflowDocumentRepository.GetProcessStepIdAsync(processStepName, cancellationToken);

        return await _workflowDocumentRepository.BulkUpsertDocumentsAsync(
            rows,
            defaultProcessStepId,
            defaultState,
            cancellationToken);
    }
}
