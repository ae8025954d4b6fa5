/*
 * Decides when the BERT classifier kept under a model root should be retrained, runs the training
 * through an external process runner, and publishes the resulting candidate model. Documents come
 * either from labelled batch folders or from the self-learning dataset, get permanent
 * train/calibration splits that persist as JSON, and are counted per catalog label to feed a
 * readiness evaluation. ProcessModelAsync takes an exclusive lock file, selects rows, derives a
 * dataset hash and an event hash that names a per-event folder, writes a JSONL dataset and a
 * request, runs the process, validates the candidate, and then either hands it to the workspace or
 * swaps it into the active folder with rollback. Small files in the model root carry progress
 * between calls: applied document ids, split assignments, a manual training request and per-event
 * candidate markers.
 */
namespace Brateria.Enterprise.ClassBuilderBert
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;

    public sealed partial class BertOptimizedTrainingCoordinator
    {
        /// <summary>
        /// Model-root file holding the OptimizedTrainingState, whose AppliedDocumentIds stop a
        /// document from being counted as pending again once a legacy publication has trained it
        /// in.
        /// </summary>
        private const string StateFileName = "optimized-training-state.json";
        /// <summary>
        /// Model-root file holding the map from document id to permanent split;
        /// AssignPermanentSplits reuses an existing entry instead of drawing a new split, so an id
        /// stays in the same split across runs.
        /// </summary>
        private const string SplitAssignmentsFileName = "optimized-split-assignments.json";

        private readonly ClassBuilderBertOptions _options;
        private readonly IProgress<ProgressMessage>? _progress;
        /// <summary>
        /// Does the actual training work; the internal constructor lets a different runner be
        /// supplied in place of BertOptimizationProcessRunner.
        /// </summary>
        private readonly IBertOptimizationProcessRunner _processRunner;
        private readonly JsonSerializerOptions _json;

        public BertOptimizedTrainingCoordinator(
            ClassBuilderBertOptions options,
            IProgress<ProgressMessage>? progress = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _progress = progress;
            _processRunner = new BertOptimizationProcessRunner(_options, _progress);
            // Web defaults give camelCase property names and case-insensitive reading. The enum
            // converter writes enum names instead of numbers. Both choices shape the state files,
            // the request, recipe comparison and the event hash, all of which serialize with these
            // options.
            _json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
            _json.Converters.Add(new JsonStringEnumConverter());
        }

        /// <summary>
        /// Same setup as the public constructor, except the caller supplies the process runner and
        /// it may not be null.
        /// </summary>
        internal BertOptimizedTrainingCoordinator(
            ClassBuilderBertOptions options,
            IBertOptimizationProcessRunner processRunner,
            IProgress<ProgressMessage>? progress = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
            _progress = progress;
            _json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
            _json.Converters.Add(new JsonStringEnumConverter());
        }

        /// <summary>
        /// Drops the manual-request marker that ProcessModelAsync looks for; the file's content is
        /// not read there, only its presence.
        /// </summary>
        public static void RequestTraining(ModelSettings settings)
        {
            Directory.CreateDirectory(settings.ModelRootFolder);
            File.WriteAllText(Path.Combine(settings.ModelRootFolder, "train-request.json"), "{\"requested\":true}");
        }

        /// <summary>
        /// Read-only counterpart of the readiness part of ProcessModelAsync: it counts mature and
        /// pending documents per catalog label in the same way, but takes no lock and writes no
        /// split assignments. It throws if the recipe is missing or invalid, if the base model
        /// lacks trainable files, or if a compatible active model fails candidate validation.
        /// </summary>
        public BertReadinessDecision EvaluateReadiness(ModelSettings settings)
        {
            var recipe = RequireRecipe(settings);
            if (settings.PublishCandidates)
            {
                // In publish-candidates mode the recipe's device follows the settings: "GPU" maps
                // to "Cuda" and any other value to "Cpu".
                recipe.TrainingDevice = settings.Device == "GPU" ? "Cuda" : "Cpu";
            }
            ValidateTransformersModel(recipe.BaseModelPath, "base model");
            if (HasCompatibleModel(settings))
            {
                ValidateCandidate(
                    settings.ActiveModelFolder,
                    recipe.ConvertToOnnx);
            }

            var documents = ReadDocuments(settings);
            var permanentSplits = ReadSplitAssignments(settings);
            // Only self-learning assigns splits here; trainIds stays null otherwise, and a null
            // set means every document counts.
            var allRows = recipe.EnableSelfLearning
                ? SelfLearningDataset.Assign(documents, permanentSplits.Documents)
                : null;
            var trainIds = allRows?.Where(row => row.Split == "train")
                .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            var state = ReadState(settings);
            var activeLabels = ReadActiveLabels(settings.ActiveModelFolder);
            // Mature count per catalog label, for example label "Invoice" with 12 matching
            // documents in the train split gives Invoice → 12. Labels compare case-insensitively,
            // while the dictionary keys keep the catalog spelling.
            var mature = settings.CatalogLabels
                .ToDictionary(
                    label => label,
                    label => documents.Count(document => LabelsEqual(document.Label, label)
                        && (trainIds == null || trainIds.Contains(document.Id))),
                    StringComparer.Ordinal);
            // Pending adds two conditions to the mature count: the document still has files in the
            // training data folder, and its id is not in AppliedDocumentIds.
            var pending = settings.CatalogLabels
                .ToDictionary(
                    label => label,
                    label => documents.Count(document => LabelsEqual(document.Label, label)
                        && (trainIds == null || trainIds.Contains(document.Id))
                        && document.PendingPaths.Count > 0
                        && !state.AppliedDocumentIds.Contains(document.Id)),
                    StringComparer.Ordinal);
            return new BertReadinessEvaluator().Evaluate(
                recipe,
                new BertTrainingInventory(
                    settings.CatalogLabels,
                    mature,
                    pending,
                    activeLabels,
                    HasCompatibleModel(settings)));
        }

        public async Task<BertOptimizedTrainingResult> ProcessModelAsync(
            ModelSettings settings,
            CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(settings.ModelRootFolder);
            // Opened with FileShare.None, so a second caller on the same model root fails to open
            // the lock file while this one holds it; the using declaration keeps it held until the
            // method returns.
            using var modelLease = new FileStream(
                Path.Combine(settings.ModelRootFolder, ".training.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var recipe = RequireRecipe(settings);
            var documents = ReadDocuments(settings);
            // Prior assignments are read before SelfLearningDataset.Assign receives their
            // Documents dictionary, and the same object is written back below.
            var priorSplitState = ReadSplitAssignments(settings);
            var allRows = recipe.EnableSelfLearning
                ? SelfLearningDataset.Assign(documents, priorSplitState.Documents)
                : null;
            if (recipe.EnableSelfLearning)
            {
                WriteSplitAssignments(settings, priorSplitState);
            }
            // Null in legacy mode, where every document takes part in the counts and in selection.
            var trainIds = allRows?.Where(row => row.Split == "train")
                .Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            // Confidence feedback goes into the request only in legacy mode; self-learning sends
            // an empty list.
            IReadOnlyList<OptimizedConfidenceFeedback> confidenceFeedback = recipe.EnableSelfLearning
                ? []
                : ReadConfidenceFeedback(settings);

            var state = ReadState(settings);
            var activeLabels = ReadActiveLabels(settings.ActiveModelFolder);
            // Same mature and pending counting as in EvaluateReadiness, rebuilt here because both
            // the decision and the counts are needed further down.
            var mature = settings.CatalogLabels
                .ToDictionary(
                    label => label,
                    label => documents.Count(document => LabelsEqual(document.Label, label)
                        && (trainIds == null || trainIds.Contains(document.Id))),
                    StringComparer.Ordinal);
            var pendingCounts = settings.CatalogLabels
                .ToDictionary(
                    label => label,
                    label => documents.Count(document => LabelsEqual(document.Label, label)
                        && (trainIds == null || trainIds.Contains(document.Id))
                        && document.PendingPaths.Count > 0
                        && !state.AppliedDocumentIds.Contains(document.Id)),
                    StringComparer.Ordinal);
            var hasActiveModel = HasCompatibleModel(settings);
            var decision = new BertReadinessEvaluator().Evaluate(
                recipe,
                new BertTrainingInventory(
                    settings.CatalogLabels,
                    mature,
                    pendingCounts,
                    activeLabels,
                    hasActiveModel));
            var manualPath = Path.Combine(settings.ModelRootFolder, "train-request.json");
            // A manual request only overrides a not-ready decision in self-learning mode, and only
            // if enough labels are mature and there is either pending data or a recipe that
            // differs from the one recorded in the active model's manifest. A missing manifest or
            // recipe counts as different.
            var manual = recipe.EnableSelfLearning
                && File.Exists(manualPath)
                && decision.MatureLabels.Count >= decision.RequiredLabels
                && (decision.PendingTotal > 0 || !ActiveRecipeMatches(settings, recipe));
            // Not ready and no usable manual request: the evaluator's reason is returned and
            // nothing on disk changes.
            if (!decision.IsReady && !manual)
            {
                return new BertOptimizedTrainingResult(
                    false,
                    false,
                    decision.Reason,
                    null,
                    null);
            }

            // Pending ids are collected over all documents, not only train rows; after a
            // successful legacy publication they join AppliedDocumentIds.
            var pendingIds = documents
                .Where(document => document.PendingPaths.Count > 0
                    && !state.AppliedDocumentIds.Contains(document.Id))
                .Select(document => document.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Legacy mode re-reads the assignment file and extends it through
            // AssignPermanentSplits, which adds new ids to splitState.Documents; the write below
            // persists those additions before any training runs.
            var splitState = ReadSplitAssignments(settings);
            var splitRows = recipe.EnableSelfLearning
                ? allRows!
                : AssignPermanentSplits(documents, splitState.Documents);
            if (!recipe.EnableSelfLearning)
            {
                WriteSplitAssignments(settings, splitState);
            }
            // Candidates for selection are limited to the train split in self-learning mode; in
            // legacy mode all documents are passed.
            var selected = SelectTrainingDocuments(
                recipe,
                documents.Where(document => trainIds == null || trainIds.Contains(document.Id)).ToArray(),
                pendingIds);
            var selectedIds = selected.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
            // In self-learning mode every non-train row (calibration, validation and any other
            // role) is kept, whatever replay selected, so held-out roles stay complete.
            if (recipe.EnableSelfLearning)
            {
                selectedIds.UnionWith(splitRows.Where(row => row.Split != "train").Select(row => row.Id));
            }
            // Adds a train anchor and a calibration anchor per mature label when such rows exist,
            // so a narrow replay selection still reaches ValidateRows with both splits.
            EnsureRequiredSplits(selectedIds, splitRows, decision.MatureLabels);
            var rows = splitRows.Where(row => selectedIds.Contains(row.Id)).ToArray();
            ValidateRows(rows, decision.MatureLabels, recipe.EnableSelfLearning);
            // Each document records the input recipe version it was exported with; self-learning
            // needs exactly one non-blank value across all documents, and that value is copied
            // into the request.
            var inputRecipes = documents.Select(document => document.InputRecipeVersion)
                .Distinct(StringComparer.Ordinal).ToArray();
            if (recipe.EnableSelfLearning
                && (inputRecipes.Length != 1 || string.IsNullOrWhiteSpace(inputRecipes[0])))
            {
                throw new InvalidDataException(
                    "Training examples use different locator input settings. " +
                    "Re-export them with one input recipe before training.");
            }
            var datasetHash = ComputeDatasetHash(rows);
            // RebuildCumulative, or having no compatible active model, starts from the base model
            // (null source); otherwise training continues from the active model folder.
            var sourceModel = recipe.UpdateStrategy == BertUpdateStrategy.RebuildCumulative || !hasActiveModel
                ? null
                : settings.ActiveModelFolder;
            var trainingEventHash = ComputeTrainingEventHash(
                recipe,
                datasetHash,
                sourceModel,
                settings.CatalogLabels,
                decision.MatureLabels);
            // The first 24 hex characters (96 bits) of the event hash name the folder, so an
            // identical dataset, recipe, source, scripts and labels map back to the same folder.
            var eventFolder = Path.Combine(settings.ModelRootFolder,
                "optimized-events", $"event-{trainingEventHash[..24]}");
            var candidateFile = Path.Combine(eventFolder, "candidate.json");
            // The same event already published a candidate. If automatic activation is on and the
            // marker still says activation is pending, activation is finished now and the marker
            // cleared; otherwise training is refused so the same inputs are not retrained.
            if (settings.PublishCandidates && File.Exists(candidateFile))
            {
                using var existing = JsonDocument.Parse(File.ReadAllText(candidateFile));
                var version = existing.RootElement.GetProperty("version").GetString()!;
                if (settings.AutomaticActivation
                    && existing.RootElement.TryGetProperty("activationPending", out var pending)
                    && pending.GetBoolean())
                {
                    BuilderWorkspace.ActivateLocked(
                        Path.GetDirectoryName(settings.ModelRootFolder)!, version);
                    WriteJsonAtomic(candidateFile, new { version, activationPending = false });
                    return new BertOptimizedTrainingResult(
                        true, true, "Previously trained candidate activated.",
                        Path.Combine(settings.ModelRootFolder, version), null);
                }
                return new BertOptimizedTrainingResult(
                    false, false,
                    "This dataset and recipe already produced a candidate; activate it or import new data.",
                    null, null);
            }
            Directory.CreateDirectory(eventFolder);
            var documentsPath = Path.Combine(eventFolder, "documents.jsonl");
            var requestPath = Path.Combine(eventFolder, "request.json");
            // Self-learning reserves certification attempts per mature label before training; the
            // last argument tells the ledger whether this event folder already holds an operation
            // result from an earlier run.
            var certification = recipe.EnableSelfLearning
                ? CertificationLedger.Reserve(
                    settings.ModelRootFolder,
                    eventFolder,
                    decision.MatureLabels,
                    rows,
                    File.Exists(Path.Combine(eventFolder, "operation", "result.json")))
                : null;
            WriteDocuments(documentsPath, rows);
            // The request bundles everything the process needs: the recipe, dataset path and hash,
            // absolute base model path, source and active model paths, labels, a shared token
            // cache folder under the model root, feedback, input recipe version and certification
            // data.
            WriteJson(requestPath, new
            {
                recipe,
                datasetHash,
                baseModelPath = Path.GetFullPath(recipe.BaseModelPath),
                sourceModelPath = sourceModel,
                activeModelPath = hasActiveModel ? settings.ActiveModelFolder : null,
                catalogLabels = settings.CatalogLabels,
                activeLabelsTrained = decision.MatureLabels,
                documentsPath,
                tokenCachePath = Path.Combine(settings.ModelRootFolder, ".token-cache"),
                confidenceFeedback,
                inputRecipeVersion = recipe.EnableSelfLearning ? inputRecipes[0] : "legacy",
                labelAttempts = certification?.Attempts,
                certificationGroups = certification?.RiskGroups
            });
            _progress?.Report(new ProgressMessage(
                $"Optimized BERT training started: {recipe.Name}; {rows.Length} documents; {decision.Reason}"));
            var operationFolder = Path.Combine(eventFolder, "operation");
            BertOptimizationProcessResult processResult;
            try
            {
                // The timeout comes from MaximumTrainEventSeconds; the runner's output goes into
                // the event's operation folder.
                processResult = await _processRunner.RunAsync(
                    new BertOptimizationProcessRequest(
                        "train",
                        requestPath,
                        operationFolder,
                        TimeSpan.FromSeconds(settings.MaximumTrainEventSeconds)),
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // If the runner throws, including on cancellation, every reserved label is
                // committed as attempted before the exception is rethrown.
                if (certification != null)
                {
                    CertificationLedger.Commit(
                        settings.ModelRootFolder, eventFolder, certification,
                        certification.Attempts.Keys.ToArray());
                }
                throw;
            }
            if (!processResult.Success)
            {
                // A failed or timed-out run also commits all reserved labels, then reports an
                // error and returns without touching the active model.
                if (certification != null)
                {
                    CertificationLedger.Commit(
                        settings.ModelRootFolder, eventFolder, certification,
                        certification.Attempts.Keys.ToArray());
                }
                // The message includes the elapsed seconds on timeout, or the exit code with the
                // last error line from LastError otherwise.
                var message = processResult.TimedOut
                    ? $"Optimized BERT training timed out after {processResult.Elapsed.TotalSeconds:F1}s."
                    : $"Optimized BERT training failed with exit code {processResult.ExitCode}: {LastError(processResult)}";
                _progress?.Report(new ProgressMessage(message, 0, ProgressTypes.Error));
                return new BertOptimizedTrainingResult(true, false, message, null, processResult);
            }

            var candidate = Path.Combine(operationFolder, "model");
            if (certification != null)
            {
                // Starts with every reserved label as attempted and narrows the list to what the
                // candidate's review-policy.json reports; when that file is missing or malformed,
                // the finally block commits the full list and the exception still propagates.
                var attempted = certification.Attempts.Keys.ToArray();
                try
                {
                    using var policyDocument = JsonDocument.Parse(
                        File.ReadAllText(Path.Combine(candidate, "review-policy.json")));
                    // A label counts as attempted unless its evidence has an "attempted" property
                    // set to false.
                    attempted = policyDocument.RootElement.GetProperty("labels").EnumerateObject()
                        .Where(label => !label.Value.GetProperty("evidence").TryGetProperty("attempted", out var value)
                            || value.GetBoolean())
                        .Select(label => label.Name).ToArray();
                }
                finally
                {
                    CertificationLedger.Commit(
                        settings.ModelRootFolder, eventFolder, certification, attempted);
                }
            }
            // ONNX files and parity metrics are checked only when the recipe asks for ONNX
            // conversion.
            ValidateCandidate(candidate, recipe.ConvertToOnnx);
            if (recipe.EnableSelfLearning)
            {
                // Self-learning also needs a valid classification bundle, a benchmark manifest
                // whose qualityGate reports passed, and a review-policy.json; failing any of these
                // throws after training has already run.
                ClassificationModelBundle.Validate(candidate);
                using var benchmark = JsonDocument.Parse(
                    File.ReadAllText(Path.Combine(candidate, "benchmark-manifest.json")));
                if (!benchmark.RootElement.TryGetProperty("qualityGate", out var gate)
                    || !gate.GetProperty("passed").GetBoolean()
                    || !File.Exists(Path.Combine(candidate, "review-policy.json")))
                {
                    throw new InvalidDataException("Self-learning candidate did not pass the quality and policy publication contract.");
                }
            }
            // The new state keeps every previously applied id and adds this run's pending ids,
            // whether or not replay selected them.
            var applied = state.AppliedDocumentIds.ToHashSet(StringComparer.Ordinal);
            applied.UnionWith(pendingIds);
            var metricsPath = Path.Combine(candidate, "benchmark-manifest.json");
            // The state records schema 1, the recipe name, the dataset hash, a SHA-256 of the
            // candidate's benchmark manifest, the UTC time and the applied ids.
            var nextState = new OptimizedTrainingState(
                1,
                recipe.Name,
                datasetHash,
                HashFile(metricsPath),
                DateTime.UtcNow,
                applied);

            // In publish-candidates mode, nextState goes to BuilderWorkspace.PublishCandidate; the
            // local state write and file archiving further down are not reached in this branch.
            if (settings.PublishCandidates)
            {
                var candidateFolder = BuilderWorkspace.PublishCandidate(
                    settings, candidate, nextState, trainingEventHash);
                // The marker is written with activationPending equal to AutomaticActivation before
                // activation runs, so an interruption between the two leaves a pending marker that
                // the event-folder check above resolves on the next call.
                WriteJsonAtomic(candidateFile, new
                {
                    version = Path.GetFileName(candidateFolder),
                    activationPending = settings.AutomaticActivation
                });
                if (settings.AutomaticActivation)
                {
                    BuilderWorkspace.ActivateLocked(
                        Path.GetDirectoryName(settings.ModelRootFolder)!,
                        Path.GetFileName(candidateFolder));
                    WriteJsonAtomic(candidateFile, new
                    {
                        version = Path.GetFileName(candidateFolder),
                        activationPending = false
                    });
                }
                // The manual request is consumed only after a successful publication, so it
                // survives failed or refused runs.
                if (manual && File.Exists(manualPath))
                {
                    File.Delete(manualPath);
                }
                return new BertOptimizedTrainingResult(
                    true, true, decision.Reason, candidateFolder, processResult);
            }

            // The active folder is swapped and the state is written inside the same rollback
            // scope; if the state write fails, the swap is reversed and AppliedDocumentIds is left
            // as it was.
            PublishCandidate(settings, candidate, () => WriteState(settings, nextState));
            if (manual && File.Exists(manualPath))
            {
                File.Delete(manualPath);
            }
            // Archiving runs only after publication and the state write have succeeded; its own
            // failures are only reported.
            ArchivePendingFiles(settings, documents.Where(document => pendingIds.Contains(document.Id)).ToArray());
            _progress?.Report(new ProgressMessage(
                $"Optimized BERT model published transactionally to '{settings.ActiveModelFolder}'."));
            return new BertOptimizedTrainingResult(
                true,
                true,
                decision.Reason,
                settings.ActiveModelFolder,
                processResult);
        }

        /// <summary>
        /// Assigns each document a permanent train or calibration split and returns one row per
        /// document, sorted by id. Existing entries in assignments are validated and reused; new
        /// ones are added to the same dictionary, which is how the caller persists them. Per label,
        /// new documents first follow a near-duplicate already assigned, or a declared group's
        /// split, then fill train, then calibration, then about one in five goes to calibration.
        /// </summary>
        internal static IReadOnlyList<OptimizedDocumentRow> AssignPermanentSplits(
            IReadOnlyList<OptimizedSourceDocument> documents,
            IDictionary<string, OptimizedSplitAssignment>? assignments = null)
        {
            assignments ??= new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal);
            var rows = new List<OptimizedDocumentRow>(documents.Count);
            // Maps each declared group id to the ids of its documents; documents without a group
            // take no part.
            var declaredGroups = documents
                .Where(d => !string.IsNullOrWhiteSpace(d.GroupId))
                .GroupBy(d => d.GroupId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(d => d.Id).ToArray(), StringComparer.Ordinal);

            // Returns the single split already used by any assigned member of the document's
            // declared group, null if none is assigned yet, and throws if the group spans both
            // splits.
            string? FindDeclaredSplit(OptimizedSourceDocument document)
            {
                if (string.IsNullOrWhiteSpace(document.GroupId))
                {
                    return null;
                }
                var splits = declaredGroups[document.GroupId]
                    .Where(assignments.ContainsKey)
                    .Select(id => assignments[id].Split)
                    .Distinct()
                    .ToArray();
                if (splits.Length > 1)
                {
                    throw new InvalidDataException(
                        "A declared BERT dossier/group already spans permanent training/calibration splits. " +
                        "Use a new model root with consistent groups.");
                }
                return splits.FirstOrDefault();
            }

            // Runs the group check once per document before any new assignment, so a group already
            // split across both roles throws before the dictionary is changed.
            foreach (var document in documents)
            {
                FindDeclaredSplit(document);
            }
            foreach (var label in documents.GroupBy(document => document.Label, StringComparer.OrdinalIgnoreCase))
            {
                var ordered = label.OrderBy(document => document.Id, StringComparer.Ordinal).ToArray();
                // SimHash fingerprints of the label's documents, keyed by id, used to find
                // near-duplicates among them.
                var fingerprints = ordered.ToDictionary(document => document.Id,
                    document => BertTextFingerprint.ComputeSimHash(document.Text), StringComparer.Ordinal);
                var labelAssignments = new List<OptimizedSplitAssignment>();
                foreach (var document in ordered)
                {
                    if (!assignments.TryGetValue(document.Id, out var assignment))
                    {
                        continue;
                    }
                    // A reused assignment must have the same label (case-insensitive) and a split
                    // of "train" or "calibration".
                    ValidateSplitAssignment(document, assignment);
                    labelAssignments.Add(assignment);
                }
                var hasTraining = labelAssignments.Any(value => value.Split == "train");
                var hasCalibration = labelAssignments.Any(value => value.Split == "calibration");
                // Counts every stored assignment with this label, including ids of documents not
                // present in this run, so the one-in-five rotation continues from earlier runs.
                var assigned = assignments.Values.Count(value => LabelsEqual(value.Label, label.Key));
                foreach (var document in ordered)
                {
                    if (!assignments.TryGetValue(document.Id, out var assignment))
                    {
                        string? FindLinkedSplit(OptimizedSourceDocument candidate)
                        {
                            if (candidate.Id.Equals(document.Id, StringComparison.Ordinal)
                                || !assignments.TryGetValue(candidate.Id, out var value))
                            {
                                return null;
                            }
                            // Fingerprints that differ in at most one bit count as
                            // near-duplicates, and the new document inherits that neighbour's
                            // split. Documents assigned earlier in this loop count as well.
                            var nearDuplicate = System.Numerics.BitOperations.PopCount(
                                fingerprints[candidate.Id] ^ fingerprints[document.Id]) <= 1;
                            return nearDuplicate ? value.Split : null;
                        }

                        var links = ordered.Where(candidate => candidate.Id != document.Id)
                            .Select(FindLinkedSplit)
                            .Where(value => value != null)
                            .Cast<string>()
                            .Distinct(StringComparer.Ordinal)
                            .ToArray();
                        var declared = FindDeclaredSplit(document);
                        if (declared != null)
                        {
                            links = links.Append(declared).Distinct().ToArray();
                        }
                        // A near-duplicate in train and another in calibration, or a group split
                        // disagreeing with a neighbour, cannot be resolved and throws.
                        if (links.Length > 1)
                        {
                            throw new InvalidDataException(
                                $"Near-duplicate BERT documents for label '{document.Label}' already span " +
                                $"multiple permanent splits ({string.Join(", ", links)}).");
                        }
                        // Trace for a label with no earlier assignments: the first document gets
                        // train (assigned becomes 1), the second calibration (2), the third,
                        // fourth and fifth train (2, 3, 4 are not multiples of 5), and the sixth
                        // calibration because assigned is 5.
                        var split = links.FirstOrDefault() ?? (!hasTraining ? "train" : !hasCalibration ? "calibration"
                            : assigned % 5 == 0 ? "calibration" : "train");
                        // The third argument is an empty string for new assignments.
                        assignment = new OptimizedSplitAssignment(document.Label, split, "");
                        assignments.Add(document.Id, assignment);
                        assigned++;
                        hasTraining |= split == "train";
                        hasCalibration |= split == "calibration";
                    }

                    rows.Add(new OptimizedDocumentRow(
                        document.Id,
                        document.Label,
                        document.Text,
                        assignment.Split));
                }
            }
            return rows.OrderBy(row => row.Id, StringComparer.Ordinal).ToArray();
        }

        private static void ValidateSplitAssignment(
            OptimizedSourceDocument document,
            OptimizedSplitAssignment assignment)
        {
            if (!LabelsEqual(assignment.Label, document.Label))
            {
                throw new InvalidDataException(
                    $"BERT document hash {document.Id} was permanently assigned to label " +
                    $"'{assignment.Label}' and cannot be reused as '{document.Label}'.");
            }
            if (assignment.Split is not ("train" or "calibration"))
            {
                throw new InvalidDataException(
                    $"BERT document hash {document.Id} has invalid permanent split '{assignment.Split}'.");
            }
        }

        /// <summary>
        /// For each mature label, adds the lowest-id row of each of the train and calibration
        /// splits to the selection when such a row exists. A label missing a split gets no anchor
        /// for it, and ValidateRows reports that.
        /// </summary>
        internal static void EnsureRequiredSplits(
            ISet<string> selectedIds,
            IReadOnlyList<OptimizedDocumentRow> allRows,
            IReadOnlyList<string> matureLabels)
        {
            foreach (var label in matureLabels)
            {
                foreach (var split in new[] { "train", "calibration" })
                {
                    var anchor = allRows
                        .Where(row => LabelsEqual(row.Label, label) && row.Split == split)
                        .OrderBy(row => row.Id, StringComparer.Ordinal)
                        .FirstOrDefault();
                    if (anchor != null)
                    {
                        selectedIds.Add(anchor.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns all documents unless the strategy is BalancedReplay. With BalancedReplay, the
        /// result holds every pending document plus, per label, up to HardNegativeReplayPerLabel of
        /// the most recently written unselected documents and a historical top-up. For example,
        /// with BalancedReplayPerLabel 10 and HardNegativeReplayPerLabel 3, a label gets 3 recent
        /// documents and up to 7 from BertReplaySelector.
        /// </summary>
        private static IReadOnlyList<OptimizedSourceDocument> SelectTrainingDocuments(
            BertTrainingRecipe recipe,
            IReadOnlyList<OptimizedSourceDocument> documents,
            IReadOnlySet<string> pendingIds)
        {
            if (recipe.UpdateStrategy != BertUpdateStrategy.BalancedReplay)
            {
                return documents;
            }

            var replay = documents.Where(document => pendingIds.Contains(document.Id)).ToList();
            var selectedIds = replay.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var label in documents.Select(document => document.Label).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var alreadySelected = replay.Where(document => LabelsEqual(document.Label, label)).ToList();
                var availableRiskDocuments = documents
                    .Where(document => LabelsEqual(document.Label, label) && !selectedIds.Contains(document.Id))
                    .ToArray();
                // Recency is the latest write time across a document's files; a document without
                // paths sorts last by DateTime.MinValue, and ties break on ordinal id.
                var riskReplay = availableRiskDocuments
                    .OrderByDescending(document => document.Paths
                        .Select(File.GetLastWriteTimeUtc)
                        .DefaultIfEmpty(DateTime.MinValue)
                        .Max())
                    .ThenBy(document => document.Id, StringComparer.Ordinal)
                    .Take(recipe.HardNegativeReplayPerLabel)
                    .ToArray();
                replay.AddRange(riskReplay);
                alreadySelected = [..alreadySelected, ..riskReplay];
                selectedIds.UnionWith(riskReplay.Select(document => document.Id));

                // The top-up shrinks by the number of recent documents actually found, and is
                // skipped when they already reach the per-label quota.
                var additionalNeeded = Math.Max(0, recipe.BalancedReplayPerLabel - riskReplay.Length);
                if (additionalNeeded > 0)
                {
                    replay.AddRange(BertReplaySelector.SelectHistorical(
                        availableRiskDocuments.Where(document => !selectedIds.Contains(document.Id)),
                        alreadySelected,
                        additionalNeeded,
                        recipe.ReplaySelectionStrategy,
                        document => document.Id,
                        document => BertTextFingerprint.ComputeSimHash(document.Text)));
                }
            }
            // Duplicate ids are removed, keeping the first occurrence.
            return replay.DistinctBy(document => document.Id, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Both train and calibration rows must exist. Self-learning also needs validation rows and
        /// skips the per-label check; legacy mode needs each active label to have both a train and
        /// a calibration row.
        /// </summary>
        private static void ValidateRows(
            IReadOnlyList<OptimizedDocumentRow> rows,
            IReadOnlyList<string> activeLabels,
            bool selfLearning = false)
        {
            if (!rows.Any(row => row.Split == "train"))
            {
                throw new InvalidOperationException("Optimized BERT training has no train documents.");
            }
            if (!rows.Any(row => row.Split == "calibration"))
            {
                throw new InvalidOperationException("Optimized BERT training has no calibration documents.");
            }
            if (selfLearning)
            {
                if (!rows.Any(row => row.Split == "validation"))
                {
                    throw new InvalidOperationException(
                        "Self-learning needs independent early-stopping documents; " +
                        "permanent roles are never borrowed from training.");
                }
                return;
            }
            foreach (var label in activeLabels)
            {
                if (!rows.Any(row => LabelsEqual(row.Label, label) && row.Split == "train")
                    || !rows.Any(row => LabelsEqual(row.Label, label) && row.Split == "calibration"))
                {
                    throw new InvalidOperationException(
                        $"Mature label '{label}' requires both train and calibration documents.");
                }
            }
        }

        /// <summary>
        /// Legacy reading: each .txt file under the batch folder becomes a document whose label is
        /// its parent folder name, matched case-insensitively against the catalog and stored in
        /// catalog spelling. The id is the lowercase hex SHA-256 of the UTF-8 text, so identical
        /// text in several files becomes one document with all their paths. A missing batch folder
        /// yields no documents.
        /// </summary>
        private static IReadOnlyList<OptimizedSourceDocument> ReadDocuments(ModelSettings settings)
        {
            if (settings.OptimizationRecipe?.EnableSelfLearning == true)
            {
                return SelfLearningDataset.Read(settings);
            }
            if (!Directory.Exists(settings.BatchFolderPath))
            {
                return [];
            }
            var catalogLabels = settings.CatalogLabels.ToDictionary(
                label => label, label => label, StringComparer.OrdinalIgnoreCase);
            // A file counts as pending when its full path lies inside TrainingDataFolderPath, as
            // decided by IsUnder.
            var pendingRoot = Path.GetFullPath(settings.TrainingDataFolderPath);
            var discovered = Directory
                .EnumerateFiles(settings.BatchFolderPath, "*.txt", SearchOption.AllDirectories)
                .Select(path =>
                {
                    var full = Path.GetFullPath(path);
                    var labelFolder = Path.GetFileName(Path.GetDirectoryName(full));
                    if (string.IsNullOrWhiteSpace(labelFolder))
                    {
                        throw new InvalidDataException($"Cannot derive a BERT label from '{full}'.");
                    }
                    if (!catalogLabels.TryGetValue(labelFolder, out var label))
                    {
                        throw new InvalidDataException(
                            $"BERT training label '{labelFolder}' from '{full}' is not present in the fixed catalog labels.");
                    }
                    var text = File.ReadAllText(full);
                    var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
                    return new RawOptimizedDocument(id, label, text, full, IsUnder(full, pendingRoot));
                })
                .ToArray();
            // Declared groups come from every designer-import.json under the batch folder, keyed
            // by text hash; entries with a blank group are ignored.
            var metadata = Directory
                .EnumerateFiles(settings.BatchFolderPath, "designer-import.json", SearchOption.AllDirectories)
                .SelectMany(path => JsonSerializer.Deserialize<ClassifierImportMetadata[]>(
                    File.ReadAllText(path), BuilderWorkspace.Json) ?? [])
                .Where(m => !string.IsNullOrWhiteSpace(m.GroupId))
                .GroupBy(m => m.Hash, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(m => m.GroupId!).Distinct(StringComparer.Ordinal).ToArray(),
                    StringComparer.Ordinal);
            // One text hash declared with two different groups throws, which also makes the
            // SingleOrDefault below safe.
            if (metadata.Values.Any(groups => groups.Length > 1))
            {
                throw new InvalidDataException("Conflicting declared groups for BERT training text.");
            }
            var documentsAccumulator = new List<OptimizedSourceDocument>();
            foreach (var group in discovered.GroupBy(document => document.Id, StringComparer.Ordinal))
            {
                // The same text filed under two labels throws rather than picking one of them.
                var labels = group.Select(document => document.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (labels.Length != 1)
                {
                    throw new InvalidDataException(
                        $"BERT document hash {group.Key} occurs under conflicting labels: {string.Join(", ", labels)}.");
                }
                var representative = group.First();
                documentsAccumulator.Add(new OptimizedSourceDocument(
                    representative.Id,
                    representative.Label,
                    representative.Text,
                    group.Select(document => document.Path).Distinct(ClassBuilderModelLayout.PathComparer).ToArray(),
                    group.Where(document => document.Pending).Select(document => document.Path)
                        .Distinct(ClassBuilderModelLayout.PathComparer).ToArray())
                {
                    GroupId = metadata.GetValueOrDefault(representative.Id)?.SingleOrDefault()
                });
            }
            return documentsAccumulator;
        }

        /// <summary>
        /// Compares by re-serializing both recipes with the same options, so property order and
        /// formatting cannot cause a mismatch; a missing manifest or missing recipe property counts
        /// as no match.
        /// </summary>
        private bool ActiveRecipeMatches(ModelSettings settings, BertTrainingRecipe recipe)
        {
            var manifest = Path.Combine(settings.ActiveModelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifest))
            {
                return false;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            if (!document.RootElement.TryGetProperty("recipe", out var value))
            {
                return false;
            }
            var activeRecipe = JsonSerializer.Deserialize<BertTrainingRecipe>(value.GetRawText(), _json)!;
            return JsonSerializer.Serialize(activeRecipe, _json)
                == JsonSerializer.Serialize(recipe, _json);
        }

        /// <summary>
        /// Any active folder with a benchmark manifest is compatible in legacy mode; self-learning
        /// also needs the manifest's recipe to have enableSelfLearning set to true.
        /// </summary>
        private static bool HasCompatibleModel(ModelSettings settings)
        {
            var manifestPath = Path.Combine(settings.ActiveModelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath))
            {
                return false;
            }
            if (settings.OptimizationRecipe?.EnableSelfLearning != true)
            {
                return true;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            return document.RootElement.TryGetProperty("recipe", out var recipe)
                && recipe.TryGetProperty("enableSelfLearning", out var enabled)
                && enabled.GetBoolean();
        }

        /// <summary>
        /// Labels the active model was trained on, taken from its manifest; blank entries are
        /// dropped and a missing manifest or property gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> ReadActiveLabels(string activeModelFolder)
        {
            var manifestPath = Path.Combine(activeModelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath))
            {
                return [];
            }
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            return document.RootElement.TryGetProperty("activeLabels", out var labels)
                ? labels.EnumerateArray().Select(value => value.GetString()!)
                    .Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
                : [];
        }

        /// <summary>
        /// A missing file means nothing has been applied yet; a file holding JSON null throws.
        /// </summary>
        private OptimizedTrainingState ReadState(ModelSettings settings)
        {
            var path = Path.Combine(settings.ModelRootFolder, StateFileName);
            if (!File.Exists(path))
            {
                return OptimizedTrainingState.Empty;
            }
            return JsonSerializer.Deserialize<OptimizedTrainingState>(
                File.ReadAllText(path), _json)
                ?? throw new InvalidDataException($"Optimized BERT state is empty: '{path}'.");
        }

        private void WriteState(ModelSettings settings, OptimizedTrainingState state)
        {
            WriteJsonAtomic(Path.Combine(settings.ModelRootFolder, StateFileName), state);
        }

        /// <summary>
        /// Only schema version 1 with a documents map is accepted. The map is copied into a new
        /// Dictionary with ordinal keys, and split assignment adds new ids to that copy.
        /// </summary>
        private OptimizedSplitAssignments ReadSplitAssignments(ModelSettings settings)
        {
            var path = Path.Combine(settings.ModelRootFolder, SplitAssignmentsFileName);
            if (!File.Exists(path))
            {
                return OptimizedSplitAssignments.Empty;
            }
            var value = JsonSerializer.Deserialize<OptimizedSplitAssignments>(
                File.ReadAllText(path), _json)
                ?? throw new InvalidDataException($"Optimized BERT split assignments are empty: '{path}'.");
            if (value.SchemaVersion != 1 || value.Documents == null)
            {
                throw new InvalidDataException($"Unsupported optimized BERT split assignment schema: '{path}'.");
            }
            return value with
            {
                Documents = new Dictionary<string, OptimizedSplitAssignment>(
                    value.Documents, StringComparer.Ordinal)
            };
        }

        private void WriteSplitAssignments(ModelSettings settings, OptimizedSplitAssignments state)
        {
            WriteJsonAtomic(Path.Combine(settings.ModelRootFolder, SplitAssignmentsFileName), state);
        }

        /// <summary>
        /// Writes JSON Lines: one compact object per row, with camelCase names from the Web
        /// defaults, UTF-8 without a byte order mark, replacing any existing file.
        /// </summary>
        private void WriteDocuments(string path, IEnumerable<OptimizedDocumentRow> rows)
        {
            var options = new JsonSerializerOptions(_json) { WriteIndented = false };
            using var stream = new StreamWriter(path, false, new UTF8Encoding(false));
            foreach (var row in rows)
            {
                stream.WriteLine(JsonSerializer.Serialize(
                    new
                    {
                        row.Id,
                        row.Label,
                        row.Text,
                        row.Split,
                        row.GroupId,
                        row.IndependentLabelReview
                    },
                    options));
            }
        }

        private void WriteJson(string path, object value)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(value, _json), new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes to a uniquely named sibling temp file and then moves it over the target, so the
        /// target is replaced in one step instead of being rewritten in place.
        /// </summary>
        private void WriteJsonAtomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporaryFile = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(
                temporaryFile,
                JsonSerializer.Serialize(value, _json),
                new UTF8Encoding(false));
            File.Move(temporaryFile, path, true);
        }

        /// <summary>
        /// A candidate needs a benchmark manifest and trainable transformer files. When ONNX is
        /// required, it also needs the three ONNX files and parity metrics showing at least one
        /// document, every top-1 prediction matching, and a finite maximum logit difference of at
        /// most 0.001. For example, 200/200 at 0.0004 passes, while 199/200 or 0.002 fails.
        /// </summary>
        internal static void ValidateCandidate(string candidate, bool requireOnnx)
        {
            var manifest = Path.Combine(candidate, "benchmark-manifest.json");
            if (!File.Exists(manifest))
            {
                throw new InvalidDataException("Optimized BERT candidate is missing its validated manifest/config.");
            }
            ValidateTransformersModel(candidate, "candidate model");
            if (!requireOnnx)
            {
                return;
            }
            var onnxFolder = Path.Combine(candidate, "onnx");
            var requiredFiles = new[] { "model.onnx", "config.json", "tokenizer.json" };
            if (!File.Exists(Path.Combine(onnxFolder, requiredFiles[0]))
                || !File.Exists(Path.Combine(onnxFolder, requiredFiles[1]))
                || !File.Exists(Path.Combine(onnxFolder, requiredFiles[2])))
            {
                throw new InvalidDataException(
                    "Optimized BERT candidate is missing its validated ONNX model, config or tokenizer.");
            }
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            if (!document.RootElement.TryGetProperty("onnxValidation", out var validation)
                || !validation.TryGetProperty("documents", out var documents)
                || !validation.TryGetProperty("top1Matches", out var matches)
                || !validation.TryGetProperty("maximumAbsoluteLogitDifference", out var difference))
            {
                throw new InvalidDataException("Optimized BERT candidate has no ONNX parity validation metrics.");
            }
            var count = documents.GetInt32();
            var matchCount = matches.GetInt32();
            var maximumDifference = difference.GetDouble();
            if (count < 1 || matchCount != count || !double.IsFinite(maximumDifference) || maximumDifference > .001)
            {
                throw new InvalidDataException(
                    $"Optimized BERT ONNX parity validation failed: {matchCount}/{count} top-1 matches, " +
                    $"maximum logit difference {maximumDifference:G6}.");
            }
        }

        /// <summary>
        /// Collects every missing file before throwing, so one message lists them all; weights may
        /// be either model.safetensors or pytorch_model.bin.
        /// </summary>
        internal static void ValidateTransformersModel(string modelFolder, string description)
        {
            if (string.IsNullOrWhiteSpace(modelFolder) || !Directory.Exists(modelFolder))
            {
                throw new DirectoryNotFoundException($"Optimized BERT {description} folder does not exist: '{modelFolder}'.");
            }
            var missing = new List<string>();
            if (!File.Exists(Path.Combine(modelFolder, "config.json")))
            {
                missing.Add("config.json");
            }
            if (!File.Exists(Path.Combine(modelFolder, "tokenizer.json")))
            {
                missing.Add("tokenizer.json");
            }
            if (!File.Exists(Path.Combine(modelFolder, "model.safetensors"))
                && !File.Exists(Path.Combine(modelFolder, "pytorch_model.bin")))
            {
                missing.Add("model.safetensors|pytorch_model.bin");
            }
            if (missing.Count > 0)
            {
                throw new InvalidDataException(
                    $"Optimized BERT {description} '{modelFolder}' is not trainable; missing: {string.Join(", ", missing)}.");
            }
        }

        /// <summary>
        /// The current active folder moves aside to a numbered model_ folder, the candidate moves
        /// into the active path, and only then does commitState run. On any failure, the candidate
        /// moves back and the previous model is restored when the active path is free again.
        /// Rollback errors are wrapped together with the original exception in an
        /// AggregateException; otherwise the original exception is rethrown.
        /// </summary>
        internal static void PublishCandidate(
            ModelSettings settings,
            string candidate,
            Action commitState)
        {
            ArgumentNullException.ThrowIfNull(commitState);
            Directory.CreateDirectory(settings.ModelRootFolder);
            string? previousMoved = null;
            if (Directory.Exists(settings.ActiveModelFolder))
            {
                previousMoved = BertFileSystemManager.GetNextNumberedFolder(
                    settings.ModelRootFolder,
                    "model_");
                Directory.Move(settings.ActiveModelFolder, previousMoved);
            }

            var activated = false;
            try
            {
                Directory.Move(candidate, settings.ActiveModelFolder);
                activated = true;
                commitState();
            }
            catch (Exception exception)
            {
                var rollbackErrors = new List<Exception>();
                if (activated && Directory.Exists(settings.ActiveModelFolder))
                {
                    try { Directory.Move(settings.ActiveModelFolder, candidate); }
                    catch (Exception error) { rollbackErrors.Add(error); }
                }
                if (previousMoved != null && Directory.Exists(previousMoved)
                    && !Directory.Exists(settings.ActiveModelFolder))
                {
                    try { Directory.Move(previousMoved, settings.ActiveModelFolder); }
                    catch (Exception error) { rollbackErrors.Add(error); }
                }
                if (rollbackErrors.Count > 0)
                {
                    throw new AggregateException(
                        "Optimized BERT publication failed and could not be rolled back completely.",
                        new[] { exception }.Concat(rollbackErrors));
                }
                throw;
            }
        }

        /// <summary>
        /// Moves pending files of the given documents into a new numbered batch_ folder;
        /// self-learning mode skips this entirely. Errors are reported as progress rather than
        /// thrown, because the new model is already active by this point.
        /// </summary>
        private void ArchivePendingFiles(ModelSettings settings, IReadOnlyList<OptimizedSourceDocument> documents)
        {
            if (settings.OptimizationRecipe?.EnableSelfLearning == true)
            {
                return;
            }
            var selected = documents
                .SelectMany(document => document.PendingPaths.Select(path => (document.Label, document.Text, path)))
                .ToArray();
            if (selected.Length == 0)
            {
                return;
            }
            var batchFolder = BertFileSystemManager.CreateNextNumberedFolder(
                settings.BatchFolderPath, "batch_");
            try
            {
                BertFileSystemManager.MoveSelectedFilesToBatch(
                    settings.TrainingDataFolderPath,
                    batchFolder,
                    selected);
            }
            catch (Exception exception)
            {
                _progress?.Report(new ProgressMessage(
                    "Optimized BERT model is active, but some reviewed files could not be archived: " + exception.Message));
            }
        }

        /// <summary>
        /// Throws when no recipe is configured; otherwise returns the recipe after its own Validate
        /// call.
        /// </summary>
        private static BertTrainingRecipe RequireRecipe(ModelSettings settings)
        {
            var recipe = settings.OptimizationRecipe
                ?? throw new InvalidOperationException("No optimized BERT recipe is configured.");
            recipe.Validate();
            return recipe;
        }

        /// <summary>
        /// The canonical form is id|label|split per row, sorted by ordinal id and joined by
        /// newlines, so row order does not affect the hash and text enters only through the id.
        /// </summary>
        private static string ComputeDatasetHash(IEnumerable<OptimizedDocumentRow> rows)
        {
            var canonical = string.Join('\n', rows
                .OrderBy(row => row.Id, StringComparer.Ordinal)
                .Select(row => $"{row.Id}|{row.Label}|{row.Split}"));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        }

        /// <summary>
        /// Identity of a training event, built from the hashes of the training scripts found next
        /// to the application, the base weights, the recipe, the dataset hash, the starting model
        /// and both label lists. Changing any of these gives a different hash, and therefore a new
        /// event folder.
        /// </summary>
        private string ComputeTrainingEventHash(
            BertTrainingRecipe recipe,
            string datasetHash,
            string? sourceModel,
            IReadOnlyList<string> catalogLabels,
            IReadOnlyList<string> activeLabels)
        {
            // A cold start is identified by the absolute base model path; a warm start uses the
            // source folder path plus a hash of its manifest when one exists.
            var source = sourceModel ?? "cold:" + Path.GetFullPath(recipe.BaseModelPath);
            if (sourceModel != null)
            {
                var sourceManifest = Path.Combine(sourceModel, "benchmark-manifest.json");
                if (File.Exists(sourceManifest))
                {
                    source += ":" + HashFile(sourceManifest);
                }
            }
            var scripts = new[] { "bert_optimization.py", "classification_policy.py" }
                .Select(name => Path.Combine(AppContext.BaseDirectory, "Scripts", name))
                .Where(File.Exists)
                .Select(HashFile)
                .ToArray();
            // Base weights prefer model.safetensors and fall back to pytorch_model.bin; when
            // neither exists, an empty string takes the hash's place.
            var baseWeights = Path.Combine(recipe.BaseModelPath, "model.safetensors");
            if (!File.Exists(baseWeights))
            {
                baseWeights = Path.Combine(recipe.BaseModelPath, "pytorch_model.bin");
            }
            var identity = JsonSerializer.Serialize(new
            {
                scripts,
                baseWeights = File.Exists(baseWeights) ? HashFile(baseWeights) : "",
                recipe,
                datasetHash,
                source,
                catalogLabels,
                activeLabels
            }, _json);
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        }

        private static string HashFile(string path)
        {
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }

        /// <summary>
        /// Goes by the relative path from root. For example, with root C:\data\pending,
        /// C:\data\pending\a\x.txt gives a\x.txt and counts as under it; C:\data\other\x.txt gives
        /// ..\other\x.txt and does not; a file on another drive yields a rooted path and does not.
        /// </summary>
        private static bool IsUnder(string path, string root)
        {
            var relative = Path.GetRelativePath(root, path);
            return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative);
        }

        private static bool LabelsEqual(string left, string right)
            => left.Equals(right, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the last non-empty line of standard error, or of standard output when standard
        /// error is blank, splitting on Environment.NewLine; "unknown error" is returned when both
        /// are empty.
        /// </summary>
        private static string LastError(BertOptimizationProcessResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.StandardError))
            {
                return result.StandardError.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                    ?? result.StandardError;
            }
            return result.StandardOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "unknown error";
        }
    }
}
