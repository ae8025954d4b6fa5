using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Imaging;
using Aspose.Imaging.Exif;
using Aspose.Imaging.FileFormats.Gif;
using Aspose.Imaging.FileFormats.Jpeg;
using Aspose.Imaging.FileFormats.Png;
using Aspose.Imaging.FileFormats.Tiff;
using Newtonsoft.Json;
using Brateria.Dossiers.Contracts.V1.Document.Enums;
using Brateria.Enterprise.Abbyy;
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Archive;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Activities.ExtInfoExport;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.ImageCleanup;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.MailNotification;
using Brateria.Enterprise.Activities.Merge;
using Brateria.Enterprise.Activities.Separation;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Activities.Stuf;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Settings.ActivityConditions;
using Brateria.Enterprise.Scripting.Objects;

using WorkflowState = Brateria.Enterprise.Common.ActivityStates;
using WorkflowType = Brateria.Enterprise.Common.ActivityTypes;

namespace Brateria.Enterprise.Core.BaseConnectors { public abstract partial class BaseConnector : IDisposable
    {
        #region General, utilities

        /// <summary>
        /// Skips the given activity in the test suite.
        /// The current implementation bypasses an activity without executing it and continues with its first configured target activity.
        /// </summary>
        private IActivityContainer SkipTestActivity(BaseDocumentProcess docProcess, Workflow wf, IActivityContainer act)
        {
            // Only the first endpoint is followed. Other branches of the skipped activity are
            // ignored, and an endpoint with an empty target counts as none.
            var nextActivityId = act.EndPoints.FirstOrDefault()?.TargetId ?? Guid.Empty;
            if (nextActivityId == Guid.Empty)
            {
                throw new Exception($"Activity '{act.Name}' cannot be skipped in the test suite because it has no target activity.");
            }

            docProcess.NextActivityId = nextActivityId;

            var skipNextActivity = wf.Activities.FirstOrDefault(p => p.Id == docProcess.NextActivityId);

            // The fallback runs only when the target is not in this workflow and other workflows
            // are included. First throws if the workflow has no start activity.
            if (skipNextActivity == null && docProcess.IncludedWorkflowIds.Any())
            {
                // if we are going to include another workflow we need to search for the double start activity, 
                // we will take the task that is first after this task

                docProcess.NextActivityId = wf.Activities.First(p => p.ActivityType == WorkflowType.Import)
                                                         .SingleEndPoint.TargetId;

                skipNextActivity = wf.Activities.FirstOrDefault(p => p.Id == docProcess.NextActivityId);
            }

            // If the target is still unresolved, NextActivityId keeps the missing ID, and the
            // message reports it.
            return skipNextActivity ?? throw new Exception($"Activity with ID {docProcess.NextActivityId} cannot be found");
        }

        #endregion

        /// <summary>
        /// Updates the state of a document in DossierManager if applicable
        /// </summary>
        private void UpdateDossierManagerState(
            BaseDocumentProcess docProcess,
            WorkflowDocument doc,
            WorkflowState state,
            string systemNote = null)
        {
            // Only update if we have a process ID and document ID externals
            if (string.IsNullOrEmpty(docProcess.ProcessIdExternal)
                || doc == null || !doc.DocumentIdExternal.HasValue)
            {
                // Documents or processes without external IDs are never reported to the dossier
                // system.
                return;
            }

            // Any failure here is only reported, so a dossier update never interrupts the
            // workflow.
            try
            {
                var updateDocumentStateService = new Brateria.Enterprise.Activities.DossierManager.Services.UpdateDocumentStateService(Progress, docProcess.ProcessId, Ct);

                Brateria.Enterprise.Activities.DossierManager.Settings.AuthenticationSettings auth =
                    ProfilesCollection
                        .DossierManagerAuthenticationProfiles.FirstOrDefault(p => !p.IsDefault)
                    as Brateria.Enterprise.Activities.DossierManager.Settings.AuthenticationSettings;

                updateDocumentStateService.Execute(
                doc.DocumentIdExternal.Value,
                auth.HostName,
                auth.PassWord,
                state,
                doc.UserFileName,
                doc.Note,
                doc.DocumentTags,
                systemNote,
                (IEnumerable<DocumentActivityType>)null);
            }
            catch (Exception ex)
            {
                Progress.Report(new ProgressMessage("Error updating dossier manager state: " + ex.Message, ex, docProcess, false));
            }
        }

