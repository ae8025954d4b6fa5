/*
 * Runs one test suite file and reports the result as JSON on the console. The command checks that
 * the file exists, validates the flags and loads the suite definition. It then writes the
 * command-line overrides onto that definition and either stops at preflight or picks a runner by
 * the definition's Mode. All three runners share one progress callback, which collects a capped,
 * filtered list of messages; that list is read back into each JSON summary. The order matters:
 * every override has to be set before preflight or any runner reads the definition.
 */
using System.Globalization;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Runs one test suite file, given as args[0], and prints a JSON summary to the console. args
    /// must hold at least one element. Returns 2 for a missing file or bad flags, 1 when the run or
    /// its gates fail, and 0 otherwise.
    /// </summary>
    private static int TestSuiteCommand(CoreSettings settings, string[] args)
    {
        // The suite path is always the first token. The flag scans below search the whole array,
        // including this first element.
        var file = args[0];
        // File.Exists also returns false for a directory, an invalid path or a path the process
        // cannot read, so all of these take the not-found branch.
        if (!File.Exists(file))
        {
            // Whatever EmitError returns becomes the command's exit code. Here it is given the
            // path, the message, no extra detail and the code 2.
            return EmitError(file, $"Test suite file not found: {file}", null, 2);
        }

        // Flags are validated before the definition is loaded, so a bad command line never reads
        // the suite file.
        var argumentError = ValidateTestSuiteArguments(args);
        // A non-null result is the finished error text and is passed to EmitError unchanged. Null
        // means every flag passed.
        if (argumentError is not null)
        {
            // Same error shape as the missing-file case, so a caller cannot tell a bad flag from a
            // missing file by exit code alone, only by the message.
            return EmitError(file, argumentError, null, 2);
        }

        // Flag values below are written onto the loaded definition, so the command line overrides
        // what the file says.
        var definition = TestSuiteDefinitionSerializer.Load(file);

        // Flags match case-insensitively, and only the first occurrence counts. The value is
        // whatever token follows, even another flag: "--output --refresh-ocr" uses "--refresh-ocr"
        // as the folder.
        var outputFlag = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        // FindIndex returns -1 when the flag is absent, so the output folder loaded from the suite
        // file stays as it is.
        if (outputFlag >= 0)
        {
            // Checking the index after the flag against args.Length keeps args[outputFlag + 1] in
            // range when "--output" is the last token.
            if (outputFlag + 1 >= args.Length)
            {
                // The output folder has already been set at this point, but an error here returns
                // before the definition reaches a runner.
                return EmitError(file, "--output requires a folder path.", null, 2);
            }

            // A relative folder is resolved against the current working directory.
            definition.OutputFolder = Path.GetFullPath(args[outputFlag + 1]);
        }

        // The flag takes no value and can only switch the policy to Refresh. Without it, the OCR
        // cache policy from the suite file is kept.
        if (args.Any(value => value.Equals("--refresh-ocr", StringComparison.OrdinalIgnoreCase)))
        {
            // This changes the loaded definition, so preflight and every runner below see Refresh.
            definition.Source.OcrCachePolicy = OcrCachePolicy.Refresh;
        }

        // Uses the same first-match, case-insensitive lookup as "--output". A repeated flag is
        // ignored after its first occurrence.
        var adaptiveReplayEpochsFlag = Array.FindIndex(
            args,
            value => value.Equals("--adaptive-lexical-replay-epochs", StringComparison.OrdinalIgnoreCase));
        // Without this flag the replay epochs stay as loaded from the file, and the mode is not
        // checked.
        if (adaptiveReplayEpochsFlag >= 0)
        {
            // Only the integers 5 and 10 are accepted, parsed with invariant culture. "5.0" or "7"
            // is rejected with exit code 2.
            if (adaptiveReplayEpochsFlag + 1 >= args.Length ||
                !int.TryParse(
                    args[adaptiveReplayEpochsFlag + 1],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var epochs) ||
                epochs is not 5 and not 10)
            {
                // One message covers all three failures: a missing value, a value that does not
                // parse as an integer, and an integer other than 5 or 10. For example,
                // "--adaptive-lexical-replay-epochs 7" ends here.
                return EmitError(file, "--adaptive-lexical-replay-epochs requires either 5 or 10.", null, 2);
            }

            // The value is checked before the mode. A wrong value on a non-benchmark suite reports
            // the value error first.
            if (definition.Mode != TestSuiteMode.ClassificationBenchmark)
            {
                // The suite file has already been loaded, so its Mode is known here. A regular
                // workflow suite given a valid "5" stops with this error instead of silently
                // ignoring the flag.
                return EmitError(
                    file,
                    "--adaptive-lexical-replay-epochs is only valid for ClassificationBenchmark suites.",
                    null,
                    2);
            }

            // epochs is always assigned here, because every parse or range failure returned above.
            definition.Benchmark.AdaptiveLexicalReplayEpochs = epochs;
        }

        // Parsed the same way as the epochs flag, but as a double with NumberStyles.Float. That
        // style allows a decimal point and an exponent but no thousands separators.
        var adaptiveAggressivenessFlag = Array.FindIndex(
            args,
            value => value.Equals("--adaptive-lexical-aggressiveness", StringComparison.OrdinalIgnoreCase));
        // When the flag is absent, the aggressiveness from the suite file is left unchanged and
        // the mode is not checked.
        if (adaptiveAggressivenessFlag >= 0)
        {
            // Accepts finite values in the range (0, 10]. "0" and "NaN" are rejected, "10" and
            // "1e1" pass, and "1,5" fails under invariant culture.
            if (adaptiveAggressivenessFlag + 1 >= args.Length ||
                !double.TryParse(
                    args[adaptiveAggressivenessFlag + 1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var aggressiveness) ||
                !double.IsFinite(aggressiveness) ||
                aggressiveness <= 0d ||
                aggressiveness > 10d)
            {
                // Values such as "-1", "10.5" and "Infinity" end here. "Infinity" parses under
                // invariant culture but fails the IsFinite check.
                return EmitError(
                    file,
                    "--adaptive-lexical-aggressiveness requires a number greater than zero and at most 10.",
                    null,
                    2);
            }

            // The same mode rule as the epochs flag, and likewise checked only after the value has
            // passed its range test.
            if (definition.Mode != TestSuiteMode.ClassificationBenchmark)
            {
                // Only ClassificationBenchmark suites reach the assignment below. A
                // BertOptimizationBenchmark suite is rejected here too.
                return EmitError(
                    file,
                    "--adaptive-lexical-aggressiveness is only valid for ClassificationBenchmark suites.",
                    null,
                    2);
            }

            // aggressiveness lies in (0, 10] here. For example, "2.5" is stored as 2.5 on the
            // benchmark settings.
            definition.Benchmark.AdaptiveLexicalAggressiveness = aggressiveness;
        }

        // Preflight runs after every override is applied, so it sees the final output folder, OCR
        // policy and adaptive settings. No runner is started.
        if (args.Any(value => value.Equals("--preflight-only", StringComparison.OrdinalIgnoreCase)))
        {
            // Returns the preflight command's result as the exit code. No progress sink or runner
            // is ever created on this path.
            return TestSuitePreflightCommand(definition);
        }

        // Only Diagnostic messages are kept, and at most 250 of them. Later ones are dropped
        // silently. The lock guards the list in case progress is reported from several threads.
        var progressDiagnostics = new List<ProgressMessage>();
        // The lock object is local to this call, so it only orders the callback's own writes to
        // progressDiagnostics.
        var progressLock = new object();
        // The callback is the only writer to progressDiagnostics. The list is read by
        // ToProgressDiagnostics only after a runner's Run has returned.
        var progress = new ConsoleProgress<ProgressMessage>(message =>
        {
            // Keeps only messages whose Type is ProgressTypes.Obsolete. Null messages and every
            // other type return at once and are never stored.
            if (message is null || message.Type != ProgressTypes.Obsolete)
            {
                return;
            }

            lock (progressLock)
            {
                // The count check and the Add sit inside one lock. With 249 messages held, two
                // concurrent callers cannot both pass the check and push the list to 251.
                if (progressDiagnostics.Count < 250)
                {
                    // A message is stored as received, and ToProgressDiagnostics shapes it later.
                    // The list keeps the order in which the lock was taken.
                    progressDiagnostics.Add(message);
                }
            }
        });

        // Modes are checked in order. Any mode other than the two benchmark modes falls through to
        // the regular workflow runner below.
        if (definition.Mode == TestSuiteMode.BertOptimizationBenchmark)
        {
            // A new runner is created for each command call. The progress sink and Shutdown.Token
            // passed to it are the same ones the other two modes use.
            var benchmarkRunner = new BertOptimizationBenchmarkRunner();
            // Run returns a result object and nothing is caught here, so an exception thrown by
            // the runner leaves this method before any JSON is printed.
            var benchmark = benchmarkRunner.Run(settings, definition, progress, Shutdown.Token);
            // Only successful, non-screening trials of the winning recipe are reported. The recipe
            // name is compared case-insensitively.
            var winningTrials = benchmark.Trials.Where(
                trial => trial.Success
                         && trial.Recipe.Equals(benchmark.WinningRecipe, StringComparison.OrdinalIgnoreCase)
                         && !trial.Screening).ToArray();
            // Per-label figures cover only the "final-test" and "legacy-probe" sets. Coverage is
            // the fraction correct: 36 correct out of 40 gives 0.9.
            var perLabelAtThreshold = benchmark.Predictions
                .Where(prediction => prediction.Set is "final-test" or "legacy-probe")
                .GroupBy(prediction => prediction.Set)
                .ToDictionary(
                    group => group.Key,
                    group => new
                    {
                        Total = group.Count(),
                        Coverage = group.Any() ? (double)group.Count(item => item.Correct) / group.Count() : 0,
                        Both = group.Any() ? (double)group.Count(item => item.IsConfident) / group.Count() : 0,
                        ConfidentErrors = group.Count(item => item.ConfidentError),
                        RequiresUserAction = group.Count(item => item.RequiresUserAction),
                    });
            // conflicts is written as a count rather than the list itself. trials is empty when no
            // successful, non-screening trial names the winning recipe. In perLabelAtThreshold,
            // Both is the share of predictions marked confident, for example 30 of 40 gives 0.75.
            var summary = new
            {
                schemaVersion = "test-suite",
                scenario = "bert-optimization-benchmark",
                packagedTrain = true,
                gatesPassed = benchmark.GatesPassed,
                selectedRecipe = benchmark.WinningRecipe,
                confidentErrorPenalty = definition.BertOptimization.ConfidentErrorPenalty,
                dataset = new
                {
                    datasetHash = benchmark.Dataset.DatasetHash,
                    catalogLabels = benchmark.Dataset.CatalogLabels,
                    incomingPerLabel = benchmark.Dataset.IncomingPerLabel,
                    developmentPerLabel = benchmark.Dataset.DevelopmentPerLabel,
                    finalTestPerLabel = benchmark.Dataset.FinalTestPerLabel,
                    exactDuplicatesRemoved = benchmark.Dataset.ExactDuplicatesRemoved,
                    nearDuplicatesRemoved = benchmark.Dataset.NearDuplicatesRemoved,
                    legacyExcluded = benchmark.Dataset.LegacyDocumentsExcludedFromTraining,
                    conflicts = benchmark.Dataset.Conflicts.Count,
                },
                replayDataset = new
                {
                    datasetHash = benchmark.StreamManifestHash,
                    documents = benchmark.StreamManifest.Count,
                },
                trials = winningTrials.Select(trial => new
                {
                    scenario = trial.Scenario,
                    seed = trial.Seed,
                    activeLabelCount = trial.ActiveLabelCount,
                    activeLabelAccuracy = trial.ActiveLabelAccuracy,
                    developmentAccuracy = trial.DevelopmentAccuracy,
                    developmentBalancedAccuracy = trial.DevelopmentBalancedAccuracy,
                    developmentMacroF1 = trial.DevelopmentMacroF1,
                    developmentTop3Accuracy = trial.DevelopmentTop3Accuracy,
                    coverage = trial.Coverage,
                    selectiveAccuracy = trial.SelectiveAccuracy,
                    selectiveRisk = trial.SelectiveRisk,
                    expectedCalibrationError = trial.ExpectedCalibrationError,
                    negativeLogLikelihood = trial.NegativeLogLikelihood,
                    brierScore = trial.BrierScore,
                    confidentErrors = trial.ConfidentErrors,
                    openSetFalseAccepts = trial.OpenSetFalseAccepts,
                    reviewActions = trial.ReviewActions,
                    operationalReviewCost = BertOptimizationBenchmarkRunner.OperationalReviewCost(trial, definition.BertOptimization),
                    trainingSeconds = trial.TrainingSeconds,
                    inferenceSeconds = trial.InferenceSeconds,
                    inferenceP50Milliseconds = trial.InferenceP50Milliseconds,
                    inferenceP95Milliseconds = trial.InferenceP95Milliseconds,
                }),
                perLabelAtThreshold,
                gateFailures = benchmark.GateFailures,
                progressDiagnostics = ToProgressDiagnostics(progressDiagnostics),
                outputFolder = benchmark.OutputFolder,
                artifacts = benchmark.Artifacts,
            };

            // The summary is printed whether or not the gates passed, so the gate failures are
            // always visible in the output.
            Console.WriteLine(JsonSerializer.Serialize(summary, JsonOptions));
            // The exit code depends only on the gates. Failed trials do not change it unless a
            // gate reflects them.
            return benchmark.GatesPassed ? 0 : 1;
        }

        if (definition.Mode == TestSuiteMode.ClassificationBenchmark)
        {
            // Reached only when the mode is ClassificationBenchmark, the one mode that accepts the
            // two adaptive-lexical flags.
            var benchmarkRunner = new ClassificationBenchmarkRunner();
            // The definition passed in already carries any epochs or aggressiveness override set
            // above.
            var benchmark = benchmarkRunner.Run(settings, definition, progress, Shutdown.Token);
            // Keeps only the highest cycle number for each variant, scenario and seed. If seed 7
            // ran cycles 1 to 3, only cycle 3 appears in the output.
            var durableCycles = benchmark.Cycles
                .GroupBy(item => new { item.Variant, item.Scenario, item.Seed })
                .Select(group => group
                    .OrderByDescending(item => item.Cycle)
                    .First())
                .ToArray();
            // extractionSeconds turns milliseconds into seconds, for example 2500 ms gives 2.5.
            // fusionPolicyOptimization maps to null when the benchmark produced no optimization,
            // so its nested members are read only when it exists.
            var summary = new
            {
                schemaVersion = "test-suite",
                scenario = "classification-benchmark",
                packagedTrain = true,
                gatesPassed = benchmark.GatesPassed,
                incomingAccuracy = benchmark.Accuracy,
                finalProbeAccuracy = benchmark.FinalProbeAccuracy,
                correctionsBelowThreshold = benchmark.CorrectionsBelowThreshold,
                correctionsAboveThreshold = benchmark.CorrectionsAboveThreshold,
                correctBelowThresholdApprovals = benchmark.CorrectBelowThresholdApprovals,
                reviewActions = benchmark.ReviewActions,
                fusionPolicyOptimization = benchmark.FusionPolicyOptimization is null
                    ? null
                    : new
                    {
                        selectedParameters = benchmark.FusionPolicyOptimization.Selected.Parameters,
                        selectedIncoming = benchmark.FusionPolicyOptimization.Selected.Incoming,
                        selectedFinalProbe = benchmark.FusionPolicyOptimization.Selected.FinalProbe,
                        lexicalBaseline = benchmark.FusionPolicyOptimization.LexicalBaseline.FinalProbe,
                        classifierThreshold50Baseline = benchmark.FusionPolicyOptimization.ClassifierThreshold50Baseline.FinalProbe,
                        classifierThreshold90Baseline = benchmark.FusionPolicyOptimization.ClassifierThreshold90Baseline.FinalProbe,
                        onlinePerTypeParameters = benchmark.FusionPolicyOptimization.OnlinePerTypeSelected.Parameters,
                        onlinePerTypeIncoming = benchmark.FusionPolicyOptimization.OnlinePerTypeSelected.Incoming,
                        onlinePerTypeFinalProbe = benchmark.FusionPolicyOptimization.OnlinePerTypeSelected.FinalProbe,
                        distributionAwareParameters = benchmark.FusionPolicyOptimization.DistributionAwareSelected.Parameters,
                        distributionAwareIncoming = benchmark.FusionPolicyOptimization.DistributionAwareSelected.Incoming,
                        distributionAwareFinalProbe = benchmark.FusionPolicyOptimization.DistributionAwareSelected.FinalProbe,
                        metaClassifierParameters = benchmark.FusionPolicyOptimization.MetaClassifierSelected.Parameters,
                        metaClassifierIncoming = benchmark.FusionPolicyOptimization.MetaClassifierSelected.Incoming,
                        metaClassifierFinalProbe = benchmark.FusionPolicyOptimization.MetaClassifierSelected.FinalProbe,
                        repeatedGroupCrossValidation = benchmark.FusionPolicyCrossValidation,
                    },
                ocrAudit = new
                {
                    cacheHits = benchmark.OcrAudit.CacheHits,
                    generated = benchmark.OcrAudit.Generated,
                    emptyDocuments = benchmark.OcrAudit.EmptyDocuments,
                    extractionSeconds = benchmark.OcrAudit.ExtractionMilliseconds / 1000.0,
                },
                cycles = durableCycles.Select(item => new
                {
                    item.Variant,
                    item.Scenario,
                    item.Seed,
                    item.Cycle,
                    accuracy = item.Accuracy,
                    probeAccuracy = item.ProbeAccuracy,
                    trainingSeconds = item.TrainingSeconds,
                    inferenceSeconds = item.InferenceSeconds,
                    docReviewSeconds = item.DocReviewSeconds,
                    classifierCacheHits = item.ClassifierCacheHits,
                    classifierCacheMisses = item.ClassifierCacheMisses,
                    correctionsBelowThreshold = item.CorrectionsBelowThreshold,
                    correctionsAboveThreshold = item.CorrectionsAboveThreshold,
                    correctBelowThresholdApprovals = item.CorrectBelowThresholdApprovals,
                    reviewActions = item.ReviewActions,
                }),
                gateFailures = benchmark.GateFailures,
                progressDiagnostics = ToProgressDiagnostics(progressDiagnostics),
                outputFolder = benchmark.OutputFolder,
                artifacts = benchmark.Artifacts,
            };

            // As in the other branches, the JSON is written before the exit code is chosen.
            Console.WriteLine(JsonSerializer.Serialize(summary, JsonOptions));
            // As with the BERT benchmark, the exit code follows the gates only.
            return benchmark.GatesPassed ? 0 : 1;
        }

        // Every mode other than the two benchmark modes ends up here, including any mode value
        // added later.
        var runner = new TestSuiteRunner();
        // This runner takes the same settings, definition, progress sink and Shutdown.Token as the
        // two benchmark runners.
        var result = runner.Run(settings, definition, progress, Shutdown.Token);
        // elapsedSeconds is rounded to three decimals, so 12.34567 gives 12.346. goldenMismatches
        // skips documents with no comparison, because null == false is false.
        // documentsNeedingReview counts a document once, whether it failed or has one or more
        // invalid fields. page turns the zero-based PageIndex into a one-based number, so 0
        // becomes 1.
        var output = new
        {
            schemaVersion = "test-suite",
            packagedTrain = true,
            succeeded = result.IsSuccess,
            workflow = new
            {
                id = result.WorkflowId.ToString(),
                name = result.WorkflowName,
            },
            elapsedSeconds = Math.Round(result.Elapsed.TotalSeconds, 3),
            documentCount = result.Documents.Count,
            goldenSetEnabled = result.HasGoldenSet,
            goldenMismatches = result.Documents.Count(document => document.GoldenComparison?.IsMatch == false),
            documentsNeedingReview = result.Documents.Count(document =>
                !document.Succeeded || document.Fields.Any(field => !field.IsValidationValid)),
            progressDiagnostics = ToProgressDiagnostics(progressDiagnostics),
            documents = result.Documents.Select(document => new
            {
                document.FileName,
                document.FullName,
                document.Succeeded,
                document.Error,
                goldenComparison = document.GoldenComparison is null
                    ? null
                    : new
                    {
                        document.GoldenComparison.IsMatch,
                        document.GoldenComparison.GoldenFile,
                        differences = document.GoldenComparison.Differences.Select(difference => new
                        {
                            difference.FieldName,
                            difference.Kind,
                            difference.Expected,
                            difference.Actual,
                        }).ToArray(),
                    },
                fields = document.Fields.Select(field => new
                {
                    name = field.Name,
                    value = field.Value,
                    displayValue = field.DisplayValue,
                    valid = field.IsValidationValid,
                    error = field.ErrorDescription,
                    alternatives = field.Alternatives.Select(alternative => new
                    {
                        value = alternative.Value,
                        displayValue = alternative.DisplayValue,
                        media = alternative.MediaIndex,
                        page = alternative.PageIndex + 1,
                        left = alternative.Left,
                        top = alternative.Top,
                        right = alternative.Right,
                        bottom = alternative.Bottom,
                    }).ToArray(),
                }).ToArray(),
            }).ToArray(),
        };

        // Uses the same JsonOptions as the benchmark summaries, so all three modes share one
        // serialization setup.
        Console.WriteLine(JsonSerializer.Serialize(output, JsonOptions));
        // The exit code follows IsSuccess alone. Golden mismatches and documents needing review
        // appear in the JSON but do not change it.
        return result.IsSuccess ? 0 : 1;
    }
}
