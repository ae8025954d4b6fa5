/*
 * Implements the configuration CLI commands that change or inspect the loaded model. These
 * commands attach a workflow to an account, create profiles and components, add objects by
 * reflection, read values, list references, report unused or duplicate profiles, and diff two
 * files. The changing commands edit the static collections (CoreSettings.AccountList,
 * ProfilesCollection and the activity collections) in place and then pass a JSON payload to
 * SaveAndEmit. The read-only commands write their JSON straight to the console. Failures go
 * through EmitError with exit code 3. For a diff, LoadSnapshot loads each file into a new
 * CoreSettings and then reads the same static collections, so each snapshot must be captured fully
 * before the next file loads.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Configuration;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    // ---------------------------------------------------------------- workflow

    private static int SetWorkflowCommand(CoreSettings settings, string outPath, string accountKey, string workflowKey)
    {
        // The account is looked up by id or by name, as the error text says; a miss ends the
        // command with code 3 before anything is changed.
        var account = FindAccount(accountKey);
        if (account == null) return EmitError(outPath, "Account not found by id or name: " + accountKey, null, 3);

        var workflow = FindWorkflow(workflowKey);
        if (workflow == null) return EmitError(outPath, "Workflow not found by id or name: " + workflowKey, null, 3);

        // Without a Rulesflow there is no activity list to route into, so the command stops here
        // and leaves the model untouched.
        if (account.Rulesflow == null) return EmitError(outPath, "Account has no Rulesflow", null, 3);

        // The ??= writes a new list back into Rulesflow.Activities when it was null, so the route
        // added below is kept on the account and not on a throwaway list.
        var activities = account.Rulesflow.Activities ??= new List<IActivityContainer>();
        var route = new ActivityContainer
        {
            ActivityType = ActivityTypes.Workflow,
            ActivitySettingsId = workflow.Id,
            Name = workflow.Name
        };
        // The Id is assigned before the route is added, because the entry endpoint below stores
        // route.Id as its target.
        route.Id = Guid.NewGuid();
        // The route is appended at the end of the list; its place in execution comes only from the
        // endpoint wiring below, not from list order.
        activities.Add(route);

        // Re-point the rulesflow entry container at the new subroute so it is the
        // first activity executed.
        var entry = activities.FirstOrDefault(a => a.ActivityType == ActivityTypes.Import);
        // Only the first Import activity is treated as the entry. When there is none, the route is
        // still added but nothing points at it, and setAsDefault reports false.
        if (entry != null)
        {
            entry.EndPoints ??= new List<WorkflowEndPoint>();
            // Clearing first replaces every earlier target, so the entry ends with exactly one
            // endpoint: the new route.
            entry.EndPoints.Clear();
            entry.EndPoints.Add(new WorkflowEndPoint { TargetId = route.Id });
        }

        // The payload echoes both the resolved ids and the names, so a caller that passed a name
        // can read back the id that was used.
        return SaveAndEmit(settings, "set-workflow", null, outPath,
            new
            {
                account = new { id = account.Id.ToString(), name = account.Name },
                workflow = new { id = workflow.Id.ToString(), name = workflow.Name },
                routeId = route.Id.ToString(),
                setAsDefault = entry != null
            }, null, true);
    }

    // ---------------------------------------------------------------- profile

    private static int NewProfileCommand(CoreSettings settings, string outPath, string activityTypeKey, string? name)
    {
        // The key must parse to an ActivityTypes member; anything else ends with code 3 and points
        // the user at list-types.
        if (!TryParseEnum<ActivityTypes>(activityTypeKey, out var type)) return EmitError(outPath, $"Unknown activity type '{activityTypeKey}'. See list-types.", null, 3);

        Guid defaultId;
        // A type with no registered default may throw here, so the exception is turned into a
        // code-3 error that carries the exception type name.
        try { defaultId = ProfilesCollection.GetDefaultSettingsId(type); }
        catch (Exception ex) { return EmitError(outPath, $"No default profile for {type}: {ex.Message}", ex.GetType().Name, 3); }
        // Guid.Empty is treated the same as a missing default.
        if (defaultId == Guid.Empty) return EmitError(outPath, $"No default profile available to base a new {type} profile on.", null, 3);

        // FindProfileWithList returns the default profile, the list that holds it and that list's
        // property name. The clone goes into the same list, so it lands in the collection of its
        // type.
        var (source, list, propName) = FindProfileWithList(defaultId);
        if (source == null) return EmitError(outPath, $"Default profile {defaultId} for {type} not found in the loaded model.", null, 3);

        SettingsProfile clone;
        // A blank name becomes the type plus " profile"; for example, ActivityTypes.Workflow gives
        // "Workflow profile".
        try { clone = BuildClone(source, string.IsNullOrWhiteSpace(name) ? type + " profile" : name!, out _); }
        catch (Exception ex) { return EmitError(outPath, $"Could not create {type} profile: {ex.Message}", ex.GetType().Name, 3); }

        // The clone is added only after BuildClone succeeds, so a failed clone leaves the
        // collection unchanged.
        list.Add(clone);

        // baseDefaultId records which default profile the new one was copied from.
        return SaveAndEmit(settings, "new-profile", null, outPath,
            new
            {
                collection = propName,
                type = type.ToString(),
                id = clone.Id.ToString(),
                name = clone.Name,
                baseDefaultId = defaultId.ToString()
            }, null, true);
    }

    // ---------------------------------------------------------------- new-* components

    private static int NewComponentCommand(CoreSettings settings, string outPath, string kind, string typeKey, string? name)
    {
        // These three are assigned in every case that reaches the save; the default case returns
        // first, which keeps them definitely assigned.
        Guid id;
        string componentName;
        string discriminator;
        // This stays null for databases, because only the locator, rule and formatter factories
        // return a script template.
        ConfigurationScriptTemplate? scriptTemplate = null;

        try
        {
            // kind selects the factory, and typeKey picks the concrete type inside that factory's
            // family.
            switch (kind)
            {
                case "locator":
                    {
                        // addToCollection: true makes the factory insert the object itself.
                        // ScriptClassExistsSafe is passed in so that checking a generated script
                        // class name cannot throw.
                        var created = ConfigurationObjectFactory.CreateLocator(typeKey, Global.LoadedConfigId, name, addToCollection: true, externalNameExists: ScriptClassExistsSafe);
                        var obj = created.Item;
                        scriptTemplate = created.ScriptTemplate;
                        id = obj.Id; componentName = obj.Name; discriminator = obj.LocatorType.ToString();
                        break;
                    }
                case "rule":
                    {
                        var created = ConfigurationObjectFactory.CreateValidationRule(typeKey, Global.LoadedConfigId, name, addToCollection: true, externalNameExists: ScriptClassExistsSafe);
                        var obj = created.Item;
                        scriptTemplate = created.ScriptTemplate;
                        id = obj.Id; componentName = obj.Name; discriminator = obj.ValidationRuleType.ToString();
                        break;
                    }
                case "database":
                    {
                        // The database factory takes no name-check callback and yields no
                        // template; only its Item is used.
                        var obj = ConfigurationObjectFactory.CreateDatabase(typeKey, Global.LoadedConfigId, name, addToCollection: true).Item;
                        id = obj.Id; componentName = obj.Name; discriminator = obj.DatabaseType.ToString();
                        break;
                    }
                case "formatter":
                    {
                        var created = ConfigurationObjectFactory.CreateFieldFormatter(typeKey, Global.LoadedConfigId, name, addToCollection: true, externalNameExists: ScriptClassExistsSafe);
                        var obj = created.Item;
                        scriptTemplate = created.ScriptTemplate;
                        id = obj.Id; componentName = obj.Name; discriminator = obj.FieldFormatterType.ToString();
                        break;
                    }
                // An unrecognised kind prints usage and returns before anything is saved.
                default:
                    return Usage();
            }
        }
        catch (Exception ex) { return EmitError(outPath, $"Could not create {kind} '{typeKey}': {ex.Message}", ex.GetType().Name, 3); }

        // The command name is built from the kind, for example "new-rule" for kind "rule".
        return SaveAndEmit(settings, "new-" + kind, null, outPath,
            new
            {
                kind,
                type = discriminator,
                id = id.ToString(),
                name = componentName,
                scriptTemplate = MaterializeScriptTemplate(scriptTemplate)
            }, null, true);
    }

    // ---------------------------------------------------------------- add-object

    // Adds a new settings object into a collection of the parent object. The target
    // collection is named by a path relative to the parent.
    private static int AddObjectCommand(CoreSettings settings, string outPath, string parentSelector, string collectionPath, string runtimeType, string? name)
    {
        // A single catch covers lookup, resolution, creation and the save, so any failure becomes
        // a code-3 error carrying the exception message.
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            // The collection path is resolved relative to the parent; the result carries both the
            // list to add to and a DisplayPath for the report.
            var destination = ResolveCollectionDestination(parent, collectionPath);
            var created = CreateConfigObject(destination, runtimeType);

            // Give it a fresh Id when it has none yet.
            var idProp = created.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // Only a writable Guid property that is still Guid.Empty gets a new value, so an Id
            // set by the object's constructor is kept. IgnoreCase also matches a property spelled
            // "id".
            if (idProp != null && idProp.CanWrite && idProp.PropertyType == typeof(Guid) && idProp.GetValue(created) is Guid idNow && idNow == Guid.Empty)
                idProp.SetValue(created, Guid.NewGuid());

            // A blank name is ignored, and so is an object without a writable string Name; in both
            // cases the object keeps whatever name it was created with.
            if (!string.IsNullOrWhiteSpace(name))
            {
                var nameProp = created.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (nameProp != null && nameProp.CanWrite && nameProp.PropertyType == typeof(string))
                    nameProp.SetValue(created, name);
            }

            // A new profile is never a default one.
            if (created is SettingsProfile createdProfile) createdProfile.IsDefault = false;

            // The object is added only after its Id, Name and IsDefault are set, so the collection
            // never holds a half-initialised entry.
            destination.Add(created);

            var scriptTemplate = MaterializeScriptTemplate(GetScriptTemplate(created));

            // ReadId may give null or an empty Guid, and accessBy then tells the caller to reach
            // the object through its parent's property path instead of by id.
            var newId = ConfigObjectGraph.ReadId(created);
            return SaveAndEmit(settings, "add-object", null, outPath,
                new
                {
                    target = TargetDto(parent),
                    collection = destination.DisplayPath,
                    added = new { id = newId?.ToString(), runtimeType = created.GetType().FullName, name = ConfigObjectGraph.ReadName(created) },
                    scriptTemplate,
                    accessBy = newId is { } id && id != Guid.Empty ? $"Use describe/get/set/remove with object id {id}." : "The object has no Id; address it through the parent property path."
                }, null, true);
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    // Reads an object, or the value reached by a property path beneath it.
    private static int GetCommand(CoreSettings settings, string selector, string? path)
    {
        try
        {
            // The selector picks the root object, and the optional path walks down from it.
            var root = ConfigObjectGraph.Find(settings, selector);
            var value = string.IsNullOrWhiteSpace(path) ? root.Value : ResolveValue(root.Value, path!);
            // The path is resolved a second time to get the property metadata. A value reached by
            // a path is serialised up to depth 5 with that property's context, while the whole
            // object is limited to depth 2.
            var pathProperty = string.IsNullOrWhiteSpace(path) ? null : ResolvePath(root.Value, path!).prop;
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                operation = "get",
                ok = true,
                target = TargetDto(root),
                path = path,
                valueType = value?.GetType().FullName,
                value = pathProperty == null ? ToSafeValue(value, 2) : ToSafeValue(value, 5, pathProperty)
            }, JsonOptions));
            // On success the JSON goes only to the console, and the exit code is 0.
            return 0;
        }
        catch (Exception ex) { return EmitError(selector, $"Could not read '{path ?? "<object>"}': {ex.Message}", ex.GetType().Name, 3); }
    }

    // -------------------------------------------------- references / unused report

    // Lists everything that refers to the given object id.
    private static int ReferencesCommand(string objectId)
    {
        // The argument must parse as a Guid; names are not accepted here.
        if (!Guid.TryParse(objectId, out var id)) return EmitError(objectId, "Not a valid object id: " + objectId, null, 3);

        List<(string Location, string Role, string Name)> refs = FindReferences(id);

        // Two separate checks are reported side by side: the explicit reference list and
        // CoreSettings.IsComponentInUse for the same id.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "references",
            ok = true,
            objectId = id.ToString(),
            inUseByCoreSettings = CoreSettings.IsComponentInUse(id),
            referenceCount = refs.Count,
            references = refs.Select(r => new { location = r.Location, role = r.Role, name = r.Name }).ToArray()
        }, JsonOptions));

        return 0;
    }

    /// <summary>
    /// Makes two passes over the profile list properties: the first finds unreferenced profiles,
    /// the second finds groups whose content is equal.
    /// </summary>
    private static int AnalyzeCommand(CoreSettings settings)
    {
        var unused = new List<object>();
        foreach (var prop in ProfileListProperties())
        {
            // The properties are read as static (GetValue(null)); any property whose value is not
            // a List<SettingsProfile> is skipped.
            if (!(prop.GetValue(null) is List<SettingsProfile> collection)) continue;

            foreach (var profile in collection)
            {
                // A profile marked IsDefault is the fallback for its activity type even
                // when nothing references it by id, so it is not flagged.
                if (profile.IsDefault) continue;

                // A non-default profile counts as unused only when IsComponentInUse says nothing
                // refers to its id.
                if (!CoreSettings.IsComponentInUse(profile.Id))
                    unused.Add(new { collection = prop.Name, id = profile.Id.ToString(), name = profile.Name });
            }
        }

        // Duplicate profiles = profiles in the same collection whose content is equal
        // once the identity (Id) is ignored.
        var duplicateSets = new List<object>();
        foreach (var prop in ProfileListProperties())
        {
            // A list with fewer than two profiles cannot hold duplicates.
            if (!(prop.GetValue(null) is List<SettingsProfile> profiles) || profiles.Count < 2) continue;

            // The claimed flags put each profile in at most one group, and each candidate is
            // compared only with the group's first member. For example, with A, B, C where A
            // equals C: i=0 forms {A, C} and claims C, i=1 leaves B alone, and i=2 is skipped.
            var claimed = new bool[profiles.Count];
            for (var i = 0; i < profiles.Count; i++)
            {
                if (claimed[i]) continue;

                var group = new List<SettingsProfile> { profiles[i] };
                for (var j = i + 1; j < profiles.Count; j++)
                {
                    if (claimed[j]) continue;
                    var equal = false;
                    // A comparison that throws is treated as not equal, so one bad profile cannot
                    // stop the analysis.
                    try { equal = CoreSettings.ComponentContentEquals(profiles[i], profiles[j]); }
                    catch { equal = false; }
                    if (!equal) continue;
                    claimed[j] = true;
                    group.Add(profiles[j]);
                }

                // A group holding only its first member is not a duplicate set.
                if (group.Count <= 1) continue;

                duplicateSets.Add(new
                {
                    collection = prop.Name,
                    ids = group.Select(g => new { id = g.Id.ToString(), name = g.Name }).ToArray()
                });
            }
        }

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "analyze",
            ok = true,
            unusedCount = unused.Count,
            duplicateSetCount = duplicateSets.Count,
            unused = unused.ToArray(),
            duplicateSets = duplicateSets.ToArray(),
            note = "unused = non-default profile referenced by nothing; duplicates = content-equal (ids ignored) within a collection."
        }, JsonOptions));

        return 0;
    }

    // Loads two saved configurations and compares semantic snapshots of them.
    private static int DiffCommand(string? aPath, string? bPath)
    {
        // File.Exists returns false for a null path, so a missing argument and a missing file both
        // give this error.
        if (!File.Exists(aPath)) return EmitError(aPath, "Config not found: " + aPath, null, 3);
        if (!File.Exists(bPath)) return EmitError(bPath, "Config not found: " + bPath, null, 3);

        Snapshot? a;
        Snapshot? b;
        try
        {
            // a is captured fully before b is loaded, because both snapshots read the same static
            // collections. A failure while loading either file is reported under bPath.
            a = LoadSnapshot(aPath!);
            b = LoadSnapshot(bPath!);
        }
        catch (Exception ex) { return EmitError(bPath, "Diff load failed: " + ex.Message, ex.GetType().Name, 3); }

        var collectionNames = a.ProfileCollections.Keys.Union(b.ProfileCollections.Keys).OrderBy(k => k);
        // Ordinal sorting makes the order of added, removed and changed objects stable from run to
        // run.
        var objectIds = a.Objects.Keys.Union(b.Objects.Keys).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        // added holds keys only in b, removed holds keys only in a, and changed holds keys in both
        // whose change DTO is not null; a null DTO means the object is unchanged.
        var added = objectIds.Where(key => !a.Objects.ContainsKey(key)).Select(key => SemanticObjectDto(b.Objects[key])).ToArray();
        var removed = objectIds.Where(key => !b.Objects.ContainsKey(key)).Select(key => SemanticObjectDto(a.Objects[key])).ToArray();
        var changed = objectIds.Where(key => a.Objects.ContainsKey(key) && b.Objects.ContainsKey(key))
            .Select(key => SemanticObjectChangeDto(a.Objects[key], b.Objects[key])).Where(change => change != null).ToArray();

        // Accounts and workflows are compared by id only, so a renamed account with the same id
        // shows in neither list.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "diff",
            ok = true,
            fileA = Path.GetFullPath(aPath!),
            fileB = Path.GetFullPath(bPath!),
            accounts = new
            {
                added = b.Accounts.Where(kv => !a.Accounts.ContainsKey(kv.Key)).Select(kv => new { id = kv.Key, name = kv.Value }).ToArray(),
                removed = a.Accounts.Where(kv => !b.Accounts.ContainsKey(kv.Key)).Select(kv => new { id = kv.Key, name = kv.Value }).ToArray()
            },
            workflows = new
            {
                added = b.Workflows.Where(kv => !a.Workflows.ContainsKey(kv.Key)).Select(kv => new { id = kv.Key, name = kv.Value }).ToArray(),
                removed = a.Workflows.Where(kv => !b.Workflows.ContainsKey(kv.Key)).Select(kv => new { id = kv.Key, name = kv.Value }).ToArray()
            },
            profileCollectionCounts = collectionNames
                .Where(k => a.ProfileCollections.GetValueOrDefault(k) != b.ProfileCollections.GetValueOrDefault(k))
                .Select(k => new { collection = k, a = a.ProfileCollections.GetValueOrDefault(k), b = b.ProfileCollections.GetValueOrDefault(k) })
                .ToArray(),
            counts = new
            {
                validationRules = new { a = a.ValidationRules, b = b.ValidationRules },
                fieldFormatters = new { a = a.FieldFormatters, b = b.FieldFormatters },
                locators = new { a = a.Locators, b = b.Locators }
            },
            addedObjectCount = added.Length,
            removedObjectCount = removed.Length,
            changedObjectCount = changed.Length,
            addedObjects = added,
            removedObjects = removed,
            changedObjects = changed,
            note = "Persisted scalar and scalar-list properties are compared by stable object identity. Sensitive values are hashed for change detection and never emitted."
        }, JsonOptions));
        return 0;
    }

    // Loads a temporary copy of the file so the requested file itself stays unchanged.
    private static Snapshot LoadSnapshot(string source)
    {
        // The N format gives 32 hex digits with no dashes, so each call gets its own temporary
        // file name.
        var temp = Path.Combine(Path.GetTempPath(), $"brateria-configcli-{Guid.NewGuid():N}.ocf");
        try
        {
            // Overwrite is allowed in case the temporary path already exists.
            File.Copy(source, temp, true);
            var loaded = new CoreSettings();
            loaded.LoadFromXml(temp, true, true);
            // ConfigId is read from Global.LoadedConfigId after the load, so it reflects the file
            // just loaded.
            var result = new Snapshot { ConfigId = Global.LoadedConfigId.ToString() };
            // Null collections count as empty. A repeated id keeps the last name seen.
            foreach (var account in CoreSettings.AccountList ?? new List<BaseAccountSettings>())
                result.Accounts[account.Id.ToString()] = account.Name;
            foreach (var workflow in ProfilesCollection.WorkflowProfiles ?? new List<SettingsProfile>())
                result.Workflows[workflow.Id.ToString()] = workflow.Name;
            foreach (var prop in ProfileListProperties())
            {
                // Empty collections are not recorded. In the diff, GetValueOrDefault then gives 0
                // for both an empty and a missing collection; for example, 3 profiles in a and
                // none in b reports a=3, b=0.
                if (!(prop.GetValue(null) is List<SettingsProfile> values) || values.Count == 0) continue;
                result.ProfileCollections[prop.Name] = values.Count;
            }
            result.ValidationRules = (Brateria.Enterprise.Activities.Validation.Settings.ValidationRulesCollection.AllItems ?? new List<Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleBase>()).Count;
            result.FieldFormatters = (Brateria.Enterprise.Activities.Validation.Settings.FieldFormattersCollection.AllItems ?? new List<Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase>()).Count;
            result.Locators = (Brateria.Enterprise.Activities.Extraction.Settings.LocatorsCollection.AllItems ?? new List<Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator>()).Count;

            // Capture every object of the configuration graph under its key.
            foreach (var entry in ConfigObjectGraph.Build(loaded))
            {
                // Entries that CaptureSemanticObject returns as null are left out. A repeated key
                // keeps the last capture.
                var captured = CaptureSemanticObject(entry);
                if (captured != null) result.Objects[captured.Key] = captured;
            }
            return result;
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    // Small construction wrappers keep command code readable and make the factories'
    // default-script behaviour explicit.
    private static Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator CreateLocator(string key) => ConfigurationObjectFactory.CreateLocator(key, Global.LoadedConfigId, null, false, null).Item;
    /// <summary>
    /// These wrappers pass no name, addToCollection false and no name-check callback, so the object
    /// they return is not inserted into any collection.
    /// </summary>
    private static Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleBase CreateRule(string key) => ConfigurationObjectFactory.CreateValidationRule(key, Global.LoadedConfigId, null, false, null).Item;
    private static BaseDataset CreateDatabase(string key) => ConfigurationObjectFactory.CreateDatabase(key, Global.LoadedConfigId, null, false).Item;
    private static Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase CreateFormatter(string key) => ConfigurationObjectFactory.CreateFieldFormatter(key, Global.LoadedConfigId, null, false, null).Item;

    // Reports whether a script class exists; a failed lookup counts as absent.
    private static bool ScriptClassExistsSafe(string name)
    {
        // Any exception from the lookup is swallowed and reported as false, so a factory calling
        // this for a name check never sees the error.
        try { return ScriptHandler.ClassNameExists(name); }
        catch { return false; }
    }
}