        #region Collecting Asset Metadata

        /// <summary>
        /// Reads the date the image was taken from its Exif metadata
        /// </summary>
        public static DateTime? GetDateTakenFromImage(string path)
        {
            try
            {
                // Load or read failures are written to the console, and the method returns null.
                using (Image image = Image.Load(path))
                {
                    // JPEG files (Exif data)
                    if (image is JpegImage jpg && jpg.ExifData != null && !string.IsNullOrWhiteSpace(jpg.ExifData.DateTimeOriginal))
                    {
                        return ParseExifDateTime(jpg.ExifData.DateTimeOriginal);
                    }
                    // TIFF files (Tiff tag data)
                    else if (image is TiffImage tif)
                    {
                        // The first TIFF frame with an original date wins. Later frames are not
                        // read.
                        foreach (var frame in tif.Frames)
                        {
                            if (frame.ExifData != null && !string.IsNullOrWhiteSpace(frame.ExifData.DateTimeOriginal))
                            {
                                return ParseExifDateTime(frame.ExifData.DateTimeOriginal);
                            }
                        }
                    }
                    // Other formats (e.g. PNG or GIF might have metadata, but depends on the specific implementation in Aspose.Imaging.
                    // Exif is primarily for JPEG and TIFF; PNG and GIF use other standards or none by default for dates).
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading metadata: " + ex.Message);
            }

            // PNG, GIF, images without a date and unparsable dates all end here.
            return null;
        }

        /// <summary>
        /// Converts the exif string (2023:02:02 14:46:14) to DateTime
        /// </summary>
        private static DateTime? ParseExifDateTime(string exifDateTime)
        {
            // Exif stores the date as "yyyy:MM:dd HH:mm:ss"
            if (DateTime.TryParseExact(
                exifDateTime,
                "yyyy:MM:dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime result))
            {
                // DateTimeStyles.None allows no extra whitespace. A value such as "2019:07:01
                // 08:30:00" parses to 1 July 2019, 08:30:00 with DateTimeKind.Unspecified, because
                // Exif carries no time zone.
                return result;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Checks the activity execution conditions
        /// </summary>
        private void CheckActivityConditions(ActivityContainer act, BaseDocumentProcess docProcess)
        {
            var processId = docProcess.EntityProcess.Id;
            switch ((act.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionType)
            {
                // NotSet evaluates nothing, and every document keeps its current
                // CanExecuteDocument flag.
                case ActivityConditionTypes.None:
                    break;

                case ActivityConditionTypes.Script:
                    {
                        var classTypeScript =
                            (act.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionTypeObject
                                as ActivityConditionTypeScript;

                        Type classType = null;

                        // The scripting assembly is matched by the project ID appearing anywhere
                        // in its full name. The first match wins.
                        var dynAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(act.ActivitySettings.ProjectId.ToString()))
                                          ?? throw new Exception("Scripting assembly was not loaded");

                        // Class names are compared case-insensitively. If several exported types
                        // match, the first one is used.
                        classType = dynAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(classTypeScript.ScriptClass, StringComparison.InvariantCultureIgnoreCase))
                                    ?? throw new Exception("Script activity condition '" + classTypeScript.ScriptClass + "' has no corresponding class in scripting solution");

                        Action<string> logDebug = (s) =>
                        {
                            Progress.Report(new ProgressMessage(message: s, processId: processId));
                        };

                        Action<string> logInfo = (s) =>
                        {
                            Progress.Report(new ProgressMessage(message: s, processId: processId, type: ProgressTypes.Normal));
                        };

                        // The script class needs a public parameterless constructor and must
                        // derive from ActivityConditionScriptBase. Otherwise this line throws.
                        ActivityConditionScriptBase sca = (ActivityConditionScriptBase)Activator.CreateInstance(classType);
                        sca.LogInfo = logInfo;
                        sca.LogMsg = logDebug;
                        sca.CancellationToken = Ct;
                        sca.ActivityName = act.Name;
                        sca.ProfileName = act.SettingsName;
                        sca.Batch = new SCProcess();
                        sca.Batch.Initialize(docProcess);

                        var sc = new SCProcess();
                        sc.Initialize(docProcess);

                        // A null IsPartialValidationValid counts as valid here, so only documents
                        // explicitly marked invalid or already completed are skipped. Skipped
                        // documents keep whatever CanExecuteDocument value they had before.
                        foreach (var doc in docProcess.AllExportDocuments.Where(p => p.IsPartialValidationValid != false && !p.IsProcessCompleted))
                        {
                            doc.CanExecuteDocument = sca.CanExecuteDocument(new SCDocument(doc));
                        }
                    }
                    break;

                default:
                    // Unknown condition types stop the activity instead of being treated as
                    // NotSet.
                    throw new Exception("Invalid activity condition type: " + (act.ActivityConditionSettings as ActivityConditionSettings).ActivityConditionType.ToString());
            }
        }

        /// <summary>
        /// Normalizes documents with Anonymize before an Anonymize activity starts,
        /// using the settings of the workflow's recognition activity with Anonymize logic.
        /// </summary>
        private void EnsureAnonymizeDocuments(IActivityContainer act, BaseDocumentProcess docProcess, CancellationToken ct)
        {
            if (act.ActivityType is not (WorkflowType.Redaction or WorkflowType.AnonymizeAsync))
            {
                return;
            }

            // Only an explicit non-default profile continues. Null settings and default settings
            // both return here.
            if (act.ActivitySettings?.IsDefault != false)
            {
                return;
            }

            var mainRecognition = docProcess.SelectedWorkflow?.Activities
                .FirstOrDefault(p => p.ActivityType == WorkflowType.Recognition
                    && p.ActivitySettings is Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings r
                    && !p.ActivitySettings.IsDefault
                    && r.Logic == Brateria.Enterprise.Activities.Recognition.Settings.RecognitionLogic.Anonymize);

            if (mainRecognition?.ActivitySettings is not Brateria.Enterprise.Activities.Recognition.Settings.RecognitionSettings recognitionSettings)
            {
                return;
            }

            // Document types are applied before the empty-document check below, so
            // CurrentAssignedDocumentTypes changes even when nothing is normalized.
            ApplyActivityDocumentTypes(act, docProcess);

            // Documents without media are left out, because the separator delegate reads
            // doc.Media[0].
            var docs = docProcess.CurrentExportDocuments.Where(p => p.Media is { Count: > 0 }).ToList();
            if (!docs.Any())
            {
                return;
            }

            Progress.Report(new ProgressMessage(
                message: $"Normalizing {docs.Count} document(s) with Anonymize before {act.ActivityType}.",
                processId: docProcess.EntityProcess.Id,
                type: ProgressTypes.Normal
            ));

            // Each page becomes its own document, and only the media is split.
            var settingsSep = new SeparationSettings
            {
                SeparationType = SeparationTypes.Fixed,
                IsSplitMediaOnly = true
            };

            var normalizer = AbbyyEngineServiceFactory.Create();

            // The separator and merger are created anew for each document and share the same
            // cancellation token.
            normalizer.NormalizeAnonymize(
                docs,
                recognitionSettings,
                docProcess,
                doc => new Separator(Progress, docProcess.EntityProcess.Id, ct).SeparatePages(doc, settingsSep, doc.Media[0], docProcess),
                doc => new Merger(Progress, docProcess.EntityProcess.Id, ct).MergePdfAfterRecognition(doc, recognitionSettings.EnhancedCompression),
                Progress,
                docProcess.EntityProcess.Id,
                ct
            );
        }

        /// <summary>
        /// Resolves assigned document types for an activity.
        /// The activity may explicitly specify assigned document type IDs, or use all document types.
        /// </summary>
        private static void ApplyActivityDocumentTypes(IActivityContainer act, BaseDocumentProcess docProcess)
        {
            if (act.IsEnableAssignedDocumentTypes)
            {
                // The result follows the order of CurrentDocumentTypes, not
                // AssignedDocumentTypeIds. IDs with no matching document type are ignored.
                docProcess.CurrentAssignedDocumentTypes =
                    docProcess.CurrentDocumentTypes
                        .Where(p => act.AssignedDocumentTypeIds.Any(q => q.Equals(p.Id)))
                        .ToList();
            }
            else
            {
                docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.ToList();

                // Assignable types are added only when their ID is not already present, so no
                // duplicates are added.
                foreach (var dt in docProcess.AssignableDocumentTypes)
                {
                    if (!docProcess.CurrentAssignedDocumentTypes.Any(p => p.Id.Equals(dt.Id)))
                    {
                        docProcess.CurrentAssignedDocumentTypes.Add(dt);
                    }
                }
            }
        }

        #region Process

        /// <summary>
        /// Logs the start of the processing of a document process in a workflow
        /// If parameter storeState is set to true, a copy of the document process is stored
        /// in the state it was in before the start of the activity, for debug purposes or faster crash recovery
        /// </summary>
        private string LogStartProcessStep(BaseDocumentProcess docProcess, IActivityContainer act, WorkflowState state, bool storeState, bool isDownloadStep = false, bool isRuleMatchStep = false, string path = null)
        {
            docProcess.ConfigId = Global.LoadedConfigId;

            docProcess.StoreProcessId();

            if (storeState)
            {
                // Create state files

                path = Path.Combine(docProcess.BatchStatesFolder, DateTime.Now.ToString("HHmmssfff") + "_" + act.Name + ".json");

                if (File.Exists(path))
                {
                    // An existing snapshot with the same name is replaced rather than appended to.
                    File.Delete(path);
                }

                // TypeNameHandling.Auto writes type names for polymorphic members, so a reload can
                // restore the derived types.
                JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);

                using (var sw = new StreamWriter(path))
                using (var writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, docProcess);
                }

                var p = docProcess.EntityProcess;
                // The snapshot path is recorded on the process entity so the state can be found
                // later.
                p.ExternalProcessObjectPath = path;
                p.ActivityState = WorkflowState.Processing;
            }

            var serviceIndex = Global.ResolveServiceIndex(1);
            if (isDownloadStep)
            {
                // When storeState is false, the caller's path is logged and returned unchanged.
                ReportDataHandler.LogDownloadProcessStep(_imp.BaseSettings.DataBaseSettings, docProcess, Environment.MachineName + "\\Service_" + serviceIndex, path);
            }
            else if (isRuleMatchStep)
            {
                // A rule match step is logged as Finished straight away.
                ReportDataHandler.LogRuleMatchProcessStep(_imp.BaseSettings.DataBaseSettings, docProcess, Environment.MachineName + "\\Service_" + serviceIndex, path, WorkflowState.Completed);
            }
            else
            {
                ReportDataHandler.LogStartProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, act, Environment.MachineName + "\\Service_" + serviceIndex, false, path);
            }

            return path;
        }

        /// <summary>
        /// Logs the step of a batch suspended before the given activity (API import): the batch
        /// file already stored is logged as its state path. With settingsNeeded the activity's
        /// settings profile is loaded first, so that the step names it.
        /// </summary>
        private string LogStartProcessStep(BaseDocumentProcess docProcess, IActivityContainer act, bool settingsNeeded)
        {
            if (settingsNeeded)
                _ = act.ActivitySettings;

            return LogStartProcessStep(docProcess, act, WorkflowState.Ready, false, path: docProcess.EntityProcess.ExternalProcessObjectPath);
        }

        /// <summary>
        /// Gets called when a workflow has completed
        /// </summary>
        private string LogImportCompleted(BaseDocumentProcess docProcess, IActivityContainer act, bool storeState)
        {
            docProcess.ConfigId = Global.LoadedConfigId;

            // Workflow completed, end progress

            docProcess.StoreProcessId();

            string path = null;

            if (storeState)
            {

                // This name has no time prefix, so each completion overwrites the previous
                // snapshot of the same activity.
                path = Path.Combine(docProcess.BatchStatesFolder, act.Name + ".json");

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                JsonSerializer serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);

                using (var sw = new StreamWriter(path))
                using (var writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, docProcess);
                }

                var p = docProcess.EntityProcess;
                p.ExternalProcessObjectPath = path;
                p.ActivityState = WorkflowState.Processing;
            }

            return path;
        }
        #endregion

