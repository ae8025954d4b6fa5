/*
 * Runs a stored workflow against a set of test documents in a sandbox and collects one result per
 * document. ValidatePreflight checks the definition, the workflow, the selected and excluded
 * activities and the files, and runs nothing. Run clones the workflow under a fresh id and rewires
 * its activities. It registers that clone, a generated account and cloned extraction profiles in
 * shared static lists, processes every file as one document process inside a simulation scope,
 * then compares each output document with golden data. Its finally block removes what it
 * registered. OCR results can be read from and written back to sidecar files beside each document.
 */
using System.Diagnostics;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Processing.Contracts;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Holds no fields; every call works through the static profile, account and database lists it
/// reads and changes.
/// </summary>
public sealed class TestSuiteRunner
{
    /// <summary>
    /// Checks run in the order written, and the first failing one throws, so a caller sees one
    /// problem at a time; only Flow mode is accepted, and the summary carries the same sorted file
    /// list that Run would process.
    /// </summary>
    public TestSuitePreflightSummary ValidatePreflight(TestSuiteDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        if (definition.Mode != TestSuiteMode.Flow)
            throw new InvalidOperationException("Flow preflight only accepts a Flow test suite.");

        var workflow = ResolveWorkflow(definition);
        // One id set serves both selected-activity checks and the excluded-id check below.
        var activityIds = workflow.Activities.Select(activity => activity.Id).ToHashSet();
        ValidateSelectedActivity(definition.Flow.StartActivityId, "start", activityIds, workflow);
        ValidateSelectedActivity(definition.Flow.StopAfterActivityId, "stop-after", activityIds, workflow);
        // FirstOrDefault on a Guid sequence yields Guid.Empty when every id is found, so Empty
        // here means no mismatch; an excluded entry that is itself Guid.Empty also passes.
        var missingExcludedId = definition.Flow.ExcludedActivityIds
            .FirstOrDefault(id => !activityIds.Contains(id));
        if (missingExcludedId != Guid.Empty)
            throw new InvalidOperationException($"Excluded activity '{missingExcludedId:D}' is not in workflow '{workflow.Name}'.");

        // Names are matched ignoring case and blank names are skipped on both sides, the same rule
        // IsExcludedActivity applies at run time.
        var activityNames = workflow.Activities
            .Select(activity => activity.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingExcludedName = definition.Flow.ExcludedActivityNames
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name) && !activityNames.Contains(name));
        if (missingExcludedName != null)
            throw new InvalidOperationException($"Excluded activity '{missingExcludedName}' is not in workflow '{workflow.Name}'.");

        // A blank root folder is allowed; only a non-blank root that does not exist fails.
        if (!string.IsNullOrWhiteSpace(definition.Source.RootFolder) &&
            !Directory.Exists(definition.Source.RootFolder))
            throw new DirectoryNotFoundException("Test suite source root not found: " + definition.Source.RootFolder);

        // Explicit files are checked strictly here, whereas ResolveDocumentFiles silently drops
        // missing ones.
        var missingFile = definition.Source.DocumentFiles.FirstOrDefault(file => !File.Exists(file));
        if (missingFile != null)
            throw new FileNotFoundException("Explicit test document not found: " + missingFile, missingFile);

        var documentFiles = ResolveDocumentFiles(definition);
        if (documentFiles.Count == 0)
            throw new InvalidOperationException("The test suite does not contain any supported documents.");

