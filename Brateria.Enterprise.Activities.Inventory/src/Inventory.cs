/*
 * Runs one inventory action selected by an InventorySettings profile and reports whether it
 * succeeded. Execute first checks that the profile is an InventorySettings with a database
 * connection string. It then builds a new service for the selected action and hands it the
 * progress sink, process id and cancellation token captured by the constructor. Failures are
 * normally reported as error progress messages and answered with false. When the selected workflow
 * is AIExtraction or the action is FolderContentHashes, they surface as exceptions instead, so the
 * caller sees them.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Activities.Inventory
{
	public class Inventory : IActivity, IDisposable
	{
		private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;
        /// <summary>
        /// Set on each Execute call once the profile type check passes; nothing reads it before
        /// that.
        /// </summary>
        private InventorySettings _settings;

        public Inventory(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }
        
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // A null profile and a profile of another SettingsProfile type both take this branch.
            if (baseSettings is not InventorySettings settings)
            {
                // In an AI extraction workflow a missing profile is raised as an exception rather
                // than reported and answered with false.
                if (docProcess.ISelectedWorkflow?.WorkflowType == WorkflowType.AIExtraction ||
                    (baseSettings as InventorySettings)?.InventoryAction == InventoryActions.FolderContentHashes)
                {
                    throw new InvalidOperationException("Inventory settings are missing");
                }

                _progress?.Report(new ProgressMessage("Inventory settings are missing", _processId, ProgressTypes.Error));
                return false;
            }

            _settings = settings;

            // The null-conditional also catches an unresolved database, because Database returns
            // null when its id is empty or matches no known profile.
            if (_settings.Database?.ConnectionString == null)
            {
                if (docProcess.ISelectedWorkflow?.WorkflowType == WorkflowType.AIExtraction ||
                    (baseSettings as InventorySettings)?.InventoryAction == InventoryActions.FolderContentHashes)
                {
                    throw new InvalidOperationException("Database configuration is missing");
                }

                _progress?.Report(new ProgressMessage("Database configuration is missing", _processId, ProgressTypes.Error));
                return false;
            }

            try
            {
                // Each call creates a fresh service, so no state carries over between executions.
                // An unknown action throws here and ends in the general catch below.
                switch (_settings.InventoryAction)
                {
                    case InventoryActions.InventoryFast:
                        {
                            var fastService = new FastInventoryService(_progress, _processId, _ct);
                            return fastService.Execute(_settings);
                        }
                    case InventoryActions.InventoryUpdate:
                        {
                            var updateService = new UpdateInventoryService(_progress, _processId, _ct);
                            return updateService.Execute(docProcess, _settings);
                        }
                    case InventoryActions.SelectionListValidationPrepare:
                        {
                            var prepareService = new SelectionListPreparationActivity(_progress, _processId, _ct);
                            return prepareService.Execute(docProcess, _settings);
                        }
                    case InventoryActions.SelectionListValidationApplyResult:
                        {
                            var resultService = new SelectionListResultActivity(_progress, _processId, _ct);
                            return resultService.Execute(docProcess, _settings);
                        }
                    case InventoryActions.FolderContentHashes:
                        {
                            var hashService = new FolderContentHashActivity(_progress, _processId, _ct);
                            return hashService.Execute(_settings);
                        }
                    default:
                        throw new InvalidOperationException(
                            $"Unsupported inventory action '{_settings.InventoryAction}'.");
                }
            }
            catch (OperationCanceledException)
            {
                if (docProcess.ISelectedWorkflow?.WorkflowType == WorkflowType.AIExtraction ||
                    (baseSettings as InventorySettings)?.InventoryAction == InventoryActions.FolderContentHashes)
                {
                    throw;
                }

                ReportProgress("Inventory process was cancelled", isError: true);
                return false;
            }
            catch (Exception ex)
            {
                // The exception object travels with the message so listeners can inspect it, while
                // the text comes from InventoryExceptionDiagnostics.Describe.
                _progress?.Report(new ProgressMessage(
                    $"Error during inventory process: {InventoryExceptionDiagnostics.Describe(ex)}",
                    _processId,
                    ProgressTypes.Error)
                {
                    Exception = ex
                });
                if (docProcess.ISelectedWorkflow?.WorkflowType == WorkflowType.AIExtraction ||
                    (baseSettings as InventorySettings)?.InventoryAction == InventoryActions.FolderContentHashes)
                {
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// Maps the error flag onto ProgressTypes.Error or Normal; nothing is reported when no
        /// progress sink was given.
        /// </summary>
        private void ReportProgress(string message, bool isError = false)
        {
            var type = isError ? ProgressTypes.Error : ProgressTypes.Normal;
            _progress?.Report(new ProgressMessage(message, _processId, type));
        }

        public void Dispose()
        {
        }
    }
}
