/*
 * Builds a flat, ordered list of a configuration's objects by reflection, so a command can pick
 * one by "config", Id or name. Build adds the configuration first and then the root collections in
 * a fixed order. It then walks each root's list properties depth-first, down to a nesting limit. A
 * visited set that compares by reference keeps an object reached twice at its first path. Find
 * rebuilds the list on every call. Entries record the list and index an object was found at, when
 * one is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli;

/// <summary>
/// The addressable objects of a loaded configuration: the configuration itself ("config"), the root
/// collections (accounts, profiles, locators, databases, validation rules, field formatters,
/// projects) and, below them, every object with an Id held in a list (workflow activities, their
/// end points, nested items). Each object appears once, at the first path it is reached by.
/// </summary>
internal static class ConfigObjectGraph
{
    /// <summary>
    /// Path reads like "Projects[0].Activities[2]". ParentList is null and ParentIndex is -1 for
    /// the config entry and for the snapshot collections. ParentId is set only on nested entries
    /// and copies the parent's Id, which may itself be null.
    /// </summary>
    internal sealed class Entry
    {
        public required object Value { get; init; }
        public required string Kind { get; init; }
        public required string Path { get; init; }
        public Guid? Id { get; init; }
        public Guid? ParentId { get; init; }
        public IList? ParentList { get; init; }
        public int ParentIndex { get; init; } = -1;
    }

    /// <summary>
    /// Roots are walked at depth 0, so items at most eight list levels below a root become entries
    /// and anything deeper is skipped.
    /// </summary>
    private const int MaximumNestingDepth = 8;

    internal static IEnumerable<Entry> Build(CoreSettings settings)
    {
        var entries = new List<Entry> { new() { Value = settings, Kind = "config", Path = "config" } };
        // Objects are compared by reference, so equal but distinct objects both appear, while a
        // shared or cyclic reference is added only once.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance) { settings };

        AddRoots(entries, visited, "Accounts", "account", CoreSettings.AccountList, true);
        // Every public static non-indexed property typed List<SettingsProfile> counts as a profile
        // collection; ordinal ordering makes the paths repeat from run to run.
        foreach (var property in typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static)
                     .Where(property => property.PropertyType == typeof(List<SettingsProfile>) && property.GetIndexParameters().Length == 0)
                     .OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            AddRoots(entries, visited, $"Profiles.{property.Name}", "profile", property.GetValue(null) as IList, true);
        }
        // These collections hand out snapshots, so their entries carry no parent list.
        AddRoots(entries, visited, "Locators", "locator", LocatorsCollection.AllItems, false);
        AddRoots(entries, visited, "Databases", "database", DatabasesCollection.AllItems, false);
        AddRoots(entries, visited, "ValidationRules", "validation-rule", ValidationRulesCollection.AllItems, false);
        AddRoots(entries, visited, "FieldFormatters", "field-formatter", FieldFormattersCollection.AllItems, false);
        AddRoots(entries, visited, "Projects", "project", ProjectsCollection.Projects, true);

        // The roots are copied out because AddNested appends to entries. Since all roots are
        // visited before any nesting, an object that is both a root and nested keeps its root
        // path.
        var roots = entries.Skip(1).ToArray();
        foreach (var root in roots)
        {
            AddNested(entries, visited, root, 0);
        }

        return entries;
    }

    /// <summary>
    /// "config" (any case) is the configuration itself; a GUID finds the object with that Id; any
    /// other text finds the one object with that name (ignoring case).
    /// </summary>
    internal static Entry Find(CoreSettings settings, string selector)
    {
        var entries = Build(settings).ToList();
        // Checked before the Guid and name lookups, so an object named "config" can only be
        // selected by its Id.
        if (string.Equals(selector, "config", StringComparison.OrdinalIgnoreCase))
        {
            return entries[0];
        }

        if (Guid.TryParse(selector, out var id))
        {
            return entries.FirstOrDefault(entry => entry.Id == id)
                   ?? throw new ArgumentException($"No configuration object with id {id}.");
        }

        // Every entry's name is compared, the config entry included, so equal names in different
        // collections are ambiguous even when their kinds differ.
        var named = entries.Where(entry => string.Equals(ReadName(entry.Value), selector, StringComparison.OrdinalIgnoreCase)).ToArray();
        return named.Length switch
        {
            1 => named[0],
            0 => throw new ArgumentException($"No configuration object named '{selector}'."),
            _ => throw new ArgumentException($"The name '{selector}' is ambiguous ({named.Length} objects); use the id.")
        };
    }

    internal static Guid? ReadId(object? value)
    {
        // Only a public instance Id whose value is a Guid counts; a Guid? that holds a value also
        // qualifies, while null or any other type gives null.
        var property = value?.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
        if (property is null || property.GetIndexParameters().Length != 0) return null;
        return property.GetValue(value) switch
        {
            Guid guid => guid,
            _ => null
        };
    }

    internal static string? ReadName(object? value)
    {
        var property = value?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
        if (property is null || property.PropertyType != typeof(string) || property.GetIndexParameters().Length != 0) return null;
        // An override with only a setter (ScriptSettings.Name) leaves the getter to the base declaration.
        for (var type = property.DeclaringType; property.GetMethod is null && type?.BaseType is not null; type = type.BaseType)
        {
            // Climbs the base types until one declares a Name with a getter; when a base declares
            // no Name, the current property stays and the loop moves up a level.
            property = type.BaseType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) ?? property;
        }
        return property.GetValue(value) as string;
    }

    internal static bool IsScalar(Type type)
    {
        // Nullable types are judged by their underlying type, so int? and Guid? count as scalar,
        // that is, leaf values AddNested does not walk.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
               || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
    }

    internal static Type? GetListElementType(Type listType)
    {
        // A non-generic IList such as ArrayList yields null, so its items are checked one by one
        // in AddNested.
        if (listType.IsArray) return listType.GetElementType();
        var generic = listType.IsGenericType && listType.GetGenericTypeDefinition() == typeof(IList<>)
            ? listType
            : listType.GetInterfaces().FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>));
        return generic?.GetGenericArguments()[0];
    }

    private static void AddRoots(List<Entry> entries, HashSet<object> visited, string path, string kind, IEnumerable? items, bool isParentList)
    {
        if (items is null) return;
        var index = 0;
        foreach (var item in items)
        {
            if (item is not null && visited.Add(item))
            {
                entries.Add(new Entry
                {
                    Value = item,
                    Kind = kind,
                    Path = $"{path}[{index}]",
                    Id = ReadId(item),
                    ParentList = isParentList ? items as IList : null,
                    ParentIndex = isParentList ? index : -1
                });
            }

            // The index also advances for skipped null or already visited items, so Path and
            // ParentIndex keep the item's real position in the list.
            index++;
        }
    }

    /// <summary>
    /// Walks the list properties of an entry: each item that has an Id becomes an entry ("activity"
    /// in Activities, "endpoint" in EndPoints, "nested" elsewhere) and is walked in turn.
    /// </summary>
    private static void AddNested(List<Entry> entries, HashSet<object> visited, Entry parent, int depth)
    {
        if (depth >= MaximumNestingDepth) return;
        foreach (var property in parent.Value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only readable, non-indexed properties whose declared type implements IList are
            // walked; a property declared as IEnumerable or ICollection is passed over.
            if (!property.CanRead || property.GetIndexParameters().Length != 0 || property.PropertyType == typeof(string)
                || !typeof(IList).IsAssignableFrom(property.PropertyType))
            {
                continue;
            }

            var elementType = GetListElementType(property.PropertyType);
            // Lists of scalars are skipped by their declared element type; when that type is
            // unknown, each item is tested below.
            if (elementType is not null && IsScalar(elementType)) continue;

            IList? list;
            // A getter that throws skips only this property, not the whole build.
            try { list = property.GetValue(parent.Value) as IList; }
            catch { continue; }
            if (list is null) continue;

            var kind = property.Name switch
            {
                "Activities" => "activity",
                "EndPoints" => "endpoint",
                _ => "nested"
            };
            for (var index = 0; index < list.Count; index++)
            {
                var item = list[index];
                // An item without an Id is neither added nor walked, so objects beneath it are
                // never reached.
                if (item is null || IsScalar(item.GetType()) || ReadId(item) is not { } id || !visited.Add(item)) continue;
                var entry = new Entry
                {
                    Value = item,
                    Kind = kind,
                    Path = $"{parent.Path}.{property.Name}[{index}]",
                    Id = id,
                    ParentId = parent.Id,
                    ParentList = list,
                    ParentIndex = index
                };
                entries.Add(entry);
                // Depth-first, so an item's own nested objects follow it in entries before its
                // next sibling.
                AddNested(entries, visited, entry, depth + 1);
            }
        }
    }
}
