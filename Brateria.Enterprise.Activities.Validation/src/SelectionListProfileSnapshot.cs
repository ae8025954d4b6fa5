/*
 * Serializes a ValidationSettings profile to JSON and back through a contract resolver that drops
 * live reference properties and adds the Stored* properties, including non-public ones and
 * get-only lists. Serialize and Deserialize share settings with automatic type names, so
 * polymorphic components round-trip. Capture serializes with a capturing resolver, in which an
 * empty Stored* value is filled from the live dependency, and optionally scripts from their
 * current text, then deserializes with the plain resolver, yielding a detached copy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Scripting;
using System.Collections;
using System.Reflection;

namespace Brateria.Enterprise.Activities.Validation.Settings;

/// <summary>Freezes exactly the extraction and validation definitions evaluated for one
/// document, while Designer continues to store its original data.</summary>
public static class SelectionListProfileSnapshot
{
    /// <summary>
    /// Stored values are written as they are; no live fallback is applied here.
    /// </summary>
    public static string Serialize(ValidationSettings profile) =>
        JsonConvert.SerializeObject(profile, Settings());

    /// <summary>
    /// JSON that deserializes to null, such as the literal null, is rejected.
    /// </summary>
    public static ValidationSettings Deserialize(string json) =>
        JsonConvert.DeserializeObject<ValidationSettings>(json, Settings())
        ?? throw new JsonSerializationException("Missing validation profile snapshot.");

    /// <summary>
    /// Getters only read during capture, so the input profile is not modified; the result is a new
    /// object graph.
    /// </summary>
    public static ValidationSettings Capture(ValidationSettings profile, bool resolveLiveScripts)
    {
        var settings = Settings();
        settings.ContractResolver = new SnapshotResolver(capture: true, resolveLiveScripts);
        return Deserialize(JsonConvert.SerializeObject(profile, settings));
    }

    /// <summary>
    /// A fresh settings object per call lets Capture replace its resolver without affecting other
    /// callers.
    /// </summary>
    private static JsonSerializerSettings Settings()
    {
        var settings = BrateriaJsonSerializer.CreateCompactSettings(TypeNameHandling.Auto);
        settings.ContractResolver = new SnapshotResolver();
        return settings;
    }

    private sealed class SnapshotResolver(bool capture = false, bool resolveLiveScripts = false) : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // Matching is by property name alone, so a property with one of these names is dropped
            // on every type.
            HashSet<string> transient =
            [
                "Database", "Dictionary", "Formatter", "ValidationRule", "ValidationRule2", "ExtractionResult",
                "DataList", "DataListLocator", "DictionaryDataList", "DataListPreview", "DataListPreviewCaptions",
                "DataListCaptions", "SearchValuesList", "ResultValuesList", "DesignerLocatorTemp"
            ];
            // Read-only properties are dropped here; the loop below re-adds the Stored* ones that
            // can still be restored.
            var properties = base.CreateProperties(type, memberSerialization).Where(p => p.Writable && !transient.Contains(p.PropertyName))
                .ToList();
            foreach (var member in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.Name.StartsWith("Stored", StringComparison.Ordinal)
                    || (type == typeof(ValidationFormTable) && p.Name == "Fields")))
            {
                // Stored* properties already public and writable are in the list and are not added
                // twice.
                if (properties.Any(p => p.PropertyName == member.Name)) continue;
                var property = CreateProperty(member, memberSerialization);
                property.Readable = true;
                // A settable member becomes writable; a get-only IList is refilled in place; any
                // other get-only member is left out.
                if (member.SetMethod is not null) property.Writable = true;
                else if (typeof(IList).IsAssignableFrom(member.PropertyType))
                {
                    // Get-only lists are refilled in place.
                    property.Writable = true;
                    property.ValueProvider = new StoredListProvider(member);
                }
                else continue;
                properties.Add(property);
            }
            // Only in capture mode does each Stored* property read through DependencyProvider.
            if (capture)
                foreach (var property in properties.Where(p => p.PropertyName.StartsWith("Stored", StringComparison.Ordinal)))
                    property.ValueProvider = new DependencyProvider(property.PropertyName, property.ValueProvider!, resolveLiveScripts);
            // StoredScript is ordered first (-1); OrderBy is stable, so the remaining properties
            // keep their order at 0.
            foreach (var property in properties.Where(p => p.PropertyName == "StoredScript")) property.Order = -1;
            return properties.OrderBy(p => p.Order ?? 0).ToList();
        }
    }

    private sealed class DependencyProvider(string name, IValueProvider inner, bool resolveLiveScripts) : IValueProvider
    {
        public object? GetValue(object? target)
        {
            var value = inner.GetValue(target);
            // A non-null value that is not an empty list is kept; null or an empty list falls back
            // to live data.
            if (value is not null && (value is not IList existing || existing.Count > 0)) return value;

            // Fall back to the live dependency when the stored one is empty.
            if (target is ValidationField field)
                return name switch { "StoredFieldFormatter" => field.Formatter, "StoredValidationRule" => field.ValidationRule,
                    "StoredValidationRule2" => field.ValidationRule2, _ => value };
            if (target is ValidationFormLookupValidationRule lookupRule && name == "StoredValidationRule")
                return lookupRule.ValidationRule;
            // The live component becomes a one-element list; with no dependency the empty stored
            // value is returned.
            if (name == "StoredComponents")
            {
                IItemsCopyPaste dependency = target switch
                {
                    ValidationFormLookupBaseDatabase lookup => lookup.Database,
                    ValidationRuleLookup lookup => lookup.Database,
                    ValidationRules.ValidationRuleListType.ValidationRuleListTypeDict lookup => lookup.Dictionary,
                    ValidationRuleDate settings => settings.Formatter,
                    FieldFormatters.FieldFormatterDate formatter => formatter.Dictionary,
                    _ => null
                };
                if (dependency is not null) return new List<IItemsCopyPaste> { dependency };
            }
            if (name == "StoredScript" && resolveLiveScripts)
            {
                // The folder comes from a constant FolderName anywhere in the type hierarchy and
                // the name from a Name property; if either is missing the stored value is kept.
                var scriptType = target!.GetType();
                var folder = scriptType.GetField("FolderName", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetRawConstantValue() as string;
                var scriptName = scriptType.GetProperty("Name")?.GetValue(target) as string;
                // Scripts are dependencies of a custom validation rule,
                // not ordinary settings owned by the snapshotted profile.
                if (folder is not null && scriptName is not null)
                    return ScriptHandler.DocumentLoadAndGetText(scriptName, folder, "", false, true);
            }
            return value;
        }

        /// <summary>
        /// Writes pass straight through, so capture changes only what is serialized.
        /// </summary>
        public void SetValue(object? target, object? value) => inner.SetValue(target, value);
    }

    private sealed class StoredListProvider(PropertyInfo member) : IValueProvider
    {
        public object? GetValue(object? target) => member.GetValue(target);
        public void SetValue(object? target, object? value)
        {
            // Clears and refills the existing list; a null or non-enumerable value leaves it
            // empty.
            var current = (IList)member.GetValue(target)!;
            current.Clear();
            if (value is IEnumerable items) foreach (var item in items) current.Add(item);
        }
    }
}
