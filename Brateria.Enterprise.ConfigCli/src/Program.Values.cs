/*
 * Helpers for a configuration command-line tool. They turn live settings objects into JSON-ready
 * values with sensitive data hidden, resolve dotted property paths to read or set values, clone
 * profiles and give cloned workflows new ids, find every place a Guid is referenced across the
 * global settings collections, and parse command-line text into typed values. The remaining
 * helpers write one JSON record per command to standard output and return its exit code, and
 * scaffold a new project folder. Several of them read static state of the partial class, such as
 * the validation mode, the force flag and the current source path.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Checks run in a fixed order: null, then redaction, then text types, then scalars, then the
    /// depth limit, then repeat detection, then collections, then foreign types, and finally
    /// reflection. Each nested level costs one unit of depth, so with depth 2 a root object's
    /// properties are expanded and their own children become Id/Type/Name stubs. Because visited is
    /// shared by the whole walk, an object met a second time in any branch, not only in a cycle,
    /// becomes a Reference entry. Objects cut off by the depth limit are never added to visited.
    /// </summary>
    static object? ToSafeValue(object? value, int depth, string? propertyName, HashSet<object> visited, bool sensitive)
    {
        if (value is null) return null;
        // An empty string stays empty so output can tell an unset secret from a filled one, while
        // any other sensitive value, including non-strings, is masked.
        if (sensitive || IsSensitiveProperty(propertyName)) return value is string text && text.Length == 0 ? "" : "***redacted***";

        var type = value.GetType();
        if (type.IsEnum || value is Guid || value is DateTime || value is DateTimeOffset || value is TimeSpan || value is Uri)
            return value.ToString();
        // Types that ConfigObjectGraph.IsScalar accepts are returned unchanged for the JSON
        // serializer to write.
        if (ConfigObjectGraph.IsScalar(type)) return value;

        if (depth <= 0) return new
        {
            Id = ConfigObjectGraph.ReadId(value)?.ToString(),
            Type = type.FullName,
            Name = ConfigObjectGraph.ReadName(value)
        };

        // Value types are never tracked, so a struct is serialized again each time it appears.
        if (!type.IsValueType && !visited.Add(value))
        {
            var reference = ConfigObjectGraph.ReadId(value)?.ToString() ?? type.FullName;
            return new { Reference = reference };
        }

        if (value is IEnumerable enumerable)
        {
            // Each enumerable is capped at 500 items, and its items are not checked by property
            // name for redaction.
            return enumerable.Cast<object?>()
                .Take(500)
                .Select(item => ToSafeValue(item, depth - 1, null, visited, false))
                .ToArray();
        }

        // Types outside the Brateria.Enterprise namespace are not reflected over; only their
        // ToString text is shown.
        if (type.Namespace?.StartsWith("Brateria.Enterprise", StringComparison.Ordinal) != true)
            return value.ToString();

        // Members are sorted by name and capped at 200, so output stays stable and bounded for
        // wide types.
        var result = new Dictionary<string, object?> { ["$type"] = type.FullName };
        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.Name)
            .Take(200))
        {
            object? propertyValue;
            // A getter that throws is skipped, and its key is left out of the result rather than
            // written as null.
            try { propertyValue = prop.GetValue(value); }
            catch { continue; }

            // Sensitivity comes from the property's resolved metadata, and the property name is
            // checked again inside the recursive call.
            result[prop.Name] = ToSafeValue(propertyValue, depth - 1, prop.Name, visited, ConfigurationPropertyMetadataResolver.Resolve(prop).Sensitive);
        }

        return result;
    }

    static bool IsSensitiveProperty(string? name) => ConfigurationPropertyMetadataResolver.IsSensitiveName(name);

    /// <summary>
    /// Walks segments split on '.', where each segment may carry one "[n]" index, and matches
    /// property names case-insensitively, including static properties. The last segment is resolved
    /// but never read, so callers get the owner, property and index to either read or assign. For
    /// "Profiles[2].Name", Profiles is read, item 2 becomes current, and the result is (item, Name
    /// property, -1).
    /// </summary>
    static (object? owner, PropertyInfo prop, int index) ResolvePath(object root, string path)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Property path cannot be empty.", nameof(path));

        object? current = root;
        var parts = path.Split('.');

        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            int index = -1;
            string? name = part;

            var usingBracket = part.IndexOf('[');
            if (usingBracket >= 0)
            {
                name = part.Substring(0, usingBracket);
                // Only a single index per segment is parsed, so "A[1][2]" leaves "1][2" and fails
                // as an invalid index.
                var rest = part.Substring(usingBracket + 1).TrimEnd(']');
                if (!int.TryParse(rest, out index))
                {
                    throw new Exception($"Invalid index in '{part}'");
                }
            }

            // With IgnoreCase, two public properties differing only by case make reflection throw
            // an ambiguous-match error.
            var prop = current.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                var availableProps = string.Join(", ", current.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Select(p => p.Name).OrderBy(n => n));
                throw new Exception($"Property '{name}' not found on {current.GetType().Name}. Available properties: {availableProps}. Use 'describe' for types and help metadata.");
            }

            if (i == parts.Length - 1)
                return (current, prop, index);

            // Static properties are read with a null target, because their getter takes no
            // instance.
            var isStatic = prop.GetMethod?.IsStatic == true;
            var component = isStatic ? null : current;
            var value = prop.GetValue(component);

            if (index >= 0)
            {
                if (value is not IList list) throw new Exception($"'{name}' is not an indexable list");
                if (index < 0 || index >= list.Count) throw new IndexOutOfRangeException($"Index {index} is outside '{name}' (count {list.Count}).");
                value = list[index];
            }

            // A null middle segment ends the walk with an error, because later segments have
            // nothing to reflect over.
            current = value ?? throw new Exception($"Path segment '{part}' resolved to null");
        }

        throw new Exception("Empty property path");
    }

    /// <summary>
    /// Reads the value at the end of a path from ResolvePath, applying the last segment's index if
    /// one was given. An index of -1 means the whole property value is returned.
    /// </summary>
    static object? ResolveValue(object root, string path)
    {
        var (owner, prop, index) = ResolvePath(root, path);

        var isStatic = prop.GetMethod?.IsStatic == true;
        var component = isStatic ? null : owner;
        var value = prop.GetValue(component);

        if (index >= 0)
        {
            if (value is not IList list) throw new Exception($"'{prop.Name}' is not an indexable list");
            if (index >= list.Count) throw new IndexOutOfRangeException($"Index {index} is outside '{prop.Name}' (count {list.Count}).");
            value = list[index];
        }

        return value;
    }

    /// <summary>
    /// Copies a profile by saving it to XML and loading that into a new instance of the same
    /// runtime type, which therefore needs a public parameterless constructor. The copy then gets a
    /// fresh Id, loses its default flag and takes the new name. For workflows, activitiesRemapped
    /// reports how many activities received new ids; otherwise it stays 0.
    /// </summary>
    static SettingsProfile BuildClone(SettingsProfile original, string newName, out int activitiesRemapped)
    {
        activitiesRemapped = 0;

        var doc = new XmlDocument();
        var el = original.SaveToXml(doc);
        doc.AppendChild(el);

        var cloned = (SettingsProfile)Activator.CreateInstance(original.GetType())!;
        cloned.LoadFromXml(el, true);

        cloned.Id = Guid.NewGuid();
        cloned.IsDefault = false;
        cloned.Name = newName;

        if (cloned is Workflow workflow)
        {
            activitiesRemapped = RemapWorkflowActivityIds(workflow);
        }

        return cloned;
    }

    /// <summary>
    /// Combines two searches. ScanRefs asks each top-level item through IItemsCopyPaste whether it
    /// uses the id, and ScanGuidReferences reflects over every reachable property for Guid values
    /// equal to it. Distinct then removes tuples that are exactly equal.
    /// </summary>
    static List<(string kind, string id, string name)> FindReferences(Guid id)
    {
        var results = new List<(string, string, string)>();

        foreach (var p in ProfileListProperties())
        {
            // The first pass only accepts properties whose static value is a
            // List<SettingsProfile>, while the second pass below accepts any enumerable.
            if (p.GetValue(null) is List<SettingsProfile> profiles)
                ScanRefs(profiles, $"profile:{p.Name}", id, results);
        }

        ScanRefs(CoreSettings.AccountList, "account", id, results);
        ScanRefs(Brateria.Enterprise.Activities.Extraction.Settings.LocatorsCollection.AllItems, "locator", id, results);
        ScanRefs(Brateria.Enterprise.Activities.Validation.Settings.ValidationRulesCollection.AllItems, "validationRule", id, results);
        ScanRefs(Brateria.Enterprise.Activities.Validation.Settings.FieldFormattersCollection.AllItems, "fieldFormatter", id, results);
        ScanRefs(Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection.AllItems, "database", id, results);
        ScanRefs(Brateria.Enterprise.Activities.Routing.Settings.ProjectsCollection.Projects, "project", id, results);

        // Reference equality and one shared set mean an object reachable from several roots is
        // scanned only once, under the first path that reaches it.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        ScanGuidReferences(CoreSettings.AccountList, "Accounts", id, results, visited);
        foreach (var p in ProfileListProperties())
            if (p.GetValue(null) is IEnumerable profiles)
                ScanGuidReferences(profiles, $"Profiles.{p.Name}", id, results, visited);
        ScanGuidReferences(Brateria.Enterprise.Activities.Extraction.Settings.LocatorsCollection.AllItems, "Locators", id, results, visited);
        ScanGuidReferences(Brateria.Enterprise.Activities.Validation.Settings.ValidationRulesCollection.AllItems, "ValidationRules", id, results, visited);
        ScanGuidReferences(Brateria.Enterprise.Activities.Validation.Settings.FieldFormattersCollection.AllItems, "FieldFormatters", id, results, visited);
        ScanGuidReferences(Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection.AllItems, "Databases", id, results, visited);
        ScanGuidReferences(Brateria.Enterprise.Activities.Routing.Settings.ProjectsCollection.Projects, "Projects", id, results, visited);

        return results.Distinct().ToList();
    }

    /// <summary>
    /// Entry point per collection. It labels items as path[index], for example "Accounts[3]", and
    /// makes each item its own starting owner.
    /// </summary>
    static void ScanGuidReferences(IEnumerable? items, string path, Guid targetId, List<(string kind, string id, string name)> results, HashSet<object> visited)
    {
        if (items is null) return;
        var index = 0;
        foreach (var item in items)
        {
            ScanGuidReferences(item, $"{path}[{index}]", targetId, results, visited, item, 0);
            index++;
        }
    }

    /// <summary>
    /// Recursion stops at null, strings, scalars, objects already visited and depths beyond 40.
    /// Matches are reported against the nearest enclosing object that has a non-empty Id, so a Guid
    /// inside an endpoint is reported under the activity or profile that owns it. Paths read like
    /// "Profiles.Workflows[0].Activities[2].EndPoints[1].TargetId".
    /// </summary>
    static void ScanGuidReferences(object? value, string path, Guid targetId, List<(string kind, string id, string name)> results, HashSet<object> visited, object? owner, int depth)
    {
        if (value is null || depth > 40 || value is string || ConfigObjectGraph.IsScalar(value.GetType()) || (!value.GetType().IsValueType && !visited.Add(value)))
            return;
        var currentOwner = ConfigObjectGraph.ReadId(value) is Guid ownerId && ownerId != Guid.Empty ? value : owner;

        foreach (var prop in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
            object? child;
            try { child = prop.GetValue(value); } catch { continue; }
            if (child is null) continue;
            var childPath = $"{path}.{prop.Name}";

            // A Guid? with a value also matches here, because a boxed nullable arrives as a plain
            // Guid.
            if (child is Guid childId)
            {
                // A property named Id holds the object's own identity, not a reference to another
                // object, so it is never reported.
                if (!prop.Name.Equals("Id", StringComparison.OrdinalIgnoreCase) && childId == targetId)
                    AddExactReference(currentOwner!, childPath, targetId, results);
                continue;
            }

            if (child is IDictionary childMap)
            {
                foreach (DictionaryEntry entry in childMap)
                {
                    // Dictionary hits are marked with a {key} or {value} suffix, for example
                    // "Routes{key}", to show which side matched.
                    if (entry.Key is Guid key && key == targetId) AddExactReference(currentOwner!, $"{childPath}{{key}}", targetId, results);
                    if (entry.Value is Guid mappedId && mappedId == targetId) AddExactReference(currentOwner!, $"{childPath}{{value}}", targetId, results);
                    ScanGuidReferences(entry.Value, $"{childPath}{{value}}", targetId, results, visited, currentOwner, depth + 1);
                }
                continue;
            }

            if (child is IEnumerable childItems and not string)
            {
                var childIndex = 0;
                foreach (var item in childItems)
                {
                    // Guid items are compared directly, and other items are searched in depth,
                    // whatever their namespace.
                    if (item is Guid guid && guid == targetId) AddExactReference(currentOwner!, $"{childPath}[{childIndex}]", targetId, results);
                    else ScanGuidReferences(item, $"{childPath}[{childIndex}]", targetId, results, visited, currentOwner, depth + 1);
                    childIndex++;
                }
                continue;
            }

            // Plain nested objects are followed only when their type belongs to the application's
            // own namespaces.
            if (child.GetType().Namespace?.StartsWith("Brateria.Enterprise", StringComparison.Ordinal) == true)
                ScanGuidReferences(child, childPath, targetId, results, visited, currentOwner, depth + 1);
        }
    }

    /// <summary>
    /// Adds one hit under the kind "property:&lt;path&gt;". A hit whose owner is the target itself
    /// is dropped, so an object is not listed as referencing itself. The name falls back to the
    /// owner's type name when ReadName yields null.
    /// </summary>
    static void AddExactReference(object owner, string path, Guid targetId, ICollection<(string kind, string id, string name)> results)
    {
        var id = ConfigObjectGraph.ReadId(owner);
        if (id == targetId) return;
        results.Add(($"property:{path}", id?.ToString() ?? string.Empty, ConfigObjectGraph.ReadName(owner) ?? owner?.GetType().Name ?? string.Empty));
    }

    /// <summary>
    /// Items that do not implement IItemsCopyPaste never match, and an exception from
    /// HasComponentId counts as no match. Id and Name are read by exact property name, and an empty
    /// string is used when either is missing.
    /// </summary>
    static void ScanRefs(IEnumerable? items, string kind, Guid id, List<(string, string, string)> results)
    {
        if (items is null) return;

        foreach (var item in items)
        {
            if (item is null) continue;
            bool has = false;
            try { if (item is IItemsCopyPaste cp) has = cp.HasComponentId(id); } catch { has = false; }
            if (has)
            {
                var itemId = item.GetType().GetProperty("Id")?.GetValue(item)?.ToString() ?? "";
                var itemName = item.GetType().GetProperty("Name")?.GetValue(item)?.ToString() ?? "";
                results.Add((kind, itemId, itemName));
            }
        }
    }

    /// <summary>
    /// Two passes are needed: every activity first gets a new id and an old-to-new entry, so
    /// endpoints can then be redirected even when they point to an activity later in the list.
    /// Every endpoint gets a fresh id, but targets outside this workflow keep their old value. If
    /// two activities share an original id, the later new id wins in the map.
    /// </summary>
    private static int RemapWorkflowActivityIds(Workflow workflow)
    {
        var activities = workflow.Activities ?? [];
        var remap = new Dictionary<Guid, Guid>();

        foreach (var activity in activities)
        {
            var originalId = activity.Id;
            activity.Id = Guid.NewGuid();
            remap[originalId] = activity.Id;
        }

        foreach (var activity in activities)
        {
            foreach (var endpoint in activity.EndPoints ?? [])
            {
                endpoint.Id = Guid.NewGuid();
                if (remap.TryGetValue(endpoint.TargetId, out var newTarget)) endpoint.TargetId = newTarget;
            }
        }

        // The critical activity is only changed when it names an activity of this workflow.
        if (remap.TryGetValue(workflow.CriticalActivityId, out var newCritical))
            workflow.CriticalActivityId = newCritical;

        return activities.Count;
    }

    /// <summary>
    /// Parses command-line text into the target type. Special cases come first, then JSON, then the
    /// type's TypeConverter, and last Convert.ChangeType. The word "null" in any casing gives null
    /// only when the type is nullable or a reference type, so for int "null" falls through and
    /// fails to parse. For int? with "42", t is int, the text is not JSON, and the Int32 converter
    /// returns 42.
    /// </summary>
    static object? ConvertValue(Type targetType, string value)
    {
        var nullableUnderlying = Nullable.GetUnderlyingType(targetType);
        var allowsNull = nullableUnderlying is not null || !targetType.IsValueType;

        if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase) && allowsNull)
            return null;

        var t = nullableUnderlying ?? targetType;

        // Strings are handled before the JSON check, so text beginning with "{" is stored as-is
        // for string properties.
        if (t == typeof(string)) return value;
        if (t == typeof(bool)) return bool.Parse(value);
        if (t == typeof(Guid)) return Guid.Parse(value);
        if (t.IsEnum)
        {
            try
            {
                // Enum.Parse also accepts numeric text and comma-separated names, and here it
                // ignores case.
                return Enum.Parse(t, value, ignoreCase: true);
            }
            catch (Exception inner)
            {
                throw new FormatException($"'{value}' is not valid for {t.Name}. Allowed values: {string.Join(", ", Enum.GetNames(t))}", inner);
            }
        }
        if (t == typeof(DateTime)) return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(TimeSpan)) return TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(Uri)) return new Uri(value, UriKind.RelativeOrAbsolute);

        var trimmed = value.TrimStart();
        if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            // Deserialization targets the declared type rather than the unwrapped one, so JSON
            // "null" text can still produce null.
            return JsonSerializer.Deserialize(value, targetType, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        var converter = System.ComponentModel.TypeDescriptor.GetConverter(t);
        if (converter.CanConvertFrom(typeof(string)))
        {
            return converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
        }

        return Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recursively copies a validation result and its children into an anonymous object, turning
    /// enums and Guids into strings and null lists into empty arrays.
    /// </summary>
    static object ToResultDto(ValidateResult r) => new
    {
        Weight = r.Weight.ToString(),
        ObjectType = r.ObjectType.ToString(),
        ObjectName = r.ObjectName,
        ObjectId = r.ObjectId.ToString(),
        IsValid = r.IsValid,
        Message = r.ErrString,
        Category = DiagnosticCategory(r),
        Hint = DiagnosticHint(r),
        RemediationCommands = DiagnosticCommands(r),
        ParentIds = (r.ParentIds ?? []).Select(g => g.ToString()).ToArray(),
        Results = (r.Results ?? []).Select(ToResultDto).ToArray()
    };

    /// <summary>
    /// Walks the result tree depth-first in pre-order: A with children B (which holds D) and C
    /// yields A, B, D, C.
    /// </summary>
    static IEnumerable<ValidateResult> FlattenValidation(IEnumerable<ValidateResult>? results)
    {
        foreach (var result in results ?? [])
        {
            yield return result;
            foreach (var child in FlattenValidation(result.Results)) yield return child;
        }
    }

    /// <summary>
    /// Writes one JSON record for a write command and returns 1 when the flattened validation tree
    /// holds any error or when a validation error text was passed, and 0 otherwise. Optional keys
    /// appear only when their argument is not null. The "validation" key is left out when no
    /// results were given and validating after write is turned off.
    /// </summary>
    static int EmitSaved(string command, string? source, string outPath, object change, List<ValidateResult>? validation, string? validationError, bool saved = true, bool dryRun = false, string? hash = null, string? previousHash = null, long? bytes = null, string? writeMessage = null)
    {
        var dict = new Dictionary<string, object?>
        {
            ["command"] = command,
            ["loaded"] = true,
            ["saved"] = saved,
            ["dryRun"] = dryRun,
            ["output"] = Path.GetFullPath(outPath)
        };
        if (bytes is not null) dict["bytes"] = bytes.Value;
        if (hash is not null) dict["sha256"] = hash;
        if (previousHash is not null) dict["previousSha256"] = previousHash;
        if (writeMessage is not null) dict["writeMessage"] = writeMessage;
        if (source is not null) dict["source"] = Path.GetFullPath(source);
        // Public properties of the change object go in at the top level and overwrite any earlier
        // key with the same name.
        foreach (var p in change.GetType().GetProperties()) dict[p.Name] = p.GetValue(change);

        var errorCount = 0;
        if (validation is not null)
        {
            var validationResults = FlattenValidation(validation).ToArray();
            // Counts come from the flattened tree, while Issues keeps only the top level, with
            // children nested inside.
            errorCount = validationResults.Count(r => r.Weight == ValidateResult.Weights.Error);
            dict["validation"] = new
            {
                Requested = true,
                Mode = _validationMode,
                ErrorCount = errorCount,
                WarningCount = validationResults.Count(r => r.Weight == ValidateResult.Weights.Warning),
                MessageCount = validationResults.Count(r => r.Weight == ValidateResult.Weights.Information),
                Issues = validation.Select(ToResultDto).ToArray()
            };
        }
        else if (_validateAfterWrite)
        {
            dict["validation"] = new { Requested = false, Error = validationError ?? "Validation did not return a result." };
        }

        Console.WriteLine(JsonSerializer.Serialize(dict, JsonOptions));
        return errorCount > 0 || validationError is not null ? 1 : 0;
    }

    /// <summary>
    /// Error records carry loaded=false and default to exit code 3, which keeps them apart from the
    /// validation failure code 1.
    /// </summary>
    static int EmitError(string path, string message, string? exceptionType = null, int exitCode = 3)
    {
        var error = new { loaded = false, error = message, exceptionType, path };
        Console.WriteLine(JsonSerializer.Serialize(error, JsonOptions));
        return exitCode;
    }

    /// <summary>
    /// Without a name, the folder's last segment is used, so "projects/Invoices" gives the settings
    /// file "Invoices.ocf". The created flag records whether this call made the folder, so cleanup
    /// on failure deletes only a folder it made itself. Global.LoadedProjectFolder and
    /// _currentSourcePath are set before saving, so SaveAndEmit sees the new project as the loaded
    /// one.
    /// </summary>
    static int NewProjectCommand(string projectFolder, string? projectName)
    {
        var folder = Path.GetFullPath(projectFolder);
        var name = string.IsNullOrWhiteSpace(projectName) ? new DirectoryInfo(folder).Name : projectName.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return EmitError(folder, $"'{name}' is not a valid project name.");

        var settingsPath = Path.Combine(folder, name + ".ocf");
        var scriptingFolder = Path.Combine(folder, "Scripting");
        var created = false;
        try
        {
            if (File.Exists(folder)) return EmitError(folder, "Project folder points to an existing file.");
            if (Directory.Exists(folder))
            {
                // Without force, any existing settings file, Scripting folder or Assemblies folder
                // stops the command before anything is written.
                if (!_force && (File.Exists(settingsPath) || Directory.Exists(scriptingFolder) || Directory.Exists(Path.Combine(folder, "Assemblies"))))
                    return EmitError(folder, "Project artifacts already exist. Pass --force to replace matching artifacts.");
            }
            else
            {
                Directory.CreateDirectory(folder);
                created = true;
            }

            var zip = ResolveScriptingTemplateZip();
            Directory.CreateDirectory(Path.Combine(folder, "Assemblies"));
            Directory.CreateDirectory(scriptingFolder);
            // The force flag is passed as the overwrite argument, so existing template files are
            // replaced only when force is set.
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, scriptingFolder, _force);

            var settings = CreateDefaultSettings();
            Global.LoadedProjectFolder = folder;
            _currentSourcePath = settingsPath;
            var rc = SaveAndEmit(settings, "new-project", null, settingsPath, new
            {
                ProjectFolder = folder,
                ProjectName = name,
                SettingsFile = settingsPath,
                AssemblyFolder = Path.Combine(folder, "Assemblies"),
                ScriptingFolder = scriptingFolder,
                ScriptingWorkspace = Path.Combine(scriptingFolder, "BrateriaScripting.sln"),
                RuntimeProjectId = Global.LoadedConfigId.ToString(),
                Scaffolds = ScriptKinds.Select(kind => new { kind.Key, kind.Folder, kind.Template }).ToArray()
            }, null, false);

            // A non-zero result from saving removes a freshly created folder, while a folder that
            // already existed keeps whatever was extracted into it.
            if (rc != 0 && created) Directory.Delete(folder, recursive: true);
            return rc;
        }
        catch (Exception ex)
        {
            if (created)
            {
                try { Directory.Delete(folder, recursive: true); } catch { }
            }
            return EmitError(folder, ex.Message, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Looks for the scripting template next to the running tool first, then next to the assembly
    /// that holds CoreSettings, and throws when neither file exists.
    /// </summary>
    static string ResolveScriptingTemplateZip()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Scripting", "ScriptingBaseCore.zip"),
            Path.Combine(Path.GetDirectoryName(typeof(CoreSettings).Assembly.Location) ?? string.Empty, "Scripting", "ScriptingBaseCore.zip")
        };
        return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("ScriptingBaseCore.zip was not found next to the CLI/Core runtime.");
    }
}
