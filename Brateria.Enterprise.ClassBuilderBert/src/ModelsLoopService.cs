/*
 * Runs a polling loop that scans the configured models folder on each pass and decides which model
 * roots are ready for training. Each ready model goes to the optimized coordinator when it has an
 * OptimizationRecipe, or otherwise to the legacy TrainingProcessor, which needs the embedded
 * Python environment initialized first. All progress passes through ScanTrackingProgress, which
 * records the first error of each pass so that onScanCompleted learns whether the pass had any
 * error. Per-model failures are reported and skipped; cancellation ends the loop at once, Stop
 * ends it after the current pass, and Dispose releases the Python environment.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.ClassBuilderBert
{
    public class ModelsLoopService : IDisposable
    {
        private readonly ClassBuilderBertOptions _options;
        private readonly IConfiguration _configuration;
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Same object as _progress, kept with its concrete type so the loop can begin and complete
        /// scans.
        /// </summary>
        private readonly ScanTrackingProgress _scanProgress;
        /// <summary>
        /// Chooses which TrainingProcessor constructor Loop uses; only the second constructor sets
        /// it.
        /// </summary>
        private readonly bool _isRunAsService;
        private readonly PythonEnvironment _pythonEnvironment;
        /// <summary>
        /// Cleared by Stop and read only at the top of each pass.
        /// </summary>
        private bool _looping = true;

        /// <summary>
        /// When no options are passed, reads them from the ClassBuilderBertSettings configuration
        /// section; it also sets Global.ExecutingAssembly to Service.
        /// </summary>
        public ModelsLoopService(IProgress<ProgressMessage> progress, IConfiguration configuration, ClassBuilderBertOptions? options = null)
        {
            _scanProgress = new ScanTrackingProgress(progress);
            _progress = _scanProgress;
            _configuration = configuration;
            _options = options ?? ClassBuilderBertOptions.FromConfiguration(_configuration.GetSection("ClassBuilderBertSettings"));
            Global.ExecutingAssembly = ExecutingAssembly.Service;
            _pythonEnvironment = new PythonEnvironment(_options, _progress);
        }

        /// <summary>
        /// Same setup as the other constructor, plus the run-as-service flag, which the other
        /// constructor leaves false.
        /// </summary>
        public ModelsLoopService(bool isRunAsService, IProgress<ProgressMessage> progress, IConfiguration configuration, ClassBuilderBertOptions? options = null)
        {
            _scanProgress = new ScanTrackingProgress(progress);
            _progress = _scanProgress;
            _configuration = configuration;
            _options = options ?? ClassBuilderBertOptions.FromConfiguration(_configuration.GetSection("ClassBuilderBertSettings"));
            Global.ExecutingAssembly = ExecutingAssembly.Service;
            _isRunAsService = isRunAsService;
            _pythonEnvironment = new PythonEnvironment(_options, _progress);
        }

        public void Loop(
            CancellationToken cancellationToken = default,
            Action<ModelsLoopScanResult>? onScanCompleted = null)
        {
            // The processor and coordinator are created once per Loop call and reused across
            // passes.
            TrainingProcessor trainingProcessor = _isRunAsService ?
                new TrainingProcessor(true, _progress, _options) :
                new TrainingProcessor(_progress, _options);
            var optimizedCoordinator = new BertOptimizedTrainingCoordinator(_options, _progress);
            // Python is initialized lazily, only when a legacy model is ready; after a failure it
            // is retried at the next legacy model.
            var pythonIsInitialized = false;
            while (_looping && !cancellationToken.IsCancellationRequested)
            {
                // Resets the first-error record so each scan result reflects only this pass.
                _scanProgress.BeginScan();
                _progress.Report(new ProgressMessage("Checking models for readiness..."));
                try
                {
                    var readyModels = GetReadyModels(optimizedCoordinator);
                    if (readyModels.Count == 0)
                    {
                        _progress.Report(new ProgressMessage($"No models ready for training at this time. waiting {_options.LoopDelaySeconds} seconds.."));
                    }
                    foreach (var model in readyModels)
                    {
                        try
                        {
                            // Checked before each model so that cancellation takes effect between
                            // models.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (model.OptimizationRecipe is not null)
                            {
                                // Blocks on the asynchronous coordinator; recipe models never
                                // initialize or use Python.
                                optimizedCoordinator
                                    .ProcessModelAsync(model, cancellationToken)
                                    .GetAwaiter().GetResult();
                                continue;
                            }

                            if (!pythonIsInitialized)
                            {
                                pythonIsInitialized = _pythonEnvironment.Initialize();
                                if (!pythonIsInitialized)
                                {
                                    _progress.Report(new ProgressMessage(
                                        "Failed to initialize the legacy embedded Python environment.", 0, ProgressTypes.Error));
                                    // Skips only this model; pythonIsInitialized stays false, so
                                    // the next legacy model retries initialization.
                                    continue;
                                }
                            }

                            trainingProcessor.ProcessModel(model);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            // Only cancellation from this token escapes to the outer handler; any
                            // other OperationCanceledException is treated as an ordinary model
                            // failure below.
                            throw;
                        }
                        catch (Exception modelEx)
                        {
                            // Reporting the error marks this pass as failed, and processing
                            // continues with the next model.
                            _progress.Report(new ProgressMessage(
                                $"Failed to process model '{model.ModelRootFolder}': {modelEx.Message}", 0, ProgressTypes.Error));
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // A cancelled pass exits without calling onScanCompleted.
                    break;
                }
                catch (Exception ex)
                {
                    // Errors thrown while building the ready list are reported, and the loop still
                    // completes the pass and waits.
                    _progress.Report(new ProgressMessage(
                        $"Error while checking models: {ex.Message}", 0, ProgressTypes.Error));
                }

                // Called once for each pass that was not cancelled, before the delay.
                onScanCompleted?.Invoke(_scanProgress.CompleteScan());
                // Sleeps LoopDelaySeconds but wakes immediately on cancellation, and a true result
                // means the token was cancelled.
                if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(_options.LoopDelaySeconds)))
                    break;
            }
        }

        /// <summary>
        /// Builds this pass's ready list from each managed subfolder of ModelsFolder. The
        /// coordinator judges recipe models; legacy models, handled only when EnableLegacyTrainer
        /// is set, are judged by counting *.txt files per label folder and running a fixed-minimum
        /// readiness evaluation.
        /// </summary>
        private List<ModelSettings> GetReadyModels(BertOptimizedTrainingCoordinator optimizedCoordinator)
        {
            // The loader reports through the tracking progress, so a settings load failure also
            // marks the pass as failed.
            var loader = new ModelSettingsLoader(progress: _progress);

            var ready = new List<ModelSettings>();
            // A missing or unset models folder is reported as an error and yields an empty list.
            if (string.IsNullOrWhiteSpace(_options.ModelsFolder) ||
                !Directory.Exists(_options.ModelsFolder))
            {
                _progress.Report(new ProgressMessage(
                    $"ModelFolder does not exist: '{_options.ModelsFolder}'.", 0, ProgressTypes.Error));
                return ready;
            }
            var modelRoots = Directory.GetDirectories(_options.ModelsFolder)
                .Where(IsManagedModelRoot);

            foreach (var modelRoot in modelRoots)
            {
                var settingsPath = Path.Combine(modelRoot, "settings.json");
                // Checked here so that a missing settings.json is reported, because the loader
                // returns false silently in that case.
                if (!File.Exists(settingsPath))
                {
                    _progress.Report(new ProgressMessage(
                        $"Model root '{modelRoot}' has no settings.json.", 0, ProgressTypes.Error));
                    continue;
                }

                // Loads with allowEmptyCatalog and strictCatalog both false; the loader has
                // already reported the reason for any failure.
                if (!loader.TryLoadFromModelRoot(modelRoot, out var settings, false, false))
                    continue;

                // Models that publish candidates are skipped unless AutomaticTraining is also on.
                if (settings.PublishCandidates && !settings.AutomaticTraining)
                    continue;

                // A missing training data folder is tolerated only for recipes with self-learning
                // enabled.
                if (!Directory.Exists(settings.TrainingDataFolderPath))
                {
                    if (settings.OptimizationRecipe?.EnableSelfLearning != true)
                    {
                        _progress.Report(new ProgressMessage(
                            $"Training data folder not found for model '{Path.GetFileName(modelRoot)}': '{settings.TrainingDataFolderPath}'.",
                            0, ProgressTypes.Error));
                        continue;
                    }
                }

                if (settings.OptimizationRecipe is not null)
                {
                    // With RequirePortableModelPaths set, the resolved base model path must be the
                    // model root itself or lie inside it.
                    if (_options.RequirePortableModelPaths && !ClassBuilderModelLayout.IsPathWithin(
                            settings.OptimizationRecipe.BaseModelPath,
                            modelRoot,
                            includeRoot: true))
                    {
                        _progress.Report(new ProgressMessage(
                            $"OptimizationRecipe.BaseModelPath for '{modelRoot}' resolves outside its model root. " +
                            "Provision or copy the base model into the model root and use a relative path.",
                            0,
                            ProgressTypes.Error));
                        continue;
                    }

                    try
                    {
                        var optimizedDecision = optimizedCoordinator.EvaluateReadiness(settings);
                        _progress.Report(new ProgressMessage(
                            $"Optimized model '{Path.GetFileName(modelRoot)}': {optimizedDecision.Reason}"));
                        // A self-learning model with train-request.json in its root is queued even
                        // when the coordinator reports it as not ready.
                        if (optimizedDecision.IsReady ||
                            (settings.OptimizationRecipe.EnableSelfLearning &&
                             File.Exists(Path.Combine(settings.ModelRootFolder, "train-request.json"))))
                        {
                            ready.Add(settings);
                        }
                    }
                    catch (Exception ex)
                    {
                        _progress.Report(new ProgressMessage(
                            $"Failed to evaluate optimized model '{Path.GetFileName(modelRoot)}': {ex.Message}", 0, ProgressTypes.Error));
                    }

                    // Recipe models never reach the legacy checks below, whether or not they were
                    // queued.
                    continue;
                }

                if (!_options.EnableLegacyTrainer)
                {
                    _progress.Report(new ProgressMessage(
                        $"Skipping legacy model '{Path.GetFileName(modelRoot)}'. This host accepts only models with an OptimizationRecipe.",
                        0,
                        ProgressTypes.Error));
                    continue;
                }

                string[] labelFolders;
                try
                {
                    labelFolders = Directory.GetDirectories(settings.TrainingDataFolderPath);
                }
                catch (Exception ex)
                {
                    _progress.Report(new ProgressMessage(
                        $"Failed to list label folders in '{settings.TrainingDataFolderPath}' for model '{Path.GetFileName(modelRoot)}': {ex.Message}",
                        0, ProgressTypes.Error));
                    continue;
                }
                if (labelFolders.Length == 0)
                {
                    _progress.Report(new ProgressMessage(
                        $"No label folders found in '{settings.TrainingDataFolderPath}' for model '{Path.GetFileName(modelRoot)}'."
                    ));
                    continue;
                }

                // A MinLabels of zero or less requires every label folder; for example, with 5
                // folders, MinLabels 0 gives 5, MinLabels 3 gives 3, and MinLabels 7 fails the
                // next check.
                var minLabels = settings.MinLabels <= 0 ? labelFolders.Length : settings.MinLabels;
                if (minLabels > labelFolders.Length)
                {
                    _progress.Report(new ProgressMessage(
                        $"Model '{Path.GetFileName(modelRoot)}' not ready: MinLabels={minLabels} but only {labelFolders.Length} label folders exist."
                    ));
                    continue;
                }

                // Keyed by folder name, case-insensitive, and counting only top-level *.txt files.
                var countsByLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var readFailed = false;
                foreach (var labelFolder in labelFolders)
                {
                    try
                    {
                        var count = Directory
                            .EnumerateFiles(labelFolder, "*.txt", SearchOption.TopDirectoryOnly)
                            .Count();
                        countsByLabel[Path.GetFileName(labelFolder)] = count;
                    }
                    catch (Exception ex)
                    {
                        _progress.Report(new ProgressMessage(
                            $"Failed to enumerate txt files in '{labelFolder}': {ex.Message}",
                            0, ProgressTypes.Error));
                        readFailed = true;
                        // One unreadable label folder skips the whole model for this pass.
                        break;
                    }
                }
                if (readFailed)
                    continue;

                // Wraps the legacy settings in a synthetic recipe so the shared evaluator can be
                // used, with MinimumExamplesPerType set to SamplesPerType.
                var recipe = new BertTrainingRecipe
                {
                    Name = "legacy-classbuilder-readiness",
                    BaseModelPath = modelRoot,
                    ReadinessMode = BertReadinessMode.FixedMinimumLabels,
                    InitialMinimumLabels = minLabels,
                    MinimumExamplesPerType = settings.SamplesPerType
                };
                // Labels are sorted ordinally so the inventory order does not depend on directory
                // enumeration order.
                var labels = countsByLabel.Keys
                    .OrderBy(label => label, StringComparer.Ordinal)
                    .ToArray();
                // The same counts dictionary is passed for both count arguments, together with an
                // empty string list and no contract-validation state.
                var inventory = new BertTrainingInventory(
                    labels,
                    countsByLabel,
                    countsByLabel,
                    Array.Empty<string>(),
                    HasContractValidationState: false);
                var decision = new BertReadinessEvaluator().Evaluate(recipe, inventory);
                if (decision.IsReady)
                {
                    ready.Add(settings);
                    _progress.Report(new ProgressMessage(
                        $"Model '{Path.GetFileName(modelRoot)}' ready. {decision.Reason}"));
                }
                else
                {
                    _progress.Report(new ProgressMessage(
                        $"Model '{Path.GetFileName(modelRoot)}' not ready. {decision.Reason}"));
                }
            }

            return ready;
        }

        public void Dispose()
        {
            _pythonEnvironment.Dispose();
        }

        /// <summary>
        /// Lets the current pass and its delay finish, after which the loop exits at the _looping
        /// check; cancelling the token stops it sooner.
        /// </summary>
        public void Stop()
        {
            _looping = false;
            _progress.Report(new ProgressMessage("Application was stopped by user."));
        }

        /// <summary>
        /// Excludes folders whose names start with a dot, lost+found, and names containing
        /// ".backup-" or ".provisioning-" (case-insensitive).
        /// </summary>
        private static bool IsManagedModelRoot(string modelRoot)
        {
            var name = Path.GetFileName(modelRoot);
            return !name.StartsWith(".", StringComparison.Ordinal) &&
                   !name.Equals("lost+found", StringComparison.Ordinal) &&
                   !name.Contains(".backup-", StringComparison.OrdinalIgnoreCase) &&
                   !name.Contains(".provisioning-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forwards every message to the wrapped progress and keeps the text of the first Error
        /// since BeginScan; the lock guards _firstError across BeginScan, Report and CompleteScan.
        /// </summary>
        private sealed class ScanTrackingProgress : IProgress<ProgressMessage>
        {
            private readonly IProgress<ProgressMessage> _target;
            private readonly object _gate = new();
            private string? _firstError;

            public ScanTrackingProgress(IProgress<ProgressMessage> target)
            {
                _target = target;
            }

            public void BeginScan()
            {
                lock (_gate)
                    _firstError = null;
            }

            /// <summary>
            /// Succeeded is true only when no Error message was reported since the last BeginScan.
            /// </summary>
            public ModelsLoopScanResult CompleteScan()
            {
                lock (_gate)
                    return new ModelsLoopScanResult(_firstError == null, _firstError);
            }

            public void Report(ProgressMessage value)
            {
                // The ??= keeps the earliest error; later errors in the same pass are still
                // forwarded but are not recorded.
                if (value.Type == ProgressTypes.Error)
                {
                    lock (_gate)
                        _firstError ??= value.Text;
                }
                _target.Report(value);
            }
        }
    }

    /// <summary>
    /// Result handed to onScanCompleted after each pass that was not cancelled.
    /// </summary>
    public sealed record ModelsLoopScanResult(bool Succeeded, string? ErrorMessage);
}
