/*
 * Implements configuration CLI commands that inspect or edit the loaded configuration: checking
 * test-suite options, printing a dry-run test-suite preflight, listing creatable types, and
 * creating, wiring and removing configuration objects. Each command writes one JSON object to
 * standard output, serialized with JsonOptions, and returns an exit code. The editing commands
 * change the static collections in place (ProfilesCollection, LocatorsCollection,
 * CoreSettings.AccountList and the like) and then pass a result object to SaveAndEmit. Every
 * EmitError call here uses exit code 3. A removal blocked by references prints its own JSON and
 * returns 1 unless _force is set.
 */
using System.Globalization;
using System.Text.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Configuration;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Checks the options that follow args[0]; the loop starts at 1, so the first argument is never
    /// inspected. Matching ignores case, and option values are counted but not validated. The
    /// result is null when every option is known, otherwise the message for the first problem.
    /// Example: ["x", "--output"] reaches index 1, ++index makes 2, which is &gt;= Count 2, so it
    /// returns "--output requires a value."
    /// </summary>
    private static string? ValidateTestSuiteArguments(IReadOnlyList<string> args)
    {
        for (var index = 1; index < args.Count; index++)
        {
            var option = args[index];
            // Flag options that take no value.
            if (option.Equals("--refresh-ocr", StringComparison.OrdinalIgnoreCase) ||
                option.Equals("--preflight-only", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (option.Equals("--output", StringComparison.OrdinalIgnoreCase) ||
                option.Equals("--adaptive-lexical-replay-epochs", StringComparison.OrdinalIgnoreCase) ||
                option.Equals("--adaptive-lexical-aggressiveness", StringComparison.OrdinalIgnoreCase))
            {
                // The pre-increment both checks that a value exists and skips over it, so the
                // loop's own index++ lands on the next option. Whatever follows is taken as the
                // value, even if it starts with "--".
                if (++index >= args.Count)
                {
                    return option + " requires a value.";
                }

                continue;
            }

            return "Unknown test-suite option: " + option;
        }

        return null;
    }

    /// <summary>
    /// Runs the preflight validation for the suite's mode and prints a summary wrapped in a dry-run
    /// envelope. There is no try/catch, so anything the validators throw reaches the caller. An
    /// unhandled mode throws InvalidOperationException, and 0 is returned only after the JSON is
    /// printed.
    /// </summary>
    private static int TestSuitePreflightCommand(TestSuiteDefinition definition)
    {
        object benchmark;
        switch (definition.Mode)
        {
            case TestSuiteMode.ClassificationBenchmark:
                {
                    var preflight = ClassificationBenchmarkPreflight.Validate(definition);
                    var locator = preflight.ContentMatchLocator;
                    // The locator's model path is turned into a project-relative path using its
                    // ProjectId, and that same value is both reported and checked for a snapshot.
                    var projectRelativeModelPath = ProjectsCollection.ParseRelativePath(locator.AdaptiveModelPath, locator.ProjectId);
                    // modelExists short-circuits, so HasSnapshot is never called with a blank
                    // path. An empty ClassifierLocatorId is reported as null rather than the
                    // all-zero GUID.
                    benchmark = new
                    {
                        workflow = new { id = preflight.Workflow.Id.ToString(), name = preflight.Workflow.Name },
                        activities = new
                        {
                            classification = new
                            {
                                id = preflight.ClassificationActivity.Id.ToString(),
                                name = preflight.ClassificationActivity.Name
                            },
                            docReview = new
                            {
                                id = preflight.DocReviewActivity.Id.ToString(),
                                name = preflight.DocReviewActivity.Name
                            }
                        },
                        dataset = new
                        {
                            folder = preflight.DatasetAudit.RootFolder,
                            documentCount = preflight.DatasetAudit.DocumentCount,
                            datasetLabels = preflight.DatasetAudit.DatasetLabels,
                            documentsPerLabel = preflight.DatasetAudit.DocumentsPerLabel,
                            catalogLabelsWithoutDatasetExamples = preflight.DatasetAudit.CatalogLabelsWithoutDatasetExamples
                        },
                        contentMatchLocator = new
                        {
                            id = locator.Id.ToString(),
                            name = locator.Name,
                            catalog = preflight.CatalogPath,
                            catalogLabels = preflight.CatalogLabels,
                            runtimeVariants = definition.Benchmark.RuntimeVariants,
                            adaptiveLexicalMode = locator.AdaptiveLexicalMode,
                            adaptiveModelPath = projectRelativeModelPath,
                            modelExists = !string.IsNullOrWhiteSpace(projectRelativeModelPath) &&
                                          AdaptiveLexicalModelStorage.HasSnapshot(projectRelativeModelPath),
                            classifierLocatorId = locator.ClassifierLocatorId == Guid.Empty
                                ? null
                                : locator.ClassifierLocatorId.ToString()
                        },
                        outputFolder = definition.OutputFolder
                    };
                    break;
                }
            case TestSuiteMode.BertOptimizationBenchmark:
                {
                    // This mode reports only the dataset counts from the runner's preflight plus
                    // the recipe settings copied directly from the definition.
                    var summary = new BertOptimizationBenchmarkRunner().ValidatePreflight(definition);
                    benchmark = new
                    {
                        dataset = new
                        {
                            documentCount = summary.DocumentCount,
                            catalogLabels = summary.CatalogLabels,
                            documentsPerLabel = summary.DocumentsPerLabel
                        },
                        recipes = definition.BertOptimization.Recipes.Select(recipe => new
                        {
                            name = recipe.Name,
                            backbone = recipe.Backbone,
                            baseModelPath = recipe.BaseModelPath,
                            windowStrategy = recipe.WindowStrategy,
                            updateStrategy = recipe.UpdateStrategy,
                            replaySelectionStrategy = recipe.ReplaySelectionStrategy,
                            unknownStrategy = recipe.UnknownStrategy
                        }).ToArray(),
                        pythonHome = definition.BertOptimization.PythonHome,
                        maximumTrainEventSeconds = definition.BertOptimization.MaximumTrainEventSeconds,
                        outputFolder = definition.OutputFolder
                    };
                    break;
                }
            case TestSuiteMode.Flow:
                {
                    // Flow mode reports the workflow identity, activity count and document count
                    // returned by TestSuiteRunner's preflight.
                    var summary = new TestSuiteRunner().ValidatePreflight(definition);
                    benchmark = new
                    {
                        workflow = new
                        {
                            id = summary.WorkflowId.ToString(),
                            name = summary.WorkflowName,
                            activityCount = summary.ActivityCount
                        },
                        documentCount = summary.DocumentCount,
                        outputFolder = definition.OutputFolder
                    };
                    break;
                }
            default:
                throw new InvalidOperationException($"Unsupported test suite mode: {definition.Mode}");
        }

        // The mode-specific object goes under "benchmark". ok and dryRun are constants here
        // because failures never reach this point.
        var result = new
        {
            command = "test-suite-preflight",
            ok = true,
            dryRun = true,
            mode = definition.Mode,
            schemaVersion = definition.SchemaVersion,
            benchmark
        };
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return 0;
    }

    /// <summary>
    /// Lazy iterator: settings are read when the sequence is enumerated, not when this method is
    /// called. It yields dot-prefixed lowercase extensions for each enabled format, and nothing
    /// when TestDocumentsSettings is null. TIFF and JPEG each yield both spellings, so with UseTif
    /// and UsePng set the result is .tif, .tiff, .png.
    /// </summary>
    private static IEnumerable<string> GetConfiguredTestExtensions(CoreSettings settings)
    {
        var testDocuments = settings.TestDocumentsSettings;
        if (testDocuments == null) { yield break; }
        if (testDocuments.UsePdf) { yield return ".pdf"; }
        if (testDocuments.UseTif) { yield return ".tif"; yield return ".tiff"; }
        if (testDocuments.UseJpg) { yield return ".jpg"; yield return ".jpeg"; }
        if (testDocuments.UsePng) { yield return ".png"; }
    }

    /// <summary>
    /// Read-only command that prints the factories' creatable types and collection names. Nothing
    /// is saved.
    /// </summary>
    private static int ListTypesCommand()
    {
        // Profile collection names are sorted so the output order is stable between runs.
        var result = new
        {
            command = "list-types",
            accountTypes = EnumEntries<AccountTypes>(),
            workflowActivityTypes = SupportedWorkflowActivityTypeEntries(),
            locatorTypes = CreationOptionsDto(ConfigurationObjectFactory.LocatorOptions),
            validationRuleTypes = CreationOptionsDto(ConfigurationObjectFactory.ValidationRuleOptions),
            databaseTypes = CreationOptionsDto(ConfigurationObjectFactory.DatabaseOptions),
            fieldFormatterTypes = CreationOptionsDto(ConfigurationObjectFactory.FieldFormatterOptions),
            accountTypesSupported = CreationOptionsDto(ConfigurationObjectFactory.AccountOptions),
            collections = new[] { "Accounts", "Profiles.<collection>", "Locators", "Databases", "ValidationRules", "FieldFormatters", "Projects" },
            profileCollections = ProfileListProperties().Select(p => p.Name).OrderBy(n => n).ToArray(),
            hint = "new-account/new-workflow/add-activity/connect create & wire via the object model. " +
                   "For settings profiles, clone the relevant default (clone-profile) so version-specific defaults come along. " +
                   "Use add-object for arbitrary concrete runtime types in root or nested collections."
        };
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        return 0;
    }

    /// <summary>
    /// Each option is cast to object so the anonymous key/title records fit in a plain object[] for
    /// serialization.
    /// </summary>
    private static object[] CreationOptionsDto(IEnumerable<ConfigurationCreationOption> options) =>
        options.Select(option => (object)new { key = option.Key, title = option.Title }).ToArray();

    /// <summary>
    /// SaveAndEmit runs inside the try, so a failure while saving is reported through the same
    /// error path as a failed creation. In both cases the message includes the exception type name
    /// and the exit code is 3.
    /// </summary>
    private static int NewAccountCommand(CoreSettings settings, string? outPath, string accountTypeKey, string? name)
    {
        try
        {
            // The account is created against Global.LoadedConfigId. The Item of the returned
            // wrapper is the account that gets reported.
            var created = ConfigurationObjectFactory.CreateAccount(accountTypeKey, Global.LoadedConfigId, name, true);
            var account = created.Item;
            return SaveAndEmit(settings, "new-account", null, outPath, new
            {
                account = new { id = account.Id.ToString(), name = account.Name, accountType = account.AccountType.ToString(), projectId = account.ProjectId.ToString() }
            }, null, true);
        }
        catch (Exception ex)
        {
            return EmitError(outPath, $"Could not create account '{accountTypeKey}': {ex.Message}", ex.GetType().Name, 3);
        }
    }

    /// <summary>
    /// A blank or missing name becomes "New Workflow". The workflow is added to WorkflowProfiles
    /// before saving. A null Activities list is reported as an empty array.
    /// </summary>
    private static int NewWorkflowCommand(CoreSettings settings, string? outPath, string? name)
    {
        var workflow = new Workflow { IsDefault = false, Name = string.IsNullOrWhiteSpace(name) ? "New Workflow" : name! };
        ProfilesCollection.WorkflowProfiles.Add(workflow);
        return SaveAndEmit(settings, "new-workflow", null, outPath, new
        {
            workflow = new { id = workflow.Id.ToString(), name = workflow.Name },
            activities = (workflow.Activities ?? new List<IActivityContainer>()).Select(a => new { id = a.Id.ToString(), activityType = a.ActivityType.ToString() }).ToArray()
        }, null, true);
    }

    /// <summary>
    /// The checks run in order: workflow lookup, activity type parse, then addability. Each failure
    /// returns 3 before anything is changed.
    /// </summary>
    private static int AddActivityCommand(CoreSettings settings, string? outPath, string workflowKey, string activityTypeKey, string? settingsIdStr)
    {
        var workflow = FindWorkflow(workflowKey);
        if (workflow == null) return EmitError(outPath, $"Workflow not found by id or name: {workflowKey}", null, 3);

        if (!TryParseEnum<ActivityTypes>(activityTypeKey, out var activityType))
            return EmitError(outPath, $"Unknown activity type '{activityTypeKey}'. See list-types.", null, 3);
        if (!IsSupportedWorkflowActivityType(activityType))
            return EmitError(outPath, $"Activity type '{activityType}' is internal or not addable to a workflow. See list-types.", null, 3);

        Guid defaultSettingsId;
        // A parseable GUID argument wins. A blank or unparseable argument silently falls back to
        // the type's default settings id, and to Guid.Empty if that lookup throws.
        if (!string.IsNullOrWhiteSpace(settingsIdStr) && Guid.TryParse(settingsIdStr, out var given)) defaultSettingsId = given;
        else
            try { defaultSettingsId = ProfilesCollection.GetDefaultSettingsId(activityType); } catch { defaultSettingsId = Guid.Empty; }

        // The activity is named after its type and given a fresh Id. Its EndPoints list is created
        // empty so connect can append to it. The workflow's Activities list is created if it was
        // null.
        var container = new ActivityContainer { ActivityType = activityType, ActivitySettingsId = defaultSettingsId, Name = activityType.ToString() };
        container.Id = Guid.NewGuid();
        container.EndPoints ??= new List<WorkflowEndPoint>();
        (workflow.Activities ??= new List<IActivityContainer>()).Add(container);

        return SaveAndEmit(settings, "add-activity", null, outPath, new
        {
            workflow = new { id = workflow.Id.ToString(), name = workflow.Name },
            activity = new { id = container.Id.ToString(), activityType = activityType.ToString(), activitySettingsId = defaultSettingsId.ToString() }
        }, null, true);
    }

    /// <summary>
    /// Both endpoints must already be activities of the same workflow. Ids are matched as GUIDs
    /// only, not by name.
    /// </summary>
    private static int ConnectCommand(CoreSettings settings, string? outPath, string workflowKey, string fromId, string toId, string? routeIdStr)
    {
        var workflow = FindWorkflow(workflowKey);
        if (workflow == null) return EmitError(outPath, $"Workflow not found by id or name: {workflowKey}", null, 3);
        // Thanks to short-circuiting, toId is parsed only after fromId succeeds, so a bad fromId
        // is reported with the same combined message.
        if (!Guid.TryParse(fromId, out var fromGuid) || !Guid.TryParse(toId, out var toGuid))
            return EmitError(outPath, "from/to activity ids must be GUIDs", null, 3);

        var activities = workflow.Activities ?? new List<IActivityContainer>();
        var from = activities.FirstOrDefault(a => a.Id == fromGuid);
        var to = activities.FirstOrDefault(a => a.Id == toGuid);
        if (from == null) return EmitError(outPath, $"From-activity {fromGuid} not in workflow", null, 3);
        if (to == null) return EmitError(outPath, $"To-activity {toGuid} not in workflow", null, 3);

        from.EndPoints ??= new List<WorkflowEndPoint>();
        // A blank or unparseable route id becomes Guid.Empty, the unnamed route.
        var routeId = !string.IsNullOrWhiteSpace(routeIdStr) && Guid.TryParse(routeIdStr, out var rg) ? rg : Guid.Empty;
        // An existing endpoint with the same RouteId is retargeted instead of duplicated. Example:
        // connecting A to B and then A to C with no route leaves one endpoint on A, targeting C.
        var edge = from.EndPoints.FirstOrDefault(e => e.RouteId == routeId);
        if (edge == null) { edge = new WorkflowEndPoint { RouteId = routeId }; from.EndPoints.Add(edge); }
        edge.TargetId = toGuid;

        return SaveAndEmit(settings, "connect", null, outPath, new
        {
            workflow = new { id = workflow.Id.ToString(), name = workflow.Name },
            from = fromGuid.ToString(),
            to = toGuid.ToString(),
            routeId = routeId.ToString()
        }, null, true);
    }

    /// <summary>
    /// The id must parse as a GUID, but lookup uses the original text through
    /// ConfigObjectGraph.Find. A lookup failure returns 3. References are collected before anything
    /// changes, so a blocked removal leaves the configuration untouched.
    /// </summary>
    private static int RemoveCommand(CoreSettings settings, string? outPath, string idStr)
    {
        if (!Guid.TryParse(idStr, out var id)) return EmitError(outPath, $"Not a valid object id: {idStr}", null, 3);

        ConfigObjectGraph.Entry entry;
        List<(string Owner, string Facet, string Path)> refs;
        try { entry = ConfigObjectGraph.Find(settings, idStr); }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
        refs = FindReferences(id);

        // Without --force, any reference blocks the removal. The command prints its own JSON,
        // skips SaveAndEmit and returns 1.
        if (refs.Count > 0 && !_force)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "remove", blocked = true, ok = false, requiresForce = true,
                id = id.ToString(),
                referencesFound = refs.Select(r => new { owner = r.Owner, targetFacet = r.Facet, path = r.Path }).ToArray(),
                @error = "Object is still referenced; re-run with --force to remove anyway (leaves dangling references)."
            }, JsonOptions));
            return 1;
        }

        // Kind is read before removal so it can be reported after the object is gone.
        var kind = entry.Kind;

        // The object's runtime type selects the owning collection's removal method, and the first
        // matching type wins. Any other object is removed from its parent list by index. An object
        // with no parent list is a singleton and is rejected with 3.
        if (entry.Value is BaseAccountSettings)
            CoreSettings.AccountList.RemoveAll(a => a.Id == id);
        else if (entry.Value is SettingsProfile)
            ProfilesCollection.RemoveItem(id);
        else if (entry.Value is BaseLocator)
            LocatorsCollection.RemoveItem(id);
        else if (entry.Value is ValidationRuleBase)
            ValidationRulesCollection.RemoveItem(id);
        else if (entry.Value is FieldFormatterBase)
            FieldFormattersCollection.RemoveItem(id);
        else if (entry.Value is BaseDataset)
            DatabasesCollection.RemoveItem(id);
        else if (entry.Value is Project)
            ProjectsCollection.Projects.RemoveAll(p => p.Id == id);
        else if (entry.ParentList != null && entry.ParentIndex >= 0)
            entry.ParentList.RemoveAt(entry.ParentIndex);
        else
            return EmitError(outPath, $"Object {id} is a required singleton and is not removable; update its properties instead.", null, 3);

        // The note depends on whether references existed, which can only be true here when --force
        // was given.
        return SaveAndEmit(settings, "remove", null, outPath, new
        {
            removed = new { id = id.ToString(), kind, type = entry.Value.GetType().FullName, path = entry.Path },
            referencesFoundBeforeRemoval = refs.Count,
            note = refs.Count > 0 ? "Removed with --force; references are now dangling — run validate." : "No references found."
        }, null, true);
    }

    /// <summary>
    /// Removes an item by position from a collection under the parent selected by parentSelector.
    /// Every exception inside, including the typed-store ArgumentException, becomes exit code 3.
    /// </summary>
    private static int RemoveAtCommand(CoreSettings settings, string? outPath, string parentSelector, string collectionPath, string indexText)
    {
        try
        {
            // NumberStyles.None accepts digits only, so "-1", "+2" and " 2" fail here, before the
            // range check.
            if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                return EmitError(outPath, $"Not a valid zero-based index: {indexText}", null, 3);

            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var destination = ResolveCollectionDestination(parent, collectionPath);
            // A destination with no List is a typed component store. Its items have to be removed
            // by GUID through the remove command.
            var list = destination.List ?? throw new ArgumentException($"Collection '{destination.DisplayPath}' is a typed component store. Remove its items by GUID with 'remove'.");
            if (index < 0 || index >= list.Count)
                return EmitError(outPath, $"Index {index} is outside '{destination.DisplayPath}' (count {list.Count}).", null, 3);

            var item = list[index];
            var itemId = ConfigObjectGraph.ReadId(item);
            // References are looked up only when the item has a non-empty id. Items without an id
            // are never blocked.
            List<(string Owner, string Facet, string Path)> refs = itemId is { } id && id != Guid.Empty ? FindReferences(id) : new List<(string Owner, string Facet, string Path)>();
            if (refs.Count > 0 && !_force)
            {
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    command = "remove-at", blocked = true, ok = false, requiresForce = true,
                    itemId = itemId?.ToString(), removedFrom = destination.DisplayPath, index,
                    referencesFound = refs.Select(r => new { owner = r.Owner, targetFacet = r.Facet, path = r.Path }).ToArray(),
                    @error = "Object is still referenced; re-run with --force to remove anyway."
                }, JsonOptions));
                return 1;
            }

            // The item is removed before saving. WriteExpectation then receives the remaining
            // items, so for a list of three with index 1 removed, it gets the two survivors in
            // order.
            list.RemoveAt(index);
            return SaveAndEmit(settings, "remove-at", null, outPath, new
            {
                parent = TargetDto(parent),
                collectionPath = destination.DisplayPath,
                index = index,
                removed = new { itemId = itemId?.ToString(), type = item?.GetType().FullName, name = ConfigObjectGraph.ReadName(item) }
            }, new WriteExpectation(parentSelector, collectionPath, list.Cast<object>().ToArray()), true);
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }
}
