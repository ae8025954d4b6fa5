using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Helpers
{

    /// <summary>
    ///  Create new instance with the following parameters, and claim a new batch of documents:
    ///  var service = new DocumentClaimService(connectionString);
    ///  var claimedDocuments = service.ClaimNextBatch(batchSize: 100, smallestFirst: false, sourceState: DocumentState.Empty, sourceProcessStepId: 1, targetProcessStepId: 2);
    /// </summary>
    public class DocumentClaimService
    {
        /// <summary>
        /// Every overload delegates to this one helper. The class keeps no state of its own beyond
        /// the connection string handed over at construction.
        /// </summary>
        private readonly ProcessStepClaimHelper _processStepClaimHelper;

        public DocumentClaimService(string connectionString)
        {
            _processStepClaimHelper = new ProcessStepClaimHelper(connectionString);
        }

        public System.Collections.Generic.List<ClaimedDocumentResult> ClaimNextBatch(
            int batchSize,
            bool smallestFirst,
            DocumentState sourceState,
            long sourceProcessStepId,
            long targetProcessStepId,
            System.Collections.Generic.List<string>? fileTypes = null,
            WorkflowDocumentIncludeOptions? includeOptions = null)
        {
            // Only this overload passes allowProcessingSourceSelfTransition explicitly. The
            // name-based overloads get whatever default the helper declares.
            return _processStepClaimHelper.ClaimNextBatch(
                sourceProcessStepId: sourceProcessStepId,
                targetProcessStepId: targetProcessStepId,
                batchSize: batchSize,
                smallestFirst: smallestFirst,
                sourceState: sourceState,
                fileTypes: fileTypes,
                includeOptions: includeOptions,
                fileSystemOnly: false);
        }

        /// <summary>
        /// Only a single step name is passed here. How source and target are derived from it is
        /// decided by the helper.
        /// </summary>
        public System.Collections.Generic.List<ClaimedDocumentResult> ClaimNextBatch(
            int batchSize,
            bool smallestFirst,
            DocumentState sourceState,
            string processStepName,
            System.Collections.Generic.List<string>? fileTypes = null,
            WorkflowDocumentIncludeOptions? includeOptions = null)
        {
            return _processStepClaimHelper.ClaimNextBatch(
                stepName: processStepName,
                batchSize: batchSize,
                smallestFirst: smallestFirst,
                sourceState: sourceState,
                fileTypes: fileTypes,
                includeOptions: includeOptions);
        }

        public System.Collections.Generic.List<ClaimedDocumentResult> ClaimNextBatch(
            int batchSize,
            bool smallestFirst,
            DocumentState sourceState,
            string sourceProcessStepName,
            string targetProcessStepName,
            System.Collections.Generic.List<string>? fileTypes = null,
            WorkflowDocumentIncludeOptions? includeOptions = null)
        {
            return _processStepClaimHelper.ClaimNextBatch(
                sourceStepName: sourceProcessStepName,
                targetStepName: targetProcessStepName,
                batchSize: batchSize,
                smallestFirst: smallestFirst,
                sourceState: sourceState,
                fileTypes: fileTypes,
                includeOptions: includeOptions);
        }

        public System.Collections.Generic.List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
            int batchSize,
            bool smallestFirst,
            DocumentState sourceState,
            long sourceProcessStepId,
            long targetProcessStepId,
            System.Collections.Generic.List<string>? fileTypes = null,
            WorkflowDocumentIncludeOptions? includeOptions = null)
        {
            // Arguments are positional, so their order must match the helper's signature. Swapping
            // the two step ids, or two same-typed values, still compiles and claims from the wrong
            // step.
            return _processStepClaimHelper.ClaimNextExistingFileBatch(
                sourceProcessStepId,
                targetProcessStepId,
                batchSize,
                smallestFirst,
                sourceState,
                fileTypes,
                includeOptions);
        }

        public System.Collections.Generic.List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
            int batchSize,
            bool smallestFirst,
            DocumentState sourceState,
            string sourceProcessStepName,
            string targetProcessStepName,
            System.Collections.Generic.List<string>? fileTypes = null,
            WorkflowDocumentIncludeOptions? includeOptions = null)
        {
            // Positional as well; the two step names are both strings and would compile in either
            // order.
            return _processStepClaimHelper.ClaimNextExistingFileBatch(
                sourceProcessStepName,
                targetProcessStepName,
                batchSize,
                smallestFirst,
                sourceState,
                fileTypes,
                includeOptions);
        }

        /// <summary>
        /// The expected state defaults to Processing, so only documents still held in that state
        /// are meant to be marked. The count returned is the helper's.
        /// </summary>
        public int MarkClaimedDocumentsError(
            System.Collections.Generic.IReadOnlyCollection<long> documentIds,
            string processStepName,
            string errorMessage,
            DocumentState expectedState = DocumentState.Processing)
        {
            return _processStepClaimHelper.MarkClaimedDocumentsError(
                documentIds,
                processStepName,
                errorMessage,
                expectedState);
        }
    }
}
