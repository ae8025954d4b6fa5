/*
 * Runs model-building operations for a builder root, activates and rolls back versions, and makes
 * versions that change only the work-process rules. A RunAsync call writes a JSON request into a
 * per-run iteration folder, starts the bundled Python worker on it, and recomputes the worker's
 * parity samples in C# before the model folder becomes an immutable version. RunAsync, Activate,
 * Rollback and UpdateWorkProcessRulesAsync each take the ".operation" lock and call
 * RecoverPublication first, so a half-finished activation is undone before state is read. Shared
 * state lives in models/state.json. Activation stages a copy, writes a publication.json marker,
 * swaps folders, and deletes the marker only after the new state is saved.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

public sealed class BuilderRunner
{
    /// <summary>
    /// Resolved to an absolute path once, so the interpreter path, worker script and working
    /// directory stay fixed if the process's current directory changes later.
    /// </summary>
    private readonly string pythonFolder;

    public BuilderRunner(string pythonFolder) => this.pythonFolder = Path.GetFullPath(pythonFolder);

    /// <summary>
    /// Raised with readable status lines during runs; it may have no handlers, hence the
    /// null-conditional calls, and it is also handed to hybrid preparation, which runs on a
    /// thread-pool thread.
    /// </summary>
    public event Action<string>? Progress;

    /// <summary>
    /// A missing state file yields a default BuilderState, so a first run behaves as if nothing was
    /// ever trained, attempted or activated.
    /// </summary>
    public static BuilderState ReadState(string root) => File.Exists(StatePath(root)) ? ModelJson.Read<BuilderState>(StatePath(root)) : new();
    private static string StatePath(string root) => Path.Combine(root, "models", "state.json");

    /// <summary>
    /// Returns the new version id, or an empty string when an automatic run is skipped because this
    /// dataset and recipe were already attempted or trained.
    /// </summary>
    public async Task<string> RunAsync(string root, string command, string? sourceVersion = null, CancellationToken ct = default, bool automatic = false)
    {
        root = BuilderPaths.RequiredRoot(root);
        using var __ = BuilderPaths.Lock(root, ".operation");
        // Recovery must run before settings and state are read, or a leftover publication marker
        // could leave state.json describing an active folder that was never switched.
        RecoverPublication(root);
        var settings = DatasetStore.LoadSettings(root);
        // Starts as the import profile; when a source version is used it is replaced by that
        // model's own profile further down.
        var textProfile = settings.ImportTextProfile ?? settings.TextProfile;
        bool refit = command == "refit-hybrid";
        if (automatic && command != "train") throw new ArgumentException("Automatic operations must use full training.");
        // The recipe id is only computed for full training and for refits that will train the
        // hybrid part; otherwise it is empty. Stored recipe ids that are null are compared as
        // "svm-v1".
        string recipe = command == "train" || (refit && settings.TrainHybrid) ? BuilderHybrid.Recipe(root, settings) : "";
        // Unknown commands throw here, before any iteration folder or state is written.
        var split = command switch
        {
            "train" or "group" or "refit-hybrid" => "training",
            "calibrate" => "calibration",
            "test" => "test",
            _ => throw new ArgumentException("Unknown operation.")
        };
        var snapshot = DatasetStore.Snapshot(root, split);
        var availableDatasetId = snapshot.DatasetId;
        if (snapshot.Rows.Count == 0) throw new InvalidOperationException($"No {split} documents have been imported.");
        // Only full training enforces the minimums. For example, 60 rows that all carry one label
        // fail when MinimumLabels is 2, whatever MinimumTrainingDocuments is.
        if (command == "train" && (snapshot.Rows.Count < settings.MinimumTrainingDocuments || snapshot.Rows.Select(r => r.Label).Distinct().Count() < settings.MinimumLabels))
            throw new InvalidOperationException("Insufficient training documents or process labels.");
        if (automatic)
        {
            var state = ReadState(root);
            // An automatic run is skipped if either the last automatic attempt or the last
            // completed training used the same dataset id and recipe.
            if ((state.LastAutomaticAttemptDatasetId == snapshot.DatasetId && (state.LastAutomaticAttemptRecipeId ?? "svm-v1") == recipe) || (state.LastTrainingDatasetId == snapshot.DatasetId && (state.LastTrainingRecipeId ?? "svm-v1") == recipe)) return "";
            // The attempt is recorded before the worker starts, so a dataset and recipe pair that
            // fails is not retried on every automatic pass until one of them changes.
            state.LastAutomaticAttemptDatasetId = snapshot.DatasetId;
            state.LastAutomaticAttemptRecipeId = recipe;
            BuilderPaths.AtomicWrite(StatePath(root), state);
        }
        // Train and group build from scratch. Every other command needs a source version, and a
        // null sourceVersion throws only on that branch.
        string? source = command is "train" or "group" ? null : BuilderPaths.Version(root, sourceVersion ?? throw new ArgumentException("Select a source version."));
        bool hybrid = command == "train" && settings.TrainHybrid;
        ModelManifest? sourceManifest = null;
        string? sourceManifestHash = null;
        if (source != null)
        {
            // The snapshot is disposed at the end of this block; only its manifest and manifest
            // hash are kept for the request and the later refit checks.
            using var existing = new ModelSnapshot(source);
            sourceManifest = existing.Manifest;
            sourceManifestHash = existing.ManifestHash;
            textProfile = sourceManifest.TextProfile;
            // Calibration and test rows must have been extracted with the source model's profile,
            // because the worker scores them with that model.
            if (command is "calibrate" or "test" && snapshot.Rows.Any(row => row.ExtractionProfile != textProfile))
                throw new InvalidDataException("Evaluation documents use a different text extraction setup than the selected model. Re-export calibration/test documents with the model's settings, or fully train a version for the current setup. Imported documents and existing models have been preserved.");
            // Evaluations follow whether the source model has a hybrid part; a refit is always
            // hybrid.
            hybrid = refit || existing.Hybrid != null;
            if (refit)
            {
                int originalCount = snapshot.Rows.Count;
                // A refit narrows the snapshot to the source model's original training rows. For
                // example, with 120 imported rows of which 100 were in the original training, the
                // message reports 100 kept and 20 excluded.
                snapshot = BuilderRefit.OriginalTraining(snapshot, existing, textProfile);
                Progress?.Invoke($"Reusing SVM from {sourceManifest.VersionId}; {snapshot.Rows.Count} original training documents; {originalCount - snapshot.Rows.Count} newer documents excluded. Temporary fold models use source C={sourceManifest.Regularization}.");
            }
        }
        // The UTC timestamp to the millisecond makes ids sort by creation time, and the eight GUID
        // characters keep two runs in the same millisecond apart.
        var version = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
        // The iteration folder keeps the request, logs, report and status for this run whether it
        // succeeds or fails.
        var iteration = Path.Combine(root, "data", "iterations", version);
        Directory.CreateDirectory(iteration);
        bool freshTest = false;
        if (command == "test")
        {
            // This ledger persists across runs, so each test document is counted as fresh evidence
            // only once.
            var usedPath = Path.Combine(root, "models", "used-test-documents.json");
            var used = File.Exists(usedPath) ? ModelJson.Read<UsedTestData>(usedPath) : new UsedTestData();
            var seenGroups = new HashSet<string>(used.Groups, StringComparer.Ordinal);
            // A row passes if its fingerprint was never used and it has no group, or its group is
            // new. HashSet.Add returns false for a group already seen, so only the first row of
            // each new group passes. For example, with group A already used, rows in A, B, B and
            // one ungrouped row yield the first B row and the ungrouped row.
            var fresh = snapshot.Rows.Where(r => !used.Fingerprints.Contains(r.Fingerprint) && (string.IsNullOrWhiteSpace(r.GroupId) || seenGroups.Add(r.GroupId))).ToList();
            // When nothing is fresh, the full snapshot is still tested, but declaredTestIsTemporal
            // stays false.
            if (fresh.Count > 0)
            {
                snapshot = new DatasetSnapshot(DatasetStore.SnapshotIdentity(fresh), fresh);
                freshTest = true;
                // The ledger is saved before the worker runs, so these documents count as used
                // even if the run later fails.
                used.Fingerprints.UnionWith(fresh.Select(r => r.Fingerprint));
                used.Groups.UnionWith(fresh.Where(r => !string.IsNullOrWhiteSpace(r.GroupId)).Select(r => r.GroupId!));
                BuilderPaths.AtomicWrite(usedPath, used);
            }
        }
        var output = Path.Combine(iteration, "model");
        var report = Path.Combine(iteration, "report.json");
        var parity = Path.Combine(iteration, "parity.json");
        var requestPath = Path.Combine(iteration, "request.json");
        BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = "running", command, versionId = version, utc = DateTime.UtcNow });
        // The linked source is cancelled either by the caller's token or when
        // MaximumOperationSeconds elapses; both end up as an OperationCanceledException, recorded
        // as "cancelled".
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(settings.MaximumOperationSeconds));
        try
        {
            Progress?.Invoke($"{command}: {snapshot.Rows.Count} documents, version {version}");
            // Hybrid preparation runs on the thread pool. A refit passes a null source here, while
            // a hybrid calibrate or test passes its source version.
            var hybridInput = hybrid ? await Task.Run(() => BuilderHybrid.Prepare(root, settings, snapshot, refit ? null : source, iteration, Progress, timeout.Token), timeout.Token) : null;
            // The request file is the worker's only input. A refit reuses the source's
            // regularization so the temporary fold models match the reused SVM.
            ModelJson.Write(requestPath, new
            {
                command,
                versionId = version,
                modelOutput = output,
                report,
                parity,
                records = snapshot.Rows,
                datasetId = snapshot.DatasetId,
                textProfile,
                source,
                catalog = Path.Combine(root, "catalog.json"),
                regularization = refit ? sourceManifest!.Regularization : settings.Regularization,
                sourceManifestHash,
                maximumErrorRate = settings.MaximumErrorRate,
                confidenceLevel = settings.ConfidenceLevel,
                declaredTestIsTemporal = freshTest,
                autoGroupTraining = (command == "train" || refit) && hybrid && settings.AutomaticTrainingGroups,
                groupingSimilarity = settings.GroupingSimilarity,
                hybrid,
                matchingCatalog = hybridInput?.MatchingCatalogPath,
                evidencePreview = hybridInput?.EvidencePath,
                hybridParity = hybridInput?.ParityPath,
                additionalSignals = hybridInput?.AdditionalSignalsPath
            });

            // With the shell disabled and all output redirected, arguments go through ArgumentList
            // as separate items, so paths with spaces need no quoting.
            var startInfo = new ProcessStartInfo(Path.Combine(pythonFolder, "runtime", "python.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = pythonFolder
            };
            // "-I" runs Python in isolated mode and "-B" stops it writing bytecode files; the
            // request path is the only argument the worker receives.
            foreach (var argument in new[] { "-I", "-B", Path.Combine(pythonFolder, "worker.py"), "--request", requestPath })
                startInfo.ArgumentList.Add(argument);
            startInfo.Environment["PYTHONNOUSERSITE"] = "1";
            // Caps OpenMP-based numeric libraries in the worker at four threads.
            startInfo.Environment["OMP_NUM_THREADS"] = "4";
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the bundled Python worker.");
            // Both pipes are drained at once before waiting, so a worker that fills one pipe's
            // buffer cannot stall while the parent waits for it to exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // On timeout or cancellation the whole process tree is killed and then awaited without
            // a token, so the worker is gone before the exception reaches the status write below.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch { if (!process.HasExited) process.Kill(entireProcessTree: true); await process.WaitForExitAsync(CancellationToken.None); throw; }
            var stdout = await stdoutTask;
            // Logs are saved before the exit code is checked, so a failed run keeps its output in
            // the iteration folder.
            File.WriteAllText(Path.Combine(iteration, "worker-output.jsonl"), stdout);
            File.WriteAllText(Path.Combine(iteration, "worker-errors.txt"), await stderrTask);
            if (process.ExitCode != 0) throw new InvalidOperationException("Python worker failed: " + stdout.Trim());
            // Catches a timeout that fires just as the worker exits successfully.
            timeout.Token.ThrowIfCancellationRequested();

            // Group analysis writes only into the iteration folder: no version folder, state
            // change or activation follows.
            if (command == "group")
            {
                BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = "completed", command, versionId = version, utc = DateTime.UtcNow });
                Progress?.Invoke("Training group analysis completed. No model or imported document was changed.");
                return version;
            }
            // The grouping check uses the same condition that set autoGroupTraining in the
            // request.
            if ((command == "train" || refit) && hybrid && settings.AutomaticTrainingGroups) VerifyAutomaticGrouping(output, Path.Combine(iteration, "grouping.json"), snapshot, settings.GroupingSimilarity);

            if (refit) BuilderRefit.Verify(output, sourceManifest!, sourceManifestHash);
            if (hybridInput?.AdditionalSignalsPath != null)
            {
                using var trained = new ModelSnapshot(output);
                // The signals configuration hash recorded in the trained model must equal the hash
                // of the exact file handed to the worker.
                if (trained.Hybrid?.Signals?.ConfigurationHash != ModelJson.Hash(File.ReadAllBytes(hybridInput.AdditionalSignalsPath))) throw new InvalidDataException("Additional signals are missing or changed in the trained version. Update Builder and Python together.");
            }
            // All parity checks run against the worker's output folder before it is moved, so a
            // mismatch leaves nothing under versions.
            VerifyParity(output, parity);
            if (hybridInput != null) VerifyHybridParity(output, hybridInput.ParityPath);
            if (command == "test") HierarchyEvaluation.Append(output, snapshot, report, timeout.Token);
            var final = BuilderPaths.Version(root, version);
            // The model folder becomes a version only after every check has passed; a failure
            // leaves it inside the iteration folder.
            BuilderPaths.MoveDirectory(output, final);
            var state = ReadState(root);
            state.LastVersion = version;
            // A full train always updates the training markers. A refit updates them only when it
            // amounts to a fresh training of the current data: hybrid training is on, no rows were
            // excluded, and C and the text profile equal the current settings. This stops
            // RunAutomaticAsync from retraining the same data.
            if (command == "train" || (refit && settings.TrainHybrid && availableDatasetId == snapshot.DatasetId && settings.Regularization == sourceManifest!.Regularization && textProfile == (settings.ImportTextProfile ?? settings.TextProfile)))
            {
                state.LastTrainingDatasetId = snapshot.DatasetId;
                state.LastTrainingRecipeId = recipe;
                state.AppliedTrainingHashes = snapshot.Rows.Select(r => r.Fingerprint).ToList();
            }
            BuilderPaths.AtomicWrite(StatePath(root), state);
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = "completed", command, versionId = version, utc = DateTime.UtcNow, parity = "passed" });
            Progress?.Invoke($"Completed {version}; Python/C# parity passed.");
            if (settings.AutomaticActivation)
            {
                using var trained = new ModelSnapshot(final);
                // Only certified versions are auto-activated, with full automatic acceptance.
                // ActivateCore is called directly because this method already holds the operation
                // lock.
                if (trained.Acceptance.Certified) ActivateCore(root, version, false);
            }
            return version;
        }
        catch (Exception exception)
        {
            // The status records cancellation separately from failure, and the exception is always
            // rethrown to the caller.
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = exception is OperationCanceledException ? "cancelled" : "failed", command, versionId = version, error = exception.Message, utc = DateTime.UtcNow });
            throw;
        }
    }

    /// <summary>
    /// Checks that the grouping report the worker wrote is the one the trained model records, and
    /// that it covers exactly this training snapshot.
    /// </summary>
    public static void VerifyAutomaticGrouping(string modelFolder, string reportPath, DatasetSnapshot snapshot, double similarity)
    {
        if (!File.Exists(reportPath)) throw new InvalidDataException("Automatic grouping report is missing. Update the builder and its Python folder together.");
        var reportBytes = File.ReadAllBytes(reportPath);
        using var report = JsonDocument.Parse(reportBytes);
        using var hybrid = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(modelFolder, "hybrid.json")));
        var root = report.RootElement;
        // The report and the hybrid.json provenance must name the same algorithm and analysis id,
        // the report's bytes must hash to the recorded reportHash, and the dataset id and
        // similarity must match. Similarity is compared as an exact double.
        if (!hybrid.RootElement.TryGetProperty("trainingGrouping", out var provenance)
            || root.GetProperty("algorithm").GetString() != "training-word3-5-tfidf-complete-link-v1"
            || provenance.GetProperty("algorithm").GetString() != "training-word3-5-tfidf-complete-link-v1"
            || root.GetProperty("datasetId").GetString() != snapshot.DatasetId
            || root.GetProperty("similarity").GetDouble() != similarity
            || provenance.GetProperty("analysisId").GetString() != root.GetProperty("analysisId").GetString()
            || provenance.GetProperty("reportHash").GetString() != ModelJson.Hash(reportBytes))
            throw new InvalidDataException("Automatic grouping provenance does not match this training snapshot.");
        // ToDictionary throws on a duplicate id, so a report that repeats a document fails here.
        var assignments = root.GetProperty("assignments").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!);
        // Every row needs an assignment with the same text hash and declared group, and the counts
        // must be equal. Rows with a declared group must keep it, so automatic grouping can only
        // assign groups to rows that had none.
        if (assignments.Count != snapshot.Rows.Count || snapshot.Rows.Any(row => !assignments.TryGetValue(row.Id, out var assignment)
            || assignment.GetProperty("textHash").GetString() != row.TextHash
            || assignment.GetProperty("declaredGroupId").GetString() != row.GroupId
            || (!string.IsNullOrEmpty(row.GroupId) && assignment.GetProperty("groupId").GetString() != row.GroupId)))
            throw new InvalidDataException("Automatic grouping document assignments do not match the imported training data.");
    }

    /// <summary>
    /// Recomputes the worker's parity samples with the C# feature transform and scorer, and
    /// requires matching numbers and top-three labels.
    /// </summary>
    public static void VerifyParity(string folder, string parityPath)
    {
        void Compare(double[] actual, JsonElement expected)
        {
            var values = expected.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            // The tolerance is absolute 1e-10 for expected values of magnitude up to 1 and
            // relative above that. For example, an expected 2000 allows a difference of up to
            // 2e-7, an expected 0.5 only 1e-10. Any non-finite C# value fails.
            if (values.Length != actual.Length || values.Where((v, i) => !double.IsFinite(actual[i]) || Math.Abs(v - actual[i]) > 1e-10 * Math.Max(1, Math.Abs(v))).Any())
                throw new InvalidDataException("PYTHON_CSHARP_NUMERIC_MISMATCH");
        }
        using var model = new ModelSnapshot(folder);
        using var document = JsonDocument.Parse(File.ReadAllBytes(parityPath));
        // An empty sample list is rejected so the check cannot pass without comparing anything.
        if (document.RootElement.GetArrayLength() == 0) throw new InvalidDataException("EMPTY_PARITY_TEST");
        foreach (var row in document.RootElement.EnumerateArray())
        {
            var features = model.Features.Transform(row.GetProperty("text").GetString()!);
            Compare(features, row.GetProperty("features"));
            var scores = model.Scores(features);
            Compare(scores, row.GetProperty("scores"));
            // Orders classes by descending score and breaks ties by the lower class index. For
            // example, scores [0.2, 0.9, 0.9, 0.1] give indices 1, 2, 0. With fewer than three
            // classes, fewer labels are compared.
            var topIndices = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).Take(3).ToArray();
            var labels = topIndices.Select(i => model.Features.Classes[i]).ToArray();
            if (!labels.SequenceEqual(row.GetProperty("top3").EnumerateArray().Select(x => x.GetString()!)))
                throw new InvalidDataException("PYTHON_CSHARP_LABEL_MISMATCH");
        }
    }

    /// <summary>
    /// Does the same for the hybrid ranking: page text, ranked labels, top three, scores and each
    /// candidate's feature vector.
    /// </summary>
    public static void VerifyHybridParity(string folder, string parityPath)
    {
        void Compare(double[] actual, JsonElement expected)
        {
            var values = expected.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            if (values.Length != actual.Length || values.Where((value, index) => !double.IsFinite(actual[index]) || Math.Abs(value - actual[index]) > 1e-10 * Math.Max(1, Math.Abs(value))).Any())
                throw new InvalidDataException("HYBRID_PARITY_NUMERIC_MISMATCH");
        }
        using var model = new ModelSnapshot(folder);
        if (model.Hybrid == null) throw new InvalidDataException("HYBRID_MODEL_REQUIRED");
        using var document = JsonDocument.Parse(File.ReadAllBytes(parityPath));
        if (document.RootElement.GetArrayLength() == 0) throw new InvalidDataException("EMPTY_HYBRID_PARITY_TEST");
        foreach (var row in document.RootElement.EnumerateArray())
        {
            var text = row.GetProperty("text").GetString()!;
            // Page numbers are parsed with the invariant culture. The text rebuilt from the pages
            // must equal the sample text, so scoring and evidence see the same document.
            var pages = row.GetProperty("pages").EnumerateObject().ToDictionary(p => int.Parse(p.Name, System.Globalization.CultureInfo.InvariantCulture), p => p.Value.GetString()!);
            if (ModelCatalogMatcher.Text(pages) != text) throw new InvalidDataException("HYBRID_PARITY_PAGE_MISMATCH");
            // Ranking combines the SVM scores for the full text with evidence extracted from the
            // individual pages.
            var result = model.Hybrid.Rank(model.Features.Classes, model.Scores(model.Features.Transform(text)), model.Hybrid.Evidence(pages));
            if (!result.Labels.SequenceEqual(row.GetProperty("labels").EnumerateArray().Select(x => x.GetString()!)) || !result.TopThree.SequenceEqual(row.GetProperty("top3").EnumerateArray().Select(x => x.GetString()!)))
                throw new InvalidDataException("HYBRID_PARITY_LABEL_MISMATCH");
            Compare(result.Scores, row.GetProperty("scores"));
            var features = row.GetProperty("features").EnumerateArray().ToArray();
            // The candidate counts must match before their vectors are compared pairwise.
            if (features.Length != result.Features.Length) throw new InvalidDataException("HYBRID_PARITY_CANDIDATE_MISMATCH");
            for (int i = 0; i < features.Length; i++) Compare(result.Features[i], features[i]);
        }
    }

    /// <summary>
    /// Persisted form of the ledger of test documents and groups already used in a test run.
    /// </summary>
    private sealed class UsedTestData
    {
        public HashSet<string> Fingerprints { get; set; } = new();
        public HashSet<string> Groups { get; set; } = new();
    }

    /// <summary>
    /// Written as the publication marker: the target version, the staging and backup folder names,
    /// and the state before activation, which recovery restores.
    /// </summary>
    private sealed record Publication(string Version, string Staging, string Backup, BuilderState PreviousState);

    /// <summary>
    /// Checks the training triggers without the lock. RunAsync re-applies the attempt check under
    /// the lock, so two concurrent callers cannot both train the same dataset and recipe.
    /// </summary>
    public async Task RunAutomaticAsync(string root, CancellationToken ct)
    {
        var settings = DatasetStore.LoadSettings(root);
        if (!settings.AutomaticTraining) return;
        var snapshot = DatasetStore.Snapshot(root, "training");
        var state = ReadState(root);
        string recipe = BuilderHybrid.Recipe(root, settings), previousRecipe = state.LastTrainingRecipeId ?? "svm-v1";
        bool configurationChanged = recipe != previousRecipe;
        // Returns quietly if this data and recipe were already trained or attempted, if the
        // minimums fail, or, with an unchanged recipe, if too few rows are new. For example, with
        // MinimumNewDocuments 10 and only 8 fingerprints missing from AppliedTrainingHashes,
        // nothing runs. A changed recipe skips the new-document count.
        if ((!configurationChanged && snapshot.DatasetId == state.LastTrainingDatasetId) || (snapshot.DatasetId == state.LastAutomaticAttemptDatasetId && recipe == (state.LastAutomaticAttemptRecipeId ?? "svm-v1"))
            || snapshot.Rows.Count < settings.MinimumTrainingDocuments || snapshot.Rows.Select(r => r.Label).Distinct().Count() < settings.MinimumLabels
            || (!configurationChanged && snapshot.Rows.Count(r => !state.AppliedTrainingHashes.Contains(r.Fingerprint)) < settings.MinimumNewDocuments)) return;
        var version = await RunAsync(root, "train", null, ct, true);
        if (string.IsNullOrEmpty(version)) return;
        if (settings.AutomaticActivation && DatasetStore.Snapshot(root, "calibration").Rows.Count > 0)
        {
            // Test runs against the calibrated version, not the raw trained one, so the result
            // that can be certified belongs to the final version.
            version = await RunAsync(root, "calibrate", version, ct, false);
            if (DatasetStore.Snapshot(root, "test").Rows.Count > 0) await RunAsync(root, "test", version, ct, false);
        }
    }

    /// <summary>
    /// Defaults to proposals-only; full automatic acceptance must be asked for and needs a
    /// certified version.
    /// </summary>
    public static void Activate(string root, string version, bool proposalsOnly = true)
    {
        using var __ = BuilderPaths.Lock(root, ".operation");
        RecoverPublication(root);
        ActivateCore(root, version, proposalsOnly);
    }
    public static void Rollback(string root)
    {
        using var __ = BuilderPaths.Lock(root, ".operation");
        RecoverPublication(root);
        var state = ReadState(root);
        // ActivateCore stores the outgoing version and mode as the previous ones, so a second
        // rollback switches back again.
        ActivateCore(root, state.PreviousActiveVersion ?? throw new InvalidOperationException("No previous active version."), state.PreviousProposalsOnly);
    }

    /// <summary>
    /// Callers must hold the operation lock and have run recovery; both the RunAsync path and the
    /// public wrappers do so.
    /// </summary>
    private static void ActivateCore(string root, string version, bool proposalsOnly)
    {
        // "active" is the live folder's name, not a version, and would copy the live model onto
        // itself.
        if (version == "active") throw new ArgumentException("Select an immutable version.");
        var source = BuilderPaths.Version(root, version);
        // Proposals-only activation needs no certificate; full acceptance does.
        using (var candidate = new ModelSnapshot(source)) if (!proposalsOnly && !candidate.Acceptance.Certified) throw new InvalidOperationException("Automatic acceptance requires an independent statistical certificate.");
        var state = ReadState(root);
        // Reactivating the same version in the same mode changes nothing on disk.
        if (state.ActiveVersion == version && state.ActiveProposalsOnly == proposalsOnly) return;
        var modelRoot = Path.Combine(root, "models");
        var active = Path.Combine(modelRoot, "active");
        // Stage and atomically switch the whole component; never copy over a loaded model.
        var staging = "publish-" + Guid.NewGuid().ToString("N");
        var backup = "previous-" + Guid.NewGuid().ToString("N");
        var publication = new Publication(version, staging, backup, state);
        Directory.CreateDirectory(Path.Combine(modelRoot, staging));
        // Only top-level files are copied; the version folder itself is never changed.
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(modelRoot, staging, Path.GetFileName(file)));
        var manifestPath = Path.Combine(modelRoot, staging, "manifest.json");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!;
        // The acceptance flag lives only in the staged copy. A base64-embedded main manifest gets
        // the same flag, so both manifests agree.
        manifest["allowAutomaticAcceptance"] = !proposalsOnly;
        if (manifest["workProcessMainManifest"] is JsonValue workProcessManifest)
        {
            var mainManifest = JsonNode.Parse(Convert.FromBase64String(workProcessManifest.GetValue<string>()))!;
            mainManifest["allowAutomaticAcceptance"] = !proposalsOnly;
            manifest["workProcessMainManifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(mainManifest.ToJsonString(ModelJson.Options)));
        }
        File.WriteAllText(manifestPath, manifest.ToJsonString(ModelJson.Options));
        // Loading the staged folder before the marker is written means any exception from
        // ModelSnapshot stops activation while the active folder is untouched.
        using (new ModelSnapshot(Path.Combine(modelRoot, staging))) { }
        var publicationPath = Path.Combine(modelRoot, "publication.json");
        // The marker goes down before any move, so if the process dies mid-switch, the next locked
        // operation's recovery restores the old folder and state.
        BuilderPaths.AtomicWrite(publicationPath, publication);
        try
        {
            // The live folder is renamed to the backup before the staged one is renamed into
            // place, so a complete model always exists under one of the two names.
            if (Directory.Exists(active)) MoveWithRetry(active, Path.Combine(modelRoot, backup));
            MoveWithRetry(Path.Combine(modelRoot, staging), active);
            BuilderPaths.AtomicWrite(StatePath(root), new BuilderState
            {
                LastTrainingDatasetId = state.LastTrainingDatasetId,
                LastAutomaticAttemptDatasetId = state.LastAutomaticAttemptDatasetId,
                LastTrainingRecipeId = state.LastTrainingRecipeId,
                LastAutomaticAttemptRecipeId = state.LastAutomaticAttemptRecipeId,
                AppliedTrainingHashes = state.AppliedTrainingHashes,
                LastVersion = state.LastVersion,
                ActiveVersion = version,
                PreviousActiveVersion = state.ActiveVersion,
                ActiveProposalsOnly = proposalsOnly,
                PreviousProposalsOnly = state.ActiveProposalsOnly
            });
            // Deleting the marker commits the activation; until then, recovery would undo it.
            File.Delete(publicationPath);
        }
        catch
        {
            // Any failure after the marker restores the previous folder and state before the
            // exception propagates.
            RecoverPublication(root);
            throw;
        }
    }

    private static void MoveWithRetry(string source, string target)
    {
        // Retries IOExceptions, such as a folder briefly held by another process, five times with
        // waits of 100 to 500 ms (1.5 s in total); a sixth failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try { Directory.Move(source, target); return; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(100 * (attempt + 1)); }
        }
    }

    /// <summary>Rolls back an interrupted publication and restores the previous state.</summary>
    public static void RecoverPublication(string root)
    {
        var modelRoot = Path.Combine(root, "models");
        var marker = Path.Combine(modelRoot, "publication.json");
        if (!File.Exists(marker)) return;
        var publication = ModelJson.Read<Publication>(marker);
        var active = Path.Combine(modelRoot, "active");
        var backup = BuilderPaths.Inside(modelRoot, publication.Backup);
        // A backup means the old live folder was already moved, so whatever now sits in "active"
        // is set aside and the backup restored.
        if (Directory.Exists(backup))
        {
            if (Directory.Exists(active)) Directory.Move(active, Path.Combine(modelRoot, "interrupted-" + Guid.NewGuid().ToString("N")));
            Directory.Move(backup, active);
        }
        else if (publication.PreviousState.ActiveVersion == null && Directory.Exists(active)) Directory.Move(active, Path.Combine(modelRoot, "interrupted-" + Guid.NewGuid().ToString("N")));
        // State is restored before the marker is removed, so a crash between the two simply
        // repeats the recovery.
        BuilderPaths.AtomicWrite(StatePath(root), publication.PreviousState);
        File.Delete(marker);
    }

    /// <summary>Creates a new immutable version with the selected rules and all unchanged main-model components.</summary>
    public Task<string> UpdateWorkProcessRulesAsync(string root, string sourceVersion, CancellationToken ct = default) => Task.Run(() =>
    {
        root = BuilderPaths.RequiredRoot(root);
        // The lock is taken inside Task.Run on a thread-pool thread and released when the delegate
        // ends.
        using var __ = BuilderPaths.Lock(root, ".operation");
        RecoverPublication(root);
        var settings = DatasetStore.LoadSettings(root);
        if (string.IsNullOrWhiteSpace(settings.WorkProcessRulesPath)) throw new InvalidDataException("Select a work process rules JSON file.");
        var rulesPath = Path.IsPathRooted(settings.WorkProcessRulesPath) ? settings.WorkProcessRulesPath : Path.Combine(root, settings.WorkProcessRulesPath);
        var rulesBytes = File.ReadAllBytes(rulesPath);
        var source = BuilderPaths.Version(root, sourceVersion);
        using var sourceSnapshot = new ModelSnapshot(source);
        // Building the matcher checks the rules against the source catalog; an exception here
        // stops the update before any folder is created. The object also supplies the hash,
        // version and rule count.
        var ignored = new RankedWorkProcessMatcher(rulesBytes, sourceSnapshot.CatalogBytes);
        var version = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
        var iteration = Path.Combine(root, "data", "iterations", version);
        var output = Path.Combine(iteration, "model");
        Directory.CreateDirectory(output);
        BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = "running", command = "update-work-process-rules", versionId = version });
        try
        {
            Progress?.Invoke("Updating work process rules; preserving all main-model components.");
            var sourceManifestNode = JsonNode.Parse(File.ReadAllBytes(Path.Combine(source, "manifest.json")))!.AsObject();
            var sourceManifestBytes = File.ReadAllBytes(Path.Combine(source, "manifest.json"));
            // The manifest is re-read and its hash compared with the loaded snapshot, to detect a
            // change since the load.
            if (ModelJson.Hash(sourceManifestBytes) != sourceSnapshot.ManifestHash) throw new IOException("MODEL_CHANGED_DURING_LOAD");
            // Every component except the rules is copied byte for byte and checked against its
            // manifest hash.
            foreach (var file in sourceSnapshot.Manifest.Files.Where(f => f.Key != "work-process-rules.json"))
            {
                ct.ThrowIfCancellationRequested();
                var bytes = File.ReadAllBytes(Path.Combine(source, file.Key));
                if (ModelJson.Hash(bytes) != file.Value) throw new IOException("SOURCE_MODEL_CHANGED");
                File.WriteAllBytes(Path.Combine(output, file.Key), bytes);
            }
            File.WriteAllBytes(Path.Combine(output, "work-process-rules.json"), rulesBytes);
            sourceManifestNode["versionId"] = version;
            sourceManifestNode["workProcessSourceVersionId"] = sourceSnapshot.Manifest.VersionId;
            // A source that is itself a rules update already carries the original main manifest,
            // which is kept, so repeated rule updates all refer to the same main model.
            sourceManifestNode["workProcessMainManifest"] = Convert.ToBase64String(sourceSnapshot.Manifest.WorkProcessMainManifest ?? File.ReadAllBytes(Path.Combine(source, "manifest.json")));
            sourceManifestNode["workProcessRulesSha256"] = ignored.ConfigurationHash;
            sourceManifestNode["files"]!["work-process-rules.json"] = ignored.ConfigurationHash;
            ModelJson.Write(Path.Combine(output, "manifest.json"), sourceManifestNode);
            // Reloading the new folder proves the main prediction manifest, model id and every
            // non-rule component hash are unchanged.
            using (var verified = new ModelSnapshot(output))
            {
                if (verified.MainPredictionManifestHash != sourceSnapshot.MainPredictionManifestHash || verified.Manifest.ModelId != sourceSnapshot.Manifest.ModelId ||
                    sourceSnapshot.Manifest.Files.Where(f => f.Key != "work-process-rules.json").Any(f => verified.Manifest.Files[f.Key] != f.Value)) throw new InvalidDataException("MAIN_MODEL_CHANGED");
            }
            ct.ThrowIfCancellationRequested();
            ModelJson.Write(Path.Combine(iteration, "report.json"), new { command = "update-work-process-rules", sourceVersion = sourceSnapshot.Manifest.VersionId, sourceManifestHash = sourceSnapshot.ManifestHash, versionId = version, sourceModelId = sourceSnapshot.Manifest.ModelId, mainModelUnchanged = true, mainModelVerified = true, ruleFileVersion = ignored.Version, ruleCount = ignored.RuleCount, rulesSha256 = ignored.ConfigurationHash,
                sourceComponents = sourceSnapshot.Manifest.Files.Where(f => f.Key != "work-process-rules.json").ToDictionary(f => f.Key, f => f.Value) });
            // The new version is published but not activated; LastVersion is updated and the
            // training markers are left alone.
            BuilderPaths.MoveDirectory(output, BuilderPaths.Version(root, version));
            var state = ReadState(root);
            state.LastVersion = version;
            BuilderPaths.AtomicWrite(StatePath(root), state);
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = "completed", command = "update-work-process-rules", versionId = version });
            Progress?.Invoke($"Completed {version}; main model preserved. Select and activate this version for work-process suggestions.");
            return version;
        }
        catch (Exception exception)
        {
            // As in RunAsync, the status distinguishes cancellation from failure, and the
            // iteration folder keeps the partial output.
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { status = exception is OperationCanceledException ? "cancelled" : "failed", command = "update-work-process-rules", versionId = version, error = exception.Message });
            throw;
        }
    }, ct);
}
