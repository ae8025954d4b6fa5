/*
 * For each current export document, loads its persisted selection-list confirmation by the
 * document's external integer ID, copies the loaded media and extraction results onto it, and
 * reports progress. The async load is waited on synchronously, one document at a time. A document
 * without that ID throws, so documents after it are left untouched while earlier ones keep their
 * copied results.
 */
using System;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services
{
    /// <summary>
    /// Applies one confirmed selection-list result to a direct inventory document.
    /// </summary>

    internal sealed class SelectionListResultActivity
    {
        private readonly IProgress<ProgressMessage>? _progress;
        private readonly int _processId;
        private readonly CancellationToken _cancellationToken;

        public SelectionListResultActivity(
            IProgress<ProgressMessage>? progress,
            int processId,
            CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _cancellationToken = ct;
        }

        public bool Execute(IDocumentProcess process, InventorySettings inventory)
        {
            var service = new SelectionListResultService(inventory.Database.ConnectionString, null);

            foreach (var document in process.CurrentExportDocuments)
            {
                // The property pattern binds the nullable ID's value only when it is non-null.
                if (document.DocumentIdExternalInt is not { } inventoryDocumentId)
                {
                    throw new InvalidDataException(
                        "A direct inventory document ID is required.");
                }

                // GetAwaiter().GetResult() rethrows the load's own exception rather than wrapping
                // it in an AggregateException.
                var appliedResult = service.LoadAsync(
                        inventoryDocumentId,
                        process.AttachmentWorkingFolder,
                        _cancellationToken,
                        document)
                    .GetAwaiter()
                    .GetResult();

                // Only these two members are copied; the rest of the loaded document is not
                // applied.
                document.Media = appliedResult.Document.Media;
                document.ExtractionResults = appliedResult.Document.ExtractionResults;

                _progress?.Report(
                    new ProgressMessage(
                        $"Selection-list confirmation {appliedResult.ConfirmationId:D} applied " +
                        $"to document {inventoryDocumentId}, revision {appliedResult.Revision}.",
                        _processId,
                        ProgressTypes.Normal));
            }

            // Failures surface as exceptions, so a normal return is always true.
            return true;
        }
    }
}