        #region Timeouts

        private BaseDocumentProcess TimeoutActiveDocProcess { get; set; }
        private IActivityContainer TimeoutActiveActivity { get; set; }

        /// <summary>
        /// Starts the timeout timer for the given activity
        /// </summary>

        private void StartActivityTimeoutTask(BaseDocumentProcess docProcess, IActivityContainer act, CancellationToken ctAct)
        {
            var wf = docProcess.SelectedWorkflow;

            // Test runs never start the timeout timer.
            if (IsTest)
            {
                return;
            }

            // not for external activities
            if (!wf.ExternalActivities.Contains(act.ActivityType))
            {
                if (CoreSettings.MainErrorHandlingSettings?.SendAlertMailOnActivityTimeout == true)
                {
                    // Without a timer instance no timeout alert is ever raised, even when the
                    // setting is on.
                    if (TimeoutNotificationTimer != null)
                    {
                        // if still running stop the previous timer, to restart everything
                        TimeoutNotificationTimer?.Stop();

                        // Set timeout time for timeout interval temporary (converting seconds to miliseconds first)
                        TimeoutNotificationTimer.Interval = CoreSettings.MainErrorHandlingSettings.ActivityTimeout * 1000;

                        // Start the timer for every activity. If the timer interval expires, send a time-out email.
                        TimeoutNotificationTimer.Start();

                        // Only one activity is tracked at a time. Each start replaces the process
                        // and activity that the elapsed handler will report.
                        TimeoutActiveDocProcess = docProcess;
                        TimeoutActiveActivity = act;
                    }
                }
            }
        }
        private void TimeoutNotificationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped before mailing, so one start gives at most one alert, whatever
            // AutoReset is set to.
            TimeoutNotificationTimer?.Stop();

