/*
 * Applies manifest operations to the loaded settings: removing an object by GUID and wiring a
 * workflow into an account's rulesflow, with helpers that read operation properties, convert JSON
 * values to target types and resolve "$name" selectors. A single alias dictionary is passed
 * through every operation, so an operation whose "as" names an alias makes its new object's GUID
 * available to later operations as "$name". Operations must therefore run in manifest order,
 * because a selector can only resolve aliases registered earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.ConfigCli;

public static partial class Program
{
	/// <summary>
	/// Removes one object. If the graph lookup reports a parent list and index, the object is cut
	/// from that list; otherwise it is removed from the global collection that matches its runtime
	/// type. Any other type counts as a required singleton and throws. Returns a summary of what
	/// was removed.
	/// </summary>
	private static object ApplyManifestRemove(CoreSettings settings, JsonElement operation, IDictionary<string, string> aliases)
	{
		string target = ResolveManifestSelector(GetRequiredString(operation, "target"), aliases);
		if (!Guid.TryParse(target, out Guid id))
			throw new ArgumentException($"Remove target '{target}' is not a GUID.");
		var existing = ConfigObjectGraph.Find(settings, target);
		// The reference check runs before any removal, so a rejected removal leaves the settings
		// unchanged.
		EnsureManifestRemovalAllowed(existing.Value, operation);
		// A negative ParentIndex means there is no usable list position, so removal falls back to
		// the type-based collections.
		if (existing.ParentList != null && existing.ParentIndex >= 0)
			existing.ParentList.RemoveAt(existing.ParentIndex);
		else if (existing.Value is BaseAccountSettings)
			CoreSettings.AccountList.RemoveAll(a => a.Id == id);
		else if (existing.Value is SettingsProfile)
			ProfilesCollection.RemoveItem(id);
		else if (existing.Value is BaseLocator)
			LocatorsCollection.RemoveItem(id);
		else if (existing.Value is ValidationRuleBase)
			ValidationRulesCollection.RemoveItem(id);
		else if (existing.Value is FieldFormatterBase)
			FieldFormattersCollection.RemoveItem(id);
		else if (existing.Value is BaseDataset)
			DatabasesCollection.RemoveItem(id);
		else if (existing.Value is Project)
			ProjectsCollection.Projects.RemoveAll(project => project.Id == id);
		else
			throw new ArgumentException($"Object {id} is a required singleton and cannot be removed.");
		return new { operation = "remove", id = id.ToString(), kind = existing.Kind, type = existing.Value.GetType().FullName, path = existing.Path };
	}

	/// <summary>
	/// Appends a new Workflow activity to the account's rulesflow. The first Import activity is
	/// rewired so that it leads only to this activity. If no Import activity exists, the container
	/// is still added but no edge is made, and edgeCreated reports false.
	/// </summary>
	private static object ApplyManifestSetWorkflow(JsonElement operation, IDictionary<string, string> aliases)
	{
		string accountSelector = ResolveManifestSelector(GetRequiredString(operation, "account"), aliases);
		string workflowSelector = ResolveManifestSelector(GetRequiredString(operation, "workflow"), aliases);
		BaseAccountSettings account = FindAccount(accountSelector) ?? throw new KeyNotFoundException($"Account '{accountSelector}' was not found.");
		Workflow workflow = FindWorkflow(workflowSelector) ?? throw new KeyNotFoundException($"Workflow '{workflowSelector}' was not found.");
		if (account.Rulesflow is null)
			throw new InvalidOperationException($"Account {account.Id} has no Rulesflow.");
		// The ??= stores the new list on the rulesflow, so the added container stays attached to
		// the account.
		List<IActivityContainer> activities = account.Rulesflow.Activities ??= new List<IActivityContainer>();
		var container = new ActivityContainer { Id = Guid.NewGuid(), ActivityType = ActivityTypes.Workflow, ActivitySettingsId = workflow.Id, Name = workflow.Name };
		activities.Add(container);
		IActivityContainer firstActivity = activities.FirstOrDefault(activity => activity.ActivityType == ActivityTypes.Import);
		if (firstActivity is not null)
		{
			firstActivity.EndPoints ??= new List<WorkflowEndPoint>();
			// Clearing first drops every existing endpoint of the Import activity, so the old next
			// step is disconnected.
			firstActivity.EndPoints.Clear();
			firstActivity.EndPoints.Add(new WorkflowEndPoint { TargetId = container.Id });
		}
		// The alias points at the new container's Id, not at the workflow's Id.
		RegisterManifestAlias(operation, aliases, container.Id);
		return new { operation = "set-workflow", account = account.Id.ToString(), workflow = workflow.Id.ToString(), activity = container.Id.ToString(), alias = GetOptionalString(operation, "as"), edgeCreated = firstActivity is not null };
	}

	private static void EnsureManifestRemovalAllowed(object item, JsonElement operation)
	{
		// Objects that have no GUID Id, or whose Id is Guid.Empty, skip the reference check
		// entirely.
		if (ConfigObjectGraph.ReadId(item) is not Guid id || id == Guid.Empty) return;
		var references = FindReferences(id);
		// Only a JSON literal true enables force here; a string value such as "true" does not. The
		// global _force flag overrides the per-operation setting.
		bool force = _force || (operation.TryGetProperty("force", out JsonElement forceProperty) && forceProperty.ValueKind == JsonValueKind.True);
		if (references.Count > 0 && !force)
			throw new InvalidOperationException($"Object {id} is still referenced by {references.Count} object(s); set force:true only after intentionally accepting dangling references.");
	}

	/// <summary>
	/// Returns null for reference types and Nullable&lt;T&gt;. For plain value types such as int it
	/// throws, naming the path.
	/// </summary>
	private static object? EnsureManifestNullAllowed(Type type, string path)
	{
		if (type.IsValueType && Nullable.GetUnderlyingType(type) is null)
			throw new ArgumentException($"'{path}' has non-nullable type {type.Name}.");
		return null;
	}

	/// <summary>
	/// Conversion is tried in this order: null, "$alias" GUIDs, strings, scalars, and finally full
	/// JSON deserialization. For example, an int? target with JSON 5 passes raw text "5" to
	/// ConvertValue, and a string target given {"a":1} receives that JSON text unchanged.
	/// </summary>
	private static object? ConvertManifestValue(Type targetType, JsonElement element, IDictionary<string, string>? aliases = null)
	{
		bool nullable = Nullable.GetUnderlyingType(targetType) is not null || !targetType.IsValueType;
		if (element.ValueKind == JsonValueKind.Null)
		{
			if (!nullable) throw new ArgumentException($"Type {targetType.Name} is not nullable.");
			return null;
		}
		Type nonNullable = Nullable.GetUnderlyingType(targetType) ?? targetType;
		if (nonNullable == typeof(Guid) && element.ValueKind == JsonValueKind.String)
		{
			string? selector = element.GetString();
			// When no aliases are supplied, an empty dictionary is used, so any "$name" here
			// throws KeyNotFoundException.
			if (selector is not null && selector.StartsWith('$')) return Guid.Parse(ResolveManifestSelector(selector, aliases ?? new Dictionary<string, string>()));
		}
		if (nonNullable == typeof(string))
		{
			if (element.ValueKind != JsonValueKind.String) return element.GetRawText();
			return element.GetString();
		}
		// A quoted scalar such as "42" is converted from its unquoted content, not from its raw
		// JSON text.
		if (element.ValueKind == JsonValueKind.String && ConfigObjectGraph.IsScalar(nonNullable)) return ConvertValue(targetType, element.GetString()!);
		if (ConfigObjectGraph.IsScalar(nonNullable)) return ConvertValue(targetType, element.GetRawText());
		return JsonSerializer.Deserialize(element.GetRawText(), targetType, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
	}

	/// <summary>
	/// A missing or whitespace "as" is ignored. Otherwise every leading '$' is stripped, so
	/// "as":"$acct" and "as":"acct" register the same alias. Defining an alias twice throws.
	/// </summary>
	private static void RegisterManifestAlias(JsonElement operation, IDictionary<string, string> aliases, Guid? id)
	{
		string? aliasName = GetOptionalString(operation, "as");
		if (string.IsNullOrWhiteSpace(aliasName)) return;
		if (id is null || id.Value == Guid.Empty)
			throw new InvalidOperationException($"Operation alias '{aliasName}' requires the created object to have a non-empty GUID Id.");
		aliasName = aliasName!.TrimStart('$');
		if (aliases.ContainsKey(aliasName)) throw new InvalidOperationException($"Manifest alias '{aliasName}' is already defined.");
		aliases.Add(aliasName, id.Value.ToString());
	}

	private static string ResolveManifestSelector(string selector, IDictionary<string, string> aliases)
	{
		// Selectors without '$' pass through unchanged, which lets plain GUIDs or names reach the
		// lookup.
		if (!selector.StartsWith('$')) return selector;
		string aliasName = selector.Substring(1);
		if (!aliases.TryGetValue(aliasName, out string? id))
			throw new KeyNotFoundException($"Manifest alias '{selector}' has not been defined yet.");
		return id;
	}

	private static Guid ParseManifestGuid(JsonElement operation, string property, IDictionary<string, string> aliases)
	{
		string rawValue = GetRequiredString(operation, property);
		return ParseManifestGuidValue(rawValue, aliases, property);
	}

	/// <summary>
	/// For example, "$acct" resolves to its stored GUID string and is then parsed. A literal GUID
	/// string is parsed directly, and anything else throws, naming the property.
	/// </summary>
	private static Guid ParseManifestGuidValue(string value, IDictionary<string, string> aliases, string property)
	{
		string raw = ResolveManifestSelector(value, aliases);
		if (!Guid.TryParse(raw, out Guid id))
			throw new ArgumentException($"Manifest property '{property}' must resolve to a GUID, but was '{raw}'.");
		return id;
	}

	private static JsonElement GetRequiredElement(JsonElement element, string property)
	{
		if (!element.TryGetProperty(property, out JsonElement value))
			throw new ArgumentException($"Manifest operation is missing required property '{property}'.");
		return value;
	}

	private static string GetRequiredString(JsonElement element, string property)
	{
		// A property that is absent, not a string, or only whitespace counts as missing.
		string? value = GetOptionalString(element, property);
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException($"Manifest operation is missing required string property '{property}'.");
		return value!;
	}

	private static string? GetOptionalString(JsonElement element, string property) =>
		element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	private static int GetRequiredInt32(JsonElement element, string property)
	{
		JsonElement value = GetRequiredElement(element, property);
		// Rejects non-numbers such as "5" and numbers that do not fit an Int32, such as 5.5 or
		// 3000000000.
		if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
			throw new ArgumentException($"Manifest property '{property}' must be an integer.");
		return result;
	}

	/// <summary>
	/// Run's return value becomes the process exit code.
	/// </summary>
	private static int Main(string[] args) => Run(args);
}
