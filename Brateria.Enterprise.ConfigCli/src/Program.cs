/*
 * Implements the read and mutation commands of a command-line tool over a configuration object
 * graph, each writing one indented JSON document to stdout. Commands find a parent object with
 * ConfigObjectGraph.Find and a selector, then resolve a property path or collection on it.
 * Collections are either plain lists or polymorphic static stores, which EnumerateDestination and
 * ClearDestination reach through the store classes. Mutating commands change the in-memory
 * settings and pass them to SaveAndEmit with an output path, a result payload and a
 * WriteExpectation. Exceptions are turned into EmitError results with exit code 3, and static
 * flags such as _force change what a command will do.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Configuration;
using Brateria.Enterprise.Core.Settings;

#pragma warning disable SYSLIB0050

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Holds every ActivityTypes value except the eleven listed. It is computed once when the type
    /// is initialized and keeps the order that Enum.GetValues returns.
    /// </summary>
    private static readonly ActivityTypes[] SupportedWorkflowActivityTypes = Enum.GetValues<ActivityTypes>()
        .Where(type => type is not
            (ActivityTypes.GenericActivity
            or ActivityTypes.ApiActivity
            or ActivityTypes.DocumentUploadActivity
            or ActivityTypes.DatabaseRegexActivity
            or ActivityTypes.PostProcessActivity
            or ActivityTypes.ConversionActivity
            or ActivityTypes.DocReview
            or ActivityTypes.DatabaseActivity
            or ActivityTypes.ConfigValidationActivity
            or ActivityTypes.ClassBuilderTrainActivity
            or ActivityTypes.ExcelImportActivity))
        .ToArray();

    /// <summary>
    /// Turns each supported type into a name/number pair, e.g. { type = "SomeActivity", value = 4
    /// }, so JSON output shows both forms. Each pair is boxed to object so the result is an
    /// object[].
    /// </summary>
    private static object[] SupportedWorkflowActivityTypeEntries() => SupportedWorkflowActivityTypes
        .Select(type => (object)new { type = type.ToString(), value = (int)type })
        .ToArray();

    /// <summary>
    /// Does a linear search of the precomputed array, so any enum value that is not in the filtered
    /// list returns false.
    /// </summary>
    private static bool IsSupportedWorkflowActivityType(ActivityTypes type) => SupportedWorkflowActivityTypes.Contains(type);

    /// <summary>
    /// Every command serializes with these options, so all output is indented and uses the encoder
    /// from JsonNamedOptions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = JsonNamedOptions.Encoder };
    private static readonly CancellationTokenSource Shutdown = new();
    private static bool _loadScripts;
    private static bool _loadExternalProjects;
    /// <summary>
    /// Read by ClearCollectionCommand: when it is false, a clear that would leave inbound
    /// references behind is reported but not performed.
    /// </summary>
    private static bool _force;
    private static bool _validateAfterWrite;
    /// <summary>
    /// Defaults to "structural", one of the two profile names that the catalog advertises.
    /// </summary>
    private static string _validationMode = "structural";
    private static bool _dryRun;
    private static bool _allowInvalid;
    private static string? _expectedOutputHash;
    private static Dictionary<Guid, int>? _baselineIdMultiplicity;
    private static string? _currentSourcePath;
    private static string? _scriptProjectRoot;
    /// <summary>
    /// Has no initializer here and is readonly, so it can only be assigned while the type is being
    /// initialized.
    /// </summary>
    private static readonly ScriptKind[] ScriptKinds;

    /// <summary>
    /// Writes a fixed self-description of the tool and always returns 0. Only the factories section
    /// changes between runs, because it is read from the ConfigurationObjectFactory option lists
    /// each time the command is called.
    /// </summary>
    private static int AgentCatalogCommand()
    {
        // The exit-code contract and the command names listed here are plain text, so they must be
        // kept in line with the real command handlers by hand.
        var catalog = new
        {
            format = "catalog",
            version = 1,
            jsonContract = "Every command writes one JSON document to stdout and uses exit code 0 for success, 1 for diagnostics/rejection, 2 for usage, and 3 for command errors.",
            mutationConventions = new
            {
                preview = true,
                stableHash = true,
                dryRun = true,
                inverseOperation = true,
                ifMatchOption = "--if-match <sha256>",
                dryRunOption = "--dry-run",
                validateAfterWriting = "--validate; add --allow-invalid only when committing a known intermediate state",
            },
            designerContract = new { toolTipsAndHelp = true, selectedCodeSources = new[] { "ConfigurationHelpAttribute", "Description/Display attributes", "WPF Designer resource tooltips", "DataAnnotations validation" }, describeCommand = "describe returns persistence/editability, resolved help, legacy candidates, dependencies, allowed values, sensitivity and validation constraints." },
            validationProfiles = new
            {
                names = new[] { "structural", "core" },
                structural = "Fast model identity and reference checks.",
                core = "Full product validation; may include environment, database, service and license checks.",
            },
            readCommands = new object[]
            {
                new { name = "list-types", description = "Creation types and profile collections." },
                new { name = "list-objects", description = "Stable GUID selectors and object paths." },
                new { name = "describe", description = "Property value, type, persistence, editability, tooltip/help and validation metadata." },
                new { name = "list-creatable", description = "Factory keys, concrete runtime types and clone templates for a specific collection." },
                new { name = "list-items", description = "Collection element type, count and ordered values." },
                new { name = "references", description = "Inbound references before removal." },
                new { name = "analyze", description = "Whole-config diagnostics." },
                new { name = "diff", description = "Compare two configs." },
            },
            propertyCommands = new object[]
            {
                new { name = "get", arguments = new[] { "input", "target", "property?" } },
                new { name = "set", arguments = new[] { "input", "output", "target", "property", "value" } },
                new { name = "set-null", arguments = new[] { "input", "output", "target", "property" } },
            },
            collectionMutations = new object[]
            {
                new { type = "add-object", value = "new configurable object" },
                new { type = "add-value", value = "scalar or JSON value" },
                new { type = "insert-value", value = "scalar or JSON value at index" },
                new { type = "remove-at", value = "remove ordered item" },
                new { type = "move-item", value = "reorder item" },
                new { type = "clear-collection", value = "remove every item; reference-aware" },
                new { type = "map-set", value = "create/update dictionary entry" },
                new { type = "map-remove", value = "remove dictionary entry" },
            },
            factories = new
            {
                creationFactories = CreationOptionsDto(ConfigurationObjectFactory.AccountOptions),
                locatorFactories = CreationOptionsDto(ConfigurationObjectFactory.LocatorOptions),
                validationRuleFactories = CreationOptionsDto(ConfigurationObjectFactory.ValidationRuleOptions),
                databaseFactories = CreationOptionsDto(ConfigurationObjectFactory.DatabaseOptions),
                fieldFormatterFactories = CreationOptionsDto(ConfigurationObjectFactory.FieldFormatterOptions),
            },
            commandUsage = new
            {
                newProject = "new-project <project-folder> [project-name]",
                projectCommands = new[] { "add-project", "project-check", "--external-projects (read-only)" },
                scriptCommands = new[] { "script-list", "script-add", "script-rename", "script-remove", "script-build" },
            },
            transactionCommand = new
            {
                name = "apply <in.ocf> <out.ocf> <manifest.json>",
                atomicity = "Mutate and validate a complete change set once, so intermediate invalid configurations never need to be committed.",
                operations = new
                {
                    maximumOperations = 1,
                    operationNames = new[] { "set", "set-null", "create", "clone-profile", "add-activity", "connect", "add-value", "insert-value", "remove-at", "move-item", "clear", "map-set", "map-remove", "remove", "set-workflow", "sync-selectionlist" },
                    aliases = "Creation operations may specify 'as'; later selectors can use '$alias'.",
                },
            },
        };
        Console.WriteLine(JsonSerializer.Serialize(catalog, JsonOptions));
        return 0;
    }

    /// <summary>
    /// Reports the ways to add an element to a collection: factory keys for the collection kind,
    /// concrete types found by reflection, and existing items that can serve as clone templates. It
    /// does not change anything.
    /// </summary>
    private static int ListCreatableCommand(CoreSettings? settings, string parentSelector, string collectionPath)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var destination = ResolveCollectionDestination(parent, collectionPath);
            // Maps the collection kind to its factory list. For example, "locator" yields
            // LocatorOptions, while a kind with no entry here, such as "profile" or "project",
            // yields an empty list.
            IReadOnlyList<ConfigurationCreationOption> factories = destination.Kind switch
            {
                "account" => ConfigurationObjectFactory.AccountOptions,
                "locator" => ConfigurationObjectFactory.LocatorOptions,
                "validation-rule" => ConfigurationObjectFactory.ValidationRuleOptions,
                "database" => ConfigurationObjectFactory.DatabaseOptions,
                "field-formatter" => ConfigurationObjectFactory.FieldFormatterOptions,
                _ => Array.Empty<ConfigurationCreationOption>(),
            };
            // Only assemblies already loaded in the process are scanned. A candidate type must be
            // public, concrete and assignable to the element type, lie under the
            // Brateria.Enterprise namespace, and have a parameterless constructor. Null entries
            // are filtered out.
            var concreteTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(SafeGetTypes)
                .Where(type => type is not null && type.IsPublic && !type.IsAbstract && !type.IsInterface
                    && destination.ElementType.IsAssignableFrom(type)
                    && type.Namespace?.StartsWith("Brateria.Enterprise", StringComparison.Ordinal) == true
                    && type.GetConstructor(Type.EmptyTypes) is not null)
                .Distinct()
                .OrderBy(type => type!.FullName, StringComparer.Ordinal)
                .Select(type => new { name = type!.Name, fullName = type.FullName })
                .ToArray();
            // Uses the items already in the collection as templates, but only those with a
            // non-empty Guid id, sorted by name ignoring case. isDefault is filled only when the
            // item has an IsDefault property that returns a bool, and is null otherwise.
            var templates = EnumerateDestination(destination)
                .Select(item => new
                {
                    id = ConfigObjectGraph.ReadId(item),
                    type = item?.GetType().FullName,
                    name = ConfigObjectGraph.ReadName(item),
                    isDefault = item?.GetType().GetProperty("IsDefault")?.GetValue(item) is bool defaultValue ? defaultValue : (bool?)null,
                })
                .Where(item => item.id is not null && item.id != Guid.Empty)
                .OrderBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .Select(item => new { id = item.id!.Value.ToString(), item.type, item.name, item.isDefault })
                .ToArray();
            // Suggests clone-profile only when the kind is "profile" and at least one template
            // exists. Every other case gets the factory or fullName advice.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "list-creatable",
                ok = true,
                target = TargetDto(parent),
                collection = destination.DisplayPath,
                collectionKind = destination.Kind,
                elementType = destination.ElementType.FullName,
                factoryOptions = CreationOptionsDto(factories),
                concreteTypes,
                templates,
                recommendation = destination.Kind == "profile" && templates.Length > 0
                    ? "Prefer clone-profile on the closest default/template so Designer defaults and nested values are retained."
                    : "Use a factory key when available; otherwise pass a concrete fullName to add-object/create.",
            }, JsonOptions));
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure, including a selector or collection that cannot be resolved, gives exit
            // code 3, with collectionPath passed as the first argument of EmitError.
            return EmitError(collectionPath, ex.Message, ex.GetType().Name, 3);
        }
    }

    /// <summary>
    /// Lists the elements of a dictionary or list in order. When direct path resolution fails on a
    /// CoreSettings root, it falls back to the polymorphic stores.
    /// </summary>
    private static int ListItemsCommand(CoreSettings? settings, string parentSelector, string collectionPath)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            object collection;
            // The exception filter applies the fallback only when the parent is CoreSettings. For
            // any other parent the exception reaches the outer catch and the command exits with
            // code 3.
            try { collection = ResolveValue(parent.Value, collectionPath); }
            catch when (parent.Value is CoreSettings)
            {
                // Store-backed collections get a synthetic collectionType label because there is
                // no single list object whose type name could be reported.
                var destination = ResolveCollectionDestination(parent, collectionPath);
                var directItems = EnumerateDestination(destination).ToArray();
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    command = "list-items", target = TargetDto(parent), collection = destination.DisplayPath, collectionType = "polymorphic configuration store",
                    collectionKind = "list", elementType = destination.ElementType.FullName, count = directItems.Length,
                    items = directItems.Select((item, index) => new { index, id = ConfigObjectGraph.ReadId(item) is Guid directId ? directId.ToString() : null, type = item?.GetType().FullName, name = ConfigObjectGraph.ReadName(item), value = ToSafeValue(item, 5) }).ToArray(),
                }, JsonOptions));
                return 0;
            }
            if (collection is IDictionary dictionary)
            {
                // Keys and values are sent through ToSafeValue with limits of 2 and 5. A null key
                // would fail on the dictionary indexer and end in the outer catch.
                var pairs = dictionary.Keys.Cast<object?>().Select(key => new { key = ToSafeValue(key, 2), value = ToSafeValue(dictionary[key!], 5) }).ToArray();
                Console.WriteLine(JsonSerializer.Serialize(new { command = "list-items", target = TargetDto(parent), collection = collectionPath, collectionType = collection.GetType().FullName, collectionKind = "dictionary", count = dictionary.Count, items = pairs }, JsonOptions));
                return 0;
            }
            // A resolved value that is neither IDictionary nor IList, such as a string or a plain
            // object, is rejected with exit code 3.
            if (collection is not IList list) return EmitError(collectionPath, $"'{collectionPath}' is neither a list nor a dictionary.", null, 3);
            // Falls back to object when no element type can be found, so elementType is always
            // filled in.
            var elementType = ConfigObjectGraph.GetListElementType(list.GetType()) ?? typeof(object);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "list-items",
                target = TargetDto(parent),
                collection = collectionPath,
                collectionType = collection.GetType().FullName,
                collectionKind = "list",
                elementType = elementType.FullName,
                count = list.Count,
                items = list.Cast<object?>().Select((item, index) => new { index, id = ConfigObjectGraph.ReadId(item) is Guid g ? g.ToString() : null, type = item?.GetType().FullName, name = ConfigObjectGraph.ReadName(item), value = ToSafeValue(item, 5) }).ToArray(),
            }, JsonOptions));
            return 0;
        }
        catch (Exception ex) { return EmitError(collectionPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Adds a converted scalar or JSON value to a direct list. With no index it appends; with an
    /// index it inserts, and the operation name reported becomes insert-value.
    /// </summary>
    private static int AddValueCommand(CoreSettings settings, string? outPath, string parentSelector, string collectionPath, string rawValue, string? indexText)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var destination = ResolveCollectionDestination(parent, collectionPath);
            // Polymorphic stores have no List, so they are rejected here before any value is
            // converted.
            var list = destination.List ?? throw new ArgumentException($"'{destination.DisplayPath}' is a polymorphic object store; use add-object instead.");
            // Conversion happens before the index is checked, so a value that cannot be converted
            // fails with exit code 3 even when the index is also bad.
            var converted = ConvertValue(destination.ElementType, rawValue);
            // Starts as Count so that a plain append reports the position the item ends up at,
            // e.g. 3 for a list that held 3 items.
            var insertedAt = list.Count;
            if (indexText is null) list.Add(converted);
            else
            {
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 2" fail to parse.
                // Count itself is allowed and means append: a list of 3 accepts 0 to 3. The list
                // is not changed on rejection.
                if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out insertedAt) || insertedAt < 0 || insertedAt > list.Count) return EmitError(outPath, $"Index '{indexText}' must be between 0 and {list.Count}.", null, 3);
                list.Insert(insertedAt, converted);
            }
            // The expectation records a snapshot of the whole list after the change, as an array.
            return SaveAndEmit(settings, indexText is null ? "add-value" : "insert-value", null, outPath, new { target = TargetDto(parent), collection = destination.DisplayPath, insertedAt, elementType = destination.ElementType.FullName, value = ToSafeValue(converted, 5), count = list.Count }, new WriteExpectation(parentSelector, collectionPath, list.Cast<object?>().ToArray()));
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Moves one element of a direct list from one index to another, keeping the order of all other
    /// elements.
    /// </summary>
    private static int MoveItemCommand(CoreSettings settings, string? outPath, string parentSelector, string collectionPath, string fromText, string toText)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var destination = ResolveCollectionDestination(parent, collectionPath);
            var list = destination.List ?? throw new ArgumentException($"'{destination.DisplayPath}' is not a directly ordered list.");
            if (!int.TryParse(fromText, NumberStyles.None, CultureInfo.InvariantCulture, out var from) || from < 0 || from >= list.Count) return EmitError(outPath, $"From-index '{fromText}' is outside the collection (count {list.Count}).", null, 3);
            // Both indexes must lie in 0..Count-1. After RemoveAt the list is one shorter, so the
            // largest valid insert position is Count-1. For example, [A,B,C] with from 0 and to 2
            // becomes [B,C] and then [B,C,A].
            if (!int.TryParse(toText, NumberStyles.None, CultureInfo.InvariantCulture, out var to) || to < 0 || to >= list.Count) return EmitError(outPath, $"To-index '{toText}' is outside the collection (count {list.Count}).", null, 3);
            var item = list[from];
            list.RemoveAt(from);
            list.Insert(to, item);
            return SaveAndEmit(settings, "move-item", null, outPath, new { target = TargetDto(parent), collection = destination.DisplayPath, from, to, item = new { id = ConfigObjectGraph.ReadId(item) is Guid g ? g.ToString() : null, type = item?.GetType().FullName, name = ConfigObjectGraph.ReadName(item), value = ToSafeValue(item, 3) } }, new WriteExpectation(parentSelector, collectionPath, list.Cast<object?>().ToArray()));
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Empties a collection, but first checks whether any of its identified items are still
    /// referenced from elsewhere.
    /// </summary>
    private static int ClearCollectionCommand(CoreSettings settings, string? outPath, string parentSelector, string collectionPath)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var destination = ResolveCollectionDestination(parent, collectionPath);
            // The items are copied into an array before clearing, because the count reported
            // afterwards and the reference scan both need the contents from before the change.
            var items = EnumerateDestination(destination).ToArray();
            // Only items with a non-empty Guid id are checked. Each reference found becomes a row
            // that names the item and the owner that points at it.
            var references = items.Select(item => new { item, id = ConfigObjectGraph.ReadId(item) })
                .Where(item => item.id is not null && item.id != Guid.Empty)
                .SelectMany(item => FindReferences(item.id!.Value).Select(reference => new { itemId = item.id!.Value.ToString(), itemName = ConfigObjectGraph.ReadName(item.item), path = reference.kind, ownerId = reference.id, ownerName = reference.name }))
                .ToArray();
            // When references exist and --force is not set, the command writes a preview with
            // changed = false and exits with code 1 without saving anything.
            if (references.Length > 0 && !_force)
            {
                Console.WriteLine(JsonSerializer.Serialize(new { command = "clear-collection", ok = true, changed = false, wouldChange = true, collection = destination.DisplayPath, references, rollbackReference = "Remove/repoint references first, or repeat with --force." }, JsonOptions));
                return 1;
            }
            ClearDestination(destination);
            // Only direct lists get an expectation, an empty array. Store-backed collections are
            // saved with a null expectation.
            var expectation = destination.List is null ? null : new WriteExpectation(parentSelector, collectionPath, Array.Empty<object?>());
            return SaveAndEmit(settings, "clear-collection", null, outPath, new { target = TargetDto(parent), collection = destination.DisplayPath, removedCount = items.Length, force = _force }, expectation);
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Returns the direct list when there is one. Otherwise it returns the static store for the
    /// kind, and any other kind throws.
    /// </summary>
    private static IEnumerable<object?> EnumerateDestination(CollectionDestination destination)
    {
        if (destination.List is not null) return destination.List.Cast<object?>();
        return destination.Kind switch
        {
            "locator" => LocatorsCollection.AllItems.Cast<object?>(),
            "database" => DatabasesCollection.AllItems.Cast<object?>(),
            "validation-rule" => ValidationRulesCollection.AllItems.Cast<object?>(),
            "field-formatter" => FieldFormattersCollection.AllItems.Cast<object?>(),
            "project" => ProjectsCollection.Projects.Cast<object?>(),
            _ => throw new ArgumentException($"Collection '{destination.DisplayPath}' cannot be enumerated."),
        };
    }

    /// <summary>
    /// Mirrors EnumerateDestination: a direct list is cleared in place, a known store kind is
    /// cleared through its store class, and anything else throws before a change is made.
    /// </summary>
    private static void ClearDestination(CollectionDestination destination)
    {
        if (destination.List is not null) { destination.List.Clear(); return; }
        switch (destination.Kind)
        {
            case "locator": LocatorsCollection.ClearCollections(); break;
            case "database": DatabasesCollection.ClearCollections(); break;
            case "validation-rule": ValidationRulesCollection.ClearCollections(); break;
            case "field-formatter": FieldFormattersCollection.ClearCollections(); break;
            case "project": ProjectsCollection.ClearCollections(); break;
            default: throw new ArgumentException($"Collection '{destination.DisplayPath}' cannot be cleared.");
        }
    }

    /// <summary>
    /// Sets a property, or one list element chosen by an index in the path, to null.
    /// </summary>
    private static int SetNullCommand(CoreSettings settings, string? outPath, string selector, string propertyPath)
    {
        try
        {
            var root = ConfigObjectGraph.Find(settings, selector);
            // A negative index means the path names a whole property. Zero or more means it names
            // one element of a list-valued property.
            var (owner, property, index) = ResolvePath(root.Value, propertyPath);
            // The third argument tells the edit policy whether the whole property is being
            // replaced (true) or only one element inside it (false).
            ConfigurationEditPolicy.EnsureCanMutate(owner, property, index < 0);
            // Static properties are read and written with a null target instead of the owner.
            object? target = property.GetMethod?.IsStatic == true ? null : owner;
            object? oldValue;
            if (index >= 0)
            {
                if (property.GetValue(target) is not IList list) throw new ArgumentException($"'{propertyPath}' is not an indexable list.");
                var element = ConfigObjectGraph.GetListElementType(list.GetType()) ?? typeof(object);
                // Elements of non-nullable value types, such as List<int>, cannot hold null and
                // are rejected; List<int?> is accepted.
                if (element.IsValueType && Nullable.GetUnderlyingType(element) is null) throw new ArgumentException($"List element type '{element.Name}' is not nullable.");
                oldValue = list[index];
                list[index] = null;
            }
            else
            {
                if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) is null) throw new ArgumentException($"Property '{propertyPath}' has non-nullable type {property.PropertyType.Name}.");
                oldValue = property.GetValue(target);
                // Validation runs before SetValue, so a rejected null throws and leaves the
                // property unchanged.
                EnsurePropertyValueValid(owner, property, null);
                property.SetValue(target, null);
            }
            // The property is passed to ToSafeValue so the old value can be formatted with its
            // metadata. The expectation records null as the value to verify.
            return SaveAndEmit(settings, "set-null", null, outPath, new { target = TargetDto(root), property = propertyPath, oldValue = ToSafeValue(oldValue, 3, property), newValue = (object?)null }, new WriteExpectation(selector, propertyPath, null));
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Adds a dictionary entry, or replaces the value of an existing one, after converting key and
    /// value to the dictionary's generic types.
    /// </summary>
    private static int MapSetCommand(CoreSettings settings, string? outPath, string parentSelector, string mapPath, string rawKey, string rawValue)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var target = ResolveValue(parent.Value, mapPath) as IDictionary ?? throw new ArgumentException($"'{mapPath}' is not a mutable dictionary.");
            var (keyType, valueType) = GetDictionaryTypes(target.GetType());
            var key = ConvertValue(keyType, rawKey);
            var value = ConvertValue(valueType, rawValue);
            // existed and old are captured before the write so the output can show whether this
            // was an insert or an overwrite.
            var existed = target.Contains(key);
            var old = existed ? target[key] : null;
            target[key] = value;
            // The expectation is given the dictionary object itself, not the copied array that the
            // list commands pass.
            return SaveAndEmit(settings, "map-set", null, outPath, new { target = TargetDto(parent), dictionary = mapPath, key = ToSafeValue(key, 2), keyType = keyType.FullName, valueType = valueType.FullName, existed, oldValue = ToSafeValue(old, 3), newValue = ToSafeValue(value, 3), count = target.Count }, new WriteExpectation(parentSelector, mapPath, target));
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Removes one dictionary entry by a key converted to the dictionary's key type.
    /// </summary>
    private static int MapRemoveCommand(CoreSettings settings, string? outPath, string parentSelector, string mapPath, string rawKey)
    {
        try
        {
            var parent = ConfigObjectGraph.Find(settings, parentSelector);
            var target = ResolveValue(parent.Value, mapPath) as IDictionary ?? throw new ArgumentException($"'{mapPath}' is not a mutable dictionary.");
            var key = ConvertValue(GetDictionaryTypes(target.GetType()).Key, rawKey);
            // A missing key gives exit code 3 before anything is changed or saved.
            if (!target.Contains(key)) return EmitError(outPath, $"Dictionary '{mapPath}' has no key '{rawKey}'.", null, 3);
            var removed = target[key];
            target.Remove(key);
            return SaveAndEmit(settings, "map-remove", null, outPath, new { target = TargetDto(parent), dictionary = mapPath, key = ToSafeValue(key, 2), removed = ToSafeValue(removed, 3), count = target.Count }, new WriteExpectation(parentSelector, mapPath, target));
        }
        catch (Exception ex) { return EmitError(outPath, ex.Message, ex.GetType().Name, 3); }
    }

    /// <summary>
    /// Finds the key and value types of a dictionary. A closed Dictionary&lt;,&gt; is used
    /// directly; any other type is searched for its first IDictionary&lt;,&gt; interface. For
    /// example, Dictionary&lt;string,int&gt; gives (string, int). A non-generic dictionary gives
    /// (object, object), so ConvertValue is then asked to convert to object.
    /// </summary>
    private static (Type Key, Type Value) GetDictionaryTypes(Type type)
    {
        var generic = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
            ? type
            : type.GetInterfaces().FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>));
        return generic is null ? (typeof(object), typeof(object)) : (generic.GetGenericArguments()[0], generic.GetGenericArguments()[1]);
    }
}
