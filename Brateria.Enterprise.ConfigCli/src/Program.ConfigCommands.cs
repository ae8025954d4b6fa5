/*
 * Implements the configuration CLI commands inspect, new-config, list-objects, describe, save,
 * migrate-secrets, enable/disable, set and clone-profile as static methods on the partial Program
 * class. Most commands read the static shared collections (CoreSettings.AccountList,
 * ProfilesCollection, the validation rule, field formatter and locator collections) rather than
 * the CoreSettings instance they receive. Each command writes one JSON object to standard output,
 * serialized with JsonOptions, and returns an exit code. Editing commands change in-memory objects
 * and then hand off to SaveAndEmit; failures go through EmitError, usually with exit code 3. The
 * commands share state through Global, _force, _currentSourcePath and _baselineIdMultiplicity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.IO;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Builds a read-only JSON snapshot of the loaded configuration. The settings argument supplies
    /// only the audit fields; every list comes from the static collections, and a null collection
    /// is reported as empty.
    /// </summary>
    private static int InspectCommand(CoreSettings settings)
    {
        var accounts = (CoreSettings.AccountList ?? new List<BaseAccountSettings>())
            .Select(a => new
            {
                id = a.Id.ToString(),
                name = a.Name,
                enabled = a.Enabled,
                accountType = a.AccountType.ToString(),
            })
            .ToArray();

        // A profile that is not a Workflow, or a Workflow whose Activities is null, gets a null
        // activities array. Each activity's connectsTo lists the TargetId of every endpoint, or is
        // empty when EndPoints is null.
        var workflows = (ProfilesCollection.WorkflowProfiles ?? new List<SettingsProfile>())
            .Select(w => new
            {
                name = w.Name,
                id = w.Id.ToString(),
                activities = (w is Workflow wf)
                    ? wf.Activities?.Select(a => new
                        {
                            id = a.Id.ToString(),
                            type = a.ActivityType.ToString(),
                            name = a.Name,
                            connectsTo = (a.EndPoints ?? new List<WorkflowEndPoint>())
                                .Select(e => e.TargetId.ToString()).ToArray(),
                        }).ToArray()
                    : null,
            })
            .ToArray();

        // Lists only the profile collections whose static value is a non-empty
        // List<SettingsProfile>, largest first. A property holding any other type casts to null
        // and is skipped.
        var profileCounts = ProfileListProperties()
            .Select(p => new { name = p.Name, list = p.GetValue(null) as List<SettingsProfile> })
            .Where(x => x.list is not null && x.list.Count > 0)
            .Select(x => new { name = x.name, count = x.list!.Count })
            .OrderByDescending(x => x.count)
            .ToArray();

        var validationRules = (ValidationRulesCollection.AllItems ?? new List<ValidationRuleBase>())
            .Select(r => new { id = r.Id.ToString(), name = r.Name, type = r.ValidationRuleType.ToString() })
            .ToArray();

        var fieldFormatters = (FieldFormattersCollection.AllItems ?? new List<FieldFormatterBase>())
            .Select(f => new { id = f.Id.ToString(), name = f.Name, type = f.FieldFormatterType.ToString() })
            .ToArray();

        var locators = (LocatorsCollection.AllItems ?? new List<BaseLocator>())
            .Select(l => new { id = l.Id.ToString(), name = l.Name, type = l.LocatorType.ToString() })
            .ToArray();

        // The counts are taken from the arrays built above, so they always match the arrays that
        // are serialized. enabledAccountCount counts only accounts whose Enabled is true.
        // coreVersion is null when the Core assembly or its version cannot be read.
        var output = new
        {
            command = "inspect",
            ok = true,
            loadedConfigId = Global.LoadedConfigId.ToString(),
            coreVersion = Assembly.GetAssembly(typeof(CoreSettings))?.GetName().Version?.ToString(),
            createdBy = settings.CreatedBy,
            modifiedBy = settings.ModifiedBy,
            modifiedDateTime = settings.ModifiedDateTime.ToString("yyyy-MM-ddTHH:mm:ss"),
            accountCount = accounts.Length,
            enabledAccountCount = accounts.Count(a => a.enabled),
            workflowCount = workflows.Length,
            validationRuleCount = validationRules.Length,
            fieldFormatterCount = fieldFormatters.Length,
            locatorCount = locators.Length,
            accounts,
            workflows,
            validationRules,
            fieldFormatters,
            locators,
            profileCollections = profileCounts,
        };

        Console.WriteLine(JsonSerializer.Serialize(output, JsonOptions));
        // Inspect has no failure path of its own and returns 0.
        return 0;
    }

    /// <summary>
    /// Creates a fresh config from the shipped defaults and saves it at the requested path.
    /// </summary>
    private static int NewConfigCommand(string outPath)
    {
        // Any exception, including one from loading the embedded defaults, becomes exit code 3
        // reported against the raw outPath rather than the resolved path.
        try
        {
            string resolved = Path.GetFullPath(outPath);

            // An existing file is overwritten only when _force is set. Otherwise the command stops
            // before any shared collection is cleared.
            if (File.Exists(resolved) && !_force)
            {
                return EmitError(
                    resolved,
                    "Output already exists. Pass --force to replace it.",
                    null,
                    exitCode: 3);
            }

            // GetDirectoryName returns null for a root path, and the directory is then not
            // created. CreateDirectory creates any missing parent folders and does nothing when
            // the folder already exists.
            string? directory = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Replaces the contents of the shared collections, so it must run before the profile
            // and account counts below are taken.
            var settings = CreateDefaultSettings();

            // The saved configuration's folder is the project root.
            Global.LoadedProjectFolder = directory;
            // Records the resolved output path as the current source for the rest of the process.
            _currentSourcePath = resolved;

            // Adds up the profiles flagged IsDefault across every profile list. For example, one
            // list with 3 default profiles and another with 2 gives 5. Null lists are skipped.
            int profileCount = ProfileListProperties()
                .Select(p => p.GetValue(null) as List<SettingsProfile>)
                .Where(l => l is not null)
                .Sum(l => l!.Count(p => p.IsDefault));

            // source is null because the new configuration was not read from any file.
            return SaveAndEmit(settings, "new-config", source: null, outPath: resolved,
                change: new
                {
                    loadedConfigId = Global.LoadedConfigId.ToString(),
                    defaultProfileCount = profileCount,
                    accountCount = CoreSettings.AccountList.Count,
                });
        }
        catch (Exception ex)
        {
            return EmitError(outPath, ex.Message, ex.GetType().Name, exitCode: 3);
        }
    }

    /// <summary>
    /// Builds an empty CoreSettings and fills the shared collections only from the
    /// DefaultProfiles.xml resource embedded in the Core assembly.
    /// </summary>
    private static CoreSettings CreateDefaultSettings()
    {
        // Suppress the constructor's default profile loading; we load from the embedded
        // defaults below.
        var previousAssembly = Global.ExecutingAssembly;
        CoreSettings settings;
        try
        {
            // The finally block restores the previous ExecutingAssembly even if the constructor
            // throws, so later code does not see the Unknown value.
            Global.ExecutingAssembly = ExecutingAssembly.Unknown;
            settings = new CoreSettings();
        }
        finally
        {
            Global.ExecutingAssembly = previousAssembly;
        }

        // Drop anything already loaded into the shared collections.
        LocatorsCollection.ClearCollections();
        DatabasesCollection.ClearCollections();
        ValidationRulesCollection.ClearCollections();
        FieldFormattersCollection.ClearCollections();
        ProjectsCollection.ClearCollections();

        var xmlDoc = new System.Xml.XmlDocument();
        // The resource name must match exactly. A missing assembly and a missing resource both end
        // in InvalidOperationException, which NewConfigCommand turns into exit code 3.
        using var stream = Assembly.GetAssembly(typeof(CoreSettings))
            ?.GetManifestResourceStream("Brateria.Enterprise.Core.DefaultProfiles.xml")
            ?? throw new InvalidOperationException("Embedded DefaultProfiles.xml was not found.");

        xmlDoc.Load(stream);
        // SelectSingleNode with a bare name matches only a root element called Configuration.
        var node = xmlDoc.SelectSingleNode("Configuration")
            ?? throw new InvalidOperationException("Embedded DefaultProfiles.xml has no Configuration root.");

        ProfilesCollection.LoadContentSettingsFromXml(node, true, false, Global.LoadedConfigId, true, false);
        // Captures the id multiplicity after the defaults are loaded, so the baseline describes
        // the freshly built configuration.
        _baselineIdMultiplicity = CaptureIdMultiplicity(settings);
        return settings;
    }

    /// <summary>
    /// Lists every object that ConfigObjectGraph.Build finds. A blank kindFilter keeps all entries;
    /// otherwise Kind must match the filter, ignoring case.
    /// </summary>
    private static int ListObjectsCommand(CoreSettings settings, string? kindFilter)
    {
        var entries = ConfigObjectGraph.Build(settings);
        if (!string.IsNullOrWhiteSpace(kindFilter))
            entries = entries.Where(e =>
                string.Equals(e.Kind, kindFilter, StringComparison.OrdinalIgnoreCase));

        // Sorting by kind, then name, then path keeps the output order stable between runs. id and
        // parentId are null for entries without them, and inCollection is true when the entry sits
        // in a parent list.
        var objects = entries
            .Select(e => new
            {
                id = e.Id?.ToString(),
                kind = e.Kind,
                type = e.Value.GetType().FullName,
                name = ConfigObjectGraph.ReadName(e.Value),
                path = e.Path,
                parentId = e.ParentId?.ToString(),
                inCollection = e.ParentList is not null,
            })
            .OrderBy(o => o.kind)
            .ThenBy(o => o.name)
            .ThenBy(o => o.path)
            .ToArray();

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            command = "list-objects",
            ok = true,
            kindFilter = kindFilter,
            count = objects.Length,
            objects,
        }, JsonOptions));
        return 0;
    }

    /// <summary>
    /// Runs in one of two modes. With a path, it reports a single resolved value. Without a path,
    /// it reports every readable property of the selected object.
    /// </summary>
    private static int DescribeCommand(CoreSettings settings, string selector, string? path)
    {
        try
        {
            var entry = ConfigObjectGraph.Find(settings, selector);
            if (!string.IsNullOrWhiteSpace(path))
            {
                object? value = ResolveValue(entry.Value, path);
                // ResolvePath walks the same path again only to get the owning object and
                // PropertyInfo for PropertyDto. The list index it returns is ignored here.
                var (parent, property, _) = ResolvePath(entry.Value, path);
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    command = "describe",
                    target = TargetDto(entry),
                    value = PropertyDto(parent, property, value),
                }, JsonOptions));
                return 0;
            }

            // Includes static as well as instance properties, and skips indexers and write-only
            // properties. Sorting by name keeps the output order stable.
            var properties = entry.Value.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead)
                .OrderBy(p => p.Name)
                .Select(p =>
                {
                    object? value = null;
                    // Static getters are invoked with a null target. A getter that throws is
                    // reported as null instead of failing the whole command.
                    try { value = p.GetValue(p.GetMethod?.IsStatic == true ? null : entry.Value); }
                    catch { /* unreadable property; report as null */ }
                    return (object)PropertyDto(entry.Value, p, value);
                })
                .ToArray();

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                command = "describe",
                target = TargetDto(entry),
                typeName = entry.Value.GetType().FullName,
                propertyCount = properties.Length,
                properties,
                source = "description contains Core attribute metadata when available. WPF-only resource tooltips are not part of the headless model.",
            }, JsonOptions));
            return 0;
        }
        catch (Exception ex)
        {
            // Errors from Find or from path resolution are reported against the selector, not a
            // file path.
            return EmitError(selector, ex.Message, ex.GetType().Name, exitCode: 3);
        }
    }

    private static int SaveCommand(CoreSettings settings, string? source, string outPath)
    {
        // Saves without any edit, so the change payload is an empty object.
        return SaveAndEmit(settings, "save", source, outPath, change: new { }, buildScripts: true);
    }

    private static int MigrateSecretsCommand(string[] args)
    {
        if (!ConfigSecretMigrationOptions.TryParse(args, out var options, out var error))
        {
            // A parse failure is reported against the first argument, or against null when there
            // are no arguments.
            return EmitError(args.FirstOrDefault(), error!, exitCode: 3);
        }

        try
        {
            var report = ConfigSecretMigrator.Migrate(options!);
            Console.WriteLine(JsonSerializer.Serialize(report, JsonOptions));
            // Exit code 1 signals that at least one plain path value could not be read; the report
            // is still printed first.
            return report.PlainPathValuesUnreadable > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            return EmitError(options!.OutputPath, ex.Message, ex.GetType().Name, exitCode: 3);
        }
    }

    /// <summary>
    /// Sets or clears Enabled on the account that FindAccount returns for accountKey, then saves.
    /// If no account is found, nothing is saved.
    /// </summary>
    private static int SetEnabledCommand(CoreSettings settings, string accountKey, string outPath, bool enabled)
    {
        var account = FindAccount(accountKey);
        if (account is null)
        {
            return EmitError(outPath, $"Account not found by id or name: {accountKey}", exitCode: 3);
        }

        // The old value is captured before the change so that the change payload can show both
        // values.
        var previous = account.Enabled;
        account.Enabled = enabled;

        // The WriteExpectation carries the account id, the Enabled property and the new value to
        // SaveAndEmit.
        return SaveAndEmit(settings, enabled ? "enable" : "disable", source: null, outPath: outPath,
            change: new
            {
                target = new { id = account.Id.ToString(), name = account.Name },
                property = "Enabled",
                previousValue = previous,
                newValue = enabled,
            },
            expectation: new WriteExpectation(account.Id.ToString(), "Enabled", enabled), buildScripts: true);
    }

    /// <summary>
    /// Sets a single property or list element, reached through a path from the selected object, by
    /// converting the text value, then saves. Every rejection happens before SaveAndEmit, so a
    /// failed set writes nothing.
    /// </summary>
    private static int SetCommand(CoreSettings settings, string outPath, string selector, string property, string value)
    {
        ConfigObjectGraph.Entry entry;
        try
        {
            entry = ConfigObjectGraph.Find(settings, selector);
        }
        catch (Exception ex)
        {
            return EmitError(outPath, ex.Message, ex.GetType().Name, exitCode: 3);
        }

        object obj = entry.Value;

        object? previous, converted, host = null;
        PropertyInfo? previousProperty = null;
        try
        {
            // A non-negative index means the final path step addresses a list element, not the
            // property itself.
            var (parent, targetProp, index) = ResolvePath(obj, property);
            host = parent;
            previousProperty = targetProp;

            // Check the edit policy before dereferencing the target.
            ConfigurationEditPolicy.EnsureCanMutate(parent, targetProp, index < 0);

            // Static properties are read and written with a null target.
            object? actualHost = targetProp.GetMethod?.IsStatic == true ? null : parent;
            if (index >= 0)
            {
                if (targetProp.GetValue(actualHost) is not IList list)
                {
                    return EmitError(outPath, $"Property '{property}' is not an indexable list", exitCode: 3);
                }
                if (list.IsReadOnly)
                {
                    return EmitError(outPath, $"List '{property}' is read-only", exitCode: 3);
                }

                previous = list[index];
                // The element type comes from the list's declared type, then from the current
                // element's runtime type, and finally falls back to string. For example, a list
                // with no known element type whose slot is null converts the value as a string.
                var elementType = ConfigObjectGraph.GetListElementType(list.GetType())
                    ?? previous?.GetType() ?? typeof(string);
                converted = ConvertValue(elementType, value);
                list[index] = converted;
            }
            else
            {
                if (!targetProp.CanWrite)
                {
                    return EmitError(outPath, $"Property '{property}' is read-only", exitCode: 3);
                }

                previous = targetProp.GetValue(actualHost);
                converted = ConvertValue(targetProp.PropertyType, value);
                // Validation runs before SetValue, so an invalid value leaves the property
                // unchanged.
                EnsurePropertyValueValid(parent, targetProp, converted);
                targetProp.SetValue(actualHost, converted);
            }
        }
        catch (Exception ex)
        {
            // Never echo the value back when it targets a sensitive property.
            bool sensitive = ConfigurationPropertyMetadataResolver.IsSensitiveName(property)
                || (previousProperty is not null && ConfigurationPropertyMetadataResolver.Resolve(previousProperty).Sensitive);
            // previousProperty is still null when ResolvePath itself threw, and then only the
            // check on the property name decides whether to redact.
            string displayedValue = sensitive ? "***redacted***" : value;
            return EmitError(outPath, $"Could not set '{property}' to '{displayedValue}': {ex.Message}", ex.GetType().Name, exitCode: 3);
        }

        // previousProperty is not null here, because the only path that reaches this point set it
        // from ResolvePath.
        return SaveAndEmit(settings, "set", source: null, outPath: outPath,
            change: new
            {
                target = TargetDto(entry),
                property,
                propertyType = previousProperty!.PropertyType.FullName,
                previousValue = ToSafeValue(previous, 2, previousProperty),
                newValue = ToSafeValue(converted, 2, previousProperty),
                help = PropertyHelpDto(host, previousProperty),
            },
            expectation: new WriteExpectation(selector, property, converted), buildScripts: true);
    }

    /// <summary>
    /// Copies the profile with the given Guid into the same list that holds the original, then
    /// saves.
    /// </summary>
    private static int CloneProfileCommand(CoreSettings settings, string outPath, string profileId, string newName)
    {
        if (!Guid.TryParse(profileId, out var id))
            return EmitError(outPath, $"Not a valid profile id: {profileId}", exitCode: 3);

        // FindProfileWithList returns the profile, the list that owns it and the name of that list
        // property. The name is reported as profileList.
        var (source, owner, listProperty) = FindProfileWithList(id);
        if (source is null)
            return EmitError(outPath, $"No profile found with id: {id}", exitCode: 3);

        SettingsProfile clone;
        int clonedChildCount = 0;
        try
        {
            // A blank newName produces the source name with " (copy)" added, so "Invoice" becomes
            // "Invoice (copy)".
            clone = BuildClone(source, string.IsNullOrWhiteSpace(newName) ? source.Name + " (copy)" : newName,
                out clonedChildCount);
        }
        catch (Exception ex)
        {
            return EmitError(outPath, $"Could not clone profile {id}: {ex.Message}", ex.GetType().Name, exitCode: 3);
        }

        // The clone is added only after BuildClone succeeds, so a failed clone leaves the owning
        // list unchanged.
        owner.Add(clone);

        return SaveAndEmit(settings, "clone-profile", source: null, outPath: outPath,
            change: new
            {
                profileList = listProperty,
                sourceId = id.ToString(),
                cloneId = clone.Id.ToString(),
                cloneName = clone.Name,
                clonedChildCount,
            }, buildScripts: true);
    }
}