        return new TestSuitePreflightSummary(
            workflow.Id,
            workflow.Name ?? string.Empty,
            workflow.Activities.Count,
            documentFiles.Count,
            documentFiles);
    }

    /// <summary>
    /// Benchmark modes are rejected up front; Flow mode continues. Errors during preparation or
    /// processing mark the document results as failed and are then rethrown, not returned.
    /// </summary>
    public TestSuiteRunResult Run(
        CoreSettings settings,
        TestSuiteDefinition definition,
        IProgress<ProgressMessage>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The connector always gets a progress reporter, even if the caller passed none.
        progress ??= new Progress<ProgressMessage>();
        definition.Validate();
        if (definition.Mode == TestSuiteMode.ClassificationBenchmark)
            throw new InvalidOperationException("Use ClassificationBenchmarkRunner for a classification benchmark suite.");
        if (definition.Mode == TestSuiteMode.BertOptimizationBenchmark)
            throw new InvalidOperationException("Use BertOptimizationBenchmarkRunner for a BERT optimization benchmark suite.");

        var resolvedWorkflow = ResolveWorkflow(definition);
        var result = new TestSuiteRunResult(definition)
        {
            WorkflowId = resolvedWorkflow.Id,
            WorkflowName = resolvedWorkflow.Name ?? string.Empty
        };

        var documentFiles = ResolveDocumentFiles(definition);
        if (documentFiles.Count == 0)
            throw new InvalidOperationException("The test suite does not contain any documents.");

        var sw = Stopwatch.StartNew();
        // The clone is the copy that PrepareWorkflow changes, so the stored workflow stays
        // untouched; its new id lets the finally block remove exactly this copy.
        var workflow = ObjectCopier.Clone(resolvedWorkflow)!;
        var profileIdsToRemove = new List<Guid>();
        var workflowIdToRemove = Guid.NewGuid();
        // Called before PrepareWorkflow, so the start node copies the first activity's settings id
        // as it was in the stored workflow, not a cloned profile id.
        var account = CreateTestAccount(workflow, workflowIdToRemove);
        workflow.Id = workflowIdToRemove;
        FileSystemConnector? connector = null;

        try
        {
            // Kept inside try so that extraction profiles cloned before a failure are still
            // removed in finally.
            PrepareWorkflow(workflow, definition, profileIdsToRemove);

            // Null shared lists are created before adding, so registration works on a fresh
            // configuration.
            ProfilesCollection.WorkflowProfiles ??= new List<Brateria.Enterprise.Common.Settings.SettingsProfile>();
            ProfilesCollection.WorkflowProfiles.Add(workflow);
            CoreSettings.AccountList ??= new List<BaseAccountSettings>();
            CoreSettings.AccountList.Add(account);

            var comparer = new TestSuiteGoldenComparer(definition);
            // documentInputs maps each generated document id to its source path, OCR sidecar path
            // and initial OCR count, which the loop below needs.
            var document = CreateDocumentProcess(account, workflow, definition, documentFiles, out var documentInputs);

            connector = new FileSystemConnector(null, true, progress, cancellationToken);
            var activityRecorder = new WorkflowTestActivityRecorder();
            // The simulation scope covers only the processing call and ends before results are
            // read.
            using (new SimulationExecutionScope())
            {
                connector.ProcessWorkflowTest(null, document, connector, new WorkflowTestExecutionOptions
                {
                    StartActivityId = definition.Flow.StartActivityId,
                    StopAfterActivityId = definition.Flow.StopAfterActivityId,
                    ActivityObserver = activityRecorder
                });
            }
            result.ActivityTimings.AddRange(activityRecorder.Timings);

            // Cancellation is checked between documents; an OperationCanceledException thrown here
            // goes through the catch and marks results failed like any other error.
            foreach (var documentResult in document.Attachments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // OCR is stored only when saving is enabled and the document id came from
                // CreateDocumentProcess; any other attachment is just reported.
                if (definition.Source.SaveOcrSidecars &&
                    documentInputs.TryGetValue(documentResult.DocumentId, out var documentInput))
                {
                    StoreOcrResults(
                        documentResult,
                        documentInput,
                        definition.Source.OcrCachePolicy == OcrCachePolicy.Refresh);
                }

                var documentResultItem = BuildDocumentResult(documentResult, comparer);
                result.Documents.Add(documentResultItem);
            }
        }
        catch (Exception ex)
        {
            // If the failure came before any result was built, one failed entry per input file is
            // created; otherwise the existing entries are flipped to failed, and any error each
            // already carried is kept.
            if (result.Documents.Count == 0)
            {
                foreach (var file in documentFiles)
                {
                    result.Documents.Add(new TestSuiteDocumentResult
                    {
                        FileName = Path.GetFileName(file),
                        FullName = file,
                        Succeeded = false,
                        Error = ex.Message
                    });
                }
            }
            else
            {
                result.Documents.ForEach(document =>
                {
                    document.Succeeded = false;
                    document.Error ??= ex.Message;
                });
            }

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
        finally
        {
            // Elapsed covers preparation, processing and golden comparison, on success and on
            // failure alike.
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            // Removal matches only the ids created for this run, so other entries in the shared
            // lists survive.
            ProfilesCollection.WorkflowProfiles?.RemoveAll(profile => profile.Id == workflowIdToRemove);
            ProfilesCollection.ExtractionSettingsProfiles?.RemoveAll(profile =>
                profileIdsToRemove.Contains(profile.Id));
            CoreSettings.AccountList?.RemoveAll(item => item.Id == account.Id);
            connector?.Dispose();
            // Unloads every local database in the shared list, not only ones this run opened.
            CleanupLocalDatabases();
        }

        return result;
    }

    /// <summary>
    /// Exceptions are swallowed so that a cleanup failure in finally cannot replace the exception
    /// Run is already rethrowing.
    /// </summary>
    private static void CleanupLocalDatabases()
    {
        try
        {
            DatabasesCollection.LocalDatabases?.ForEach(dataset => dataset.UnloadDatabase());
        }
        catch
        {
            // Best effort cleanup for local test databases.
        }
    }

    /// <summary>
    /// Existing explicit files come first, then top-level files of the root with a matching
    /// extension (".pdf" when none are configured). Duplicates are dropped ignoring case, keeping
    /// the first. For example, explicit "C:\a\B.pdf" plus root file "C:\a\b.PDF" gives one entry,
    /// the explicit path. Sorting is by file name only and is stable, so equal names from different
    /// folders keep their prior order.
    /// </summary>
    public static List<string> ResolveDocumentFiles(TestSuiteDefinition definition)
    {
        var files = definition.Source.DocumentFiles.Where(File.Exists).ToList();
        if (!string.IsNullOrWhiteSpace(definition.Source.RootFolder) &&
            Directory.Exists(definition.Source.RootFolder))
        {
            // Path.GetExtension returns the dot, as in ".pdf", so configured extensions match only
            // if they include it.
            var extensions = definition.Source.FileExtensions.Count == 0
                ? new List<string> { ".pdf" }
                : definition.Source.FileExtensions;
            files.AddRange(Directory
                .EnumerateFiles(definition.Source.RootFolder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(file => extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)));
        }

        return files
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A non-empty id is tried first; if it is not found, or is empty, a case-insensitive name
    /// match is tried before throwing.
    /// </summary>
    private static Workflow ResolveWorkflow(TestSuiteDefinition definition)
    {
        var workflows = ProfilesCollection.WorkflowProfiles?.OfType<Workflow>().ToList() ?? [];
        var workflow = definition.WorkflowId != Guid.Empty
            ? workflows.FirstOrDefault(profile => profile.Id == definition.WorkflowId)
            : null;
        workflow ??= !string.IsNullOrWhiteSpace(definition.WorkflowName)
            ? workflows.FirstOrDefault(profile => profile.Name.Equals(definition.WorkflowName, StringComparison.OrdinalIgnoreCase))
            : null;
        return workflow ?? throw new InvalidOperationException("Stored workflow does not exist in this configuration.");
    }

    private static void ValidateSelectedActivity(
        Guid activityId,
        string description,
        IReadOnlySet<Guid> activityIds,
        Workflow workflow)
    {
        // Guid.Empty means no activity was selected, so it always passes.
        if (activityId == Guid.Empty || activityIds.Contains(activityId))
            return;

        throw new InvalidOperationException($"Selected {description} activity '{activityId:D}' is not in workflow '{workflow.Name}'.");
    }

    private static void PrepareWorkflow(
        Workflow workflow,
        TestSuiteDefinition definition,
        List<Guid> profileIdsToRemove)
    {
        // Batch-state storage, extended info storage and error-document ignoring are switched off
        // for the test copy.
        workflow.StoreBatchStates = false;
        workflow.StoreExtInfo = false;
        workflow.IgnoreErrorDocuments = false;
        foreach (var activity in workflow.Activities)
        {
            // Excluded activities, and activities of non-test types when side effects are
            // disabled, have their settings reference cleared and get no cloned profile.
            if (IsExcludedActivity(activity, definition) ||
                (!definition.Flow.RunSideEffectActivities &&
                 !IsTestActivity(activity.ActivityType)))
            {
                activity.ActivitySettingsId = Guid.Empty;
                continue;
            }

            // Only extraction settings are cloned; other kept activities still point at their
            // original settings.
            if (activity.ActivitySettings is not ExtractionSettings settings)
                continue;

            // Each extraction activity gets its own clone with a new id, registered and tracked
            // for removal, so field overrides never change the stored profile.
            var profile = ObjectCopier.Clone(settings)!;
            profile.Id = Guid.NewGuid();
            ProfilesCollection.ExtractionSettingsProfiles ??= new List<Brateria.Enterprise.Common.Settings.SettingsProfile>();
            ProfilesCollection.ExtractionSettingsProfiles.Add(profile);
            profileIdsToRemove.Add(profile.Id);
            activity.ActivitySettingsId = profile.Id;

            // Overrides with a non-blank fixed value apply to every extraction activity; names
            // match ignoring case, and a name missing from a profile is skipped.
            foreach (var fieldOverride in definition.Fields.Where(field => !string.IsNullOrWhiteSpace(field.FixedValue)))
            {
                var field = profile.ExtractionFields.FirstOrDefault(item =>
                    item.Name.Equals(fieldOverride.Name, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                    continue;

                // Switching to a fixed value also clears every locator reference on the field.
                field.SetSearchType(SearchTypes.SearchFixedValue);
                field.FixedValue = fieldOverride.FixedValue;
                field.LocatorField = null;
                field.Locator = null;
                field.LocatorId = Guid.Empty;
            }
        }
    }

    /// <summary>
    /// Six activity types count as test activities and run even when side effects are disabled.
    /// </summary>
    private static bool IsTestActivity(ActivityTypes activityType)
    {
        return activityType is
            ActivityTypes.Import or
            ActivityTypes.Classification or
            ActivityTypes.Extraction or
            ActivityTypes.DocReview or
            ActivityTypes.Workflow or
            ActivityTypes.Scripting;
    }

    private static bool IsExcludedActivity(IActivityContainer activity, TestSuiteDefinition definition)
    {
        if (definition.Flow.ExcludedActivityIds.Contains(activity.Id))
            return true;

        return definition.Flow.ExcludedActivityNames.Any(name =>
            !string.IsNullOrWhiteSpace(name) &&
            name.Equals(activity.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a two-node rules flow: an Import start node whose endpoint targets a Workflow node.
    /// That node reuses accountId as its own id and holds the cloned workflow's id as its settings
    /// id. The account itself gets a separate new id, which Run uses for removal.
    /// </summary>
    private static BaseAccountSettings CreateTestAccount(Workflow workflow, Guid workflowId)
    {
        var accountId = Guid.NewGuid();
        var startProcess = new ActivityContainer
        {
            Id = new Guid("33333333-3333-3333-3333-333333333333"),
            ActivityType = ActivityTypes.Import,
            ActivitySettingsId = workflow.Activities.FirstOrDefault()?.ActivitySettingsId ?? Guid.Empty,
            Name = "StartProcess",
            EndPoints = [new WorkflowEndPoint { TargetId = accountId }]
        };

        var selector = new ActivityContainer
        {
            Id = accountId,
            ActivityType = ActivityTypes.Workflow,
            ActivitySettingsId = workflowId,
            Name = workflow.Name,
            EndPoints = []
        };

        return new BaseAccountSettings
        {
            Id = Guid.NewGuid(),
            Name = "TestSuite",
            AccountType = AccountTypes.ProcessFromSelector,
            Enabled = true,
            Rulesflow = new Rulesflow
            {
                Activities = [startProcess, selector]
            }
        };
    }

    /// <summary>
    /// Precondition: documentFiles is non-empty, because the source folder is taken from the first
    /// file. When no working folder is set, a "BrateriaTestSuite" folder under the system temp path
    /// is used.
    /// </summary>
    private static BaseDocumentProcess CreateDocumentProcess(
        BaseAccountSettings account,
        Workflow workflow,
        TestSuiteDefinition definition,
        IReadOnlyList<string> documentFiles,
        out Dictionary<Guid, TestSuiteDocumentInput> documentInputs)
    {
        documentInputs = [];
        var workingFolder = string.IsNullOrWhiteSpace(definition.WorkingFolder)
            ? Path.Combine(Path.GetTempPath(), "BrateriaTestSuite")
            : definition.WorkingFolder;
        // Folder info comes from the first file only; files from other folders are still attached
        // under their own full paths.
        var sourceFolder = Path.GetDirectoryName(documentFiles[0]) ?? string.Empty;
        var document = new BaseDocumentProcess
        {
            AccountSettings = account,
            Info = new ImportInfo(ImportObjectTypes.Folder)
            {
                FolderName = sourceFolder,
                FolderNameFull = sourceFolder
            },
            CurrentFolder = new CEFileInfo(sourceFolder),
            SelectedWorkflow = workflow,
            NextActivityId = GetInitialActivityId(workflow),
            ProcessIdTemp = 0,
            SuppressDatabaseUpdates = true
        };
        document.GenerateWorkingFolder(workingFolder, account.Name, "0");

        foreach (var documentFile in documentFiles)
        {
            var workflowDocument = new WorkflowDocument(Path.GetFileName(documentFile), documentFile);
            // Relies on a new WorkflowDocument having one media entry.
            workflowDocument.Media[0].FileNameUnmodified = documentFile;
            var sidecarDocument = LoadWorkflowDocumentSidecar(documentFile);
            workflowDocument.Media[0].OcrResults = LoadOcrResults(
                documentFile,
                definition.Source.OcrCachePolicy,
                sidecarDocument);
            // The initial OCR count is recorded so StoreOcrResults will not rewrite OCR that was
            // loaded from a cache or a sidecar.
            documentInputs[workflowDocument.DocumentId] = new TestSuiteDocumentInput(
                documentFile,
                TestSuiteSidecarFiles.GetOcrFile(documentFile),
                workflowDocument.Media[0].OcrResults?.Count ?? 0);
            document.Attachments.Add(workflowDocument);
            document.Info.Children.Add(workflowDocument);
        }

        return document;
    }

    /// <summary>
    /// Starts at the target of the first Import activity's single endpoint, if that target is
    /// non-empty; otherwise at the first non-Import activity; throws when neither exists.
    /// </summary>
    private static Guid GetInitialActivityId(Workflow workflow)
    {
        var start = workflow.Activities.FirstOrDefault(activity => activity.ActivityType == ActivityTypes.Import);
        if (start?.SingleEndPoint?.TargetId is { } targetId && targetId != Guid.Empty)
            return targetId;

        var first = workflow.Activities.FirstOrDefault(activity => activity.ActivityType != ActivityTypes.Import);
        return first?.Id ??
               throw new InvalidOperationException($"Workflow '{workflow.Name}' does not contain executable activities.");
    }

    private static WorkflowDocument? LoadWorkflowDocumentSidecar(string documentFile)
    {
        var workflowFile = TestSuiteSidecarFiles.FindWorkflowDocumentFile(documentFile);
        return workflowFile == null ? null : Crypto.DeserializeWorkflowDocument(workflowFile);
    }

    /// <summary>
    /// If the OCR sidecar file exists, Refresh returns an empty list so OCR is produced again, and
    /// any other policy loads the file. If it does not exist, a clone of the workflow sidecar's
    /// first-media OCR is used, or an empty list.
    /// </summary>
    private static List<OcrResult> LoadOcrResults(
        string documentFile,
        OcrCachePolicy cachePolicy,
        WorkflowDocument? sidecarDocument)
    {
        var ocrFile = TestSuiteSidecarFiles.GetOcrFile(documentFile);
        if (File.Exists(ocrFile))
        {
            return cachePolicy == OcrCachePolicy.Refresh
                ? []
                : Crypto.DeserializeOcrResults(ocrFile);
        }

        var rawOcr = sidecarDocument?.Media?.FirstOrDefault()?.OcrResults;
        return rawOcr != null ? ObjectCopier.Clone(rawOcr)! : [];
    }

    /// <summary>
    /// Writes OCR produced during the run. For example, with Refresh and an existing file,
    /// LoadOcrResults gave an empty list, so the initial count is 0 and the file is replaced;
    /// without Refresh an existing file is left alone.
    /// </summary>
    private static void StoreOcrResults(
        WorkflowDocument document,
        TestSuiteDocumentInput documentInput,
        bool replaceExisting)
    {
        if (File.Exists(documentInput.OcrSidecarFile) && !replaceExisting)
            return;

        var media = document.Media.FirstOrDefault();
        // The pattern is true when media or its OCR list is null or empty; OCR that existed before
        // the run is never written back.
        if (media?.OcrResults?.Count is not > 0 || documentInput.InitialOcrResultCount > 0)
            return;

        // Writing to a unique temp file and then moving it over the sidecar means no half-written
        // file ever has the sidecar name; finally deletes the temp file if the move did not
        // happen.
        var tempFile = documentInput.OcrSidecarFile + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Crypto.SerializeOcrResults(tempFile, media.OcrResults, 0);
            File.Move(tempFile, documentInput.OcrSidecarFile, true);
        }
        finally
        {
            if (File.Exists(tempFile))
                File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Success is set unconditionally here; only the catch in Run marks a document failed. FileName
    /// comes from the original name, and FullName prefers the first media file's name.
    /// </summary>
    private static TestSuiteDocumentResult BuildDocumentResult(
        WorkflowDocument document,
        TestSuiteGoldenComparer comparer)
    {
        var result = new TestSuiteDocumentResult
        {
            FileName = Path.GetFileName(document.OriginalFileName),
            FullName = document.Media.FirstOrDefault()?.FileName ?? document.OriginalFileName,
            WorkingDirectory = Path.GetDirectoryName(document.StoredFullName ??
                                                     document.Media.FirstOrDefault()?.FileName ??
                                                     string.Empty)!,
            Succeeded = true,
            Document = document,
            GoldenComparison = comparer.Compare(document)
        };

        // Field results are added only when extraction produced a result list.
        if (document.ExtractionResults?.Results != null)
        {
            result.Fields.AddRange(document.ExtractionResults.Results
                .Select(TestSuiteFieldResult.FromExtractionResult));
        }

        return result;
    }

    /// <summary>
    /// Per-input data kept from document creation until OCR storage after processing.
    /// </summary>
    private sealed record TestSuiteDocumentInput(
        string DocumentFile,
        string OcrSidecarFile,
        int InitialOcrResultCount);
}
