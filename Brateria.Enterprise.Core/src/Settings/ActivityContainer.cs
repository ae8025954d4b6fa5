/*
 * Represents one configured step of a document workflow. It resolves the step's settings profile,
 * creates the matching activity object for its ActivityType, and runs that object against a
 * document process. ExecuteActivity first decides which document types the step sees and whether
 * there is anything to process. It then calls GenerateActivity and runs the result either directly
 * or, for plugin activities, through ProcessPluginActivity on an SCProcess wrapper. After a
 * successful run it appends a snapshot of the batch to a per-process structure log. Cancellation
 * is absorbed except during folder hash calculation; other failures run the workflow's error
 * script at most once per BaseDocumentProcess and are then rethrown.
 */
#region using directives ===============================================================

using System.Diagnostics;

using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Agent;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Abbyy;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Scripting.Objects;

using AaAgent = Brateria.Enterprise.Activities.Agent;
using AaAnnotations = Brateria.Enterprise.Activities.Annotations;
using AaArchive = Brateria.Enterprise.Activities.Archive;
using AaClassification = Brateria.Enterprise.Activities.Classification;
using AaCondition = Brateria.Enterprise.Activities.Condition;
using AaDocReview = Brateria.Enterprise.Activities.DocReview;
using AaDossierManager = Brateria.Enterprise.Activities.DossierManager;
using AaDuplicateRemoval = Brateria.Enterprise.Activities.DuplicateRemoval;
using AaElasticFeeder = Brateria.Enterprise.Activities.ElasticFeeder;
using AaExportGeneral = Brateria.Enterprise.Activities.ExportGeneral;
using AaExportKc = Brateria.Enterprise.Activities.ExportKc;
using AaExtInfoExport = Brateria.Enterprise.Activities.ExtInfoExport;
using AaExtraction = Brateria.Enterprise.Activities.Extraction;
using AaFileConverter = Brateria.Enterprise.Activities.FileConverter;
using AaFileInsertion = Brateria.Enterprise.Activities.FileInsertion;
using AaInventory = Brateria.Enterprise.Activities.Inventory;
using AaMerge = Brateria.Enterprise.Activities.Merge;
using AaMetadataCleaning = Brateria.Enterprise.Activities.MetadataCleaning;
using AaMetadataInventory = Brateria.Enterprise.Activities.MetadataInventory;
using AaMip = Brateria.Enterprise.Activities.Mip;
using AaNotify = Brateria.Enterprise.Activities.MailNotification;
using AaPackaging = Brateria.Enterprise.Activities.Packaging;
using AaRemoval = Brateria.Enterprise.Activities.Removal;
using AaRouting = Brateria.Enterprise.Activities.Routing;
using AaScript = Brateria.Enterprise.Activities.Scripting;
using AaScripting = Brateria.Enterprise.Activities.Scripting;
using AaSeparation = Brateria.Enterprise.Activities.Separation;
using AaSoev = Brateria.Enterprise.Activities.Soev;
using AaSort = Brateria.Enterprise.Activities.Sort;
using AaStuf = Brateria.Enterprise.Activities.Stuf;
using AaValidation = Brateria.Enterprise.Activities.Validation;
using AaZoneRemoval = Brateria.Enterprise.Activities.ZoneRemoval;
using AaZoneSelection = Brateria.Enterprise.Activities.ZoneSelection;

#endregion

namespace Brateria.Enterprise.Core.Settings;

/// <summary>
/// Marked serializable, so every instance field of this class is part of the serialized workflow;
/// the settings profile itself is looked up through ActivitySettingsId rather than held here.
/// </summary>
[Serializable]
public class ActivityContainer : ActivityContainerBase
{
    /// <summary>
    /// Each new container gets a fresh random Id. AssignedDocumentTypeIds starts with one fixed id,
    /// and there is an empty condition set and an empty end point list, so later code can use these
    /// collections without null checks.
    /// </summary>
    public ActivityContainer()
    {
        Id = Guid.NewGuid();
        AssignedDocumentTypeIds.Add(new Guid("11111111-1111-1111-1111-111111111111")); //#CodingGuideline ok for initalization
        ActivityConditionSettings = new ActivityConditions.ActivityConditionSettings();
        EndPoints = new List<WorkflowEndPoint>();
    }