            // No alert is mailed once the connector's token is cancelled.
            if (!Ct.IsCancellationRequested)
            {
                SendNotificationActivityTimeout(TimeoutActiveDocProcess, TimeoutActiveActivity);
            }
        }
        #endregion

        #region IDisposable implementation

        public virtual void Dispose()
        {
            TimeoutNotificationTimer?.Dispose();
            GC.SuppressFinalize(this);
        }
        #endregion


        /// <summary>
        /// Sends an alert mail when an activity has exceeded the maximum process time.
        /// </summary>
        public void SendNotificationActivityTimeout(BaseDocumentProcess docProcess, IActivityContainer act)
        {
            var mainErrorHandlingSettings = CoreSettings.MainErrorHandlingSettings;

            try
            {
                var processId = 0;
                // Without a process, the messages are reported under process ID 0.
                if (docProcess != null)
                {
                    processId = docProcess.EntityProcess.Id;
                }

                // Sending also depends on SendAlertMailOnActivityTimeout. With it off, only the catch
                // below can report anything.
                if (mainErrorHandlingSettings.SendAlertMailOnActivityTimeout)
                {
                    Progress.Report(new ProgressMessage(
                        message: "Sending activity timeout alert mail to " + mainErrorHandlingSettings.OutgoingMailErrorTo,
                        processId: processId
                    ));

                    var subject =
                        "Activity '" + act.Description + "' has exceeded the maximum process time";

                    // Field placeholders are resolved first, then the two timeout placeholders.
                    // For example, {CEActivityTimeout} becomes "300".
                    var textBody = BaseFieldPop.ConvertText(CoreSettings.MainErrorHandlingSettings.BodyActivityTimeout, docProcess);

                    textBody = textBody.Replace("{CEActivityTimeout}", CoreSettings.MainErrorHandlingSettings.ActivityTimeout.ToString());
                    textBody = textBody.Replace("{CEActivityName}", act.Name);

                    var errorMsg = new MailMessage()
                    {
                        From = mainErrorHandlingSettings.OutgoingMailSettingsError.From,
                        To = mainErrorHandlingSettings.OutgoingMailErrorTo,
                        Subject = subject,
                    };

                    // This picks the format by a text heuristic. A body containing "html", "</" or
                    // "/>" is sent as HTML, anything else as plain text.
                    if (textBody.Contains("html") || textBody.Contains("</") || textBody.Contains("/>"))
                    {
                        errorMsg.HtmlBody = textBody;
                    }
                    else
                    {
                        errorMsg.Body = textBody;
                    }

                    OutgoingMailSender.Send(mainErrorHandlingSettings.OutgoingMailSettingsError, errorMsg, Ct, msg =>
                        {
                            Progress.Report(new ProgressMessage(message: msg, processId: processId));
                        }, false);

                    Progress.Report(new ProgressMessage(
                        message: "Email sent successfully",
                        processId: processId
                    ));
                }
            }
            catch (Exception ex)
            {
                // Mail failures are reported with their stack trace and never rethrown, so a
                // timeout alert cannot break the caller.
                Progress.Report(new ProgressMessage("ERROR: failed to send activity timeout alert email to '"
                    + mainErrorHandlingSettings.OutgoingMailErrorTo + "' ... " + ex.Message + " : " + ex.StackTrace, ex, docProcess, false));
            }
        }

