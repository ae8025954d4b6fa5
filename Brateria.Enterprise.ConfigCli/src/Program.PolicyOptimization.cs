/*
 * Implements command handlers that each validate their arguments, read JSON prediction or result
 * files, pass the parsed data to an optimizer or evaluator, and print the outcome as indented
 * JSON. Argument checks run before each try block, and each failure there returns an EmitError
 * result with exit code 2. Inside the try block, any exception, whether from a bad number list, an
 * unreadable file, malformed JSON or an optimizer, is caught and also reported with exit code 2,
 * together with the exception type name. On success the same serialized text goes to standard
 * output and, when --output is given, to that file, and the method returns 0. The two readers at
 * the end parse files holding a sequence of JSON values and are shared by the adaptive, fusion and
 * BERT commands.
 */
using System.Text.Json;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Expects args[0] to be the predictions file. The options after it may appear in any order,
    /// because each one is found by searching the whole array. --values and --catalog are required;
    /// the rest fall back to defaults.
    /// </summary>
    private static int OptimizeAdaptiveAggressivenessCommand(string[] args)
    {
        var predictionsPath = Path.GetFullPath(args[0]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath, "Predictions file not found: " + predictionsPath, exitCode: 2);

        // Only the first case-insensitive match of a flag counts, and its value is simply the next
        // array element.
        var valuesIndex = Array.FindIndex(args, value => value.Equals("--values", StringComparison.OrdinalIgnoreCase));
        // The required options fail when they are absent and also when they are the last element,
        // because then no value follows.
        if (valuesIndex < 0 || valuesIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--values requires comma-separated PA aggressiveness values.", exitCode: 2);

        var catalogIndex = Array.FindIndex(args, value => value.Equals("--catalog", StringComparison.OrdinalIgnoreCase));
        if (catalogIndex < 0 || catalogIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--catalog requires the exact local catalog JSON.", exitCode: 2);

        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        // Optional options only fail when present with no value after them; when absent they are
        // skipped here.
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--output requires a JSON file path.", exitCode: 2);

        var outcomeIndex = Array.FindIndex(args, value => value.Equals("--ocr-audit", StringComparison.OrdinalIgnoreCase));
        if (outcomeIndex >= 0 && outcomeIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--ocr-audit requires a JSON file path.", exitCode: 2);

        var pagesIndex = Array.FindIndex(args, value => value.Equals("--pages", StringComparison.OrdinalIgnoreCase));
        if (pagesIndex >= 0 && pagesIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--pages requires an Brateria page selection.", exitCode: 2);
        var stepIndex = Array.FindIndex(args, value => value.Equals("--step", StringComparison.OrdinalIgnoreCase));
        int stepValue = 1;
        // Short-circuiting means TryParse only runs when --step is present; zero, negative and
        // non-numeric values are rejected, and when the flag is absent the value stays 1.
        if (stepIndex >= 0 && (stepIndex + 1 >= args.Length || !int.TryParse(args[stepIndex + 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out stepValue) || stepValue < 1))
            return EmitError(predictionsPath, "--step requires a positive integer.", exitCode: 2);

        // Only the presence of a value is checked here. The number lists for --epochs,
        // --character-weights and --layout-scales are parsed inside the try block, so a bad entry
        // surfaces as an InvalidDataException that is reported with exit code 2.
        var epochsIndex = Array.FindIndex(args, value => value.Equals("--epochs", StringComparison.OrdinalIgnoreCase));
        if (epochsIndex >= 0 && epochsIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--epochs requires comma-separated replay pass counts.", exitCode: 2);
        var characterWeightsIndex = Array.FindIndex(args, value =>
            value.Equals("--character-weights", StringComparison.OrdinalIgnoreCase));
        if (characterWeightsIndex >= 0
            && characterWeightsIndex + 1 >= args.Length)
            return EmitError(predictionsPath,
                "--character-weights requires comma-separated feature weights.",
                exitCode: 2);
        var layoutScalesIndex = Array.FindIndex(args, value =>
            value.Equals("--layout-scales", StringComparison.OrdinalIgnoreCase));
        if (layoutScalesIndex >= 0
            && layoutScalesIndex + 1 >= args.Length)
            return EmitError(predictionsPath,
                "--layout-scales requires comma-separated feature scales.",
                exitCode: 2);

        // Everything from here on, including file reads and the evaluator call, shares one catch,
        // which turns any exception into an error result.
        try
        {
            // Entries are trimmed and empty ones dropped, so "0.5, ,1.25" gives [0.5, 1.25].
            // Invariant culture means "0,5" splits into two values instead of being read as one
            // decimal, and NumberStyles.Float also accepts exponents such as "1e-1".
            var values = args[valuesIndex + 1]
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(value =>
                {
                    if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                        throw new InvalidDataException("Invalid PA aggressiveness value: " + value);
                    return parsed;
                })
                .ToArray();
            // Web defaults give camelCase names, case-insensitive matching and numbers that may be
            // read from JSON strings.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = true
            };
            var predictions = ReadPredictionRecords(predictionsPath, options);

            var catalogPath = Path.GetFullPath(args[catalogIndex + 1]);
            // Without --ocr-audit the audit file is expected next to the predictions file. For
            // example, /data/run/preds.jsonl leads to /data/run/ocr-audit.json. The directory is
            // non-null because predictionsPath is a full path to a file that exists.
            var outcomePath = outcomeIndex >= 0
                ? Path.GetFullPath(args[outcomeIndex + 1])
                : Path.Combine(Path.GetDirectoryName(predictionsPath)!, "ocr-audit.json");
            var pages = pagesIndex >= 0 ? args[pagesIndex + 1] : "1-5";
            // Re-parses the text that was already validated above, so this cannot throw here. The
            // result is 1 when --step is absent.
            var step = stepIndex >= 0
                ? int.Parse(args[stepIndex + 1],
                    System.Globalization.CultureInfo.InvariantCulture)
                : 1;
            // These switches take no value and match anywhere in args, case-insensitively.
            var includeClassWeighted =
                args.Contains("--include-class-weighted",
                    StringComparer.OrdinalIgnoreCase);
            var allowPageSelectionChange =
                args.Contains(
                    "--allow-page-selection-change",
                    StringComparer.OrdinalIgnoreCase);
            // Null, rather than an empty array, marks an option that was not given. A given value
            // that holds only commas yields an empty array.
            var epochs = epochsIndex < 0
                ? null
                : args[epochsIndex + 1].Split(',',
                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(value =>
                    {
                        if (!int.TryParse(value,
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var parsed))
                            throw new InvalidDataException(
                                "Invalid PA replay epoch value: " + value);
                        return parsed;
                    }).ToArray();
            var characterWeights = characterWeightsIndex < 0
                ? null
                : args[characterWeightsIndex + 1].Split(',',
                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(value =>
                    {
                        if (!double.TryParse(value,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var parsed))
                            throw new InvalidDataException(
                                "Invalid character n-gram weight: " + value);
                        return parsed;
                    }).ToArray();
            var layoutScales = layoutScalesIndex < 0
                ? null
                : args[layoutScalesIndex + 1].Split(',',
                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(value =>
                    {
                        if (!double.TryParse(value,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var parsed))
                            throw new InvalidDataException(
                                "Invalid layout scale: " + value);
                        return parsed;
                    }).ToArray();
            // The final argument is inverted, so the page selection stays fixed unless
            // --allow-page-selection-change was passed.
            var result = AdaptiveLexicalAggressivenessEvaluator.Evaluate(
                predictions,
                values,
                catalogPath,
                outcomePath,
                pages,
                step,
                includeClassWeighted,
                epochs,
                characterWeights,
                layoutScales,
                !allowPageSelectionChange);
            // Echoes every resolved input, including defaults such as pages "1-5", next to the
            // result. This is why the policy command below can find the result under "result".
            var output = new
            {
                command = "optimize-adaptive-aggressiveness",
                success = true,
                predictionsFile = predictionsPath,
                catalogFile = catalogPath,
                outcomeAuditFile = outcomePath,
                pages,
                step,
                allowPageSelectionChange,
                includeClassWeighted,
                epochs,
                characterWeights,
                layoutScales,
                result
            };
            // Serialized once, so the file and the console receive identical text.
            var json = JsonSerializer.Serialize(output, JsonOptions);
            if (outputIndex >= 0)
            {
                var path = Path.GetFullPath(args[outputIndex + 1]);
                var directory = Path.GetDirectoryName(path);
                // Guards against a path whose directory part is null or blank before creating
                // folders.
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(path, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure inside the try block gets exit code 2, with the exception's message
            // and type name.
            return EmitError(
                predictionsPath,
                ex.Message,
                ex.GetType().Name,
                2);
        }
    }

    /// <summary>
    /// Reads a result written by the adaptive aggressiveness command, or a bare result object, and
    /// derives a policy from it. args[0] must be that file.
    /// </summary>
    private static int OptimizeAdaptiveAggressivenessPolicyCommand(
        string[] args)
    {
        var resultPath = Path.GetFullPath(args[0]);
        if (!File.Exists(resultPath))
            return EmitError(
                resultPath,
                "Aggressiveness result not found: " + resultPath,
                exitCode: 2);

        var outputIndex = Array.FindIndex(args, value =>
            value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(
                resultPath,
                "--output requires a JSON file path.",
                exitCode: 2);

        try
        {
            // The document is disposed at the end of the try scope. Deserialization from
            // resultElement has to happen before that, because a JsonElement is only valid while
            // its document is alive.
            using var document = JsonDocument.Parse(
                File.ReadAllText(resultPath));
            // If the root has a "result" property (matched case-sensitively), that nested object
            // is used; otherwise the whole root is treated as the result.
            var resultElement =
                document.RootElement.TryGetProperty(
                    "result",
                    out var nested)
                    ? nested
                    : document.RootElement;
            var options = new JsonSerializerOptions(
                JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = true
            };
            // A JSON literal null deserializes to null and is turned into an error here.
            var result = JsonSerializer
                .Deserialize<AdaptiveLexicalAggressivenessResult>(
                    resultElement,
                    options)
                ?? throw new InvalidDataException(
                    "Aggressiveness result is empty.");
            var challengerClassWeighted = args.Contains(
                "--challenger-class-weighted",
                StringComparer.OrdinalIgnoreCase);
            // Both branches pass 0.50 as the second argument; with the challenger switch a
            // four-argument overload is used that adds a second 0.50 and true.
            var policy = challengerClassWeighted
                ? AdaptiveAggressivenessPolicyOptimizer
                    .Optimize(result, 0.50, 0.50, true)
                : AdaptiveAggressivenessPolicyOptimizer
                    .Optimize(result, 0.50);
            var output = new
            {
                command = "optimize-adaptive-aggressiveness-policy",
                success = true,
                resultFile = resultPath,
                challengerClassWeighted,
                policy
            };
            var json = JsonSerializer.Serialize(output, JsonOptions);
            if (outputIndex >= 0)
            {
                var path = Path.GetFullPath(args[outputIndex + 1]);
                var directory = Path.GetDirectoryName(path);
                // Directories are only created when the full path has a non-blank directory part.
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(path, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            return EmitError(resultPath, ex.Message, ex.GetType().Name,
                2);
        }
    }

    /// <summary>
    /// AllowMultipleValues lets the reader walk several top-level JSON values separated by
    /// whitespace, so both JSON Lines and concatenated objects are accepted. An empty file makes
    /// the first Read return false and yields an empty array.
    /// </summary>
    private static BenchmarkPredictionRecord[] ReadPredictionRecords(
        string predictionsPath,
        JsonSerializerOptions options)
    {
        var bytes = File.ReadAllBytes(predictionsPath);
        var reader = new Utf8JsonReader(bytes,
            new JsonReaderOptions { AllowMultipleValues = true });
        var records = new List<BenchmarkPredictionRecord>();
        // Read moves to the first token of the next value. Deserialize then consumes that whole
        // value and leaves the reader on its last token, so the next Read starts the following
        // record.
        while (reader.Read())
        {
            // A top-level literal null anywhere in the file aborts the whole read.
            var record = JsonSerializer
                .Deserialize<BenchmarkPredictionRecord>(ref reader, options)
                ?? throw new InvalidDataException(
                    "A prediction record is empty.");
            records.Add(record);
        }
        return records.ToArray();
    }

    /// <summary>
    /// Joins Content Match predictions (args[0]) with BERT predictions (args[1]) for the recipe
    /// named by --recipe. It then runs several fusion optimizations on the joined set, each with
    /// the same confident-error penalty.
    /// </summary>
    private static int OptimizeSynchronizedClassificationFusionCommand(
        string[] args)
    {
        var predictionsPath = Path.GetFullPath(args[0]);
        var bertPredictionsPath = Path.GetFullPath(args[1]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath,
                "Content Match predictions file not found: " + predictionsPath,
                exitCode: 2);
        if (!File.Exists(bertPredictionsPath))
            return EmitError(bertPredictionsPath,
                "BERT predictions file not found: " + bertPredictionsPath,
                exitCode: 2);
        var recipeIndex = Array.FindIndex(args, value =>
            value.Equals("--recipe", StringComparison.OrdinalIgnoreCase));
        if (recipeIndex < 0 || recipeIndex + 1 >= args.Length)
            return EmitError(predictionsPath,
                "--recipe requires an exact BERT recipe name.",
                exitCode: 2);
        var recipe = args[recipeIndex + 1];
        var penaltyIndex = Array.FindIndex(args, value =>
            value.Equals("--penalty", StringComparison.OrdinalIgnoreCase));
        // The default is 100. TryParse below only overwrites it when --penalty is present; values
        // below 1 are rejected.
        int penalty = 100;
        if (penaltyIndex >= 0
            && (penaltyIndex + 1 >= args.Length
                || !int.TryParse(args[penaltyIndex + 1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out penalty)
                || penalty < 1))
            return EmitError(predictionsPath,
                "--penalty requires a positive integer.",
                exitCode: 2);
        // Re-parses the validated text, which gives the same value TryParse stored, or 100 when
        // --penalty is absent.
        penalty = penaltyIndex < 0 ? 100
            : int.Parse(args[penaltyIndex + 1],
                System.Globalization.CultureInfo.InvariantCulture);
        var outputIndex = Array.FindIndex(args, value =>
            value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsPath,
                "--output requires a JSON file path.",
                exitCode: 2);
        try
        {
        var options = new JsonSerializerOptions(
            JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
        // Both files use the shared multi-value reader format; only the record type differs.
        var lexical = ReadPredictionRecords(predictionsPath, options);
        var bert = ReadBertPredictionRecords(bertPredictionsPath, options);
        // Every optimization below works on synchronized.Predictions, the joined records, not on
        // the raw inputs.
        var synchronized = SynchronizedClassificationFusion.Build(
            lexical, bert, recipe);
        // A null policy means no joined prediction was eligible. This throws, and the shared catch
        // reports it with exit code 2.
        var policy = ClassificationFusionPolicyOptimizer.Optimize(
            synchronized.Predictions)
                ?? throw new InvalidDataException(
                    "No synchronized lexical/BERT predictions were eligible for fusion optimization.");
        var agreement = SynchronizedClassificationFusion
            .OptimizeAgreementConfidence(
                synchronized.Predictions, penalty);
        var calibratedAgreement = SynchronizedClassificationFusion
            .OptimizeCalibratedAgreement(
                synchronized.Predictions, penalty);
        var twoRegime = SynchronizedClassificationFusion
            .OptimizeTwoRegime(synchronized.Predictions, penalty);
        // Each of the four named parameter sets, the selected policy and three baselines, is
        // evaluated phase by phase. SelectMany flattens the results into one array in the order
        // listed, and each label tags its own entries.
        var phases = new[]
        {
            ("selected-adaptive", policy.Selected.Parameters),
            ("lexical", policy.LexicalBaseline.Parameters),
            ("bert-threshold-0.50", policy.ClassifierThreshold50Baseline.Parameters),
            ("bert-threshold-0.90", policy.ClassifierThreshold90Baseline.Parameters)
        }.SelectMany(item => SynchronizedClassificationFusion.EvaluatePhases(
            synchronized.Predictions, item.Item2, item.Item1, penalty)).ToArray();
        // Both paths stay null when --output is absent and are then serialized as null under
        // "outputs".
        string? output = null;
        string? joinedPredictionFile = null;
        if (outputIndex >= 0)
        {
            output = Path.GetFullPath(args[outputIndex + 1]);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The joined predictions file is named after the result file. For example,
            // /out/fusion.json leads to /out/fusion.predictions.jsonl.
            joinedPredictionFile = Path.Combine(
                Path.GetDirectoryName(output)!,
                Path.GetFileNameWithoutExtension(output) + ".predictions.jsonl");
            // Copies the shared options but turns off indentation, so each prediction serializes
            // to exactly one line.
            var lineOptions = new JsonSerializerOptions(JsonOptions)
            {
                WriteIndented = false
            };
            // This file is written before the result JSON exists, so it is present even if a later
            // step throws.
            File.WriteAllLines(joinedPredictionFile,
                synchronized.Predictions.Select(prediction =>
                    JsonSerializer.Serialize(prediction, lineOptions)));
        }
        // Members passed as policy.X keep their member names as property names, subject to
        // JsonOptions' naming policy.
        var resultJson = JsonSerializer.Serialize(new
        {
            command = "optimize-synchronized-classification-fusion",
            success = true,
            inputs = new
            {
                detectionPredictionsFile = predictionsPath,
                bertPredictionsFile = bertPredictionsPath
            },
            bertRecipe = synchronized.BertRecipe,
            contentMatchPredictionCount = synchronized.ContentMatchPredictionCount,
            bertPredictionCount = synchronized.BertPredictionCount,
            incomingJoined = synchronized.IncomingJoined,
            finalProbeJoined = synchronized.FinalProbeJoined,
            ignoredIntermediateProbes = synchronized.IgnoredIntermediateProbes,
            fusedPredictionCount = synchronized.Predictions.Count,
            confidentErrorPenalty = penalty,
            frozenBaselines = phases,
            agreementOptimization = agreement,
            calibratedAgreementOptimization = calibratedAgreement,
            twoRegimeOptimization = twoRegime,
            selectionBasis = policy.SelectionBasis,
            candidateCount = policy.CandidateCount,
            legalPhaseSelection = policy.Selected,
            lexicalBaselineSelection = policy.LexicalBaseline,
            classifierThreshold50BaselineSelection = policy.ClassifierThreshold50Baseline,
            classifierThreshold90BaselineSelection = policy.ClassifierThreshold90Baseline,
            topCandidates = policy.TopCandidates,
            policy.OnlinePerTypeCandidateCount,
            policy.OnlinePerTypeSelected,
            policy.TopOnlinePerTypeCandidates,
            policy.DistributionAwareCandidateCount,
            policy.DistributionAwareSelected,
            policy.TopDistributionAwareCandidates,
            policy.MetaClassifierCandidateCount,
            policy.MetaClassifierSelected,
            policy.TopMetaClassifierCandidates,
            outputs = new
            {
                resultFile = output,
                joinedPredictionFile
            }
        }, JsonOptions);
        // The result file is written only after the full JSON was built, and the console always
        // gets the same text.
        if (output != null) File.WriteAllText(output, resultJson);
        Console.WriteLine(resultJson);
        return 0;
        }
        catch (Exception ex)
        {
            return EmitError(predictionsPath, ex.Message,
                ex.GetType().Name, 2);
        }
    }

    /// <summary>
    /// Every argument before the first one starting with "--" is taken as a BERT predictions file,
    /// so files must come before all options.
    /// </summary>
    private static int OptimizeBertConfidenceCommand(string[] args)
    {
        int firstOption = Array.FindIndex(args,
            value => value.StartsWith("--", StringComparison.Ordinal));
        // When there are no options at all, every argument is a file.
        if (firstOption < 0) firstOption = args.Length;
        var predictionsFiles = args.Take(firstOption)
            .Select(Path.GetFullPath).ToArray();
        // An empty list means the first argument was already an option, and that argument is then
        // named in the error.
        if (predictionsFiles.Length == 0)
            return EmitError(args[0],
                "At least one BERT predictions file is required.",
                exitCode: 2);
        // Only the first missing file is reported.
        var missingFile = predictionsFiles
            .FirstOrDefault(path => !File.Exists(path));
        if (missingFile is not null)
            return EmitError(missingFile,
                "Predictions file not found: " + missingFile,
                exitCode: 2);
        var outputIndex = Array.FindIndex(args, value =>
            value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsFiles[0],
                "--output requires a JSON file path.",
                exitCode: 2);
        var penaltyIndex = Array.FindIndex(args, value =>
            value.Equals("--penalty", StringComparison.OrdinalIgnoreCase));
        int confidentErrorPenalty;
        // The parsed value is only used for validation; the penalty actually passed on is parsed
        // again inside the try block.
        if (penaltyIndex >= 0
            && (penaltyIndex + 1 >= args.Length
                || !int.TryParse(args[penaltyIndex + 1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out confidentErrorPenalty)
                || confidentErrorPenalty < 1))
            return EmitError(predictionsFiles[0],
                "--penalty requires a positive integer.",
                exitCode: 2);

        try
        {
            var options = new JsonSerializerOptions(
                    JsonSerializerDefaults.Web)
                { PropertyNameCaseInsensitive = true };
            // Each file is read separately and the records are concatenated in command-line order.
            var recordBatches = predictionsFiles.Select(path =>
                ReadBertPredictionRecords(path, options)).ToArray();
            var records = recordBatches.SelectMany(value => value).ToArray();
            // Defaults to 100 when --penalty is absent; the text was validated above.
            var systematicPenalty = penaltyIndex < 0
                ? 100
                : int.Parse(args[penaltyIndex + 1],
                    System.Globalization.CultureInfo.InvariantCulture);
            var result = BertConfidencePolicyOptimizer.Optimize(
                records, systematicPenalty);
            // The prediction count and penalty are echoed from the optimizer result, not from the
            // inputs.
            var output = new
            {
                command = "optimize-bert-confidence",
                success = true,
                predictionsFiles,
                predictionCount = result.PredictionCount,
                confidentErrorPenalty = result.ConfidentErrorPenalty,
                recipes = result.Recipes
            };
            var json = JsonSerializer.Serialize(output, JsonOptions);
            if (outputIndex >= 0)
            {
                var path = Path.GetFullPath(args[outputIndex + 1]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            // Failures are always reported against the first predictions file, even when another
            // file caused them.
            return EmitError(predictionsFiles[0], ex.Message,
                ex.GetType().Name, 2);
        }
    }

    /// <summary>
    /// Same multi-value parsing as ReadPredictionRecords, but each value is read as a BERT
    /// prediction; an empty file yields an empty array and a literal null throws.
    /// </summary>
    private static BertOptimizationPrediction[] ReadBertPredictionRecords(
        string predictionsPath, JsonSerializerOptions options)
    {
        var bytes = File.ReadAllBytes(predictionsPath);
        var reader = new Utf8JsonReader(bytes,
            new JsonReaderOptions { AllowMultipleValues = true });
        var records = new List<BertOptimizationPrediction>();
        while (reader.Read())
        {
            var record = JsonSerializer
                .Deserialize<BertOptimizationPrediction>(ref reader, options)
                ?? throw new InvalidDataException(
                    "A BERT prediction record is empty.");
            records.Add(record);
        }
        return records.ToArray();
    }
}
