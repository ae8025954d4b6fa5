/*
 * Exposes claim and preview operations for process steps, addressed either by step name or by step
 * id, over one ProcessStepClaimHelper created from the connection string. Every public method is a
 * single expression-bodied call with no extra logic. The signatures list fileTypes before
 * sourceState, but the helper receives sourceState first, so the two parameter orders differ.
 */
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Services;

/// <summary>
/// Thin Repository entry point. The shared claim logic lives in
/// ProcessStepClaimHelper; this class only forwards to it.
/// </summary>
public sealed class ProcessStepDocumentClaimService
{
    /// <summary>
    /// Created once in the constructor and shared by every call on this instance.
    /// </summary>
    private readonly ProcessStepClaimHelper _claimHelper;

    /// <summary>
    /// The connection string is handed straight to the helper; nothing here validates it.
    /// </summary>
    public ProcessStepDocumentClaimService(string connectionString)
    {
        _claimHelper = new ProcessStepClaimHelper(connectionString);
    }

    /// <summary>
    /// Claims on a single step given by name; sourceState defaults to Ready, and fileTypes and
    /// includeOptions default to null.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        string stepName,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextBatch(stepName, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Takes separate source and target step names and passes both through unchanged, in the same
    /// order.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        string sourceStepName,
        string targetStepName,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextBatch(sourceStepName, targetStepName, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Counterpart of the single-step name overload, keyed by process step id.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        long processStepId,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextBatch(processStepId, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Counterpart of the source/target name overload, keyed by process step ids.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        long sourceProcessStepId,
        long targetProcessStepId,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextBatch(sourceProcessStepId, targetProcessStepId, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Name-based entry to the helper's existing-file claim with separate source and target steps.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
        string sourceStepName,
        string targetStepName,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextExistingFileBatch(sourceStepName, targetStepName, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Id-based entry to the helper's existing-file claim.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
        long sourceProcessStepId,
        long targetProcessStepId,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready,
        WorkflowDocumentIncludeOptions? includeOptions = null)
        => _claimHelper.ClaimNextExistingFileBatch(sourceProcessStepId, targetProcessStepId, batchSize, smallestFirst, sourceState, fileTypes, includeOptions);

    /// <summary>
    /// Preview takes no includeOptions and returns the same result type as a claim.
    /// </summary>
    public List<ClaimedDocumentResult> PreviewNextBatch(
        string stepName,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready)
        => _claimHelper.PreviewNextBatch(stepName, batchSize, smallestFirst, sourceState, fileTypes);

    /// <summary>
    /// Id-based counterpart of the name preview.
    /// </summary>
    public List<ClaimedDocumentResult> PreviewNextBatch(
        long processStepId,
        int batchSize,
        bool smallestFirst,
        List<string>? fileTypes = null,
        DocumentState sourceState = DocumentState.Ready)
        => _claimHelper.PreviewNextBatch(processStepId, batchSize, smallestFirst, sourceState, fileTypes);
}
