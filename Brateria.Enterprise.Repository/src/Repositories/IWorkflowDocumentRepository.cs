/*
 * Contract for moving documents through process steps: resolving a step name to its id, loading
 * documents by batch, by ids or by parent, claiming a batch, changing states and bulk-upserting
 * import rows.
 */
using Microsoft.EntityFrameworkCore;

using Npgsql;

using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public interface IWorkflowDocumentRepository
{
    /// <summary>
    /// The id is nullable, so callers must handle a null result for a step name.
    /// </summary>
    Task<long?> GetProcessStepIdAsync(string stepName, CancellationToken cancellationToken = default);

    /// <summary>
    /// includeOptions is optional, with a null default, on every load method and on the claim
    /// method.
    /// </summary>
    Task<IReadOnlyList<Document>> LoadBatchAsync(
        WorkflowBatchRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Document>> LoadByIdsAsync(
        IReadOnlyCollection<long> documentIds,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Document>> LoadChildrenAsync(
        long parentDocumentId,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the load methods, this one returns WorkflowClaimedDocument values rather than bare
    /// Document entities.
    /// </summary>
    Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
        WorkflowClaimRequest request,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        CancellationToken cancellationToken = default);

    Task<int> TransitionDocumentsAsync(
        WorkflowTransitionRequest request,
        CancellationToken cancellationToken = default);

    Task<WorkflowBulkOperationResult> BulkUpsertDocumentsAsync(
        IReadOnlyCollection<DocumentImportRow> rows,
        long? defaultProcessStepId = null,
        DocumentState? defaultState = null,
        CancellationToken cancellationToken = default);
}
