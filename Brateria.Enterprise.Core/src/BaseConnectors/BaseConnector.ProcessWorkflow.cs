using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Condition;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.DossierManager.Services;
using Brateria.Enterprise.Activities.DuplicateRemoval;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Removal;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Scripting;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Activities.Separation;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Trainers;
using Brateria.Enterprise.Structures;
using Interfaces = Brateria.Enterprise.Common.Interfaces;
using DossierManagerSettings = Brateria.Enterprise.Activities.DossierManager.Settings.ExportSettings;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// Every path that does not throw returns true: normal completion, suspension at an
        /// external activity, handing the batch to the portal, rollback, error suspension and a
        /// test stop. Callers therefore learn the outcome from docProcess and its EntityProcess
        /// state, not from the return value.
        /// </summary>
        protected bool ProcessWorkflow(FileConverter fileConverter, BaseDocumentProcess docProcess, BaseConnector conn, bool isResumeValidation, bool isResumeInternal, bool isSendToError, ProcessStates processState, bool isTest = false, WorkflowTestExecutionOptions testOptions = null)
        {
            // Database settings are passed to the batch only when the importer has them; otherwise
            // the batch keeps whatever database it already had.
            if (_imp?.BaseSettings?.DataBaseSettings != null)
            {
                docProcess.SetDatabase(_imp?.BaseSettings?.DataBaseSettings);
            }
            // Import metadata is enriched only when the batch does not skip everything before
            // validation. Generated export files are always left out of enrichment.
            if (!docProcess.IsSkipAllBeforeValidation)
            {
                foreach (var doc in docProcess.AllDocumentsAllLevels)
                {
                    if (doc.OriginType != OriginTypes.GeneratedExportFile)
                    {
                        ImportInfoMetadataHelper.EnrichImportInfo(doc);
                    }
                }
            }
            // For a resumed validation of a batch that has an external process id and skips all
            // earlier steps, each attachment's first medium gets FileNameUnredacted set to its
            // current FileName. Each attachment must have at least one medium here, or Media[0]
            // throws.
            if (isResumeValidation && !string.IsNullOrEmpty(docProcess.ProcessIdExternal) &&
                docProcess.IsSkipAllBeforeValidation)
            {
                foreach (var doc in docProcess.Attachments)
                {
                    doc.Media[0].FileNameUnredacted = doc.Media[0].FileName;
                }
            }
            // workflow is captured once. The loop uses it later to find the CompletionProcessed
            // activity when the batch is handed to the portal, and to pass to SkipTestActivity in
            // test runs.
            Workflow workflow = docProcess.SelectedWorkflow;
            // On a fresh non-test run this is first set to the workflow's first activity. After
            // that, each regular activity that passes the cancellation check overwrites it, so a
            // ProcessException recorded in the catch blocks names the last activity that started.
            // It stays null when the failure comes before any of these assignments.
            IActivityContainer firstActivity = null;

            // On an internal resume neither branch below applies, so NextActivityId keeps the
            // value already stored on the batch.
            if (!isTest)
            {
                if (!isResumeValidation && !isResumeInternal)
                {
                    // Counts documents in the export and error lists whose active profile id is
                    // empty and whose document type is explicitly disabled. Documents with a null
                    // DocumentState do not match either condition.
                    var containerDocCount = docProcess.AllExportDocuments.Union(docProcess.AllExportDocumentsError)
                        .Where(wd => wd.DocumentState?.ActiveDocumentTypeProfileId == Guid.Empty && wd.DocumentState?.DocumentTypeEnabled == false)
                        .Select(wd => wd)
                        .Distinct().ToList().Count;

                    // The volume counter receives the documents that have a profile id or an
                    // enabled type, plus the container count. Example: 3 documents with a profile
                    // and 2 with an empty id and DocumentTypeEnabled false give 3 + 2 = 5. A
                    // document with a null DocumentState counts in the first term, because a null
                    // id compares as unequal to Guid.Empty. A document with an empty id and a null
                    // DocumentTypeEnabled counts in neither term.
                    BaseImporter.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(
                        docProcess.AllExportDocuments.Union(docProcess.AllExportDocumentsError).Count(wd => wd.DocumentState?.ActiveDocumentTypeProfileId != Guid.Empty || wd.DocumentState?.DocumentTypeEnabled == true) + containerDocCount, docProcess);


                    // The classification profiles belong to the connector, not the batch, so the
                    // fields assigned to their document types are cleared before each fresh run.
                    // The cast throws if a profile in this list is not ClassificationSettings.
                    foreach (var settings in ProfilesCollection.ClassificationSettingsProfiles)
                    {
                        var setting = (ClassificationSettings)settings;
                        foreach (var profile in setting.DocumentTypes)
                        {
                            profile.AssignedFields.Clear();
                        }
                    }

                    // Each attachment is matched by InternalId to a child in
                    // docProcess.Info.Children, and each of its media to a child medium in the
                    // same way. OCR results and validation pages from the child are then appended.
                    // Attachments or media without a match are left unchanged, and AddRange keeps
                    // any results already present.
                    foreach (var doc in docProcess.Attachments)
                    {
                        var childDoc = docProcess.Info.Children.FirstOrDefault(c => c.InternalId == doc.InternalId);

                        if (childDoc != null)
                        {
                            foreach (var mediaDoc in doc.Media)
                            {
                                var childMedium = childDoc.Media.FirstOrDefault(md => md.InternalId == mediaDoc.InternalId);

                                if (childMedium != null)
                                {
                                    mediaDoc.OcrResults.AddRange(childMedium.OcrResults);
                                    mediaDoc.ValidationPages.AddRange(childMedium.ValidationPages);
                                }
                            }
                        }
                    }

                    // The batch structure is logged against the first activity under the
                    // Conversion type. The run then starts at that activity's single end point
                    // target, so the loop never executes the first activity itself.
                    firstActivity = docProcess.SelectedWorkflow.Activities[0];
                    ActivityContainer.LogBatchStructure(docProcess, docProcess.EntityProcess.Id, Progress, firstActivity.Name, ActivityTypes.Conversion, firstActivity.SettingsName);

                    docProcess.NextActivityId = firstActivity.SingleEndPoint.TargetId;
                }
                else if (isResumeValidation) // Resuming validation
                {
                    // A batch that zone selection or document review handed to the portal resumes
                    // after that step, the one it was handed over at. Validation resumes after the
                    // first manual-validation-like activity. First throws if the workflow has none.
                    var activityContainerResumeValidation = docProcess.SelectedWorkflow.Activities.FirstOrDefault(a => a.Id == docProcess.CurrentActivityId && a.ActivityType is ActivityTypes.ZoneSelection or ActivityTypes.DocReview)
                        ?? docProcess.SelectedWorkflow.Activities.First(a => a.ActivityType is ActivityTypes.Validation or ActivityTypes.Condition);
                    docProcess.NextActivityId = activityContainerResumeValidation.SingleEndPoint.TargetId;
                }
            }

            if (!isTest)
            {
                // Every non-test run except a resumed validation marks the dossier manager state
                // of the first attachment as Processing. First() throws when the batch has no
                // attachments, before the try block, so none of the error handling below applies.
                if (!isResumeValidation)
                {
                    UpdateDossierManagerState(docProcess, docProcess.Attachments.First(), ActivityStates.Processing);
                }
                else if (!string.IsNullOrEmpty(docProcess.ProcessIdExternal))
                {
                    // Only for a resumed validation with an external id: anonymization runs with
                    // the first dossier manager profile whose ManualValidation is false, or with
                    // null if there is none. A failure is only reported, and the workflow still
                    // runs.
                    try
                    {
                        var anonymizedService = new DocumentAnonymizedService(Progress, docProcess.ProcessId, Ct);
                        anonymizedService.Execute(docProcess, ProfilesCollection.ExportDossierManagerSettingsProfiles.FirstOrDefault(prof => ((DossierManagerSettings)prof)?.ManualValidation == false), ActivityStates.Processing);
                    }
                    catch (Exception ex)
                    {
                        Progress.Report(new ProgressMessage("Error on intermediate update of dossiermanager: " + ex.Message, docProcess.ProcessId));
                    }
                }
            }

            // The batch's document type list is rebuilt from Clone() of each document type in the
            // workflow, replacing any list left from an earlier pass.
            docProcess.CurrentDocumentTypes = [];
            foreach (var setting in docProcess.SelectedWorkflow.DocumentTypesInFlow)
            {
                docProcess.CurrentDocumentTypes.Add(setting.Clone());
            }

            // The first independent activity with a non-empty id is preferred, then any first one.
            // If the workflow has none, isLastIndependantActivity starts as true, and every
            // non-test activity then runs with CancellationToken.None instead of the connector
            // token.
            var lastIndependantActivity = docProcess.SelectedWorkflow.IndependantActivities.FirstOrDefault(a => a.Id != Guid.Empty);
            if (lastIndependantActivity == null)
            {
                lastIndependantActivity = docProcess.SelectedWorkflow.IndependantActivities.FirstOrDefault();
            }

            bool isLastIndependantActivity = lastIndependantActivity == null;
            // ct is the per-activity timeout source. Each regular activity gets a new one, and it
            // is cancelled before the end step is logged so that the timeout task stops.
            var ct = new CancellationTokenSource();

            try
            {
                // We need the activity to define if it is a single activity, based on this we need to change NextActivityId accordingly

                var currentActivity = docProcess.SelectedWorkflow.Activities.FirstOrDefault(ac => ac.Id == docProcess.NextActivityId);

                // When no activity has the stored id and that id equals this fixed Guid, the run
                // starts at the target of the first activity's single end point, the same start a
                // fresh run uses.
                if (currentActivity == null && docProcess.NextActivityId == new Guid("33333333-3333-3333-3333-333333333333"))
                {
                    docProcess.NextActivityId = docProcess.SelectedWorkflow.Activities[0].SingleEndPoint.TargetId;
                    currentActivity = docProcess.SelectedWorkflow.Activities.FirstOrDefault(ac => ac.Id == docProcess.NextActivityId);
                }

                // This exception is thrown inside the try, so it goes through the general error
                // handling below like any activity failure.
                if (currentActivity == null)
                {
                    throw new Exception($"Activity with ID {docProcess.NextActivityId} cannot be found");
                }

                // A batch in the Error state always restarts at the workflow's Import activity,
                // whatever NextActivityId holds.
                if (processState == ProcessStates.Error)
                {
                    currentActivity = docProcess.SelectedWorkflow.Activities.FirstOrDefault(a => a.ActivityType == ActivityTypes.Import);
                }

                // The loop ends normally only when the current activity is CompletionProcessed.
                // Every other exit is a return or a throw.
                while (!(currentActivity.ActivityType == ActivityTypes.CompletionProcessed))
                {
                    // In a test run, an activity with an empty settings id is reported as skipped,
                    // and SkipTestActivity chooses the next activity without running this one.
                    if (isTest && currentActivity.ActivitySettingsId == Guid.Empty)
                    {
                        testOptions?.ActivityObserver?.ActivitySkipped(currentActivity, docProcess, "Activity is excluded from this test run.");
                        currentActivity = SkipTestActivity(docProcess, workflow, currentActivity);
                        continue;
                    }
                    // Results on all export documents are reset before each activity, and
                    // CurrentActivityId is recorded before anything runs, so errors and logs refer
                    // to this activity.
                    docProcess.AllExportDocuments.ForEach(d => d.ResetResults());
                    docProcess.CurrentActivityId = currentActivity.Id;
                    var cToken = Ct;
                    // A Condition activity gets no timeout task, no cancellation check and no
                    // start or end log. It only chooses the next activity through RouteEndPoint.
                    if (currentActivity.ActivityType == ActivityTypes.Condition)
                    {
                        var conditionSw = Stopwatch.StartNew();
                        testOptions?.ActivityObserver?.ActivityStarting(currentActivity, docProcess);
                        // Default settings on a condition are treated as disabled, and that fails
                        // the run.
                        if (currentActivity.ActivitySettings.IsDefault)
                        {
                            throw new Exception($"Activity condition '{currentActivity.Name}' cannot be Disabled");
                        }
                        Progress.Report(new ProgressMessage($"Executing condition: {currentActivity.Name}".PadRight(50) + $" -- Profile: {currentActivity.ActivitySettings.Name}", docProcess.EntityProcess.Id, ProgressTypes.Normal));
                        var conditionhandler = new Conditionhandler(Progress, docProcess.ProcessId, Ct);
                        Guid route;
                        try
                        {
                            route = conditionhandler.Execute(docProcess, currentActivity.ActivitySettings as FlowConditionSettings, BaseFieldPop);
                            conditionSw.Stop();
                            testOptions?.ActivityObserver?.ActivityCompleted(currentActivity, docProcess, conditionSw.Elapsed);
                        }
                        catch (Exception ex)
                        {
                            conditionSw.Stop();
                            testOptions?.ActivityObserver?.ActivityFailed(currentActivity, docProcess, conditionSw.Elapsed, ex);
                            throw;
                        }

                        // An empty route means no branch matched. This is an error, not a
                        // fall-through to a default end point.
                        if (route == Guid.Empty)
                        {
                            throw new Exception($"Activity condition '{currentActivity.Name}' has no matching route");
                        }
                        // In a test run with StopAfterActivityId set to this condition, the run
                        // stops after the route is evaluated but before it moves on.
                        if (isTest && testOptions?.StopAfterActivityId == currentActivity.Id)
                        {
                            return true;
                        }
                        docProcess.NextActivityId = currentActivity.RouteEndPoint(route).TargetId;
                        // First() throws if the route target is not an activity of the workflow.
                        currentActivity = docProcess.SelectedWorkflow.Activities.First(ac => ac.Id == docProcess.NextActivityId);
                        continue;
                    }
                    else
                    {
                        CheckActivityConditions(currentActivity as ActivityContainer, docProcess);
                        // Each regular activity gets a new timeout source. The previous source was
                        // cancelled at the end of the previous regular activity.
                        ct = new CancellationTokenSource();

                        if (!isTest)
                        {
                            StartActivityTimeoutTask(docProcess, currentActivity, ct.Token);
                        }

                        // Because && binds tighter than ||, any resume sets the flag
                        // unconditionally. On a fresh run it is set when the activity is the last
                        // independent one, or is ModuleDocReview, Validation or DocReview, and the
                        // connector token is not cancelled. The flag is never reset. Example: in
                        // Import → Recognition → Validation → Export, where none is the last
                        // independent activity, Import and Recognition run with Ct, while
                        // Validation and Export run with None.
                        if (isResumeValidation || isResumeInternal || ((currentActivity == lastIndependantActivity || currentActivity.ActivityType == ActivityTypes.ModuleDocReview || currentActivity.ActivityType == ActivityTypes.Validation || currentActivity.ActivityType == ActivityTypes.DocReview)) && !cToken.IsCancellationRequested)
                        {
                            isLastIndependantActivity = true;
                        }

                        if (isLastIndependantActivity && !isTest)
                        {
                            cToken = CancellationToken.None;
                        }

                        // With CancellationToken.None this check always passes. With the connector
                        // token, a cancellation before the activity starts leads to the rollback
                        // branch below.
                        if (!cToken.IsCancellationRequested)
                        {
                            firstActivity = currentActivity;

                            // A user's send-to-error request is raised as an exception here. The
                            // catch below then takes the failing path, because it excludes
                            // SendToErrorPending from suspension.
                            if (processState == ProcessStates.SendToErrorPending)
                            {
                                throw new Exception($"Batch send to error by user");
                            }

                            if (!isTest)
                            {
                                // Batch state is stored only when both the workflow and this
                                // activity ask for it.
                                LogStartProcessStep(docProcess, currentActivity, ActivityStates.Completed, docProcess.SelectedWorkflow.StoreBatchStates && currentActivity.StoreBatchState);
                            }

                            // Outside tests every activity executes. In a test run, an activity
                            // without settings is passed over, but its routing still runs.
                            if (!isTest || currentActivity.ActivitySettings != null)
                            {
                                var sw = Stopwatch.StartNew();
                                testOptions?.ActivityObserver?.ActivityStarting(currentActivity, docProcess);
                                try
                                {
                                    // Anonymization runs before the activity, with the same token.
                                    EnsureAnonymizeDocuments(currentActivity, docProcess, cToken);
                                    currentActivity.ExecuteActivity(docProcess, BaseFieldPop, Progress, cToken, docProcess.EntityProcess.Id);
                                    sw.Stop();
                                    testOptions?.ActivityObserver?.ActivityCompleted(currentActivity, docProcess, sw.Elapsed);
                                }
                                catch (Exception ex)
                                {
                                    sw.Stop();
                                    testOptions?.ActivityObserver?.ActivityFailed(currentActivity, docProcess, sw.Elapsed, ex);
                                    throw;
                                }
                            }
                            // Error documents are stamped with this activity's name and their
                            // first medium's file name, or an empty string when they have no
                            // media. The stamp is redone after each activity, so it ends up naming
                            // the last activity that ran.
                            docProcess.AllExportDocumentsError.Where(d => d.DocumentState != null).ToList().ForEach(d =>
                            {
                                d.DocumentState.ActivityName = currentActivity.Name;
                                d.DocumentState.FileName = d.Media.FirstOrDefault()?.FileName ?? "";
                            });

                            if (!isTest)
                            {
                                // The first Validation activity after which some export document
                                // has a Validation profile is recorded once, because the check
                                // requires an empty id. The End handling below jumps back to it.
                                if (currentActivity.ActivityType == ActivityTypes.Validation && docProcess.PartialValidationActivityId == Guid.Empty)
                                {
                                    if (docProcess.AllExportDocuments.Any(wfdoc => wfdoc.ActiveProfileType == ActiveProfileType.Validation))
                                    {
                                        docProcess.PartialValidationActivityId = currentActivity.Id;
                                    }
                                }

                                // A batch is suspended only for activity types the workflow marks
                                // as external, when there are current export documents, the
                                // activity's settings are not default (firstActivity is the
                                // current activity at this point), and the process is not already
                                // Reserved.
                                if (!cToken.IsCancellationRequested && docProcess.SelectedWorkflow.ExternalActivities.Contains(currentActivity.ActivityType) && docProcess.CurrentExportDocuments.Any() && !firstActivity.ActivitySettings.IsDefault && docProcess.EntityProcess.ActivityState != ActivityStates.Reserved)
                                {
                                    if (!string.IsNullOrEmpty(docProcess.ProcessIdExternal) && !docProcess.IsSkipAllBeforeValidation) // DossierManager input via webservice
                                    {
                                        // The batch is handed over using the first dossier manager
                                        // profile with ManualValidation true. Jumping to
                                        // CompletionProcessed ends the loop, so this path sets the
                                        // state to Processed and runs FinalizeProcess. No end step
                                        // is logged and no file volume is counted. The
                                        // anonymization after the loop does not run here, because
                                        // that requires IsSkipAllBeforeValidation.
                                        var readyService = new ManualValidationReadyService(Progress, docProcess.ProcessId, Ct);
                                        readyService.Execute(docProcess, ProfilesCollection.ExportDossierManagerSettingsProfiles.FirstOrDefault(prof => ((DossierManagerSettings)prof)?.ManualValidation == true));
                                        // Waiting for user input...
                                        ct.Cancel();
                                        TimeoutNotificationTimer?.Stop(); // Used when a non-Quarantined process gets its Timeout, thereafter it will be instantly turned to this point without resuming the timeout
                                        currentActivity = workflow.Activities.First(a => a.ActivityType == ActivityTypes.CompletionProcessed);
                                        continue;
                                    }

                                    // Only the four cases below can set act. Any other external
                                    // activity type leaves it false, and the run continues.
                                    bool act = false;

                                    switch (currentActivity.ActivityType)
                                    {
                                        case ActivityTypes.Validation:
                                            act = docProcess.CurrentExportDocuments.Any(wfdoc => wfdoc.ActiveProfileType == ActiveProfileType.Validation);
                                            break;
                                        case ActivityTypes.ZoneSelection:
                                            act = docProcess.CurrentExportDocuments.Any(wfdoc => wfdoc.ActiveProfileType == ActiveProfileType.ZoneSelection);
                                            break;
                                        case ActivityTypes.DocReview: // Breaks the process when (1) batchfiles are processed by doclassification or (2) Preview/Management batch has to be shown
                                            act = docProcess.CurrentExportDocuments.Any(x => x.DossierOrigin is DossierOrigins.BatchFileOrongestructureerd or DossierOrigins.Batchfile)
                                           || ((currentActivity.ActivitySettings as DocReviewSettings)?.AlwaysShowBatches ?? false); // Mandatory define else there are empty batch folders in development and optional stops

                                            var docReviewSettings = currentActivity.ActivitySettings as DocReviewSettings;

                                            // Training-only mode never suspends. It records the
                                            // settings id on the batch and trains the classifier
                                            // on this batch instead.
                                            if (docReviewSettings?.IsTrainingOnlyMode == true)
                                            {
                                                act = false; // Always continue when training only mode
                                                docProcess.ExternalActivitySettingsId = currentActivity.ActivitySettings.Id;
                                                new ClassificationTrainer(Progress).ExecuteClassifierTraining(docProcess);
                                            }
                                            break;
                                        case ActivityTypes.ModuleDocReview: // Now break on every ReviewResult for consistent api behavior (API also breaks the process)
                                            act = true;
                                            break;
                                    }
                                    // To suspend, the external activity start is logged, and then
                                    // the file volume counter must succeed. Otherwise an
                                    // OutOfVolumeException is thrown and handled by the matching
                                    // catch below. The step is logged as Reserved, and the method
                                    // returns with the batch waiting.
                                    if (act)
                                    {
                                        ReportDataHandler.LogStartExternalActivity(_imp.BaseSettings.DataBaseSettings, docProcess, currentActivity);
                                        Progress.Report(new ProgressMessage("External activity initiated. Process suspended", docProcess.EntityProcess.Id));

                                        if (!BaseImporter.BaseSettings.LicenseSettings.IncrementVolumeCounterFile(docProcess))
                                        {
                                            throw new OutOfVolumeException("Insufficient license counter");
                                        }

                                        ct.Cancel(); // Cancel BEFORE LogEndProcessStep to avoid race: timeout task can fire during log
                                        TimeoutNotificationTimer?.Stop(); // Used when a non-Quarantined process gets its Timeout, thereafter it will be instantly turned to this point without resuming the timeout
                                        ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Reserved, ActivityStates.Reserved, null, true);
                                        return true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The connector token was cancelled before this activity started. The
                            // step is logged as a rollback, and outside tests the process is
                            // rolled back to its last step before the run returns.
                            Progress.Report(new ProgressMessage("Rolling back process...", docProcess.EntityProcess.Id));
                            ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Reserved, ActivityStates.Processing, "Rollback");
                            if (!isTest)
                            {
                                RollBackProcessToLastStep(docProcess);
                            }

                            ct.Cancel();
                            TimeoutNotificationTimer?.Stop(); // Used when a non-Quarantined process gets its Timeout, thereafter it will be instantly turned to this point without resuming the timeout
                            return true;
                        }

                        // Normal end of a regular activity: the timeout is stopped first, then the
                        // end step is logged as Processing.
                        ct.Cancel(); // Cancel before LogEndProcessStep to avoid race with timeout task
                        TimeoutNotificationTimer?.Stop();
                        if (!isTest)
                        {
                            ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Reserved, ActivityStates.Processing, null);
                        }

                        // In a test run the run can stop here, after the activity ran and before
                        // the next one is chosen.
                        if (isTest && testOptions?.StopAfterActivityId == currentActivity.Id)
                        {
                            return true;
                        }

                        if (currentActivity.ActivityType != ActivityTypes.Condition && currentActivity.ActivityType != ActivityTypes.CompletionProcessed)
                        {
                            // Ifs here because With the Conditional activity (above) the Nextactivityid is already defined
                            docProcess.NextActivityId = currentActivity.SingleEndPoint.TargetId;
                        }

                        //Reporting Types may have conditional settings in the report itself, they check the included workflows itteself. After that, we need to check in docprocess if a correct ID was supplied
                        //At last, this is split so we can use the right message.
                        if (docProcess.IncludedWorkflowIds.Any())
                        {
                            // When included workflows are set and the next id is not an activity
                            // of this workflow, the run continues after the ModuleReporting
                            // activity. First() throws if the workflow has none.
                            var arg = docProcess.SelectedWorkflow.Activities.FirstOrDefault(ac => ac.Id == docProcess.NextActivityId);
                            if (arg == null)
                            {
                                docProcess.NextActivityId = docProcess.SelectedWorkflow.Activities.First(a => a.ActivityType == ActivityTypes.ModuleReporting).SingleEndPoint.TargetId;
                            }
                        }

                        // First() throws when NextActivityId matches no activity, which leads to
                        // the general error handling.
                        currentActivity = docProcess.SelectedWorkflow.Activities.First(ac => ac.Id == docProcess.NextActivityId);
                        if (currentActivity.ActivityType == ActivityTypes.CompletionProcessed)
                        {
                            // The End activity was reached while some documents were still open.
                            // They are marked completed first, so the next time End is reached the
                            // jump back does not repeat. The run then resumes at the recorded
                            // partial validation activity, so only when one was recorded.
                            if (docProcess.PartialValidationActivityId != Guid.Empty && docProcess.AllExportDocuments.Any(d => d.IsProcessCompleted == false))
                            {
                                // Example: Validation V is recorded, and End is reached with 2
                                // documents still open. Both are marked completed, and the run
                                // jumps to V. When End is reached again, no documents are open, so
                                // the loop exits.
                                foreach (var doc in docProcess.AllExportDocuments.Where(d => d.IsProcessCompleted == false))
                                {
                                    doc.IsProcessCompleted = true;
                                }

                                Progress.Report(new ProgressMessage("Workflow finished. Continuing partial validation", docProcess.ProcessId));
                                docProcess.NextActivityId = docProcess.PartialValidationActivityId;
                                currentActivity = docProcess.SelectedWorkflow.Activities.First(ac => ac.Id == docProcess.NextActivityId);
                            }
                        }

                        continue;

                    }
                }

                // A webservice batch that skipped everything before validation is anonymized once
                // more at the end, with the Reserved state.
                if (!isTest && !string.IsNullOrEmpty(docProcess.ProcessIdExternal) && docProcess.IsSkipAllBeforeValidation)
                {
                    var anonymizedService = new DocumentAnonymizedService(Progress, docProcess.ProcessId, Ct);
                    anonymizedService.Execute(docProcess, ProfilesCollection.ExportDossierManagerSettingsProfiles.FirstOrDefault(prof => ((DossierManagerSettings)prof)?.ManualValidation == false), ActivityStates.Reserved);
                }


                // The settings of the CompletionProcessed activity become the workflow's
                // completion settings. The value is null if they are not CompletionSettings.
                docProcess.SelectedWorkflow.ActiveCompletionSettings = currentActivity.ActivitySettings as CompletionSettings;

                // For inventory workflows, the failure scope is completed before the state is set.
                // The call is skipped when the scope is null.
                if (docProcess.SelectedWorkflow.WorkflowType == Interfaces.WorkflowType.Inventory)
                {
                    docProcess.InventoryFailureScope?.EnsureCompleted();
                }

                // The state is Processed before finalizing. A failure to delete the temp folder is
                // only reported, so the batch stays Processed. Any other failure in
                // FinalizeProcess reaches the general catch.
                docProcess.EntityProcess.ProcessState = ProcessStates.Processed;

                try
                {
                    if (!isTest)
                    {
                        FinalizeProcess(docProcess);
                    }
                }
                catch (TempFolderDeleteException ex)
                {
                    Progress.Report(new ProgressMessage($"--> Error cleaning working folder.{ex.Message} - {ex.StackTrace}", docProcess.ProcessId));
                }
            }
            catch (OutOfVolumeException ex)
            {
                // For a volume failure the batch is never suspended. It is always failed, in test
                // runs too.
                ct.Cancel(); // Cancel before LogEndProcessStep to avoid race with timeout task
                TimeoutNotificationTimer?.Stop();
                docProcess.EntityProcess.ProcessState = ProcessStates.Error;
                // The message is appended to the note with a " | " separator only when a note
                // exists. Example: "A" plus "B" gives "A | B", and an empty note gives "B".
                docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + ex.Message;
                docProcess.AddException(new ProcessException(firstActivity, ex));
                throw;
            }
            catch (Exception ex)
            {
                // Test runs skip all of this and only rethrow, leaving the batch state untouched.
                if (!isTest)
                {
                    // An error normally suspends the batch instead of failing it, but only for
                    // non-inventory workflows that store batch states. A user-requested
                    // send to error (SendToErrorPending) always takes the failing path.
                    if (docProcess.SelectedWorkflow.WorkflowType != Interfaces.WorkflowType.Inventory && processState != ProcessStates.SendToErrorPending && docProcess.SelectedWorkflow.StoreBatchStates)
                    {
                        // Is 'Batch error', except if user pressed 'Send batch to Error state'
                        if ((!docProcess.SelectedWorkflow.IgnoreRuleBatchStateOnError && Directory.GetFiles(docProcess.BatchStatesFolder).Any()) ||
                            (docProcess.SelectedWorkflow.IgnoreRuleBatchStateOnError && Directory.GetFiles(docProcess.BatchStatesFolder).Any(n => n.Contains($"-{docProcess.ProcessId}.batchxml"))))
                        {
                            // On suspension the process state is not set to Error. The step and
                            // the dossier manager are marked Error, and the file volume is still
                            // counted.
                            Progress.Report(new ProgressMessage(ex.Message, ex, docProcess, false));
                            Progress.Report(new ProgressMessage("Suspending batch in error state", docProcess.ProcessId));
                            ct.Cancel(); // Cancel before LogEndProcessStep to avoid race with timeout task
                            TimeoutNotificationTimer?.Stop();
                            ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Error, ActivityStates.Error, ex.Message);
                            UpdateDossierManagerState(docProcess, docProcess.Attachments.First(), ActivityStates.Error, ex.Message);

                            // This exception is thrown inside a catch block, so it leaves the
                            // method without passing through the OutOfVolumeException handler
                            // above.
                            if (!BaseImporter.BaseSettings.LicenseSettings.IncrementVolumeCounterFile(docProcess))
                            {
                                throw new OutOfVolumeException("Insufficient license counter");
                            }

                            return true;
                        }
                    }
                    // A stack trace that mentions sql or oracle, checked without regard to case,
                    // marks the whole workflow as unprocessable in BaseImporter.
                    if (ex.StackTrace.ToLower().Contains("sql") || ex.StackTrace.ToLower().Contains("oracle"))
                    {
                        BaseImporter.UnprocessableWorkflowIds.Add(docProcess.SelectedWorkflow.Id);
                    }

                    // Failing path: the timeout is stopped, the state is set to Error, the message
                    // is appended to the note, the exception is recorded against the last started
                    // activity, and the dossier manager is set to Error before the exception is
                    // rethrown.
                    ct.Cancel(); // Cancel before EntityProcess update / exception routing
                    TimeoutNotificationTimer?.Stop(); // Used when a non-Quarantined process gets its Timeout, thereafter it will be instantly turned to this point without resuming the timeout
                    docProcess.EntityProcess.ProcessState = ProcessStates.Error;
                    docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + ex.Message;
                    docProcess.AddException(new ProcessException(firstActivity, ex));
                    // First() throws when there are no attachments. That exception would replace
                    // the original one.
                    UpdateDossierManagerState(docProcess, docProcess.Attachments.First(), ActivityStates.Error, ex.Message);
                    throw;
                }
                else
                {
                    throw;
                }
            }
            // The normal finish, reached after the loop and finalization, or after a test run
            // reaches CompletionProcessed.
            return true;
        }
    }
}
