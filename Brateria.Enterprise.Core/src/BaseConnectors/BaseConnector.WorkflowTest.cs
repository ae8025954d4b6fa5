/*
 * Suspends a batch after import: StoreWorkflow copies OCR results and validation pages onto each
 * attachment's media, logs the first workflow activity as the import, points the batch at that
 * activity's successor and writes the whole process to batch.json so it can be picked up later.
 * The ProcessWorkflowTest overloads run the shared ProcessWorkflow in test mode, optionally from a
 * chosen start activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        public void StoreWorkflow(BaseDocumentProcess docProcess, BaseConnector conn)
        {
            Workflow wf = docProcess.SelectedWorkflow;

            foreach (var doc in docProcess.Attachments)
            {
                // Attachments are matched to Info children by StoredFullName and media by
                // FileName; any attachment or medium without a match is skipped and keeps its
                // existing results.
                var currentDoc = docProcess.Info.Children.FirstOrDefault(p =>
                    p.StoredFullName.Equals(doc.StoredFullName));
                if (currentDoc == null) continue;
                foreach (var medium in doc.Media)
                {
                    var currentMedium = currentDoc.Media.FirstOrDefault(p => p.FileName.Equals(medium.FileName));
                    if (currentMedium == null) continue;
                    // AddRange appends, so running this twice on the same process duplicates the
                    // copied results and pages.
                    medium.OcrResults.AddRange(currentMedium.OcrResults);
                    medium.ValidationPages.AddRange(currentMedium.ValidationPages);
                }
            }

            // The first activity is treated as the import step, and its single end point decides
            // where processing resumes.
            var act = wf.Activities[0];

            ActivityContainer.LogBatchStructure(docProcess, docProcess.EntityProcess.Id, Progress, act.Name,
                ActivityTypes.Import, settingsName: act.SettingsName);
            docProcess.NextActivityId = act.SingleEndPoint.TargetId;
            // First throws if no activity has the target id.
            IActivityContainer nextActivity = wf.Activities.First(p => p.Id == docProcess.NextActivityId);

            Progress.Report(new ProgressMessage($"Import completed. Suspending batch for further processing",
                docProcess.EntityProcess.Id, ProgressTypes.Normal));
            string currentApiImportFile = Path.Combine(docProcess.ApiImportFolder, "batch.json");
            // This runs after NextActivityId is set, so the saved file records the activity to
            // resume at.
            Crypto.SerializeDocProcess(currentApiImportFile, docProcess);
            docProcess.EntityProcess.ExternalProcessObjectPath = currentApiImportFile;

            LogStartProcessStep(docProcess, nextActivity, settingsNeeded: true);
            ReportDataHandler.LogImportPending(_imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Ready,
                ProcessStates.Unknown);
        }

        public bool ProcessWorkflowTest(Brateria.Enterprise.Activities.FileConverter.FileConverter fileConverter, BaseDocumentProcess docProcess,
            BaseConnector conn)
        {
            return ProcessWorkflowTest(fileConverter, docProcess, conn, null);
        }

        public bool ProcessWorkflowTest(Brateria.Enterprise.Activities.FileConverter.FileConverter fileConverter, BaseDocumentProcess docProcess,
            BaseConnector conn, WorkflowTestExecutionOptions options)
        {
            // A null options object or an empty StartActivityId leaves NextActivityId as it was.
            if (options != null && options.StartActivityId != Guid.Empty)
            {
                docProcess.NextActivityId = options.StartActivityId;
            }

            return ProcessWorkflow(fileConverter, docProcess, conn, false, false, false, ProcessStates.Unknown, isTest: true, options);
        }
    }
}
