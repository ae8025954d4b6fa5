/*
 * Finds configuration objects by id or name, builds per-object property snapshots for change
 * reports, and commits an edited CoreSettings to disk. SaveAndEmit is the write path. It takes an
 * exclusive lock file, checks an optional expected hash and checks for duplicate IDs. It can then
 * validate and build scripts, serialize to a temporary file, reload it and compare the identity
 * sets, and finally swap the file into place unless this is a dry run. Duplicate checks allow each
 * ID as many occurrences as _baselineIdMultiplicity records, which is a map of the shape
 * CaptureIdMultiplicity builds. Snapshots from CaptureSemanticObject feed SemanticObjectChangeDto,
 * which reports only properties whose fingerprints differ.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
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
    /// <summary>
    /// Returns null for a null template; otherwise it returns a result object whose
    /// workspaceUpdated flag says whether AddDocumentDefault ran without throwing.
    /// </summary>
    private static object? MaterializeScriptTemplate(ConfigurationScriptTemplate? template)
    {
        if (template is null) return null;
        // An invalid class name skips the workspace call entirely, so the result still carries the
        // names but workspaceUpdated is false.
        if (!ScriptHandler.IsValidClassName(template.ClassName))
            return new { className = template.ClassName, interfaceName = template.FolderName, defaultName = template.DefaultName, workspaceUpdated = false, note = "The generated object was saved, but its name is not a valid script class name." };
        try
        {
            ScriptHandler.AddDocumentDefault(template.ClassName, template.FolderName, template.DefaultName);
            return new { className = template.ClassName, interfaceName = template.FolderName, defaultName = template.DefaultName, workspaceUpdated = true, note = (string?)null };
        }
        catch (Exception ex)
        {
            // Any failure from the workspace call becomes a note on the result instead of
            // propagating, so the save that produced the template is not undone.
            return new { className = template.ClassName, interfaceName = template.FolderName, defaultName = template.DefaultName, workspaceUpdated = false, note = $"No local scripting workspace was updated: {ex.Message}" };
        }
    }

    /// <summary>
    /// The key uses a non-empty Id when there is one and the graph path otherwise. An entry of kind
    /// "Rule" with an Id therefore gets "Rule|FullTypeName|guid", which does not change when its
    /// path changes.
    /// </summary>
    private static SemanticObject CaptureSemanticObject(ConfigObjectGraph.Entry entry)
    {
        var propertyGuid = entry.Id is { } rawId && rawId != Guid.Empty ? rawId.ToString() : null;
        var key = propertyGuid is not null ? $"{entry.Kind}|{entry.Value.GetType().FullName}|{propertyGuid}" : $"{entry.Kind}|{entry.Value.GetType().FullName}|{entry.Path}";
        var value = new SemanticObject { Key = key, Id = propertyGuid, Kind = entry.Kind, Type = entry.Value.GetType().FullName!, Name = ConfigObjectGraph.ReadName(entry.Value), Path = entry.Path };
        // Properties are visited in ordinal name order. Only readable, non-indexed properties that
        // the edit policy marks as persisted and that hold leaf values are recorded.
        foreach (var property in entry.Value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(property => property.CanRead && property.GetIndexParameters().Length == 0).OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            var metadata = ConfigurationEditPolicy.Resolve(entry.Value, property);
            if (metadata.Persistence != ConfigurationPersistence.Persisted) continue;
            object? raw;
            // A getter that throws leaves that property out of the snapshot rather than failing
            // the whole capture.
            try { raw = property.GetValue(entry.Value); }
            catch { continue; }
            if (!IsSemanticLeaf(raw, property.PropertyType)) continue;
            var fingerprint = ComparisonFingerprint(raw);
            if (metadata.Sensitive)
            {
                // For sensitive values the fingerprint becomes the lowercase hex SHA-256 of the
                // plain fingerprint, so changes are still detected while the value itself is
                // stored only as redacted.
                fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))).ToLowerInvariant();
                value.Properties[property.Name] = new(fingerprint, "***redacted***", true, metadata.ReferenceKind);
            }
            else value.Properties[property.Name] = new(fingerprint, ToSafeValue(raw, 5, property), false, metadata.ReferenceKind);
        }
        return value;
    }

    /// <summary>
    /// Null values and scalar declared types are leaves. Otherwise only an IList qualifies, and
    /// only when its element type is scalar (object is used when the type can't be resolved) and
    /// every non-null item is scalar.
    /// </summary>
    private static bool IsSemanticLeaf(object? value, Type declaredType)
    {
        if (value is null || ConfigObjectGraph.IsScalar(declaredType)) return true;
        return value is IList list && (ConfigObjectGraph.GetListElementType(list.GetType()) ?? typeof(object)) is var elementType && ConfigObjectGraph.IsScalar(elementType) &&
               list.Cast<object?>().All(item => item is null || ConfigObjectGraph.IsScalar(item.GetType()));
    }

    private static object SemanticObjectDto(SemanticObject value) => new { key = value.Key, id = value.Id, kind = value.Kind, type = value.Type, name = value.Name, path = value.Path };

    private static object? SemanticObjectChangeDto(SemanticObject before, SemanticObject after)
    {
        // The union of both name sets means a property present on just one side is compared
        // against null, so it is reported as a change.
        var properties = before.Properties.Keys.Union(after.Properties.Keys).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        var changes = properties.Where(property => before.Properties.GetValueOrDefault(property)?.Fingerprint != after.Properties.GetValueOrDefault(property)?.Fingerprint)
            .Select(property =>
            {
                var oldValue = before.Properties.GetValueOrDefault(property);
                var newValue = after.Properties.GetValueOrDefault(property);
                var sensitive = oldValue?.Sensitive == true || newValue?.Sensitive == true;
                var referenceKind = newValue?.ReferenceKind ?? oldValue?.ReferenceKind;
                // A change counts as a reference when metadata gives a reference kind or the name
                // ends in "Id" with ordinal case: "LocatorId" matches but "Guid" does not. If
                // either side is sensitive, both sides are redacted.
                return new { property, kind = referenceKind is not null || property.EndsWith("Id", StringComparison.Ordinal) ? "reference" : "property", referenceKind, sensitive, before = sensitive ? "***redacted***" : oldValue?.Display, after = sensitive ? "***redacted***" : newValue?.Display };
            })
            .ToArray();
        // Returns null when no property changed and the name and type are the same, so callers can
        // drop objects that are unchanged.
        if (changes.Length == 0 && before.Name == after.Name && before.Type == after.Type) return null;
        return new { key = before.Key, id = before.Id, kind = before.Kind, type = after.Type, name = new { before = before.Name, after = after.Name }, properties = changes };
    }

    /// <summary>
    /// Only public static properties typed exactly List&lt;SettingsProfile&gt; are treated as
    /// profile lists.
    /// </summary>
    private static IEnumerable<PropertyInfo> ProfileListProperties() =>
        typeof(ProfilesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(List<SettingsProfile>));

    /// <summary>
    /// When the text parses as a Guid but no account has that Id, the lookup falls back to a
    /// case-insensitive name match, so a name that looks like a GUID is still found. A null account
    /// list is treated as empty.
    /// </summary>
    private static BaseAccountSettings? FindAccount(string idOrName)
    {
        var list = CoreSettings.AccountList ?? [];
        if (Guid.TryParse(idOrName, out var id) && list.FirstOrDefault(a => a.Id == id) is { } byId) return byId;
        return list.FirstOrDefault(a => string.Equals(a.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    private static BaseAccountSettings? FindAccountById(Guid id) =>
        (CoreSettings.AccountList ?? []).FirstOrDefault(a => a.Id == id);

    private static SettingsProfile? FindProfileById(Guid id) => FindProfileWithList(id).Profile;

    /// <summary>
    /// Returns the first match in reflection order, together with its owning list and property
    /// name, so callers can edit the list in place. All three items are null when nothing matches
    /// or a property holds null.
    /// </summary>
    private static (SettingsProfile? Profile, List<SettingsProfile>? List, string? Property) FindProfileWithList(Guid id)
    {
        foreach (var prop in ProfileListProperties())
        {
            if (prop.GetValue(null) is not List<SettingsProfile> list) continue;
            if (list.FirstOrDefault(p => p.Id == id) is { } profile) return (profile, list, prop.Name);
        }
        return (null, null, null);
    }

    private static ValidationRuleBase? FindRule(string idOrName)
    {
        // Follows the same rule as FindAccount: an id match first, then a case-insensitive name
        // match, with a null collection treated as empty.
        var rules = ValidationRulesCollection.AllItems ?? [];
        if (Guid.TryParse(idOrName, out var id) && rules.FirstOrDefault(r => r.Id == id) is { } byId) return byId;
        return rules.FirstOrDefault(r => string.Equals(r.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    private static FieldFormatterBase? FindFormatter(string idOrName)
    {
        var formatters = FieldFormattersCollection.AllItems ?? [];
        if (Guid.TryParse(idOrName, out var id) && formatters.FirstOrDefault(f => f.Id == id) is { } byId) return byId;
        return formatters.FirstOrDefault(f => string.Equals(f.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    private static BaseLocator? FindLocator(string idOrName)
    {
        // The id lookup goes through GetItem rather than a scan, and a miss falls through to the
        // name match.
        if (Guid.TryParse(idOrName, out var id) && LocatorsCollection.GetItem(id) is { } byId) return byId;
        return (LocatorsCollection.AllItems ?? []).FirstOrDefault(l => string.Equals(l.Name, idOrName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The project root comes from _scriptProjectRoot or, failing that, the directory of the source
    /// file. Global.LoadedProjectFolder is set even when no Assemblies folder exists, and every
    /// exception is swallowed, so loading is best-effort.
    /// </summary>
    private static void TryLoadScriptAssemblies(string source)
    {
        try
        {
            var projectRoot = string.IsNullOrWhiteSpace(_scriptProjectRoot)
                ? Path.GetDirectoryName(Path.GetFullPath(source))
                : _scriptProjectRoot;
            if (string.IsNullOrEmpty(projectRoot)) return;
            Global.LoadedProjectFolder = projectRoot;
            var dir = Path.Combine(projectRoot, "Assemblies");
            if (Directory.Exists(dir))
                new ScriptAssemblyLoader().LoadScriptAssemblies(dir, Global.LoadedConfigId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the exception message is kept, not the exception object.
    /// </summary>
    private static IReadOnlyList<TestProgressDiagnostic> ToProgressDiagnostics(IEnumerable<ProgressMessage> messages) =>
        messages.Select(message => new TestProgressDiagnostic(message.Type.ToString(), message.Text, message.Exception?.Message)).ToArray();

    private static int SaveAndEmit(CoreSettings settings, string command, string source, string outPath, object? change, WriteExpectation? expectation = null, bool buildScripts = true)
    {
        // The return value is the exit code from EmitError or EmitSaved; every failure path shown
        // uses 3.
        var fullOutput = Path.GetFullPath(outPath);
        var directory = Path.GetDirectoryName(fullOutput) ?? Directory.GetCurrentDirectory();
        // Temporary and backup names carry a fresh GUID and live in the output directory, so
        // File.Replace and File.Move work within one folder.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(fullOutput)}.{Guid.NewGuid():N}.tmp");
        var backup = Path.Combine(directory, $".{Path.GetFileName(fullOutput)}.{Guid.NewGuid():N}.bak");
        var lockPath = fullOutput + ".brateria.lock";
        FileStream? writeLock = null;
        List<ValidateResult>? validation = null;
        string? validationException = null;
        string? beforeHash = null;
        try
        {
            if (_loadExternalProjects)
                return EmitError(fullOutput, "Writes are disabled while --external-projects is active. Edit the linked project's .ocf directly, then run project-check on the parent.", "ExternalProjectReadOnlyException", 3);
            Directory.CreateDirectory(directory);
            // FileShare.None makes a second writer fail here with IOException. writeLock is still
            // null at that point, so the filtered catch below reports it as a lock failure.
            writeLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // beforeHash stays null for a missing file, so any expected hash fails the
            // precondition when there is no file to check.
            if (File.Exists(fullOutput)) beforeHash = ComputeSha256(fullOutput);
            if (!string.IsNullOrWhiteSpace(_expectedOutputHash) && !string.Equals(beforeHash, NormalizeHash(_expectedOutputHash), StringComparison.OrdinalIgnoreCase))
                return EmitError(fullOutput, $"Write precondition failed. Expected SHA-256 '{_expectedOutputHash}', current value is '{beforeHash ?? "<missing>"}'.", "WritePreconditionException", 3);
            // A duplicate ID throws here and ends in the general catch before any validation or
            // file work.
            EnsureStructuralIntegrity(settings);
            if (_validateAfterWrite)
            {
                try { validation = RunValidation(settings, _validationMode); }
                catch (Exception ex) { validationException = ex.Message; }
                // Only Error-weight results block the write; a validator that throws blocks it too
                // unless --allow-invalid is given.
                var hardErrors = validation is null ? 0 : FlattenValidation(validation).Count(result => result.Weight == ValidateResult.Weights.Error);
                if (!_allowInvalid && (hardErrors > 0 || validationException is not null))
                    return EmitSaved(command, source, fullOutput, change, validation, validationException, false, _dryRun, null, beforeHash, null, "Validation rejected the mutation before the output file was changed. Pass --allow-invalid to commit it explicitly.");
            }
            string? mirrorError = null;
            if (buildScripts)
            {
                // Console output is redirected while scripts build so it does not mix with this
                // command's output. The original writer is restored in finally, even if the build
                // throws.
                var provider = Console.Out;
                using var captured = new StringWriter(CultureInfo.InvariantCulture);
                try { Console.SetOut(captured); mirrorError = BuildScriptsIfPresent(fullOutput); }
                finally { Console.SetOut(provider); }
            }
            if (!string.IsNullOrWhiteSpace(mirrorError))
                return EmitError(fullOutput, mirrorError, "ScriptBuildException", 3);
            // The identity set is captured before serializing and compared with a fresh reload of
            // the temporary file. Both arrays are sorted, so both missing objects and changed
            // duplicate counts fail the check.
            var before = CaptureIdentitySet(settings);
            settings.SaveToXml(temporary);
            var temporaryLength = new FileInfo(temporary).Length;
            var roundTrip = new CoreSettings();
            roundTrip.LoadFromXml(temporary, true, true);
            EnsureStructuralIntegrity(roundTrip);
            var after = CaptureIdentitySet(roundTrip);
            if (!before.SequenceEqual(after, StringComparer.Ordinal))
                throw new InvalidDataException($"Round-trip verification changed the configurable object set. Missing: [{string.Join(", ", before.Except(after).Take(5))}]. Added: [{string.Join(", ", after.Except(before).Take(5))}].");
            VerifyExpectation(roundTrip, expectation);
            var temporaryHash = ComputeSha256(temporary);
            // A dry run stops after verification; the temporary file is still removed in finally
            // and the output is never touched.
            if (_dryRun)
            {
                return EmitSaved(command, source, fullOutput, change, validation, validationException, false, true, temporaryHash, beforeHash, temporaryLength, "Dry-run succeeded; serialization and Core round-trip verification passed.");
            }
            if (File.Exists(fullOutput))
            {
                // An existing file is swapped in with a backup, which is then deleted. A new file
                // is simply moved into place.
                File.Replace(temporary, fullOutput, backup, ignoreMetadataErrors: true);
                TryDeleteFile(backup);
            }
            else
            {
                File.Move(temporary, fullOutput);
            }
            // The reported hash and length are read back from the final file, not from the
            // temporary one.
            return EmitSaved(command, source, fullOutput, change, validation, validationException, true, false, ComputeSha256(fullOutput), beforeHash, new FileInfo(fullOutput).Length, "Atomic write and Core round-trip verification succeeded.");
        }
        catch (IOException ex) when (writeLock is null)
        {
            return EmitError(fullOutput, $"Could not acquire the configuration write lock: {ex.Message}", "ConfigurationLockedException", 3);
        }
        catch (Exception ex)
        {
            return EmitError(fullOutput, $"The configuration was not committed: {ex.Message}", ex.GetType().Name, 3);
        }
        finally
        {
            // Cleanup runs on every path. The lock file is deleted only when this call opened the
            // lock handle.
            TryDeleteFile(temporary);
            TryDeleteFile(backup);
            if (writeLock is not null)
            {
                writeLock.Dispose();
                TryDeleteFile(lockPath);
            }
        }
    }

    private static void EnsureStructuralIntegrity(CoreSettings settings)
    {
        // IDs are grouped over non-empty, stable addressable entries. An ID may appear up to
        // max(1, baseline count) times: with a baseline of 2, a third copy fails, and an ID
        // missing from the baseline fails on its second copy.
        var duplicates = ConfigObjectGraph.Build(settings)
            .Where(entry => entry.Id is { } id && id != Guid.Empty && IsStableAddressableIdentity(entry))
            .GroupBy(entry => entry.Id!.Value)
            .Where(group => group.Count() > Math.Max(1, _baselineIdMultiplicity.GetValueOrDefault(group.Key)))
            .Select(group => new { id = group.Key, paths = group.Select(entry => entry.Path).Distinct().Take(5).ToArray() })
            .ToArray();
        if (duplicates.Length != 0)
        {
            // The message lists at most five duplicate IDs, each with up to five distinct paths.
            var summary = string.Join("; ", duplicates.Take(5).Select(item => $"{item.id}: {string.Join(", ", item.paths)}"));
            throw new InvalidDataException("Duplicate configuration object IDs are not allowed. " + summary);
        }
    }


    /// <summary>
    /// Uses the same filter as EnsureStructuralIntegrity, so counts taken here line up with the
    /// limits checked there.
    /// </summary>
    private static Dictionary<Guid, int> CaptureIdMultiplicity(CoreSettings settings) =>
        ConfigObjectGraph.Build(settings)
            .Where(entry => entry.Id is { } id && id != Guid.Empty && IsStableAddressableIdentity(entry))
            .GroupBy(entry => entry.Id!.Value)
            .ToDictionary(group => group.Key, group => group.Count());

    /// <summary>
    /// Each entry becomes "FullTypeName|guid" in D format, sorted ordinally. Duplicates are kept so
    /// that the round-trip comparison also checks counts.
    /// </summary>
    private static string[] CaptureIdentitySet(CoreSettings settings) =>
        ConfigObjectGraph.Build(settings)
            .Where(entry => entry.Id is { } id && id != Guid.Empty && IsStableAddressableIdentity(entry))
            .Select(entry => $"{entry.Value.GetType().FullName}|{entry.Id:D}")
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// True only when the type has a public instance property named Id, matched without regard to
    /// case, and the edit policy marks that property as persisted.
    /// </summary>
    private static bool IsPersistedIdentity(ConfigObjectGraph.Entry entry)
    {
        var property = entry.Value.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return property is not null && ConfigurationEditPolicy.Resolve(entry.Value, property).Persistence == ConfigurationPersistence.Persisted;
    }
}
