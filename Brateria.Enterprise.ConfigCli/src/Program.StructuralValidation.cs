/*
 * Runs structural checks over a loaded configuration and builds warning results with triage help.
 * ValidateStructure reports duplicate or empty Ids in the object graph built from the settings. It
 * then runs ValidateWorkflowGraph on each workflow profile and each account's rulesflow, using the
 * set of Ids found in that graph, and flags accounts whose project differs from the loaded config.
 * Every finding goes through StructuralResult, so all are invalid warnings. DiagnosticCategory,
 * DiagnosticHint and DiagnosticCommands classify any result by keywords in its message and suggest
 * next steps.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Classification;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.TestSuite;
using Brateria.Enterprise.ClassBuilderBert;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
    /// <summary>
    /// Results are collected in a fixed order: graph duplicates, empty Ids, workflow graphs, then
    /// project mismatches. Workflow profiles and accounts are read from the static
    /// ProfilesCollection and CoreSettings.AccountList, not from the settings argument, which only
    /// feeds the graph.
    /// </summary>
    private static List<ValidateResult> ValidateStructure(CoreSettings settings)
    {
        List<ValidateResult> results = new();
        var graph = ConfigObjectGraph.Build(settings);
        // Null and empty Ids are left out, and only entries passing IsStableAddressableIdentity
        // take part. A group is exempt only when every member is a default SettingsProfile: two
        // default profiles sharing an Id pass, but a default and a non-default profile sharing one
        // are reported. Each repeated Id gives one result listing all its paths.
        foreach (var duplicate in graph
            .Where(entry => entry.Id is not null && entry.Id.Value != Guid.Empty && IsStableAddressableIdentity(entry))
            .GroupBy(entry => entry.Id!.Value)
            .Where(group => group.Count() > 1 && !group.All(entry =>
                entry.Value is SettingsProfile { IsDefault: true })))
        {
            results.Add(StructuralResult(
                $"Duplicate object Id {duplicate.Key}: {string.Join(", ", duplicate.Select(entry => entry.Path))}",
                duplicate.Key,
                ValidateResult.ObjectTypes.None));
        }

        // Only the six configurable kinds are checked, and a null Id does not equal Guid.Empty, so
        // only an explicitly empty Id is reported. The result carries Guid.Empty, so
        // DiagnosticCommands gives it the generic commands.
        foreach (var missingIdentity in graph.Where(entry =>
            entry.Kind is "account" or "profile" or "locator" or "database"
                or "validation-rule" or "field-formatter" &&
            entry.Id == Guid.Empty))
        {
            results.Add(StructuralResult(
                $"Configurable object at {missingIdentity.Path} has an empty Id.",
                Guid.Empty,
                ToValidateObjectType(missingIdentity.Kind),
                ConfigObjectGraph.ReadName(missingIdentity.Value)));
        }

        // Unlike the duplicate check, this set takes every non-empty Id regardless of
        // IsStableAddressableIdentity, so any object in the graph can satisfy an activity's
        // settings reference.
        var knownIds = graph
            .Where(entry => entry.Id is not null && entry.Id.Value != Guid.Empty)
            .Select(entry => entry.Id!.Value)
            .ToHashSet();
        foreach (var profile in Enterprise.Core.Settings.ProfilesCollection.WorkflowProfiles.OfType<Workflow>())
        {
            ValidateWorkflowGraph(profile.Name, profile.Id, profile.Activities, knownIds, results);
        }
        foreach (var account in CoreSettings.AccountList)
        {
            // A null Rulesflow passes null activities, which ValidateWorkflowGraph treats as an
            // empty workflow, so such an account adds no results here.
            ValidateWorkflowGraph(account.Name + " rulesflow", account.Id, account.Rulesflow?.Activities, knownIds, results);
        }

        foreach (var account in CoreSettings.AccountList)
        {
            // Each account whose ProjectId differs from Global.LoadedConfigId gets its own result,
            // named after the account.
            if (account.ProjectId != Global.LoadedConfigId)
            {
                results.Add(StructuralResult(
                    $"Account '{account.Name}' belongs to project {account.ProjectId}, expected loaded config {Global.LoadedConfigId}.",
                    account.Id,
                    ValidateResult.ObjectTypes.Account,
                    account.Name));
            }
        }
        return results;
    }

    /// <summary>
    /// Checks one workflow's activities; name and ownerId only label the results. Activity Ids are
    /// checked within this workflow alone, while settings references are checked against the
    /// graph-wide knownIds.
    /// </summary>
    private static void ValidateWorkflowGraph(
        string name,
        Guid ownerId,
        IEnumerable<IActivityContainer>? source,
        IReadOnlySet<Guid> knownIds,
        ICollection<ValidateResult> results)
    {
        var activities = (source ?? Array.Empty<IActivityContainer>()).ToArray();
        // Endpoint targets resolve only within this set, so an endpoint to an activity in another
        // workflow is reported as missing.
        var ids = activities.Where(activity => activity.Id != Guid.Empty).Select(activity => activity.Id).ToHashSet();
        // Gives one result per repeated Id, not per copy: three activities sharing an Id yield one
        // warning, tied to the owning workflow.
        foreach (var duplicate in activities
            .Where(activity => activity.Id != Guid.Empty)
            .GroupBy(activity => activity.Id)
            .Where(group => group.Count() > 1))
        {
            results.Add(StructuralResult(
                $"Workflow '{name}' contains duplicate activity Id {duplicate.Key}.",
                ownerId,
                ValidateResult.ObjectTypes.Workflow,
                name));
        }

        foreach (var activity in activities)
        {
            // An activity with an empty Id is still checked below for its settings reference and
            // endpoints.
            if (activity.Id == Guid.Empty)
                results.Add(StructuralResult(
                    $"Workflow '{name}' contains a {activity.ActivityType} activity with an empty Id.",
                    ownerId,
                    ValidateResult.ObjectTypes.Activity,
                    activity.Name));
            // An empty ActivitySettingsId counts as no reference and is skipped.
            if (activity.ActivitySettingsId != Guid.Empty && !knownIds.Contains(activity.ActivitySettingsId))
                results.Add(StructuralResult(
                    $"Activity '{activity.Name}' ({activity.Id}) references missing settings {activity.ActivitySettingsId}.",
                    activity.Id,
                    ValidateResult.ObjectTypes.Activity,
                    activity.Name));
            // A null EndPoints collection is replaced by an empty one, and endpoints with an empty
            // TargetId are ignored.
            foreach (var endPoint in activity.EndPoints ?? new())
            {
                if (endPoint.TargetId != Guid.Empty && !ids.Contains(endPoint.TargetId))
                    results.Add(StructuralResult(
                        $"Activity '{activity.Name}' ({activity.Id}) has an endpoint to missing activity {endPoint.TargetId} in workflow '{name}'.",
                        activity.Id,
                        ValidateResult.ObjectTypes.Activity,
                        activity.Name));
            }
        }
    }

    /// <summary>
    /// Every structural finding is a Warning with IsValid false; objectName stays null unless
    /// given.
    /// </summary>
    private static ValidateResult StructuralResult(
        string message,
        Guid objectId,
        ValidateResult.ObjectTypes objectType,
        string? objectName = null) =>
        new(message, ValidateResult.Weights.Warning)
        {
            ObjectId = objectId,
            ObjectType = objectType,
            ObjectName = objectName,
            IsValid = false
        };

    /// <summary>
    /// Kinds outside the list map to None, and "project" maps to Setting. ValidateStructure only
    /// passes the six kinds its empty-Id check admits.
    /// </summary>
    private static ValidateResult.ObjectTypes ToValidateObjectType(string kind) => kind switch
    {
        "account" => ValidateResult.ObjectTypes.Account,
        "profile" => ValidateResult.ObjectTypes.Profile,
        "locator" => ValidateResult.ObjectTypes.Locator,
        "database" => ValidateResult.ObjectTypes.Database,
        "validation-rule" => ValidateResult.ObjectTypes.ValidationRule,
        "field-formatter" => ValidateResult.ObjectTypes.FieldFormatter,
        "project" => ValidateResult.ObjectTypes.Setting,
        "activity" => ValidateResult.ObjectTypes.Activity,
        _ => ValidateResult.ObjectTypes.None
    };

    /// <summary>
    /// Keyword groups are tested case-insensitively in order, and the first match wins. "references
    /// missing settings" is reference, while an empty-Id message whose path contains "database" or
    /// "file" becomes environment before identity is tried. A null ErrString, or text with no
    /// keyword, falls to model; this includes the project-mismatch message unless the account name
    /// holds a keyword.
    /// </summary>
    private static string DiagnosticCategory(ValidateResult result)
    {
        string text = result.ErrString ?? string.Empty;
        if (text.Contains("missing", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("reference", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("not found", StringComparison.OrdinalIgnoreCase)) return "reference";
        if (text.Contains("folder", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("file", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("database", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("license", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("connect", StringComparison.OrdinalIgnoreCase)) return "environment";
        if (text.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("empty Id", StringComparison.OrdinalIgnoreCase)) return "identity";
        return "model";
    }

    private static string DiagnosticHint(ValidateResult result)
    {
        // Switches on the same category strings DiagnosticCategory returns, so a new category must
        // be added in both places or it gets the model hint.
        return DiagnosticCategory(result) switch
        {
            "reference" => "Inspect inbound references and the referenced selector; create/repoint the target before removing anything.",
            "environment" => "This may depend on the machine running validation. Verify the path, credential, service or license outside structural mode.",
            "identity" => "Use explicit create/clone/remove operations; identity fields cannot be repaired with generic set.",
            _ => "Use describe on the object to inspect editable properties, tooltip guidance, allowed values and validation attributes."
        };
    }

    private static string[] DiagnosticCommands(ValidateResult result)
    {
        // With an Id, the commands target that object. Results built with Guid.Empty, such as the
        // empty-Id findings, get graph-wide commands instead.
        if (result.ObjectId != Guid.Empty)
        {
            return
            [
                $"describe <config.ocf> {result.ObjectId}",
                $"references <config.ocf> {result.ObjectId}",
                "validate <config.ocf> structural"
            ];
        }
        return ["analyze <config.ocf>", "list-objects <config.ocf>", "validate <config.ocf> structural"];
    }

    /// <summary>
    /// Keys in all of its dictionaries compare ordinally, so names differing only in case are
    /// separate entries.
    /// </summary>
    private sealed class Snapshot
    {
        public string? ConfigId;
        public readonly Dictionary<string, string> Accounts = new();
        public readonly Dictionary<string, string> Workflows = new();
        public readonly Dictionary<string, int> ProfileCollections = new();
        public int ValidationRules;
        public int FieldFormatters;
        public int Locators;
        public readonly Dictionary<string, SemanticObject> Objects = new(StringComparer.Ordinal);
    }

    private sealed class SemanticObject
    {
        public string Key = string.Empty;
        public string? Id;
        public string Kind = string.Empty;
        public string Type = string.Empty;
        public string? Name;
        public string? Path;
        /// <summary>
        /// Property names are matched ordinally and case-sensitively.
        /// </summary>
        public readonly Dictionary<string, SemanticValue> Properties = new(StringComparer.Ordinal);
    }

    private sealed record SemanticValue(string Fingerprint, object? Display, bool Sensitive, string? ReferenceKind);
    private sealed record TestProgressDiagnostic(string Type, string? Text, string? Exception);

    /// <summary>
    /// DisplayPath and Kind must be set when the object is created; ElementType, List and Add are
    /// optional.
    /// </summary>
    private sealed class CollectionDestination
    {
        public required string DisplayPath { get; init; }
        public required string Kind { get; init; }
        public Type? ElementType { get; init; }
        public IList? List { get; init; }
        public Action<object?>? Add { get; init; }
    }

    private sealed record WriteExpectation(string Selector, string Path, object? ExpectedValue);
    private sealed partial record ScriptKind(string Key, string Folder, string Template);
}
