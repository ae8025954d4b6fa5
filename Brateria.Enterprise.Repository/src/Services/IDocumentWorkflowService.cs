/*
 * Service contract for the document workflow. It mirrors IWorkflowDocumentRepository's step
 * lookup, batch and id loading, claiming, transitions and bulk import, and adds overloads that
 * take a step name and plain arguments in place of request objects or step ids.
 */
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Services;

public interface IDocumentWorkflowService
{
    Task<long?> GetProcessStepIdAsync(
        string stepName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Document>> LoadBatchAsync(
        WorkflowBatchRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Step-name overload: state and batchSize are required, smallestFirst defaults to true, and
    /// fileExtensions is optional with a null default.
    /// </summary>
    Task<IReadOnlyList<Document>> LoadBatchAsync(
        string stepName,
        DocumentState state,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        IReadOnlyCollection<string>? fileExtensions = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Document>> LoadByIdsAsync(
        IReadOnlyCollection<long> documentIds,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
        WorkflowClaimRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Step-name overload: left at its defaults, sourceState is Ready, claimedState is Processing
    /// and smallestFirst is true, while changedBy, note, statsProcessId and fileExtensions are
    /// optional.
    /// </summary>
    Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
        string stepName,
        int batchSize,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool smallestFirst = true,
        DocumentState sourceState = DocumentState.Ready,
        DocumentState claimedState = DocumentState.Processing,
        IReadOnlyCollection<string>? fileExtensions = null,
        string? changedBy = null,
        string? note = null,
        int? statsProcessId = null,
        CancellationToken cancellationToken = default);

    Task<int> TransitionDocumentsAsync(
        WorkflowTransitionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same parameters and defaults as the repository's BulkUpsertDocumentsAsync.
    /// </summary>
    Task<WorkflowBulkOperationResult> ImportDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        long? defaultProcessStepId = null,
        DocumentState? defaultState = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Name-based overload: processStepName and a non-nullable defaultState are required, unlike
    /// the nullable step id and state in the overload above.
    /// </summary>
    Task<WorkflowBulkOperationResult> ImportDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        string processStepName,
        DocumentState defaultState,
        CancellationToken cancellationToken = default);
}
