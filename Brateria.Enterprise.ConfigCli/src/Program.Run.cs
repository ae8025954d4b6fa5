/*
 * Parses the configuration tool's command line and runs one command, returning its exit code. Run
 * first wires Ctrl+C to cooperative shutdown. It then reads the global options and removes them
 * from the argument array, storing them in static fields that the command methods read. Finally it
 * dispatches on the first remaining argument, so positions such as args[1] always refer to
 * arguments after the options are gone. Malformed options return early through EmitError with code
 * 2 or 3, and an unknown or incomplete command falls back to Usage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli
{
    public static partial class Program
    {
        /// <summary>
        /// Options may appear anywhere on the line because each is removed before dispatch. Options
        /// handled earlier are already gone when a later valued option reads its neighbour, so
        /// "--if-match --force x" takes x as the hash. In "--if-match --dry-run", "--dry-run"
        /// becomes the hash because dry-run is read later.
        /// </summary>
        public static int Run(string[] args)
        {
            // Each call to Run subscribes another handler, so repeated calls in one process stack
            // handlers.
            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Cancelling the event keeps the process from terminating at once, so running work
                // can observe Shutdown.Cancel and stop in an orderly way.
                eventArgs.Cancel = true;
                Shutdown.Cancel();
            };

            // Set before any command runs, so everything invoked from the switch below sees the
            // Inspection value.
            Brateria.Enterprise.Common.Global.ExecutingAssembly =
                Brateria.Enterprise.Common.ExecutingAssembly.Inspection;

            // The option fields are static and shared with the command methods, so they are reset
            // here to keep a previous call to Run from leaking its flags into this one.
            _loadScripts          = false;
            _loadExternalProjects = false;
            _force                = false;
            _validateAfterWrite   = false;
            // Default validation mode when --validation-mode is absent; only "structural" and
            // "core" pass the check below.
            _validationMode       = "core";
            _dryRun               = false;
            _allowInvalid         = false;
            // Null means no --if-match was given.
            _expectedOutputHash   = null;
            // A new dictionary per run, so counts from an earlier run never carry over.
            _baselineIdMultiplicity = new Dictionary<Guid, int>();

            // Matching is case-insensitive, and the Where below removes every occurrence, so a
            // repeated flag is harmless.
            if (args.Any(a => string.Equals(a, "--scripts", StringComparison.OrdinalIgnoreCase)))
            {
                _loadScripts = true;
                args = args.Where(a => !string.Equals(a, "--scripts", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            if (args.Any(a => string.Equals(a, "--force", StringComparison.OrdinalIgnoreCase)))
            {
                _force = true;
                args = args.Where(a => !string.Equals(a, "--force", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            // Only the first occurrence of this valued option and the argument after it are
            // consumed; a second occurrence would stay in args as a positional argument.
            var scriptProjectRootIndex = Array.FindIndex(args, value =>
                value.Equals("--script-project-root", StringComparison.OrdinalIgnoreCase));
            if (scriptProjectRootIndex >= 0)
            {
                // The option is the last argument, so there is no folder to read and Run exits
                // with code 2.
                if (scriptProjectRootIndex + 1 >= args.Length)
                    return EmitError("--script-project-root", "--script-project-root requires a local configuration project folder.", null, 2);
                // A relative folder is resolved against the current working directory, so later
                // code sees an absolute path.
                _scriptProjectRoot = Path.GetFullPath(args[scriptProjectRootIndex + 1]);
                if (!Directory.Exists(_scriptProjectRoot))
                    return EmitError(_scriptProjectRoot, "Script project root not found: " + _scriptProjectRoot, null, 2);
                // Naming a script project root implies loading scripts even without --scripts.
                _loadScripts = true;
                // Removes the option and its value by position, so the value is dropped even if it
                // looks like a command name.
                args = args.Where((_, index) => index != scriptProjectRootIndex && index != scriptProjectRootIndex + 1).ToArray();
            }

            if (args.Any(a => string.Equals(a, "--external-projects", StringComparison.OrdinalIgnoreCase)))
            {
                _loadExternalProjects = true;
                args = args.Where(a => !string.Equals(a, "--external-projects", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            if (args.Any(a => string.Equals(a, "--validate", StringComparison.OrdinalIgnoreCase)))
            {
                _validateAfterWrite = true;
                args = args.Where(a => !string.Equals(a, "--validate", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            // Argument errors for --validation-mode and --if-match exit with code 3, unlike code 2
            // for the script root.
            var validationModeIndex = Array.FindIndex(args, a => string.Equals(a, "--validation-mode", StringComparison.OrdinalIgnoreCase));
            if (validationModeIndex >= 0)
            {
                if (validationModeIndex + 1 >= args.Length)
                    return EmitError(null, "--validation-mode requires 'structural' or 'core'.", null, 3);
                // Lowercased first, so "Core" or "STRUCTURAL" pass the check and are stored in
                // lowercase.
                _validationMode = args[validationModeIndex + 1].ToLowerInvariant();
                if (_validationMode is not ("structural" or "core"))
                    return EmitError(null, "Unknown validation mode '" + _validationMode + "'. Allowed: structural, core.", null, 3);
                // Choosing a mode implies validation after writing, as if --validate were also
                // given.
                _validateAfterWrite = true;
                // Drops the option and its value by position; any later occurrence stays in args.
                args = args.Where((_, i) => i != validationModeIndex && i != validationModeIndex + 1).ToArray();
            }

            if (args.Any(a => string.Equals(a, "--allow-invalid", StringComparison.OrdinalIgnoreCase)))
            {
                _allowInvalid = true;
                args = args.Where(a => !string.Equals(a, "--allow-invalid", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            var ifMatchIndex = Array.FindIndex(args, a => string.Equals(a, "--if-match", StringComparison.OrdinalIgnoreCase));
            if (ifMatchIndex >= 0)
            {
                if (ifMatchIndex + 1 >= args.Length)
                    return EmitError(null, "--if-match requires a SHA-256 value.", null, 3);
                // Stored exactly as typed; this step does not check that it looks like a SHA-256
                // value.
                _expectedOutputHash = args[ifMatchIndex + 1];
                args = args.Where((_, i) => i != ifMatchIndex && i != ifMatchIndex + 1).ToArray();
            }

            // For migrate-secrets, --dry-run is left in the arguments and reaches
            // MigrateSecretsCommand through args.Skip(1). The first-argument check runs after all
            // other flags are removed, so none placed first makes this check miss migrate-secrets.
            if (!(args.FirstOrDefault()?.Equals("migrate-secrets", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                // For every other command --dry-run becomes a global flag, and all occurrences are
                // removed.
                if (args.Any(a => string.Equals(a, "--dry-run", StringComparison.OrdinalIgnoreCase)))
                {
                    _dryRun = true;
                    args = args.Where(a => !string.Equals(a, "--dry-run", StringComparison.OrdinalIgnoreCase)).ToArray();
                }
            }

            // The line held only options, or nothing at all.
            if (args.Length < 1)
                return Usage();

            // Lowercased so command names match case-insensitively, while the remaining arguments
            // keep their original case.
            var command = args[0].ToLowerInvariant();
            // Each `when` guard sets a minimum argument count. When a known command has too few
            // arguments, no later arm matches its name, so it falls to Usage; extra arguments
            // beyond those read are ignored. Most commands pass args[1] as a configuration path to
            // RunWithConfig, which hands the loaded settings to the lambda. The test-rule,
            // test-formatter, test-locator and references commands discard those settings. save
            // and project-check also receive args[1] itself. Commands such as new-config, diff,
            // new-project and the script-* group get their paths directly. insert-value reuses
            // AddValueCommand with args[6] and args[5] in the slots that add-value fills with
            // args[5] and null. validate defaults its mode argument to "core" when args[2] is
            // missing.
            return command switch
            {
                "validate" when args.Length >= 2 => RunWithConfig(args[1],
                    s => ValidateCommand(s, args.Length >= 3 ? args[2] : "core"), 3),
                "inspect" when args.Length >= 2 => RunWithConfig(args[1], InspectCommand, 3),
                "new-config" when args.Length >= 2 => NewConfigCommand(args[1]),
                "list-objects" when args.Length >= 2 => RunWithConfig(args[1],
                    s => ListObjectsCommand(s, args.Length >= 3 ? args[2] : null), 3),
                "describe" when args.Length >= 3 => RunWithConfig(args[1],
                    s => DescribeCommand(s, args[2], args.Length >= 4 ? args[3] : null), 3),
                "save" when args.Length >= 3 => RunWithConfig(args[1], s => SaveCommand(s, args[1], args[2]), 3),
                "migrate-secrets" when args.Length >= 3 => MigrateSecretsCommand(args.Skip(1).ToArray()),
                "enable" when args.Length >= 4 => RunWithConfig(args[1], s => SetEnabledCommand(s, args[3], args[2], true), 3),
                "disable" when args.Length >= 4 => RunWithConfig(args[1], s => SetEnabledCommand(s, args[3], args[2], false), 3),
                "set" when args.Length >= 6 => RunWithConfig(args[1], s => SetCommand(s, args[2], args[3], args[4], args[5]), 3),
                "clone-profile" when args.Length >= 4 => RunWithConfig(args[1], s => CloneProfileCommand(s, args[2], args[3], args.Length >= 5 ? args[4] : null), 3),
                "add-document-types" when args.Length >= 5 => RunWithConfig(args[1], s => AddDocumentTypesCommand(s, args[2], args[3], args.Skip(4).ToArray()), 3),
                "test-rule" when args.Length >= 4 => RunWithConfig(args[1], _ => TestRuleCommand(args[2], args[3]), 3),
                "test-formatter" when args.Length >= 4 => RunWithConfig(args[1], _ => TestFormatterCommand(args[2], args[3]), 3),
                "test-locator" when args.Length >= 4 => RunWithConfig(args[1], _ => TestLocatorCommand(args[2], args[3]), 3),
                "test-suite" when args.Length >= 3 => TestSuiteEntryCommand(args[1], args.Skip(2).ToArray()),
                "optimize-classification-fusion" when args.Length >= 2 => OptimizeClassificationFusionCommand(args.Skip(1).ToArray()),
                "audit-classification-labels" when args.Length >= 2 => AuditClassificationLabelsCommand(args.Skip(1).ToArray()),
                "evaluate-classification-label-review" when args.Length >= 3 => EvaluateClassificationLabelReviewCommand(args.Skip(1).ToArray()),
                "retrain-adaptive-label-review" when args.Length >= 3 => RetrainAdaptiveLabelReviewCommand(args.Skip(1).ToArray()),
                "optimize-adaptive-aggressiveness" when args.Length >= 2 => OptimizeAdaptiveAggressivenessCommand(args.Skip(1).ToArray()),
                "optimize-adaptive-aggressiveness-policy" when args.Length >= 2 => OptimizeAdaptiveAggressivenessPolicyCommand(args.Skip(1).ToArray()),
                "optimize-synchronized-classification-fusion" when args.Length >= 3 => OptimizeSynchronizedClassificationFusionCommand(args.Skip(1).ToArray()),
                "optimize-bert-confidence" when args.Length >= 2 => OptimizeBertConfidenceCommand(args.Skip(1).ToArray()),
                "optimize-bert-ensemble" when args.Length >= 2 => OptimizeBertEnsembleCommand(args.Skip(1).ToArray()),
                "validate-bert-model" when args.Length >= 3 => ValidateBertModelCommand(args.Skip(1).ToArray()),
                "provision-bert-model-root" when args.Length >= 4 => ProvisionBertModelRootCommand(args.Skip(1).ToArray()),
                "list-types" => ListTypesCommand(),
                "new-account" when args.Length >= 4 => RunWithConfig(args[1], s => NewAccountCommand(s, args[2], args[3], args.Length >= 5 ? args[4] : null), 3),
                "new-workflow" when args.Length >= 3 => RunWithConfig(args[1], s => NewWorkflowCommand(s, args[2], args.Length >= 4 ? args[3] : null), 3),
                "add-activity" when args.Length >= 5 => RunWithConfig(args[1], s => AddActivityCommand(s, args[2], args[3], args[4], args.Length >= 6 ? args[5] : null), 3),
                "connect" when args.Length >= 6 => RunWithConfig(args[1], s => ConnectCommand(s, args[2], args[3], args[4], args[5], args.Length >= 7 ? args[6] : null), 3),
                "remove" when args.Length >= 4 => RunWithConfig(args[1], s => RemoveCommand(s, args[2], args[3]), 3),
                "remove-at" when args.Length >= 6 => RunWithConfig(args[1], s => RemoveAtCommand(s, args[2], args[3], args[4], args[5]), 3),
                "set-workflow" when args.Length >= 5 => RunWithConfig(args[1], s => SetWorkflowCommand(s, args[2], args[3], args[4]), 3),
                "new-profile" when args.Length >= 4 => RunWithConfig(args[1], s => NewProfileCommand(s, args[2], args[3], args.Length >= 5 ? args[4] : null), 3),
                "new-locator" when args.Length >= 4 => RunWithConfig(args[1], s => NewComponentCommand(s, args[2], "locator", args[3], args.Length >= 5 ? args[4] : null), 3),
                "new-rule" when args.Length >= 4 => RunWithConfig(args[1], s => NewComponentCommand(s, args[2], "rule", args[3], args.Length >= 5 ? args[4] : null), 3),
                "new-database" when args.Length >= 4 => RunWithConfig(args[1], s => NewComponentCommand(s, args[2], "database", args[3], args.Length >= 5 ? args[4] : null), 3),
                "new-formatter" when args.Length >= 4 => RunWithConfig(args[1], s => NewComponentCommand(s, args[2], "formatter", args[3], args.Length >= 5 ? args[4] : null), 3),
                "add-object" when args.Length >= 6 => RunWithConfig(args[1], s => AddObjectCommand(s, args[2], args[3], args[4], args[5], args.Length >= 7 ? args[6] : null), 3),
                "references" when args.Length >= 3 => RunWithConfig(args[1], _ => ReferencesCommand(args[2]), 3),
                "analyze" when args.Length >= 2 => RunWithConfig(args[1], AnalyzeCommand, 3),
                "get" when args.Length >= 3 => RunWithConfig(args[1], s => GetCommand(s, args[2], args.Length >= 4 ? args[3] : null), 3),
                "diff" when args.Length >= 3 => DiffCommand(args[1], args[2]),
                "catalog" => AgentCatalogCommand(),
                "list-creatable" when args.Length >= 4 => RunWithConfig(args[1], s => ListCreatableCommand(s, args[2], args[3]), 3),
                "list-items" when args.Length >= 4 => RunWithConfig(args[1], s => ListItemsCommand(s, args[2], args[3]), 3),
                "add-value" when args.Length >= 6 => RunWithConfig(args[1], s => AddValueCommand(s, args[2], args[3], args[4], args[5], null), 3),
                "insert-value" when args.Length >= 7 => RunWithConfig(args[1], s => AddValueCommand(s, args[2], args[3], args[4], args[6], args[5]), 3),
                "move-item" when args.Length >= 7 => RunWithConfig(args[1], s => MoveItemCommand(s, args[2], args[3], args[4], args[5], args[6]), 3),
                "clear-collection" when args.Length >= 5 => RunWithConfig(args[1], s => ClearCollectionCommand(s, args[2], args[3], args[4]), 3),
                "set-null" when args.Length >= 5 => RunWithConfig(args[1], s => SetNullCommand(s, args[2], args[3], args[4]), 3),
                "map-set" when args.Length >= 7 => RunWithConfig(args[1], s => MapSetCommand(s, args[2], args[3], args[4], args[5], args[6]), 3),
                "map-remove" when args.Length >= 6 => RunWithConfig(args[1], s => MapRemoveCommand(s, args[2], args[3], args[4], args[5]), 3),
                "apply" when args.Length >= 4 => RunWithConfig(args[1], s => ApplyManifestCommand(s, args[2], args[3]), 3),
                "sync-selectionlist" when args.Length >= 6 => RunWithConfig(args[1], s => SyncSelectionListCommand(s, args[2], args[3], args[4], args[5]), 3),
                "new-project" when args.Length >= 2 => NewProjectCommand(args[1], args.Length >= 3 ? args[2] : null),
                "project-check" when args.Length >= 2 => RunWithConfig(args[1], s => ProjectCheckCommand(s, args[1]), 3),
                "add-project" when args.Length >= 4 => RunWithConfig(args[1], s => AddProjectCommand(s, args[2], args[3], args.Length >= 5 ? args[4] : null), 3),
                "script-list" when args.Length >= 2 => ScriptListCommand(args[1]),
                "script-add" when args.Length >= 4 => ScriptAddCommand(args[1], args[2], args[3]),
                "script-remove" when args.Length >= 4 => ScriptRemoveCommand(args[1], args[2], args[3]),
                "script-rename" when args.Length >= 5 => ScriptRenameCommand(args[1], args[2], args[3], args[4]),
                "script-build" when args.Length >= 2 => ScriptBuildCommand(args[1]),
                _ => Usage()
            };
        }
    }
}
