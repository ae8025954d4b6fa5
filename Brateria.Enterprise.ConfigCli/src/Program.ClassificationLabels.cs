/*
 * Implements the usage text and four commands that analyse classification prediction files:
 * fusion-policy optimisation, label-quality audit, reviewed-label evaluation and adaptive lexical
 * retraining against reviewed labels. Each handler reads the predictions JSONL path from args[0].
 * It finds its flags with a case-insensitive search over the whole argument array and rejects
 * malformed flags before any file is parsed. Inside one try block it loads records through
 * ReadPredictionRecords and hands them to a TestSuite evaluator. It then wraps the result in an
 * anonymous envelope, serialises it with the shared JsonOptions, writes it to the --output file if
 * one is given, and also prints it. Success returns 0, and every failure is routed through
 * EmitError with exit code 2.
 */
using Brateria.Enterprise.TestSuite;
using System.Globalization;
using System.Text.Json;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Prints the human command list to stderr and a single JSON envelope to stdout, then returns
    /// 2. A caller that parses stdout therefore sees only machine-readable JSON, even when the
    /// arguments are wrong.
    /// </summary>
    private static int Usage()
    {
        Console.Error.WriteLine("usage:");
        Console.Error.WriteLine("  brateria-configcli validate      <in.ocf> [structural|core]");
        Console.Error.WriteLine("  brateria-configcli inspect       <in.ocf>");
        Console.Error.WriteLine("  brateria-configcli new-config    <out.ocf> [--force]");
        Console.Error.WriteLine("  brateria-configcli list-objects  <in.ocf> [kind]");
        Console.Error.WriteLine("  brateria-configcli describe      <in.ocf> <config-or-object-id> [property-path]");
        Console.Error.WriteLine("  brateria-configcli save          <in.ocf> <out.ocf>");
        Console.Error.WriteLine("  brateria-configcli migrate-secrets <in.ocf> <out.ocf> [--settings-key <key>] [--report <report.json>] [--dry-run] [--overwrite]");
        Console.Error.WriteLine("  brateria-configcli enable        <in.ocf> <out.ocf> <account-id-or-name>");
        Console.Error.WriteLine("  brateria-configcli disable       <in.ocf> <out.ocf> <account-id-or-name>");
        Console.Error.WriteLine("  brateria-configcli set           <in.ocf> <out.ocf> <config-or-object-id> <property> <value>");
        Console.Error.WriteLine("  brateria-configcli clone-profile <in.ocf> <out.ocf> <profile-id> [new-name]");
        Console.Error.WriteLine("  brateria-configcli add-document-types <in.ocf> <out.ocf> <profile[,profile...]> <label> [label...]");
        Console.Error.WriteLine("  brateria-configcli test-rule      <in.ocf> <rule-id-or-name> <value>");
        Console.Error.WriteLine("  brateria-configcli test-formatter <in.ocf> <formatter-id-or-name> <value>");
        Console.Error.WriteLine("  brateria-configcli test-locator   <in.ocf> <locator-id-or-name> <document-file>");
        Console.Error.WriteLine("  brateria-configcli test-suite     <in.ocf> <suite-file> [--output <folder>] [--refresh-ocr] [--preflight-only] [--adaptive-lexical-replay-epochs <5|10>] [--adaptive-lexical-aggressiveness <n>]");
        Console.Error.WriteLine("  brateria-configcli optimize-classification-fusion <predictions.jsonl> [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli audit-classification-labels <predictions.jsonl> [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli evaluate-classification-label-review <predictions.jsonl> <reviewed-labels.json> [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli retrain-adaptive-label-review <predictions.jsonl> <reviewed-labels.json> --models <models-root> --catalog <catalog.json> [--ocr-audit <ocr-audit.json>] [--pages <selection>] [--step <n>] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli optimize-adaptive-aggressiveness <predictions.jsonl> --values <a,b,c> --catalog <catalog.json> [--epochs <a,b,c>] [--character-weights <a,b,c>] [--layout-scales <a,b,c>] [--include-class-weighted] [--ocr-audit <ocr-audit.json>] [--pages <selection>] [--step <n>] [--allow-page-selection-change] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli optimize-adaptive-aggressiveness-policy <aggressiveness-result.json> [--challenger-class-weighted] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli optimize-synchronized-classification-fusion <content-predictions.jsonl> <bert-predictions.jsonl> --recipe <name> [--penalty <n>] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli optimize-bert-confidence <predictions.jsonl> [more-predictions.jsonl ...] [--penalty <n>] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli optimize-bert-ensemble <predictions.jsonl> --members <recipe1,recipe2> [--name <name>] [--penalty <n>] [--output <result.json>]");
        Console.Error.WriteLine("  brateria-configcli validate-bert-model <model-folder> <documents.jsonl> --python-home <folder> [--output <folder>] [--timeout <seconds>] [--max-documents <1..64>]");
        Console.Error.WriteLine("  brateria-configcli provision-bert-model-root <bootstrap-model-folder> <model-root> <settings-path> [--onnx-validation <result.json>] [--base-model <folder>] [--max-train-seconds <1..3600>] [--force]");
        Console.Error.WriteLine("  brateria-configcli list-types");
        Console.Error.WriteLine("  brateria-configcli new-account    <in.ocf> <out.ocf> <account-type> [name]");
        Console.Error.WriteLine("  brateria-configcli new-workflow   <in.ocf> <out.ocf> [name]");
        Console.Error.WriteLine("  brateria-configcli add-activity   <in.ocf> <out.ocf> <workflow-id> <activity-type> [settings-id]");
        Console.Error.WriteLine("  brateria-configcli connect        <in.ocf> <out.ocf> <workflow-id> <from-activity-id> <to-activity-id> [route-id]");
        Console.Error.WriteLine("  brateria-configcli remove         <in.ocf> <out.ocf> <object-id> [--force]");
        Console.Error.WriteLine("  brateria-configcli remove-at      <in.ocf> <out.ocf> <config-or-parent-id> <collection-path> <index> [--force]");
        Console.Error.WriteLine("  brateria-configcli set-workflow   <in.ocf> <out.ocf> <account-id-or-name> <workflow-id-or-name>");
        Console.Error.WriteLine("  brateria-configcli new-profile    <in.ocf> <out.ocf> <activity-type> [name]");
        Console.Error.WriteLine("  brateria-configcli new-locator    <in.ocf> <out.ocf> <type> [name]");
        Console.Error.WriteLine("  brateria-configcli new-rule       <in.ocf> <out.ocf> <type> [name]");
        Console.Error.WriteLine("  brateria-configcli new-database   <in.ocf> <out.ocf> <type> [name]");
        Console.Error.WriteLine("  brateria-configcli new-formatter  <in.ocf> <out.ocf> <type> [name]");
        Console.Error.WriteLine("  brateria-configcli add-object     <in.ocf> <out.ocf> <config-or-parent-id> <collection-path> <runtime-type> [name]");
        Console.Error.WriteLine("  brateria-configcli get            <in.ocf> <config-or-object-id> [property-path]");
        Console.Error.WriteLine("  brateria-configcli references     <in.ocf> <object-id>");
        Console.Error.WriteLine("  brateria-configcli analyze        <in.ocf>");
        Console.Error.WriteLine("  brateria-configcli diff           <a.ocf> <b.ocf>");
        Console.Error.WriteLine("  brateria-configcli catalog");
        Console.Error.WriteLine("  brateria-configcli list-creatable <in.ocf> <config-or-parent-id> <collection-path>");
        Console.Error.WriteLine("  brateria-configcli list-items     <in.ocf> <config-or-parent-id> <collection-path>");
        Console.Error.WriteLine("  brateria-configcli add-value      <in.ocf> <out.ocf> <parent> <collection-path> <json-value>");
        Console.Error.WriteLine("  brateria-configcli insert-value   <in.ocf> <out.ocf> <parent> <collection-path> <index> <json-value>");
        Console.Error.WriteLine("  brateria-configcli move-item      <in.ocf> <out.ocf> <parent> <collection-path> <from-index> <to-index>");
        Console.Error.WriteLine("  brateria-configcli clear-collection <in.ocf> <out.ocf> <parent> <collection-path> [--force]");
        Console.Error.WriteLine("  brateria-configcli set-null       <in.ocf> <out.ocf> <target> <property-path>");
        Console.Error.WriteLine("  brateria-configcli map-set        <in.ocf> <out.ocf> <parent> <map-path> <key> <json-value>");
        Console.Error.WriteLine("  brateria-configcli map-remove     <in.ocf> <out.ocf> <parent> <map-path> <key>");
        Console.Error.WriteLine("  brateria-configcli apply          <in.ocf> <out.ocf> <manifest.json>");
        Console.Error.WriteLine("  brateria-configcli sync-selectionlist <in.ocf> <out.ocf> <locator-id-or-name> <classification-profile-id-or-name> <catalog.json>");
        Console.Error.WriteLine("  brateria-configcli new-project    <project-folder> [project-name] [--force]");
        Console.Error.WriteLine("  brateria-configcli project-check  <in.ocf>");
        Console.Error.WriteLine("  brateria-configcli add-project    <in.ocf> <out.ocf> <external.ocf> [name]");
        Console.Error.WriteLine("  brateria-configcli script-list    <project-folder>");
        Console.Error.WriteLine("  brateria-configcli script-add     <project-folder> <kind> <class-name>");
        Console.Error.WriteLine("  brateria-configcli script-remove  <project-folder> <kind> <class-name> [--force]");
        Console.Error.WriteLine("  brateria-configcli script-rename  <project-folder> <kind> <old-name> <new-name> [--force]");
        Console.Error.WriteLine("  brateria-configcli script-build   <project-folder>");
        // These closing lines describe switches that apply across commands rather than to one
        // command, so they are printed once after the list.
        Console.Error.WriteLine("  (out may equal in; append --scripts to any command to load compiled");
        Console.Error.WriteLine("   script assemblies so Script-type rules/formatters/locators can run;");
        Console.Error.WriteLine("   use --script-project-root <folder> for an isolated config copy;");
        Console.Error.WriteLine("   append --external-projects to read/validate linked project components (read-only);");
        Console.Error.WriteLine("   append --validate to gate a write on Core validation, or --validation-mode structural;");
        Console.Error.WriteLine("   use --allow-invalid to commit validation errors explicitly;");
        Console.Error.WriteLine("   use --dry-run to serialize/verify without committing and --if-match <sha256> for optimistic concurrency)");

        // The exitCode field in the envelope must match the value this method returns; changing
        // one without the other makes the JSON disagree with the process exit code.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            command = "usage",
            success = false,
            reason = "Command or arguments are missing/invalid.",
            detail = "Run 'catalog' for the machine-readable contract or invoke without parsing stderr for the human command list.",
            exitCode = 2
        }, JsonOptions));

        return 2;
    }
    /// <summary>
    /// Handles optimize-classification-fusion. args[0] is the predictions JSONL and --output is
    /// optional. It returns 0 after printing the result, or 2 when validation, parsing or
    /// optimisation fails.
    /// </summary>
    private static int OptimizeClassificationFusionCommand(string[] args)
    {
        // The path is made absolute first so that error messages and the printed JSON report the
        // same absolute location whatever the working directory is.
        var predictionsPath = Path.GetFullPath(args[0]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath, $"Predictions file not found: {predictionsPath}", null, 2);
        // FindIndex returns the first match or -1. The bounds check makes sure a value follows the
        // flag: for ["p.jsonl", "--output"] the index is 1, and 1 + 1 >= 2 triggers the error.
        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--output requires a JSON file path.", null, 2);
        try
        {
            // Web defaults read camelCase JSON names and accept numbers written as strings.
            // Case-insensitive matching lets records with differently cased property names still
            // bind.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
            var records = ReadPredictionRecords(predictionsPath, options);
            // Optimize yields null when no record qualifies. Turning null into an exception sends
            // that case through the same catch path, so it is reported with exit code 2 and the
            // exception type name.
            var result = ClassificationFusionPolicyOptimizer.Optimize(records)
                ?? throw new InvalidDataException("No configured Content Match predictions with independent ClassLocator diagnostics were found.");
            // Cross-validation is computed separately from the same record array and emitted as
            // its own field next to the single selected policy.
            var crossValidation = ClassificationFusionPolicyOptimizer.CrossValidate(records);
            // The output is serialised with the shared JsonOptions, not the read options above, so
            // its formatting matches the other commands' envelopes.
            var json = JsonSerializer.Serialize(new
            {
                command = "optimize-classification-fusion",
                success = true,
                recordCount = records.Length,
                selectionBasis = result.SelectionBasis,
                candidateCount = result.CandidateCount,
                selected = result.Selected,
                lexicalBaseline = result.LexicalBaseline,
                classifierThreshold50Baseline = result.ClassifierThreshold50Baseline,
                classifierThreshold90Baseline = result.ClassifierThreshold90Baseline,
                topCandidates = result.TopCandidates,
                onlinePerTypeCandidateCount = result.OnlinePerTypeCandidateCount,
                onlinePerTypeSelected = result.OnlinePerTypeSelected,
                topOnlinePerTypeCandidates = result.TopOnlinePerTypeCandidates,
                distributionAwareCandidateCount = result.DistributionAwareCandidateCount,
                distributionAwareSelected = result.DistributionAwareSelected,
                topDistributionAwareCandidates = result.TopDistributionAwareCandidates,
                metaClassifierCandidateCount = result.MetaClassifierCandidateCount,
                metaClassifierSelected = result.MetaClassifierSelected,
                topMetaClassifierCandidates = result.TopMetaClassifierCandidates,
                crossValidation
            }, JsonOptions);
            // The file is written before printing, so the file and stdout carry identical text. If
            // the write throws, nothing is printed except the error envelope.
            if (outputIndex >= 0)
            {
                var outputPath = Path.GetFullPath(args[outputIndex + 1]);
                // CreateDirectory does nothing when the folder already exists, so repeated runs
                // into the same folder are fine.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                File.WriteAllText(outputPath, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, whether from parsing, the optimiser or file I/O, becomes an error
            // envelope carrying the message and the exception type name.
            return EmitError(predictionsPath, ex.Message, ex.GetType().Name, 2);
        }
    }
    /// <summary>
    /// Handles audit-classification-labels, which has the same argument shape as the fusion
    /// command: args[0] is the predictions file, plus an optional --output path.
    /// </summary>
    private static int AuditClassificationLabelsCommand(string[] args)
    {
        var predictionsPath = Path.GetFullPath(args[0]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath, $"Predictions file not found: {predictionsPath}", null, 2);
        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--output requires a JSON file path.", null, 2);
        try
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
            var records = ReadPredictionRecords(predictionsPath, options);
            // The two fixed arguments are passed to the auditor as they are. This command exposes
            // no flag to change them.
            var result = ClassificationLabelQualityAuditor.Audit(records, 2, 0.5);
            // The envelope echoes the absolute predictions path and the record count, so a saved
            // report identifies its input.
            var envelope = new
            {
                command = "audit-classification-labels",
                success = true,
                recordCount = records.Length,
                predictionsPath,
                audit = result
            };
            var json = JsonSerializer.Serialize(envelope, JsonOptions);
            if (outputIndex >= 0)
            {
                var outputPath = Path.GetFullPath(args[outputIndex + 1]);
                var directory = Path.GetDirectoryName(outputPath);
                // The directory is created only when the output path has a directory component.
                // This keeps null or empty values away from CreateDirectory.
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(outputPath, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            return EmitError(predictionsPath, ex.Message, ex.GetType().Name, 2);
        }
    }
    /// <summary>
    /// Handles evaluate-classification-label-review. args[0] is the predictions JSONL, args[1] is
    /// the reviewed-label JSON file, and --output is optional.
    /// </summary>
    private static int EvaluateClassificationLabelReviewCommand(string[] args)
    {
        // Both paths are resolved before the existence checks, so each "not found" message names
        // the absolute path of the specific missing file.
        var predictionsPath = Path.GetFullPath(args[0]);
        var labelsPath = Path.GetFullPath(args[1]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath, $"Predictions file not found: {predictionsPath}", null, 2);
        if (!File.Exists(labelsPath))
            return EmitError(labelsPath, $"Reviewed-label file not found: {labelsPath}", null, 2);
        // Unlike the other checks in this command, a malformed --output is reported against the
        // labels path.
        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(labelsPath, "--output requires a JSON file path.", null, 2);
        try
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
            var records = ReadPredictionRecords(predictionsPath, options);
            // Deserialize returns null when the file holds the JSON literal null, and that case is
            // turned into an exception. Empty or invalid text makes the serializer throw, which
            // the catch below also handles.
            var labels = JsonSerializer.Deserialize<ClassificationLabelReviewDefinition>(File.ReadAllText(labelsPath), options)
                ?? throw new InvalidDataException("Reviewed-label definition is empty.");
            // The evaluator receives the full record set and the reviewed labels together. Any
            // matching between the two happens inside it.
            var result = ClassificationLabelReviewEvaluator.Evaluate(records, labels);
            var envelope = new
            {
                command = "evaluate-classification-label-review",
                success = true,
                predictionsPath,
                reviewFilePath = labelsPath,
                evaluation = result
            };
            var json = JsonSerializer.Serialize(envelope, JsonOptions);
            if (outputIndex >= 0)
            {
                var outputPath = Path.GetFullPath(args[outputIndex + 1]);
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(outputPath, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            // Failures are attributed to the labels path even when the exception came from reading
            // the predictions file.
            return EmitError(labelsPath, ex.Message, ex.GetType().Name, 2);
        }
    }
    /// <summary>
    /// Handles retrain-adaptive-label-review. It needs the predictions and reviewed-label files as
    /// positional arguments and the --models and --catalog flags. --ocr-audit, --pages, --step and
    /// --output are optional and fall back to the defaults set inside the try block.
    /// </summary>
    private static int RetrainAdaptiveLabelReviewCommand(string[] args)
    {
        var predictionsPath = Path.GetFullPath(args[0]);
        var labelsPath = Path.GetFullPath(args[1]);
        if (!File.Exists(predictionsPath))
            return EmitError(predictionsPath, $"Predictions file not found: {predictionsPath}", null, 2);
        if (!File.Exists(labelsPath))
            return EmitError(labelsPath, $"Reviewed-label file not found: {labelsPath}", null, 2);
        var modelsIndex = Array.FindIndex(args, value => value.Equals("--models", StringComparison.OrdinalIgnoreCase));
        // For required flags, both a missing flag (index < 0) and a flag with no following value
        // are rejected with the same message.
        if (modelsIndex < 0 || modelsIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--models requires the classification benchmark models root.", null, 2);
        var catalogIndex = Array.FindIndex(args, value => value.Equals("--catalog", StringComparison.OrdinalIgnoreCase));
        if (catalogIndex < 0 || catalogIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--catalog requires the exact local catalog JSON.", null, 2);
        var outputIndex = Array.FindIndex(args, value => value.Equals("--output", StringComparison.OrdinalIgnoreCase));
        if (outputIndex >= 0 && outputIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--output requires a JSON file path.", null, 2);
        var ocrAuditIndex = Array.FindIndex(args, value => value.Equals("--ocr-audit", StringComparison.OrdinalIgnoreCase));
        // Optional flags are checked only for a trailing value. Their paths are not tested for
        // existence here.
        if (ocrAuditIndex >= 0 && ocrAuditIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--ocr-audit requires a JSON file path.", null, 2);
        var pagesIndex = Array.FindIndex(args, value => value.Equals("--pages", StringComparison.OrdinalIgnoreCase));
        if (pagesIndex >= 0 && pagesIndex + 1 >= args.Length)
            return EmitError(predictionsPath, "--pages requires an Brateria page selection.", null, 2);
        var stepIndex = Array.FindIndex(args, value => value.Equals("--step", StringComparison.OrdinalIgnoreCase));
        // The step is validated before any file is read. It must parse as an invariant-culture
        // integer that is at least 1, so "--step 0" or "--step x" fails fast and "--step 3"
        // passes.
        if (stepIndex >= 0 &&
            (stepIndex + 1 >= args.Length ||
             !int.TryParse(args[stepIndex + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStep) ||
             parsedStep < 1))
        {
            return EmitError(predictionsPath, "--step requires a positive integer.", null, 2);
        }
        try
        {
            // Reading both input files happens inside the try, so a malformed predictions or label
            // file produces an error envelope instead of an unhandled exception.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
            var records = ReadPredictionRecords(predictionsPath, options);
            var labels = JsonSerializer.Deserialize<ClassificationLabelReviewDefinition>(File.ReadAllText(labelsPath), options)
                ?? throw new InvalidDataException("Reviewed-label definition is empty.");
            var modelsRoot = Path.GetFullPath(args[modelsIndex + 1]);
            var catalogPath = Path.GetFullPath(args[catalogIndex + 1]);
            // Without --ocr-audit, the command expects ocr-audit.json beside the predictions file.
            // For example, a predictions file at /runs/a/p.jsonl gives /runs/a/ocr-audit.json.
            var ocrAuditPath = ocrAuditIndex >= 0 ? Path.GetFullPath(args[ocrAuditIndex + 1]) : Path.Combine(Path.GetDirectoryName(predictionsPath)!, "ocr-audit.json");
            // The page selection stays a raw string. Only the evaluator interprets it, and "1-5"
            // is used when the flag is absent.
            var pageSelection = pagesIndex >= 0 ? args[pagesIndex + 1] : "1-5";
            // parsedStep is scoped to the earlier condition, so the value is parsed again here.
            // This cannot throw, because the same text already passed TryParse and the range
            // check.
            var step = stepIndex >= 0 ? int.Parse(args[stepIndex + 1], CultureInfo.InvariantCulture) : 1;
            // The arguments are passed by position, so their order must match the evaluator's
            // parameter list exactly. Swapping, say, catalogPath and ocrAuditPath would still
            // compile.
            var result = AdaptiveLexicalLabelRetrainingEvaluator.Evaluate(
                records,
                labels,
                modelsRoot,
                catalogPath,
                ocrAuditPath,
                pageSelection,
                step);
            // The envelope records the resolved values, defaults included, so a saved result shows
            // which page selection, step and OCR audit file the run actually used.
            var envelope = new
            {
                command = "retrain-adaptive-label-review",
                success = true,
                predictionsPath,
                reviewFilePath = labelsPath,
                modelsPath = modelsRoot,
                catalogPath,
                ocrAuditPath,
                pageSelection,
                step,
                result
            };
            // The same serialise, optional write, then print sequence as the other commands keeps
            // the --output file byte-identical to stdout.
            var json = JsonSerializer.Serialize(envelope, JsonOptions);
            if (outputIndex >= 0)
            {
                var outputPath = Path.GetFullPath(args[outputIndex + 1]);
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(outputPath, json);
            }
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            // As with the review evaluator, any failure in loading, retraining or writing is
            // reported against the labels path with exit code 2.
            return EmitError(labelsPath, ex.Message, ex.GetType().Name, 2);
        }
    }
}