        /// <summary>
        /// Gets called after import completion. Be sure to catch all thrown exceptions since this method is not catched anywhere else.
        /// </summary>
        protected void FinalizeAccountProcess()
        {
            try
            {

            }
            finally
            {
                // Disconnect runs even if the try block throws. If Disconnect itself throws,
                // IsExecutionFinished stays unset.
                Disconnect();
            }

            Importer.IsExecutionFinished = true;
        }

        protected string RemoveInvalidPathChars(string s)
        {
            var allowedChars = "";
            // The invalid set depends on the platform. On Windows, "a:b/c" becomes "abc". An empty
            // input gives an empty result.
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var chr in s)
            {
                if (!invalidChars.Contains(chr))
                {
                    allowedChars += chr;
                }
            }

            return allowedChars;
        }

        protected void ArchiveMessageError(BaseDocumentProcess docProcess)
        {
            // CancellationToken.None lets error archiving finish even after the connector's token
            // has been cancelled.
            var archiver = new Archiver(Progress, docProcess.ProcessId, CancellationToken.None)
            {
                FieldPop = BaseFieldPop
            };
            archiver.ArchiveMessageError(docProcess, docProcess.SelectedWorkflow.GetActivityByType<ArchiveSettingsError>());

            // The reply error step runs after archiving, and only if archiving did not throw.
            ArchiveMessageReplyError(docProcess);
        }
}
}