    /// <summary>
    /// Computed on every read, so ExecuteActivity repeats this lookup each time it touches
    /// ActivitySettings.
    /// </summary>
    public override SettingsProfile ActivitySettings
    {
        get
        {
            // Scripting steps resolve from RuleProfiles with First, which throws
            // InvalidOperationException when no profile has ActivitySettingsId.
            if (ActivityType == ActivityTypes.Scripting)
            {
                return ProfilesCollection.RuleProfiles.First(p => p.Id == ActivitySettingsId);
            }
            else
            {
                // All other types go through the global lookup, but only while this collection is
                // non-null; otherwise the property yields null.
                if (ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles != null)
                {
                    return ProfilesCollection.LoadSettingsGlobal(ActivitySettingsId);
                }

                return null;
            }
        }
    }

    /// <summary>
    /// Executes the configured error script if available and if not running already.
    /// </summary>
    /// <param name="docProcess">process</param>
    /// <param name="containerSrc">activity container that raised the error</param>
    /// <param name="ex">original exception</param>
    /// <param name="isGlobalError">the error is on global batch level not single document</param>
    /// <param name="pop">field populator</param>
    /// <param name="progress">progress reporter</param>
    /// <param name="ct">cancellation token</param>
    /// <param name="processId">process id</param>
    /// <returns>result of the error script, false if none was executed</returns>
    internal static bool ExecuteScriptErrorActivity(IDocumentProcess docProcess, IActivityContainer containerSrc, Exception ex, bool isGlobalError, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
    {
        // Returns false without touching anything when there is no workflow, no activity list or
        // no exception to report.
        if (docProcess?.ISelectedWorkflow?.Activities == null || ex == null)
        {
            return false;
        }

        // The once-per-process flag only exists on BaseDocumentProcess; other IDocumentProcess
        // implementations are never stopped here.
        if (docProcess is BaseDocumentProcess { ScriptErrorActivityExecuted: true })
        {
            // Error script already executed for this process.
            return false;
        }

        // Uses the first ScriptingError activity in the selected workflow; any later ones are
        // ignored. A missing activity, a profile of another type or a default profile all mean no
        // script.
        var errorActivity = docProcess.ISelectedWorkflow.Activities.FirstOrDefault(p => p.ActivityType == ActivityTypes.ScriptingError);
        var errorSettings = errorActivity?.ActivitySettings as AaScript.Settings.ScriptSettings;
        if (errorSettings == null || errorSettings.IsDefault)
        {
            // No error script configured in this workflow.
            return false;
        }

        // The flag is set before the script runs and is never reset. A failure inside the error
        // script therefore cannot start it again, and a later failing activity in the same process
        // will not run it either.
        var baseDocProcess = docProcess as BaseDocumentProcess;
        if (baseDocProcess != null)
        {
            // Set the flag immediately to prevent recursive execution
            baseDocProcess.ScriptErrorActivityExecuted = true;
        }

        try
        {
            progress.Report(new ProgressMessage("Executing error script activity: " + errorSettings.Name, processId, ProgressTypes.Normal));
            // A new Script instance is created just for this call; ExecuteError receives the
            // failing container and exception so the script can inspect them.
            var errorScriptActivity = new AaScript.Script(progress, processId, ct);
            return errorScriptActivity.ExecuteError(docProcess, errorSettings, containerSrc, ex, isGlobalError, pop);
        }
        catch (Exception errEx)
        {
            // Script failures are only reported and turned into false; the caller's original
            // exception is still the one that propagates.
            progress.Report(new ProgressMessage("Error script activity '" + errorSettings.Name + "' failed: " + errEx.Message, errEx, docProcess, false));
            return false;
        }
    }

    /// <summary>
    /// Creates a new activity object on every call, passing the shared progress sink, process id
    /// and token. Only Conversion also uses the account's sanitation mode. Redaction and
    /// Recognition obtain a new engine service from AbbyyEngineServiceFactory each time.
    /// </summary>
    private IActivity GenerateActivity(IProgress<ProgressMessage> progress, CancellationToken ct, int processId, FileSanitizer.SanitationModes sanitationMode)
    {
        switch (ActivityType)
        {
            case ActivityTypes.AnnotationText:
                {
                    return new AaAnnotations.AnnotationTextPrinter(progress, processId, ct);
                }

            case ActivityTypes.AnnotationBarcode:
                {
                    return new AaAnnotations.AnnotationBarcodePrinter(progress, processId, ct);
                }

            case ActivityTypes.Conversion:
                {
                    return new AaFileConverter.FileConverter(progress, processId, ct, sanitationMode);
                }

            case ActivityTypes.Separation:
                {
                    return new AaSeparation.Separator(progress, processId, ct);
                }

            case ActivityTypes.Extraction:
                {
                    return new AaExtraction.Extractor(progress, processId, ct);
                }

            case ActivityTypes.Validation:
                {
                    return new AaValidation.Validator(progress, processId, ct);
                }

            case ActivityTypes.ZoneSelection:
                {
                    return new AaZoneSelection.ZoneSelector(progress, processId, ct);
                }

            case ActivityTypes.DocReview:
                {
                    return new AaDocReview.DocReviewer(progress, processId, ct);
                }

            case ActivityTypes.FileInsertion:
                {
                    return new AaFileInsertion.FileInserter(progress, processId, ct);
                }

            case ActivityTypes.StufImporter:
                {
                    return new AaStuf.StufImporter(progress, processId, ct);
                }

            case ActivityTypes.StufExporter:
                {
                    return new AaStuf.StufExporter(progress, processId, ct);
                }

            case ActivityTypes.ExportDossierManager:
                {
                    return new AaDossierManager.Exporter(progress, processId, ct);
                }

            case ActivityTypes.ElasticFeeder:
                {
                    return new AaElasticFeeder.Exporter(progress, processId, ct);
                }

            case ActivityTypes.SoevCollectionFeeder:
                {
                    return new AaSoev.Exporter(progress, processId, ct);
                }

            case ActivityTypes.MipHandler:
                {
                    return new AaMip.MipHandler(progress, processId, ct);
                }

            case ActivityTypes.Packaging:
                {
                    return new AaPackaging.Packager(progress, processId, ct);
                }

            case ActivityTypes.Sorting:
                {
                    return new AaSort.Sorter(progress, processId, ct);
                }

            case ActivityTypes.Scripting:
                {
                    return new AaScript.Script(progress, processId, ct);
                }

            case ActivityTypes.Classification:
                {
                    return new AaClassification.Classifier(progress, processId, ct);
                }

            case ActivityTypes.Merging:
                {
                    return new AaMerge.Merger(progress, processId, ct);
                }

            case ActivityTypes.MetadataCleaning:
                {
                    return new AaMetadataCleaning.MetadataCleaner(progress, processId, ct);
                }

            case ActivityTypes.MetadataInventory:
                {
                    return new AaMetadataInventory.MetadataInventory(progress, processId, ct);
                }

            case ActivityTypes.Inventory:
                {
                    return new AaInventory.Inventory(progress, processId, ct);
                }

            case ActivityTypes.DupRemoval:
                {
                    return new AaDuplicateRemoval.DuplicateRemover(progress, processId, ct);
                }

            // This type is still listed in ActivityTypes but always fails here, so a workflow that
            // contains it stops at this step.
            case ActivityTypes.PdfTagging:
                {
                    throw new NotSupportedException("PDF tagging has been removed and is not available in the core runtime.");
                }

            case ActivityTypes.Redaction:
                {
                    return new AbbyyRedactionActivity(AbbyyEngineServiceFactory.Create(), progress, processId, ct);
                }

            case ActivityTypes.Removal:
                {
                    return new AaRemoval.Remover(progress, processId, ct);
                }

            case ActivityTypes.ZoneRemoval:
                {
                    return new AaZoneRemoval.ZoneRemover(progress, processId, ct);
                }

            case ActivityTypes.NotificationsImpFw:
                {
                    return new AaNotify.MailNotifierFw(progress, processId, ct);
                }

            case ActivityTypes.NotificationsImpReply:
                {
                    return new AaNotify.MailNotifierReply(progress, processId, ct);
                }

            case ActivityTypes.NotificationsImpOther:
                {
                    return new AaNotify.MailNotifierOther(progress, processId, ct);
                }

            case ActivityTypes.Archiving:
                {
                    return new AaArchive.Archiver(progress, processId, ct);
                }

            // Recognition gets no activity of its own from the switch. It wraps the engine with
            // two callbacks that reuse the separation and merge activities.
            case ActivityTypes.Recognition:
                {
                    // Fixed separation limited to splitting media; these settings are captured by
                    // the separatePages callback and shared by all of its calls.
                    var separationSettings = new SeparationSettings
                    {
                        SeparationType = SeparationTypes.Fixed,
                        IsSplitMediaOnly = true
                    };

                    var recognitionSettings = ActivitySettings as Activities.Recognition.Settings.RecognitionSettings;
                    // Read once when the activity is created. It is false when the profile is not
                    // a RecognitionSettings or is null, and later changes to the profile do not
                    // reach the merge callback.
                    var enhancedCompression = recognitionSettings is { EnhancedCompression: true };

                    return new AbbyyRecognitionActivity(
                        AbbyyEngineServiceFactory.Create(),
                        progress, processId, ct,
                        separatePages: doc =>
                        {
                            // Each callback call builds its own Separator. Only the document's
                            // first Media entry is handed over for page separation.
                            var separator = new AaSeparation.Separator(progress, processId, ct);
                            separator.SeparatePages(doc, separationSettings, doc.Media[0], null);
                        },
                        mergePages: doc =>
                        {
                            // The merge after recognition likewise uses a fresh Merger per call
                            // and the enhancedCompression value captured above.
                            var merger = new AaMerge.Merger(progress, processId, ct);
                            merger.MergePdfAfterRecognition(doc, enhancedCompression);
                        });
                }

            case ActivityTypes.Routing:
                {
                    return new AaRouting.Router(progress, processId, ct);
                }

            case ActivityTypes.Agent:
                {
                    return new AaAgent.Agent(progress, processId, ct);
                }

            case ActivityTypes.ExportExtInfo:
                {
                    return new AaExtInfoExport.ExtInfoExporter(progress, processId, ct);
                }

            case ActivityTypes.ExportGeneral:
                {
                    return new AaExportGeneral.GeneralExporter(progress, processId, ct);
                }


            case ActivityTypes.ExportKofaxCapture:
                {
                    // Runtime platform check: on any non-Windows OS this type throws instead of
                    // creating the exporter.
                    if (!OperatingSystem.IsWindows())
                    {
                        throw new PlatformNotSupportedException("Kofax Capture export is not available in the cloud-native runtime.");
                    }

                    return new AaExportKc.KcExporter(progress, processId, ct);
                }

            // Any type without a case lands here, including ScriptingError, which runs only
            // through ExecuteScriptErrorActivity.
            default:
                throw new Exception("Unknown activity type: " + ActivityType);
        }
    }

    /// <summary>
    /// Inventory maintenance steps report that they need no documents, so ExecuteActivity runs them
    /// on an empty batch instead of skipping them.
    /// </summary>
    public override bool IsRequireDocsForProcess => !IsInventoryMaintenance && base.IsRequireDocsForProcess;

    /// <summary>
    /// True for an exact-match inventory duplicate rebuild or a folder hash calculation; both are
    /// judged from the current profile.
    /// </summary>
    private bool IsInventoryMaintenance => IsInventoryDuplicateRebuild || IsFolderHashCalculation;

    /// <summary>
    /// Besides marking maintenance work, this also changes error handling in ExecuteActivity: a
    /// folder hash run lets cancellation propagate instead of ending quietly.
    /// </summary>
    private bool IsFolderHashCalculation
    {
        get
        {
            if (ActivityType == ActivityTypes.Inventory)
            {
                return ActivitySettings is AaInventory.Settings.InventorySettings { InventoryAction: AaInventory.Settings.InventoryActions.FolderContentHashes };
            }

            return false;
        }
    }

    private bool IsInventoryDuplicateRebuild
    {
        get
        {
            if (ActivityType == ActivityTypes.DupRemoval)
            {
                var s = ActivitySettings as AaDuplicateRemoval.Settings.DupRemovalSettings;
                return s != null && s.DupRemovalType == AaDuplicateRemoval.Settings.DupRemovalTypes.ExactMatchInventory;
            }

            return false;
        }
    }

    /// <summary>
    /// The inner try turns cancellation into a quiet return. The outer try runs the error script
    /// for everything that still escapes, except cancellation of a folder hash run.
    /// </summary>
    public override void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId)
    {
        try
        {
            try
            {
                // A step counts as disabled when its profile is the default one or is an e-mail
                // notification profile with Enabled off.
                if (ActivitySettings.IsDefault || ActivitySettings is AaNotify.Settings.EmailNotificationSettings { Enabled: false })
                {
                    // A disabled general export that stores statistics still runs, so the
                    // statistics batch structure is produced. Every other disabled step only logs
                    // and returns, skipping the document check and the structure log at 504.
                    if (ActivityType == ActivityTypes.ExportGeneral && StoreInStatistics)
                    {
                        progress.Report(new ProgressMessage(("Activity: " + Name).PadRight(50) + " is disabled and will only generate a statistics batch structure", processId, ProgressTypes.Normal));

                        if (IsEnableAssignedDocumentTypes)
                        {
                            // Keeps only current types whose Id is in AssignedDocumentTypeIds. For
                            // example, current types A, B and C with assigned ids of A and C give
                            // A and C.
                            docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.Where(p => AssignedDocumentTypeIds.Any(q => q.Equals(p.Id))).ToList();
                        }
                        else
                        {
                            // Assigns the same list object as CurrentDocumentTypes instead of a
                            // copy as at 446, and does not add AssignableDocumentTypes.
                            docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes;
                        }

                        progress.Report(new ProgressMessage("Assigned Documenttypes: " + string.Join(";", docProcess.CurrentAssignedDocumentTypes.Select(p => p.Name)), processId, ProgressTypes.Normal));

                        var statAct = GenerateActivity(progress, ct, processId, ((BaseAccountSettings)docProcess.Account).SanitationMode);
                        if (statAct is ActivityPluginBase statActPl)
                        {
                            ProcessPluginActivity(statActPl, docProcess, ActivitySettings, pop, progress, processId, ct);
                        }
                        else
                        {
                            statAct.Execute(docProcess, ActivitySettings, pop);
                        }
                    }
                    else
                    {
                        progress.Report(new ProgressMessage(("Activity: " + Name).PadRight(50) + " is disabled and will not be executed", processId, ProgressTypes.Normal));
                    }

                    return;
                }

                progress.Report(new ProgressMessage(("Executing activity: " + Name).PadRight(50) + " -- Profile: " + ActivitySettings.Name, processId, ProgressTypes.Normal));

                if (IsEnableAssignedDocumentTypes)
                {
                    docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.Where(p => AssignedDocumentTypeIds.Any(q => q.Equals(p.Id))).ToList();
                }
                else
                {
                    // A copy is taken so the additions below do not change CurrentDocumentTypes.
                    // Assignable types missing by Id are appended: current A and B plus assignable
                    // B and C give A, B and C.
                    docProcess.CurrentAssignedDocumentTypes = docProcess.CurrentDocumentTypes.ToList();

                    foreach (var t in docProcess.AssignableDocumentTypes)
                    {
                        if (!docProcess.CurrentAssignedDocumentTypes.Any(p => p.Id.Equals(t.Id)))
                        {
                            docProcess.CurrentAssignedDocumentTypes.Add(t);
                        }
                    }
                }

                // The error count is appended to the progress line only when at least one document
                // is in error.
                var errDocCount = docProcess.AllExportDocumentsError.Count;
                progress.Report(new ProgressMessage($"Assigned Documenttypes: {string.Join(";", docProcess.CurrentAssignedDocumentTypes.Select(p => p.Name))} - Documentcount: {docProcess.CurrentExportDocuments.Count} {(errDocCount > 0 ? $"(Error: {errDocCount})" : "")}", processId, ProgressTypes.Normal));

                // The partial validation activity takes the other branch, which ignores
                // IsRequireDocsForProcess and PreventNoDocs.
                if (Id != docProcess.PartialValidationActivityId)
                {
                    // The step is skipped only when there are no current documents and all of
                    // these hold: documents are required, the step is not Routing, inventory
                    // errors cannot be finalized and it is not maintenance work. Routing always
                    // runs.
                    if (!docProcess.CurrentExportDocuments.Any() && IsRequireDocsForProcess && ActivityType != ActivityTypes.Routing && !CanFinalizeInventoryErrors(docProcess) && !IsInventoryMaintenance)
                    {
                        progress.Report(new ProgressMessage("No documents available", processId, ProgressTypes.Obsolete));
                        // With PreventNoDocs an empty batch becomes an exception. It is not a
                        // cancellation, so it passes the inner catches and reaches the error
                        // script.
                        if (PreventNoDocs)
                        {
                            throw new Exception("Activity '" + Name + "' does not allow batches without documents");
                        }
                    }
                    else
                    {
                        // Plugin activities need the SCProcess wrapper and callback wiring; every
                        // other IActivity receives the document process directly.
                        var act = GenerateActivity(progress, ct, processId, ((BaseAccountSettings)docProcess.Account).SanitationMode);
                        if (act is ActivityPluginBase actPl)
                        {
                            ProcessPluginActivity(actPl, docProcess, ActivitySettings, pop, progress, processId, ct);
                        }
                        else
                        {
                            act.Execute(docProcess, ActivitySettings, pop);
                        }
                    }
                }
                else
                {
                    // Clears IsPartialValidationValid on all export documents, including ones
                    // outside the current set, before the partial validation step runs again.
                    docProcess.AllExportDocuments.ForEach(p => p.IsPartialValidationValid = null);
                    if (!docProcess.CurrentExportDocuments.Any() && ActivityType != ActivityTypes.Routing && !CanFinalizeInventoryErrors(docProcess) && !IsInventoryMaintenance)
                    {
                        progress.Report(new ProgressMessage("No documents available", processId, ProgressTypes.Obsolete));
                    }
                    else
                    {
                        var act = GenerateActivity(progress, ct, processId, ((BaseAccountSettings)docProcess.Account).SanitationMode);
                        if (act is ActivityPluginBase actPl)
                        {
                            ProcessPluginActivity(actPl, docProcess, ActivitySettings, pop, progress, processId, ct);
                        }
                        else
                        {
                            act.Execute(docProcess, ActivitySettings, pop);
                        }
                    }
                }

                // Reached only after a completed run, not after a skip by return or a swallowed
                // cancellation. If docProcess is not a BaseDocumentProcess, the cast yields null
                // and LogBatchStructure's own catch absorbs the failure.
                LogBatchStructure(docProcess as BaseDocumentProcess, processId, progress, Name, ActivityType, ActivitySettings.Name);
            }
            catch (OperationCanceledException)
            {
                // Outside folder hash calculation, cancellation ends the step as if it had
                // finished. The step still gets no structure log and no error script.
                if (IsFolderHashCalculation)
                {
                    throw;
                }
            }
            catch (AggregateException ae)
            {
                // An AggregateException is only swallowed when its first inner exception is a
                // cancellation and this is not a folder hash run.
                if (IsFolderHashCalculation || ae.InnerException is not OperationCanceledException)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                // Any other failure is treated as part of cancellation once the token is
                // cancelled, so it is swallowed. Without a cancellation request it is rethrown.
                if (IsFolderHashCalculation || !ct.IsCancellationRequested)
                {
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (IsFolderHashCalculation)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The result is ignored and the error is passed as document level (isGlobalError
            // false). The bare throw keeps the original stack trace.
            ExecuteScriptErrorActivity(docProcess, this, ex, false, pop, progress, ct, processId);
            throw;
        }
    }

    /// <summary>
    /// True only for an inventory workflow whose step is an update by InventoryProcessPolicy and
    /// whose batch already has documents in error. In that case the step still runs with an empty
    /// current document set.
    /// </summary>
    private bool CanFinalizeInventoryErrors(IDocumentProcess process)
    {
        return process.ISelectedWorkflow?.WorkflowType == WorkflowType.Inventory &&
               AaInventory.Services.InventoryProcessPolicy.IsUpdate(this) &&
               process.AllExportDocumentsError.Any();
    }

    /// <summary>
    /// Does nothing unless StructureLogFolder is set and already exists; the folder is never
    /// created. Each call reads the whole log for the process, appends one item and writes
    /// everything back.
    /// </summary>
    public static void LogBatchStructure(BaseDocumentProcess docProcess, int processId, IProgress<ProgressMessage> progress, string activityName, ActivityTypes activityType, string settingsName)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Global.StructureLogFolder) &&
                Directory.Exists(Global.StructureLogFolder))
            {
                // One file per process, named after the id: process 42 uses 42.obl inside the
                // folder.
                var logname = Path.Combine(Global.StructureLogFolder, processId + ".obl");
                StructureLog logstruct = null;
                // TypeNameHandling.Auto writes type names where the declared type differs from the
                // runtime type, so polymorphic attachments and results read back as their real
                // types.
                var serializer = BrateriaJsonSerializer.CreateCompact(Newtonsoft.Json.TypeNameHandling.Auto);
                if (File.Exists(logname))
                {
                    using (var fs = new StreamReader(logname))
                    {
                        using (var w = new Newtonsoft.Json.JsonTextReader(fs))
                        {
                            logstruct = serializer.Deserialize<StructureLog>(w);
                        }
                    }
                }
                else
                {
                    logstruct = new StructureLog();
                }

                // The item holds references to the live attachment and extraction collections, so
                // it records their state at the moment of serialization below.
                var slistem = new StructureLogItem
                {
                    ActivityName = activityName,
                    ActivityType = activityType,
                    ProfileName = settingsName,
                    Documents = docProcess.Attachments,
                    ExtractionResults = docProcess.ExtractionResults
                };

                logstruct.Items.Add(slistem);


                // StreamWriter replaces the file, so the new content is the previous items plus
                // this one.
                using (var fs = new StreamWriter(logname))
                {
                    using (var w = new Newtonsoft.Json.JsonTextWriter(fs))
                    {
                        serializer.Serialize(w, logstruct);
                    }
                }
            }
        }
        catch (Exception)
        {
            //Workaround LOG Issue
        }
    }

    /// <summary>
    /// The plugin uses callbacks and token instead of the progress sink and populator, so all of
    /// them are set before Execute. Callers ignore the returned value.
    /// </summary>
    private bool ProcessPluginActivity(ActivityPluginBase act, IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop, IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        act.CancellationToken = ct;
        // LogMsg reports as Normal and LogInfo as Obsolete, the same level used for the "No
        // documents available" message.
        act.LogMsg = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Normal));
        act.LogInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Obsolete));
        // Path and text conversion are bound to this document process, so the plugin resolves
        // placeholders against the batch it is running on.
        act.GetValueAsPath = (s) => pop.ConvertPath(s, docProcess);
        act.GetValueAsText = (s) => pop.ConvertText(s, docProcess);

        var ret = false;
        // The plugin works on an SCProcess built from docProcess, not on the document process
        // itself; the same wrapper is exposed through act.Batch.
        var batch = new SCProcess();
        batch.Initialize(docProcess);
        act.Batch = batch;
        ret = act.Execute(batch, baseSettings);

        return ret;
    }

    public override List<ValidateResult> Validate(List<Guid> parentIds)
    {
        return base.Validate(parentIds);
    }

    /// <summary>
    /// Registers the stored profile again according to the paste rule, then passes the same rule on
    /// to the stored profile and the condition settings.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        switch (logic)
        {
            case RulePasteLogic.Keep:
                // Keep and Duplicate differ only in the flag passed to AddItemGlobal. Both then
                // point ActivitySettingsId at the stored profile's Id as it stands after the add.
                ProfilesCollection.AddItemGlobal(StoredActivitySettings, false);
                ActivitySettingsId = StoredActivitySettings.Id;
                break;

            case RulePasteLogic.Duplicate:
                ProfilesCollection.AddItemGlobal(StoredActivitySettings, true);
                ActivitySettingsId = StoredActivitySettings.Id;
                break;

            case RulePasteLogic.Overwrite:
                // Overwrite replaces the global entry and leaves ActivitySettingsId unchanged. Any
                // other rule value registers nothing but still reaches the calls below.
                ProfilesCollection.ReplaceItemGlobal(StoredActivitySettings);
                break;
        }

        StoredActivitySettings.UpdateFromStored(logic);
        ActivityConditionSettings.UpdateFromStored(logic);
    }
}
