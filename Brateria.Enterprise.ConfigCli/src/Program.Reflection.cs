/*
 * Holds the reflection and verification helpers the configuration commands use to find, create,
 * inspect and check settings objects. Targets are found by id across the account, profile and
 * global item collections. A collection path is turned into a destination that records the display
 * path, kind and element type and how to add an item. New items come from the configuration
 * factories, or from a concrete type found by name in the loaded assemblies. Property values are
 * checked against their validation attributes, and targets and properties are described through
 * anonymous DTOs. A write is confirmed by reloading the settings and comparing invariant
 * fingerprints of the expected and persisted values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Core.Configuration;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// True only when Kind is one of the nine listed kinds and IsPersistedIdentity also holds. The
    /// `or` patterns group before `&amp;&amp;` is applied, so the persisted check covers every
    /// listed kind.
    /// </summary>
    private static bool IsStableAddressableIdentity(ConfigObjectGraph.Entry entry)
        => entry.Kind is "account" or "profile" or "locator" or "project"
                or "database" or "activity" or "endpoint" or "validation-rule" or "field-formatter"
           && IsPersistedIdentity(entry);

    /// <summary>
    /// A null expectation means the write asked for no check. Otherwise the selector is looked up
    /// again in the reloaded verifier settings and both sides are reduced to fingerprints, so
    /// values that print differently but mean the same thing still match. Any difference throws
    /// InvalidDataException.
    /// </summary>
    private static void VerifyExpectation(CoreSettings verifier, WriteExpectation? expectation)
    {
        if (expectation is null)
        {
            return;
        }
        var target = ConfigObjectGraph.Find(verifier, expectation.Selector);
        var actual = ResolveValue(target.Value, expectation.Path);
        var expected = ComparisonFingerprint(expectation.ExpectedValue);
        var persisted = ComparisonFingerprint(actual);
        if (!string.Equals(expected, persisted, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Round-trip verification failed for '{expectation.Path}': expected " +
                $"{expected}, reloaded {persisted}.");
        }
    }

    /// <summary>
    /// Renders a value so that equal values give ordinal-equal strings whatever the current
    /// culture. For example, 1.5 gives "1.5" even under a culture that uses a decimal comma. Null
    /// gives the literal "null".
    /// </summary>
    private static string ComparisonFingerprint(object? value)
    {
        if (value is null)
        {
            return "null";
        }
        // DateTime and DateTimeOffset are moved to UTC and printed in round-trip "O" format. A
        // local time and the same instant in UTC therefore compare equal. A DateTime of
        // Unspecified kind is treated as local by ToUniversalTime.
        if (value is DateTime dateTime)
        {
            return dateTime.ToUniversalTime()
                           .ToString("O", CultureInfo.InvariantCulture);
        }
        if (value is DateTimeOffset dateTimeOffset)
        {
            return dateTimeOffset.ToUniversalTime()
                                 .ToString("O", CultureInfo.InvariantCulture);
        }
        // Formattable values go through the invariant culture only when ConfigObjectGraph counts
        // their type as scalar. Anything else falls through to the JSON form.
        if (value is IFormattable formattable
            && ConfigObjectGraph.IsScalar(value.GetType()))
        {
            return formattable.ToString(null, CultureInfo.InvariantCulture);
        }
        // Complex values are compared as JSON of their safe projection, walked to a depth of 6 and
        // written with the shared JsonOptions.
        return JsonSerializer.Serialize(
            ToSafeValue(value, 6),
            JsonOptions);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the same form
    /// NormalizeHash produces for a supplied hash.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
#pragma warning disable CA1416
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
#pragma warning restore CA1416
    }

    /// <summary>
    /// Makes a supplied hash comparable with ComputeSha256 output. For example, " SHA256:ABCD "
    /// becomes "abcd". Every "sha256:" occurrence is removed in any letter case, and null stays
    /// null.
    /// </summary>
    private static string? NormalizeHash(string? hash)
        => hash?.Trim()
                .Replace("sha256:", string.Empty, StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();

    /// <summary>
    /// Best-effort removal: blank paths and missing files are ignored, and any exception from the
    /// delete is swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when there is no scripting project or when the build succeeded. Otherwise it
    /// returns a readable error message, and exceptions are also turned into that message rather
    /// than thrown.
    /// </summary>
    private static string? BuildScriptsIfPresent(string outPath)
    {
        var projectFolder = ResolveScriptingProjectFolder(outPath);
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            return null;
        }

        try
        {
            // The designer flag and loaded project folder are process-wide and are set before the
            // handler is created. They are not restored afterwards.
            Global.IsDesignerModeAdvanced = true;
            Global.LoadedProjectFolder = projectFolder;
            var scriptHandler = new ScriptHandler();
            scriptHandler.InitializeEnvironment(true);
            scriptHandler.InitializeScriptSolution(true);
            ScriptHandler.DefaultReferencePaths();
            // Compilation is attempted only after the solution has been saved successfully.
            if (!ScriptHandler.SaveSolution())
            {
                return "Scripting solution could not be saved.";
            }

            var errors = ScriptHandler.CompileSolution();
            // A null or empty error list counts as success. Otherwise each compiler error is
            // placed on its own line after the heading.
            return errors is { Count: > 0 }
                ? "Scripting solution could not be compiled:" + Environment.NewLine + string.Join(Environment.NewLine, errors)
                : null;
        }
        catch (Exception exception)
        {
            return "Scripting build failed: " + exception.Message;
        }
    }

    /// <summary>
    /// outPath is checked before _currentSourcePath, and the first directory that holds
    /// Scripting/BrateriaScripting.sln wins. Relative paths are resolved against the current
    /// working directory.
    /// </summary>
    private static string? ResolveScriptingProjectFolder(string outPath)
    {
        // Each candidate is treated as a file path, and its parent directory is checked. For
        // example, "out/config.xml" with working directory /work checks
        // /work/out/Scripting/BrateriaScripting.sln.
        foreach (var candidate in new[] { outPath, _currentSourcePath })
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(candidate));
            // GetDirectoryName returns null for a root path, so such a candidate is skipped.
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }
            if (File.Exists(Path.Combine(directory, "Scripting", "BrateriaScripting.sln")))
            {
                return directory;
            }
        }
        return null;
    }

    /// <summary>
    /// A null WorkflowProfiles list is treated as empty.
    /// </summary>
    private static Workflow? FindWorkflow(string idOrName)
    {
        var workflows = ProfilesCollection.WorkflowProfiles ?? [];
        // A GUID-shaped string is tried as an Id first. If no workflow has that Id, the same
        // string is still tried as a name.
        if (Guid.TryParse(idOrName, out var id)
            && workflows.FirstOrDefault(w => w.Id == id) is Workflow byId)
        {
            return byId;
        }
        // The name match ignores case and takes the first match. The result is null when nothing
        // matches or when that match is not a Workflow.
        return workflows.FirstOrDefault(w =>
                   string.Equals(w.Name, idOrName, StringComparison.OrdinalIgnoreCase))
               as Workflow;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings that name no member, for example "99". These are
    /// rejected unless they are defined values.
    /// </summary>
    private static bool TryParseEnum<T>(string s, out T value)
        where T : struct, Enum
    {
        // Accepted when the parsed value is a defined member, or when the text is not a plain
        // integer. Text that is not a plain integer includes names and comma-separated flag
        // combinations such as "A, B", which IsDefined would reject.
        if (Enum.TryParse<T>(s, ignoreCase: true, out value)
            && (Enum.IsDefined(typeof(T), value) || !int.TryParse(s, out _)))
        {
            return true;
        }
        // A plain integer is accepted only when it equals a defined member value. For example, "2"
        // succeeds only if some member has value 2.
        if (int.TryParse(s, out var numeric) && Enum.IsDefined(typeof(T), numeric))
        {
            value = (T)Enum.ToObject(typeof(T), numeric);
            return true;
        }
        // On failure the out value is reset to the enum default.
        value = default;
        return false;
    }

    /// <summary>
    /// Checks a candidate value against the property's validation attributes, including inherited
    /// ones, before it is assigned. The owner supplies the validation context, and a property with
    /// no attributes passes at once.
    /// </summary>
    private static void EnsurePropertyValueValid(
        object owner,
        PropertyInfo property,
        object? value)
    {
        var attributes = property.GetCustomAttributes<ValidationAttribute>(true).ToArray();
        if (attributes.Length == 0)
        {
            return;
        }

        var results = new List<ValidationResult>();
        var context = new ValidationContext(owner) { MemberName = property.Name };
        if (Validator.TryValidateProperty(value, context, results))
        {
            return;
        }

        // Blank error messages are dropped, so the joined text can be empty even though validation
        // failed.
        var message = string.Join(
            "; ",
            results.Select(result => result.ErrorMessage)
                   .Where(message => !string.IsNullOrWhiteSpace(message)));
        throw new ValidationException(
            $"Value for '{property.Name}' violates its configuration constraints: {message}. " +
            "Run describe on the property for machine-readable limits and guidance.");
    }

    /// <summary>
    /// Lists every value of the enum as a name and its Int32 value, in the order Enum.GetValues
    /// returns them.
    /// </summary>
    private static object[] EnumEntries<T>()
        where T : struct, Enum
        => [.. ((T[])Enum.GetValues(typeof(T))).Select(v => new
        {
            name = v.ToString(),
            value = Convert.ToInt32(v)
        })];

    /// <summary>
    /// Searches in a fixed order: accounts, profiles, locators, validation rules, field formatters,
    /// then databases. The first match wins. The cast to object? lets the `??` chain join lookups
    /// with different return types.
    /// </summary>
    private static object? FindTargetById(Guid id)
        => (object?)FindAccountById(id)
           ?? FindProfileById(id)
           ?? FindCollectionItemById(LocatorsCollection.AllItems, id)
           ?? FindCollectionItemById(ValidationRulesCollection.AllItems, id)
           ?? FindCollectionItemById(FieldFormattersCollection.AllItems, id)
           ?? FindCollectionItemById(DatabasesCollection.AllItems, id);

    /// <summary>
    /// Reads a public "Id" property by reflection on each item's runtime type. Null items are
    /// skipped, as are items with no such property or with a non-Guid Id.
    /// </summary>
    private static object? FindCollectionItemById(System.Collections.IEnumerable? items, Guid id)
    {
        if (items is null)
        {
            return null;
        }
        foreach (var item in items)
        {
            if (item?.GetType().GetProperty("Id")?.GetValue(item) is Guid candidate
                && candidate == id)
            {
                return item;
            }
        }
        return null;
    }

    private static CollectionDestination ResolveCollectionDestination(ConfigObjectGraph.Entry parent, string collectionPath)
    {
        // Hyphens and underscores are stripped and the text is lowercased, so "Validation-Rules",
        // "validation_rules" and "ValidationRules" all give "validationrules".
        var normalized = collectionPath.Replace("-", "", StringComparison.Ordinal)
                                      .Replace("_", "", StringComparison.Ordinal)
                                      .ToLowerInvariant();
        if (parent.Value is CoreSettings && normalized is "accounts" or "accountlist")
        {
            return DirectDestination(
                "Accounts",
                "account",
                CoreSettings.AccountList,
                typeof(BaseAccountSettings));
        }
        // Global item collections register new items through AddItemGlobal. These destinations
        // leave List unset and only provide Add.
        if (parent.Value is CoreSettings && normalized == "locators")
        {
            return new CollectionDestination
            {
                DisplayPath = "Locators", Kind = "locator", ElementType = typeof(Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator),
                Add = item => LocatorsCollection.AddItemGlobal((Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator)item, false)
            };
        }
        if (parent.Value is CoreSettings && normalized == "databases")
        {
            return new CollectionDestination
            {
                DisplayPath = "Databases", Kind = "database", ElementType = typeof(Brateria.Enterprise.Common.Structures.BaseDataset),
                Add = item => DatabasesCollection.AddItemGlobal((Brateria.Enterprise.Common.Structures.BaseDataset)item, false)
            };
        }
        if (parent.Value is CoreSettings && normalized is "validationrules" or "rules")
        {
            return new CollectionDestination
            {
                DisplayPath = "ValidationRules", Kind = "validation-rule", ElementType = typeof(Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleBase),
                Add = item => ValidationRulesCollection.AddItemGlobal((Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleBase)item, false)
            };
        }
        if (parent.Value is CoreSettings && normalized is "fieldformatters" or "formatters")
        {
            return new CollectionDestination
            {
                DisplayPath = "FieldFormatters", Kind = "field-formatter", ElementType = typeof(Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase),
                Add = item => FieldFormattersCollection.AddItemGlobal((Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterBase)item, false)
            };
        }
        if (parent.Value is CoreSettings && normalized == "projects")
        {
            return new CollectionDestination
            {
                DisplayPath = "Projects", Kind = "project", ElementType = typeof(Brateria.Enterprise.Activities.Routing.Settings.Project),
                Add = item => ProjectsCollection.AddItemGlobal((Brateria.Enterprise.Activities.Routing.Settings.Project)item, false)
            };
        }
        // The raw path is used here, not the normalized one. The part after "Profiles." is matched
        // case-insensitively against a public static ProfilesCollection property. For example,
        // "Profiles.workflowprofiles" resolves to WorkflowProfiles and is displayed under that
        // real name.
        if (parent.Value is CoreSettings
            && collectionPath.StartsWith("Profiles.", StringComparison.OrdinalIgnoreCase))
        {
            var name = collectionPath["Profiles.".Length..];
            var profileCollection = typeof(ProfilesCollection)
                .GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"Unknown profile collection '{name}'.");
            if (profileCollection.GetValue(null) is not IList profileList)
            {
                throw new ArgumentException($"Profiles.{profileCollection.Name} is not a mutable list.");
            }
            return DirectDestination(
                $"Profiles.{profileCollection.Name}",
                "profile",
                profileList,
                typeof(SettingsProfile));
        }

        // Any other path is resolved on the parent object and must be an IList whose element type
        // can be worked out. Such a destination gets kind "nested" and a path prefixed by the
        // parent's path.
        var value = ResolveValue(parent.Value, collectionPath);
        if (value is not IList list)
        {
            throw new ArgumentException(
                $"'{collectionPath}' on {parent.Value.GetType().Name} is not a mutable list.");
        }
        var elementType = ConfigObjectGraph.GetListElementType(list.GetType())
                          ?? throw new ArgumentException(
                              $"Could not determine the element type of '{collectionPath}'.");
        return DirectDestination(
            $"{parent.Path}.{collectionPath}",
            "nested",
            list,
            elementType);
    }

    /// <summary>
    /// Arrays and other fixed-size or read-only lists are rejected, so Add can always append to the
    /// list directly.
    /// </summary>
    private static CollectionDestination DirectDestination(
        string path,
        string kind,
        IList list,
        Type elementType)
    {
        if (list is null || list.IsReadOnly || list.IsFixedSize)
        {
            throw new ArgumentException($"Collection '{path}' is read-only.");
        }
        return new CollectionDestination
        {
            DisplayPath = path,
            Kind = kind,
            ElementType = elementType,
            List = list,
            Add = item => list.Add(item)
        };
    }

    /// <summary>
    /// Switch arms are tried in order. A kind-specific factory is used when its options contain the
    /// key. For accounts and projects, the literal keys "account" and "project" create base
    /// instances.
    /// </summary>
    private static object CreateConfigObject(CollectionDestination destination, string typeKey)
    {
        object? created = destination.Kind switch
        {
            "locator"
                when HasCreationOption(
                    ConfigurationObjectFactory.LocatorOptions,
                    typeKey) =>
                    CreateLocator(typeKey),
            "validation-rule"
                when HasCreationOption(
                    ConfigurationObjectFactory.ValidationRuleOptions,
                    typeKey) =>
                    CreateRule(typeKey),
            "database"
                when HasCreationOption(
                    ConfigurationObjectFactory.DatabaseOptions,
                    typeKey) =>
                    CreateDatabase(typeKey),
            "field-formatter"
                when HasCreationOption(
                    ConfigurationObjectFactory.FieldFormatterOptions,
                    typeKey) =>
                    CreateFormatter(typeKey),
            "account"
                when HasCreationOption(
                    ConfigurationObjectFactory.AccountOptions,
                    typeKey) =>
                    ConfigurationObjectFactory.CreateAccount(
                        typeKey,
                        Global.LoadedConfigId).Item,
            "account"
                when typeKey.Equals("account", StringComparison.OrdinalIgnoreCase) =>
                    new BaseAccountSettings(),
            "project"
                when typeKey.Equals("project", StringComparison.OrdinalIgnoreCase) =>
                    new Project(),
            _ => null
        };
        // A null result means the kind has no arm here, such as "nested", or the key is not a
        // known option. Creation then falls back to reflection.
        if (created is not null)
        {
            return created;
        }

        var type = ResolveConfigType(typeKey, destination.ElementType);
        // Reflection creation needs a public parameterless constructor, otherwise an
        // ArgumentException is thrown.
        var constructor = type.GetConstructor(Type.EmptyTypes)
                          ?? throw new ArgumentException(
                              $"Type '{type.FullName}' has no public parameterless constructor. " +
                              "Use a specialized new-* command when its Designer defaults require constructor arguments.");
        return constructor.Invoke(null);
    }

    /// <summary>
    /// Keys are matched ignoring case.
    /// </summary>
    private static bool HasCreationOption(
        IEnumerable<ConfigurationCreationOption> options,
        string key)
        => options.Any(option => option.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the three script-backed item types get a template, pairing the item's name with a
    /// category string and a sample name. Every other item gives null.
    /// </summary>
    private static ConfigurationScriptTemplate? GetScriptTemplate(object item)
        => item switch
        {
            Brateria.Enterprise.Activities.Extraction.Settings.Locators.ScriptLocator scriptLocator =>
                new ConfigurationScriptTemplate(
                    scriptLocator.Name,
                    "Locators",
                    "SampleLocator"),
            Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleScript validationRuleScript =>
                new ConfigurationScriptTemplate(
                    validationRuleScript.Name,
                    "ValidationRules",
                    "SampleValidationRule"),
            Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters.FieldFormatterScript fieldFormatterScript =>
                new ConfigurationScriptTemplate(
                    fieldFormatterScript.Name,
                    "FieldFormatters",
                    "SampleFieldFormatter"),
            _ => null
        };

    /// <summary>
    /// Turns a user-supplied type key into a concrete type. A key such as "ScriptLocator" matches
    /// by simple name, and a namespace-qualified key matches by full name, both ignoring case.
    /// </summary>
    private static Type ResolveConfigType(string typeKey, Type expectedType)
    {
        // Only assemblies already loaded are searched. Candidates must be public, concrete,
        // assignable to expectedType and in a Brateria.Enterprise namespace.
        var candidates = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(SafeGetTypes)
            .Where(t => t is not null)
            .Where(t => !t.IsAbstract
                        && !t.IsInterface
                        && t.IsPublic
                        && expectedType.IsAssignableFrom(t)
                        && (t.Namespace?.StartsWith("Brateria.Enterprise", StringComparison.Ordinal) ?? false))
            .Distinct()
            .ToArray();

        // Both full and simple names are compared, so a simple name shared by types in different
        // namespaces yields several matches.
        var exact = candidates.Where(t =>
            string.Equals(t.FullName, typeKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.Name, typeKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Exactly one match is returned. More than one is reported as ambiguous, listing the full
        // names to choose from.
        if (exact.Length == 1)
        {
            return exact[0];
        }
        if (exact.Length > 1)
        {
            throw new ArgumentException($"Type name '{typeKey}' is ambiguous. Use one of: {string.Join(", ", exact.Select(t => t.FullName))}");
        }

        // With no match, the error lists at most 40 candidate full names in alphabetical order.
        var available = string.Join(", ", candidates.Select(t => t.FullName).OrderBy(n => n).Take(40));
        throw new ArgumentException($"No concrete type '{typeKey}' assignable to {expectedType.FullName}. Available types: {available}");
    }

    /// <summary>
    /// Assemblies that load only in part still contribute the types that did load. Any other
    /// failure contributes no types, so one bad assembly does not stop the search.
    /// </summary>
    private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null)!;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Describes a target with string ids, or null when absent, its kind, runtime type full name,
    /// display name, graph path and parent id.
    /// </summary>
    private static object TargetDto(ConfigObjectGraph.Entry entry)
        => new
        {
            id = entry.Id?.ToString(),
            kind = entry.Kind,
            type = entry.Value.GetType().FullName,
            name = ConfigObjectGraph.ReadName(entry.Value),
            path = entry.Path,
            parentId = entry.ParentId?.ToString()
        };

    /// <summary>
    /// Edit metadata is resolved once and feeds both the flag fields and the nested help. Strings
    /// count as IEnumerable but are not reported as collections. The value is projected to depth 2
    /// with the property's sensitivity applied.
    /// </summary>
    private static object PropertyDto(object owner, PropertyInfo property, object? value)
    {
        var help = ConfigurationEditPolicy.Resolve(owner, property);
        return new
        {
            name = property.Name,
            type = property.PropertyType.FullName,
            canWrite = property.CanWrite,
            editable = help.Editable,
            persistence = help.Persistence.ToString(),
            identity = help.Identity,
            isCollection = typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                           && property.PropertyType != typeof(string),
            value = ToSafeValue(value, 2, property),
            help = PropertyHelpDto(help, property)
        };
    }

    /// <summary>
    /// Resolves metadata from the owner and property, then builds the same help shape as the
    /// metadata overload.
    /// </summary>
    private static object PropertyHelpDto(object owner, PropertyInfo property)
        => PropertyHelpDto(
            ConfigurationEditPolicy.Resolve(owner, property),
            property);

    private static object PropertyHelpDto(
        Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationPropertyMetadata metadata,
        PropertyInfo? property = null)
    {
        // Without a property there are no suggestions. Otherwise up to five catalog matches are
        // requested, and each is kept only if it scores at least 20 or matches the property
        // exactly. Matches whose text exactly repeats the description are dropped.
        var tooltipSuggestions = property is null
            ? []
            : Brateria.Enterprise.Common.ConfigurationMetadata.LegacyConfigurationTooltipCatalog
                .FindMatches(property, metadata.DisplayName, 5)
                .Where(match => match.Score >= 20 || match.ExactPropertyMatch)
                .Where(match => !string.Equals(
                    match.Text,
                    metadata.Description,
                    StringComparison.Ordinal))
                .ToArray();
        return new
        {
            key = metadata.Key,
            displayName = metadata.DisplayName,
            description = metadata.Description,
            tooltipText = metadata.TooltipText,
            helpSource = metadata.HelpSource,
            example = metadata.Example,
            unit = metadata.Unit,
            dependsOn = metadata.DependsOn,
            requiredWhen = metadata.RequiredWhen,
            validationHint = metadata.ValidationHint,
            sensitive = metadata.Sensitive,
            persistence = metadata.Persistence.ToString(),
            editable = metadata.Editable,
            identity = metadata.Identity,
            referenceKind = metadata.ReferenceKind,
            defaultValue = metadata.HasDefaultValue
                ? (object?)metadata.DefaultValue
                : null,
            constraints = metadata.Constraints.Select(constraint => new
            {
                kind = constraint.Kind,
                minimum = (object?)constraint.Minimum,
                maximum = (object?)constraint.Maximum,
                pattern = constraint.Pattern,
                message = constraint.Message
            }).ToArray(),
            allowedValues = metadata.AllowedValues.Select(value => new
            {
                name = value.Name,
                value = (object?)value.Value,
                description = value.Description
            }).ToArray(),
            tooltipSuggestions = tooltipSuggestions.Select(match => new
            {
                key = match.Key,
                text = match.Text,
                label = match.Label,
                score = match.Score,
                exactPropertyMatch = match.ExactPropertyMatch
            }).ToArray()
        };
    }

    /// <summary>
    /// Each top-level call starts the five-argument overload with its own empty identity set,
    /// compared by reference rather than Equals, and with sensitivity off.
    /// </summary>
    private static object? ToSafeValue(
        object? value,
        int depth,
        string? propertyName = null)
        => ToSafeValue(
            value,
            depth,
            propertyName,
            new HashSet<object>(ReferenceEqualityComparer.Instance),
            false);

    /// <summary>
    /// Sensitivity comes from the property's resolved metadata. With no property, the name is null
    /// and the value is not treated as sensitive.
    /// </summary>
    private static object? ToSafeValue(object? value, int depth, PropertyInfo? property)
        => ToSafeValue(
            value,
            depth,
            property?.Name,
            new HashSet<object>(ReferenceEqualityComparer.Instance),
            property is not null
                && Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationPropertyMetadataResolver
                    .Resolve(property).Sensitive);
}
