/*
 * Implements command handlers for BERT classifier models and for loading configurations. Each
 * command reads positional paths from args and optional flags, which are matched
 * case-insensitively with the value in the next argument. Bad input goes to EmitError with a
 * command-specific exit code, and a successful run prints one JSON object to the console. The
 * ensemble command averages member predictions and tunes a confidence policy. Validation runs an
 * external Python process through a temporary request file and includes its result.json in the
 * output, and provisioning hands off to a provisioner. RunWithConfig loads a temporary copy of a
 * configuration, sets shared static and Global state, optionally loads linked projects and
 * scripts, then runs a command body such as ValidateCommand.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Builds an ensemble by averaging the probabilities of the named member recipes, summarizes it
    /// per evaluation set, optimizes a confidence policy and prints a JSON manifest. args[0] is the
    /// predictions file, and the caller must supply at least one argument. Returns 0 on success and
    /// 2 on any argument or runtime failure.
    /// </summary>
    static int OptimizeBertEnsembleCommand(string[] args)
    {
        var source = Path.GetFullPath(args[0]);
        if (!File.Exists(source))
        {
            return EmitError(source, $"Predictions file not found: {source}", null, 2);
        }
        // Only the first occurrence of a flag counts, and its value is the following argument, so
        // a flag given as the last argument is rejected.
        var membersIndex = Array.FindIndex(args, value => value.Equals("--members", StringComparison.OrdinalIgnoreCase));
        if (membersIndex < 0 || membersIndex + 1 >= args.Length)
        {
            return EmitError(source, "--members requires a comma-separated list of at least two recipe names.", null, 2);
        }
        // Example: "a, b,,a" trims and drops the empty entry to give ["a","b","a"], which fails
        // the Distinct check below. The comparison is ordinal, so "A" and "a" count as two
        // members.
        var members = args[membersIndex + 1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (members.Length < 2 || members.Distinct(StringComparer.Ordinal).Count() != members.Length)
        {
            return EmitError(source, "--members requires at least two unique case-sensitive recipe names.", null, 2);
        }
        var nameIndex = Array.FindIndex(args, value => value.Equals("--name", StringComparison.OrdinalIgnoreCase));
        if (nameIndex >= 0 && nameIndex + 1 >= args.Length)
        {
            return EmitError(source, "--name requires an ensemble recipe name.", null, 2);
        }
        // With no --name, the ensemble records are labelled "ensemble-mean-probability".
        var ensembleName = nameIndex < 0 ? "ensemble-mean-probability" : args[nameIndex + 1];
        var penaltyIndex = Array.FindIndex(args, value => value.Equals("--penalty", StringComparison.OrdinalIgnoreCase));
        // TryParse screens the value here, so the int.Parse below reparses a string already known
        // to hold an integer of at least 1 and cannot throw.
        if (penaltyIndex >= 0 &&
            (penaltyIndex + 1 >= args.Length ||
             !int.TryParse(args[penaltyIndex + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPenalty) ||
             parsedPenalty < 1))
        {
            return EmitError(source, "--penalty requires a positive integer.", null, 2);
        }
        var confidentErrorPenalty = penaltyIndex < 0
            ? 100
            : int.Parse(args[penaltyIndex + 1], CultureInfo.InvariantCulture);
        // --output is checked before any records are read, so flag errors are reported without
        // doing work.
        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
        {
            return EmitError(source, "--output requires a JSON file path.", null, 2);
        }

        try
        {
            // Web defaults give camelCase names, and case-insensitive matching accepts property
            // names in the predictions file whatever their casing.
            var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = true
            };
            var records = ReadBertPredictionRecords(source, jsonOptions);
            var ensemble = BertEnsembleOptimizer.AverageProbabilities(records, members, ensembleName);
            // Counts are taken per set name, and accuracy and coverage fall back to 0 for an empty
            // set instead of dividing by zero. Example: 10 records, 7 correct and 8 confident give
            // accuracy 0.7 and coverage 0.8.
            object Summary(string set)
            {
                var setRecords = ensemble.Where(prediction => prediction.Set == set).ToArray();
                var confident = setRecords.Count(prediction => prediction.IsConfident);
                return new
                {
                    total = setRecords.Length,
                    correct = setRecords.Count(prediction => prediction.Correct),
                    accuracy = setRecords.Length == 0
                        ? 0
                        : (double)setRecords.Count(prediction => prediction.Correct) / setRecords.Length,
                    confident,
                    coverage = setRecords.Length == 0 ? 0 : (double)confident / setRecords.Length,
                    confidentErrors = setRecords.Count(prediction => prediction.ConfidentError),
                    manual = setRecords.Count(prediction => prediction.RequiresUserAction)
                };
            }
            // The penalty (default 100) weights confident errors in the optimizer, which runs over
            // the whole ensemble rather than one set.
            var optimization = BertConfidencePolicyOptimizer.Optimize(ensemble, confidentErrorPenalty);
            string? outputPath = null;
            string? recordsPath = null;
            if (outputIndex >= 0)
            {
                // The manifest's directory is created if needed. The records file sits beside the
                // manifest with the same base name, so out/run.json yields
                // out/run.predictions.jsonl.
                outputPath = Path.GetFullPath(args[outputIndex + 1]);
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                recordsPath = Path.Combine(
                    Path.GetDirectoryName(outputPath)!,
                    Path.GetFileNameWithoutExtension(outputPath) + ".predictions.jsonl");
                // Copies the shared JsonOptions with indentation turned off, so each prediction
                // serializes to exactly one line of the JSONL file.
                var lineOptions = new JsonSerializerOptions(JsonOptions)
                {
                    WriteIndented = false
                };
                File.WriteAllLines(
                    recordsPath,
                    ensemble.Select(prediction => JsonSerializer.Serialize(prediction, lineOptions)));
            }
            // Summary matches set names exactly, so a name absent from the data shows zero counts.
            // The outputs paths stay null when --output is not given.
            var output = JsonSerializer.Serialize(new
            {
                command = "optimize-bert-ensemble",
                success = true,
                source,
                members,
                ensembleName,
                ensembleRecordCount = ensemble.Count,
                set = new
                {
                    incoming = Summary("incoming"),
                    final = Summary("final-test"),
                    legacyProbe = Summary("legacy-probe")
                },
                optimization,
                outputs = new
                {
                    manifest = outputPath,
                    records = recordsPath
                }
            }, JsonOptions);
            // The manifest is written to disk only with --output, and it is printed to stdout in
            // both cases.
            if (outputPath is not null)
            {
                File.WriteAllText(outputPath, output);
            }
            Console.WriteLine(output);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including file and JSON errors, becomes exit code 2 with the
            // exception type name as the error kind.
            return EmitError(source, ex.Message, ex.GetType().Name, 2);
        }
    }

    /// <summary>
    /// Validates an ONNX BERT model folder against a documents file by running a "validate" step in
    /// an external Python process. Requires args[0] as the model folder, args[1] as the dataset
    /// path and the flag --python-home. Returns 0 on success and 2 otherwise.
    /// </summary>
    static int ValidateBertModelCommand(string[] args)
    {
        var modelFolder = Path.GetFullPath(args[0]);
        var datasetPath = Path.GetFullPath(args[1]);
        if (!Directory.Exists(modelFolder))
        {
            return EmitError(
                modelFolder,
                $"BERT model folder not found: {modelFolder}",
                null,
                2);
        }
        if (!File.Exists(datasetPath))
        {
            return EmitError(
                datasetPath,
                $"BERT validation documents not found: {datasetPath}",
                null,
                2);
        }
        // Unlike the other flags, --python-home is mandatory and its folder must exist.
        var pythonHomeIndex = Array.FindIndex(
            args,
            value => value.Equals("--python-home", StringComparison.OrdinalIgnoreCase));
        if (pythonHomeIndex < 0 || pythonHomeIndex + 1 >= args.Length)
        {
            return EmitError(
                modelFolder,
                "--python-home requires a local Python environment folder.",
                null,
                2);
        }
        var pythonHome = Path.GetFullPath(args[pythonHomeIndex + 1]);
        if (!Directory.Exists(pythonHome))
        {
            return EmitError(
                pythonHome,
                $"Python environment folder not found: {pythonHome}",
                null,
                2);
        }
        var outputIndex = Array.FindIndex(
            args,
            value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
        {
            return EmitError(modelFolder, "--output requires a folder path.", null, 2);
        }
        // Without --output, results go to a "bert-model-validation" folder under the current
        // directory.
        var outputFolder = outputIndex < 0
            ? Path.Combine(Environment.CurrentDirectory, "bert-model-validation")
            : Path.GetFullPath(args[outputIndex + 1]);
        var timeoutIndex = Array.FindIndex(
            args,
            value => value.Equals("--timeout", StringComparison.OrdinalIgnoreCase));
        // The timeout must be between 1 and 600 seconds and defaults to 300. The same
        // TryParse-then-Parse pattern is used below for --max-documents, which allows 1 to 64 and
        // defaults to 16.
        if (timeoutIndex >= 0 && (
            timeoutIndex + 1 >= args.Length ||
            !int.TryParse(args[timeoutIndex + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTimeout) ||
            parsedTimeout < 1 ||
            parsedTimeout > 600))
        {
            return EmitError(modelFolder, "--timeout requires a number of seconds between 1 and 600.", null, 2);
        }
        var timeoutSeconds = timeoutIndex < 0
            ? 300
            : int.Parse(args[timeoutIndex + 1], CultureInfo.InvariantCulture);
        var documentLimitIndex = Array.FindIndex(
            args,
            value => value.Equals("--max-documents", StringComparison.OrdinalIgnoreCase));
        if (documentLimitIndex >= 0 && (
            documentLimitIndex + 1 >= args.Length ||
            !int.TryParse(
                args[documentLimitIndex + 1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsedDocumentLimit) ||
            parsedDocumentLimit < 1 ||
            parsedDocumentLimit > 64))
        {
            return EmitError(
                modelFolder,
                "--max-documents requires a number between 1 and 64.",
                null,
                2);
        }
        var documentLimit = documentLimitIndex < 0
            ? 16
            : int.Parse(args[documentLimitIndex + 1], CultureInfo.InvariantCulture);

        // Each run gets a GUID-named request file in the temp folder so that concurrent runs
        // cannot overwrite each other's request. The finally block deletes it.
        var requestPath = Path.Combine(
            Path.GetTempPath(),
            $"brateria-bert-validation-{Guid.NewGuid():N}.json");
        try
        {
            // The model contract is inspected before Python is launched, so an incompatible folder
            // fails early without starting a process.
            var contract = ClassLocatorModelContractInspector.InspectActiveModelFolder(
                modelFolder,
                ClassLocator.ClassifierModelTypes.Onnx);
            // The "__unknown__" label is left out of the active labels, matched
            // case-insensitively, and the remaining labels are checked against the contract.
            var labels = contract.Labels
                .Where(label => !label.Equals(
                    "__unknown__",
                    StringComparison.OrdinalIgnoreCase))
                .ToArray();
            ClassLocatorModelContractInspector.ValidateLabels(contract, labels);
            // The request tells the process which model and dataset to use and how many documents
            // to process. Only its path is passed in the process request.
            File.WriteAllText(
                requestPath,
                JsonSerializer.Serialize(
                    new
                    {
                        modelFolder,
                        datasetPath,
                        maxDocuments = documentLimit
                    },
                    JsonOptions));
            var runner = new BertOptimizationProcessRunner(
                new ClassBuilderBertOptions { PythonHome = pythonHome },
                null);
            // Blocks until the process finishes. Cancelling Shutdown.Token surfaces as
            // OperationCanceledException, which is reported separately below.
            var result = runner.RunAsync(
                new BertOptimizationProcessRequest(
                    "validate",
                    requestPath,
                    outputFolder,
                    TimeSpan.FromSeconds(timeoutSeconds)),
                Shutdown.Token).GetAwaiter().GetResult();
            if (!result.Success)
            {
                // A timeout gets its own message with the elapsed seconds. Otherwise stderr is
                // reported, or stdout when stderr is blank.
                var error = result.TimedOut
                    ? $"BERT model validation timed out after {result.Elapsed.TotalSeconds:F1} seconds."
                    : string.IsNullOrWhiteSpace(result.StandardError)
                        ? result.StandardOutput
                        : result.StandardError;
                return EmitError(
                    modelFolder,
                    error,
                    "BertModelValidationFailed",
                    2);
            }
            // The process is expected to have written result.json into the output folder. A
            // missing or malformed file throws and is reported through the general catch.
            var processResultPath = Path.Combine(outputFolder, "result.json");
            // The root element is cloned into the output so the emitted value does not depend on
            // this document, which is disposed when the try block ends.
            using var processResult = JsonDocument.Parse(File.ReadAllText(processResultPath));
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "validate-bert-model",
                success = true,
                embeddedInOcion = true,
                modelFolder,
                datasetPath,
                elapsedSeconds = result.Elapsed.TotalSeconds,
                contract = new
                {
                    catalogLabels = contract.Labels,
                    activeLabels = labels,
                    bootstrapDocumentCount = ClassLocatorModelContractInspector.ReadTrainingDocumentCount(contract),
                    benchmarkManifestPath = contract.BenchmarkManifestPath,
                    activeModelPath = contract.ModelPath
                },
                result = processResult.RootElement.Clone(),
                outputs = new
                {
                    processResult = processResultPath
                }
            }, JsonOptions));
            return 0;
        }
        catch (OperationCanceledException)
        {
            return EmitError(
                modelFolder,
                "BERT model validation was cancelled.",
                "OperationCanceledException",
                2);
        }
        catch (Exception ex)
        {
            return EmitError(modelFolder, ex.Message, ex.GetType().Name, 2);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the temporary request file does
            // not outlive the command.
            if (File.Exists(requestPath))
            {
                File.Delete(requestPath);
            }
        }
    }

    /// <summary>
    /// Provisions a BERT model root from a bootstrap model folder. args[0] to args[2] are the
    /// bootstrap folder, the model root and the settings path. Optional --onnx-validation and
    /// --base-model paths are passed on, --max-train-seconds takes 1 to 3600 (default 600), and the
    /// shared _force flag is forwarded.
    /// </summary>
    static int ProvisionBertModelRootCommand(string[] args)
    {
        var bootstrapModelFolder = Path.GetFullPath(args[0]);
        var modelRoot = Path.GetFullPath(args[1]);
        var settingsPath = Path.GetFullPath(args[2]);
        var onnxValidationIndex = Array.FindIndex(
            args,
            value => value.Equals("--onnx-validation", StringComparison.OrdinalIgnoreCase));
        if (onnxValidationIndex >= 0 && onnxValidationIndex + 1 >= args.Length)
        {
            return EmitError(modelRoot, "--onnx-validation requires a result.json path.", null, 2);
        }
        // Optional paths stay null when their flag is absent, and the provisioner receives them
        // that way.
        var onnxValidationPath = onnxValidationIndex < 0
            ? null
            : Path.GetFullPath(args[onnxValidationIndex + 1]);
        var baseModelIndex = Array.FindIndex(
            args,
            value => value.Equals("--base-model", StringComparison.OrdinalIgnoreCase));
        if (baseModelIndex >= 0 && baseModelIndex + 1 >= args.Length)
        {
            return EmitError(modelRoot, "--base-model requires a local model folder.", null, 2);
        }
        var baseModelFolder = baseModelIndex < 0 ? null : Path.GetFullPath(args[baseModelIndex + 1]);
        var trainingTimeoutIndex = Array.FindIndex(
            args,
            value => value.Equals("--max-train-seconds", StringComparison.OrdinalIgnoreCase));
        if ((trainingTimeoutIndex >= 0 && (
            trainingTimeoutIndex + 1 >= args.Length ||
            !int.TryParse(
                args[trainingTimeoutIndex + 1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsedTimeout) ||
            parsedTimeout < 1 ||
            parsedTimeout > 3600)))
        {
            return EmitError(
                modelRoot,
                "--max-train-seconds requires a value between 1 and 3600.",
                null,
                2);
        }
        var maxTrainSeconds = trainingTimeoutIndex < 0
            ? 600
            : int.Parse(args[trainingTimeoutIndex + 1], CultureInfo.InvariantCulture);
        try
        {
            // All file and training work happens in the provisioner, and this method only maps its
            // result to JSON.
            var provisioner = new BertModelRootProvisioner();
            var result = provisioner.Provision(
                new BertModelRootProvisionRequest(
                    bootstrapModelFolder,
                    modelRoot,
                    settingsPath,
                    onnxValidationPath,
                    baseModelFolder,
                    maxTrainSeconds,
                    _force));
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "provision-bert-model-root",
                success = true,
                ocionEmbedded = true,
                modelRoot = result.ModelRoot,
                activeModelFolder = result.ActiveModelFolder,
                settingsPath = result.SettingsPath,
                bootstrapFolder = result.BootstrapFolder,
                backupFolder = result.BackupFolder,
                catalogLabels = result.CatalogLabels,
                activeLabels = result.ActiveLabels,
                bootstrapDocumentCount = result.BootstrapDocumentCount,
                trainingDocumentCount = result.TrainingDocumentCount,
                calibrationDocumentCount = result.CalibrationDocumentCount,
                documentsPerLabel = result.DocumentsPerLabel
            }, JsonOptions));
            return 0;
        }
        catch (Exception ex)
        {
            // Runtime failures are reported against the bootstrap folder, while the argument
            // errors above name the model root.
            return EmitError(bootstrapModelFolder, ex.Message, ex.GetType().Name, 2);
        }
    }

    /// <summary>
    /// Loads the configuration at source and returns the exit code of body. A missing file, or an
    /// exception thrown during loading or by body itself, returns errorExitCode, which defaults to
    /// 3.
    /// </summary>
    static int RunWithConfig(string source, Func<CoreSettings, int> body, int errorExitCode = 3)
    {
        if (!File.Exists(source))
            return EmitError(source, "Config not found: " + source, null, errorExitCode);

        // Load from a temporary copy so the user's file is never touched.
        var workFile = Path.Combine(Path.GetTempPath(), $"brateria-configcli-{Guid.NewGuid():N}.ocf");
        try
        {
            // Copying with overwrite allowed means the GUID-named temp file is simply replaced if
            // it already exists.
            File.Copy(source, workFile, true);
            var settings = new CoreSettings();
            settings.LoadFromXml(workFile, true, true);
            // Captured right after the file is loaded, before linked projects or scripts add
            // anything, so it reflects the configuration file alone.
            _baselineIdMultiplicity = CaptureIdMultiplicity(settings);
            _currentSourcePath = source;

            // Uses the directory of the user's file rather than the temp copy, so paths relative
            // to the project resolve against its real location.
            Global.LoadedProjectFolder = Path.GetDirectoryName(Path.GetFullPath(source));
            if (_loadExternalProjects)
            {
                // A missing or inconsistent linked project throws, and the catch below turns that
                // into errorExitCode.
                LoadExternalProjectContent(source);
            }

            // Creates the shared ID map only when it is absent, leaving any existing entries in
            // place.
            if (Global.UpdatedStoredIds == null)
                Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();

            if (_loadScripts)
                TryLoadScriptAssemblies(source);

            return body(settings);
        }
        catch (Exception ex)
        {
            return EmitError(source, ex.Message, ex.GetType().Name, errorExitCode);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the exit code already chosen.
            try { if (File.Exists(workFile)) File.Delete(workFile); } catch { }
        }
    }

    /// <summary>
    /// Loads the content of each linked project into the shared collections.
    /// Every project must exist, carry the same version as the loaded core settings
    /// and use a ConfigId that is valid and unique.
    /// </summary>
    static void LoadExternalProjectContent(string source)
    {
        // Falls back to the current directory when the path has no directory part, for example a
        // filesystem root.
        var configDirectory = Path.GetDirectoryName(Path.GetFullPath(source)) ?? Directory.GetCurrentDirectory();
        // Seeded with the main configuration's ID, so a linked project may not reuse it either.
        var configIds = new HashSet<Guid> { Global.LoadedConfigId };
        var expectedVersion = Assembly.GetAssembly(typeof(CoreSettings))?.GetName().Version?.ToString();
        foreach (var project in ProjectsCollection.Projects)
        {
            if (string.IsNullOrWhiteSpace(project.ProjectPath))
            {
                throw new InvalidDataException($"Linked project '{project.Name}' has no configuration path.");
            }
            // Relative project paths resolve against the configuration's folder, not the current
            // directory.
            var projectPath = Path.IsPathRooted(project.ProjectPath)
                ? Path.GetFullPath(project.ProjectPath)
                : Path.GetFullPath(project.ProjectPath, configDirectory);
            if (!File.Exists(projectPath))
            {
                throw new FileNotFoundException($"Linked project '{project.Name}' was not found: {projectPath}", projectPath);
            }

            var document = new XmlDocument();
            document.Load(projectPath);
            // Selecting from the document node means the root element itself must be named
            // Configuration.
            var configuration = document.SelectSingleNode("Configuration")
                ?? throw new InvalidDataException($"Linked project '{project.Name}' has no Configuration root.");
            var version = configuration.Attributes?["Version"]?.Value;
            if (!string.Equals(version, expectedVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"Linked project '{project.Name}' has version '{version ?? "<missing>"}', expected '{expectedVersion}'.");
            }
            var configIdText = configuration.Attributes?["ConfigId"]?.Value;
            if (!Guid.TryParse(configIdText, out var configId) || configId == Guid.Empty)
            {
                throw new InvalidDataException($"Linked project '{project.Name}' has an invalid ConfigId.");
            }
            // HashSet.Add returns false for an ID already seen, which catches duplicates among
            // linked projects.
            if (!configIds.Add(configId))
            {
                throw new InvalidDataException($"Linked project '{project.Name}' reuses ConfigId '{configId}'. Project ConfigIds must be unique.");
            }

            // The project entry is updated with its absolute path and ID before its content is
            // loaded into the shared collections under that ID.
            project.ProjectPath = projectPath;
            project.ProjectId = configId;
            DatabasesCollection.LoadFromXml(configuration, true, configId, false);
            ValidationRulesCollection.LoadFromXml(configuration, true, configId, false);
            Brateria.Enterprise.Activities.Validation.Settings.FieldFormattersCollection.LoadFromXml(configuration, true, configId, false);
            LocatorsCollection.LoadFromXml(configuration, true, configId, false);
            ProfilesCollection.LoadContentSettingsFromXml(
                configuration,
                loadContent: false,
                isFlowProfile: true,
                projectId: configId,
                false,
                false);
        }
    }

    /// <summary>
    /// Validates loaded settings in "structural" or "core" mode and prints counts by weight along
    /// with the results. Returns 1 if any result has Error weight, 0 otherwise, and 3 for an
    /// unknown mode.
    /// </summary>
    static int ValidateCommand(CoreSettings settings, string mode)
    {
        // A null mode means "core", and any casing is accepted, so "Structural" works.
        mode = mode?.ToLowerInvariant() ?? "core";
        if (mode is not ("structural" or "core"))
        {
            return EmitError(
                _currentSourcePath,
                $"Unknown validation mode '{mode}'. Allowed: structural, core.",
                null,
                3);
        }

        var list = RunValidation(settings, mode);
        // Counts come from the flattened sequence, while the reported results keep the shape that
        // RunValidation returned.
        var flat = FlattenValidation(list)
            .ToArray();
        var errCount = flat.Count(r => r.Weight == ValidateResult.Weights.Error);
        var dto = new
        {
            command = "validate",
            success = true,
            mode,
            errorCount = errCount,
            warningCount = flat.Count(r => r.Weight == ValidateResult.Weights.Warning),
            infoCount = flat.Count(r => r.Weight == ValidateResult.Weights.Information),
            results = list.Select(ToResultDto).ToArray()
        };
        Console.WriteLine(JsonSerializer.Serialize(dto, JsonOptions));
        // success stays true even when errors are found, so callers must check the exit code or
        // errorCount.
        return errCount > 0 ? 1 : 0;
    }
}
