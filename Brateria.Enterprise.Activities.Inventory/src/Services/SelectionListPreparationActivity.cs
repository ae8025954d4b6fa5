/*
 * Checks the selection-list preparation settings and process state, then publishes a
 * selection-list input for each current export document through SelectionListPreparationService.
 * All checks run before the loop starts. Each document is prepared with a blocking call, and the
 * returned revision is reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Helpers;

namespace Brateria.Enterprise.Activities.Inventory.Services
{
    // Publishes a selection-list input for each exported inventory document.
    internal sealed class SelectionListPreparationActivity
    {
        /// <summary>
        /// Set once by the constructor and read by Execute. When progress is null, no messages are
        /// sent.
        /// </summary>
        private readonly IProgress<ProgressMessage> progress;
        private readonly int processId;
        private readonly CancellationToken cancellationToken;

        public SelectionListPreparationActivity(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.cancellationToken = ct;
        }

        public bool Execute(IDocumentProcess process, InventorySettings inventory)
        {
            // Any action object that is not a SelectionListPreparationSettings throws
            // InvalidCastException here. All validation errors are joined into one message.
            SelectionListPreparationSettings settings = (SelectionListPreparationSettings)inventory.InventoryActionObject;
            var validation = settings.Validate();
            if (validation.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Select(x => x.ErrString)));
            // Both roots end with exactly one separator so the prefix test below matches whole
            // folder names. For example, an artifact root C:\work2\ does not start with the
            // working folder C:\work\, but C:\work\out\ does and is refused.
            string artifactRoot = Path.GetFullPath(settings.ArtifactRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var folder in new[] { process.AttachmentWorkingFolder, process.ValidationWorkingFolder,
                process.DocumentReviewWorkingFolder, process.ZoneSelectionWorkingFolder, process.MsgWorkingFolder, process.AccountTempFolder })
            {
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    string processRoot = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // Case-insensitive, so an artifact root that equals or lies under a working
                    // folder is rejected. Blank folder entries were skipped above.
                    if (artifactRoot.StartsWith(processRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The artifact folder must be outside every process working folder.");
                }
            }
            // Runs before any document is prepared, so one failed document stops the batch with
            // nothing published.
            if (process.AllExportDocumentsError.Any())
                throw new InvalidOperationException("Documents with processing errors cannot be prepared for assessment.");
            var service = new SelectionListPreparationService(
                inventory.Database.ConnectionString, null);
            foreach (WorkflowDocument document in process.CurrentExportDocuments)
            {
                // Checked only between documents, so documents already prepared stay published.
                cancellationToken.ThrowIfCancellationRequested();
                if (!document.DocumentIdExternalInt.HasValue)
                    throw new InvalidDataException("A direct inventory document ID is required.");
                long sourceDocumentId = document.DocumentIdExternalInt.Value;
                Guid preparationExecutionId = process.PreparationExecutionId;
                var profile = settings.Profile;
                // An empty profile project id falls back to Global.LoadedConfigId.
                Guid profileProjectId = profile.ProjectId == Guid.Empty ? Global.LoadedConfigId : profile.ProjectId;
                // An exception from the awaited call ends the loop, and earlier documents keep
                // their revisions.
                long revision = service.PrepareAsync(sourceDocumentId, preparationExecutionId, document, profile,
                    profileProjectId, artifactRoot, HistoryActorResolver.ResolveServiceName(), cancellationToken,
                    settings.PublicationOptions).GetAwaiter().GetResult();
                progress?.Report(new ProgressMessage($"Selection-list input published for inventory document {sourceDocumentId}, revision {revision}.",
                    processId, ProgressTypes.Normal));
            }
            // Only ever returns true, because every failure throws instead.
            return true;
        }
    }
}
