/*
 * Holds one workflow's configuration: an ordered graph of activity containers linked by endpoints,
 * plus the process options around it. The graph queries walk endpoints forward for reachability
 * and walk them backward to find classification activities upstream, keeping visited sets so that
 * cycles end the search. SaveToXml and LoadFromXml write and read the options and the nested
 * activity and API-field lists. Loading clears both lists before refilling them, which replaces
 * the single Import activity the constructor creates. The validation methods return their problems
 * as ValidateResult entries instead of throwing.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Core.Settings.ActivityConditions;

namespace Brateria.Enterprise.Core.Settings;

[Serializable]
public class Workflow : WorkflowBase, IApiImportFieldsContainer
{
	/// <summary>
	/// Keeps the configured value apart from the effective one, so an Inventory workflow can force
	/// the flag on without changing what is saved.
	/// </summary>
	private bool _ignoreErrorDocuments;

	[ConfigurationHelp("Runtime database identifier assigned when the service loads the workflow. This is not a stable configuration identifier.")]
	public int IdDb { get; set; }

	[ConfigurationHelp("Identifier of the activity after which a service-stop request must no longer roll the process back. When empty, the runtime selects the first export, archive or attended activity.")]
	public override Guid CriticalActivityId { get; set; }

	[ConfigurationHelp("Legacy working-folder optimization flag. When active, replaced source media may be removed after file conversion.")]
	public override bool OptimizeWorkingFolder { get; set; }

	[ConfigurationHelp("Stores a restartable batch state at the start of every activity whose StoreBatchState option is enabled.")]
	public override bool StoreBatchStates { get; set; }

	[ConfigurationHelp("Allows the error flow to continue when rule matching is the only stored batch state.", DependsOn = nameof(StoreBatchStates))]
	public override bool IgnoreRuleBatchStateOnError { get; set; }

	[ConfigurationHelp("Continues processing other documents when an individual document fails in supported conversion, recognition, extraction or removal activities.")]
	public override bool IgnoreErrorDocuments
	{
		// An Inventory workflow always reports true, whatever value was stored.
		get => WorkflowType == WorkflowType.Inventory || _ignoreErrorDocuments;
		set => _ignoreErrorDocuments = value;
	}

	[ConfigurationHelp("Stores additional information for every imported document.")]
	public override bool StoreExtInfo { get; set; }

	[ConfigurationHelp("Makes this workflow available to authorised manual-import and API clients.")]
	public bool IsApiVisible { get; set; }

	[ConfigurationHelp("Downgrades the extended DT-flow validation checks from errors to warnings.")]
	public bool IsOverrideValidationChecks { get; set; }

	[ConfigurationHelp("Optional mail folder to which a message is moved while this workflow processes it. Use <Default> to keep the default behaviour.", Example = "<Default>")]
	public override string MailFolderProcessingPath { get; set; }

	[ConfigurationHelp("Root folder for downloadable process-result files. The process ID is appended; existing result content is packaged into a ZIP and the temporary folder is removed.")]
	public override string ProcessResultPath { get; set; }

	[ConfigurationHelp("Template used to initialise process tag 1. Configuration field tokens are expanded when the process starts.")]
	public override string ProcessTag1 { get; set; }

	[ConfigurationHelp("Template used to initialise process tag 2. Configuration field tokens are expanded when the process starts.")]
	public override string ProcessTag2 { get; set; }

	[ConfigurationHelp("Template used to initialise process tag 3. Configuration field tokens are expanded when the process starts.")]
	public override string ProcessTag3 { get; set; }

	[ConfigurationHelp("Template used to initialise process tag 4. Configuration field tokens are expanded when the process starts.")]
	public override string ProcessTag4 { get; set; }

	[ConfigurationHelp("Template used to initialise process tag 5. Configuration field tokens are expanded when the process starts.")]
	public override string ProcessTag5 { get; set; }

	[ConfigurationHelp("Template used to initialise the process description. When empty, a source-specific default such as the filename or mail subject is used.")]
	public override string ProcessTagDescription { get; set; }

	[ConfigurationHelp("Field mappings accepted when this workflow is started through the API.")]
	public List<ApiImportField> ApiImportFields { get; set; }

	[ConfigurationHelp("Ordered workflow graph. Each activity contains its settings reference and outgoing endpoints.")]
	public override List<IActivityContainer> Activities { get; set; }

	/// <summary>
	/// Leaves out Import and CompletionError, so the document-type reset below never touches those
	/// two activities while a classification exists.
	/// </summary>
	public override List<IActivityContainer> IndependantActivities => Activities.Where(p =>
		p.ActivityType != ActivityTypes.Import &&
		p.ActivityType != ActivityTypes.CompletionError).ToList();

	/// <summary>
	/// Returns null when no CompletionError activity exists or its settings are not
	/// CompletionSettings.
	/// </summary>
	public CompletionSettings CompletionErrorSettings => Activities.FirstOrDefault(p =>
		p.ActivityType == ActivityTypes.CompletionError)?.ActivitySettings as CompletionSettings;

	/// <summary>
	/// Reads the first list entry, so the list must not be empty. The constructor places the Import
	/// activity there. Returns null if that entry's settings are not BaseContentSettings.
	/// </summary>
	public BaseContentSettings ContentSettings => Activities[0].ActivitySettings as BaseContentSettings;

	public CompletionSettings ActiveCompletionSettings { get; set; }

	/// <summary>
	/// Activities that suspend the batch until a user or an outside service hands it back.
	/// </summary>
	public List<ActivityTypes> ExternalActivities => [ActivityTypes.Validation, ActivityTypes.ZoneSelection, ActivityTypes.DocReview, ActivityTypes.ModuleDocReview];

	/// <summary>
	/// Activities that keep their place in the workflow, in this order: the content settings
	/// first, the processed completion last.
	/// </summary>
	public List<ActivityTypes> FixedActivityTypes => [ActivityTypes.Import, ActivityTypes.CompletionProcessed];

	/// <summary>
	/// Rebuilt on every read. An "Unclassified" entry always comes first, then the types of each
	/// classification activity in graph order; a type that appears in two classifications is listed
	/// twice.
	/// </summary>
	public override List<DocumentType> DocumentTypesInFlow
	{
		get
		{
			List<DocumentType> dtList = [new DocumentType("Unclassified")];

			foreach (var activity in Activities)
			{
				if (activity.ActivitySettings is ClassificationSettings ds)
				{
					dtList.AddRange(ds.DocumentTypes);
				}
			}

			return dtList;
		}
	}

	public override bool HasEndPointActivity(IActivityContainer src, IActivityContainer target)
		=> HasEndPointActivity(src, target, []);

	/// <summary>
	/// Depth-first search along endpoints. For A→B→C, asking (A, C) checks A's direct targets, then
	/// recurses into B and finds C. Each activity is expanded at most once, so loops in the graph
	/// still end. An endpoint whose target id matches no activity is skipped. src only counts as
	/// reaching itself through a cycle.
	/// </summary>
	private bool HasEndPointActivity(IActivityContainer src, IActivityContainer target, HashSet<Guid> visitedActivityIds)
	{
		// Add returns false when the id is already present, which stops re-entry on cycles and
		// diamond-shaped paths.
		if (!visitedActivityIds.Add(src.Id))
		{
			return false;
		}

		if (src.EndPoints.Any(ep => ep.TargetId == target.Id))
		{
			return true;
		}

		foreach (var ep in src.EndPoints)
		{
			var actTarget = Activities.FirstOrDefault(p => p.Id == ep.TargetId);

			if (actTarget != null && HasEndPointActivity(actTarget, target, visitedActivityIds))
			{
				return true;
			}
		}

		return false;
	}

	public override T GetActivityByType<T>()
	{
		// Matches on the settings object's type, not on ActivityType, and takes the first match in
		// list order.
		var act = Activities.FirstOrDefault(p => p.ActivitySettings is T);

		if (act != null)
		{
			return (T)act.ActivitySettings;
		}

		// Gives null for reference types when no activity matches.
		return default;
	}

	public override IActivityContainer GetFirstActivityContainerByType(ActivityTypes type)
	{
		var act = Activities.FirstOrDefault(p => p.ActivityType == type);

		if (act != null)
		{
			return act;
		}

		return null;
	}

	/// <summary>
	/// Resets assigned document types on activities that no classification can feed. Without any
	/// classification, every activity is reset, Import and CompletionError included. One lookup is
	/// shared across all checks so that results found for one activity are reused for the next.
	/// </summary>
	public override void UpdateActivityAssignedDocTypes()
	{
		if (Activities.Any(p => p.ActivityType == ActivityTypes.Classification))
		{
			var classificationReachability = new Dictionary<Guid, bool>();

			foreach (var act in IndependantActivities)
			{
				if (!HasUpstreamClassificationActivity(act.Id, classificationReachability, []))
				{
					ResetAssignedDocumentTypes(act);
				}
			}
		}
		else
		{
			for (var i = 0; i < Activities.Count; i++)
			{
				ResetAssignedDocumentTypes(Activities[i]);
			}
		}
	}

	/// <summary>
	/// Walks endpoints backward, searching every activity for endpoints that target activityId.
	/// activePath holds the ids on the current chain and prevents infinite recursion on cycles. A
	/// true result is always cached. A false result is cached only when the outermost call
	/// finishes, because a deeper false may come from a cycle that was cut short and can still turn
	/// true later by another route.
	/// </summary>
	private bool HasUpstreamClassificationActivity(Guid activityId, Dictionary<Guid, bool> classificationLookup, HashSet<Guid> activePath)
	{
		if (classificationLookup.TryGetValue(activityId, out var hasClassification))
		{
			return hasClassification;
		}

		// Revisiting an id already on the chain means a loop. Returning false here only ends this
		// branch; the caller keeps trying its other sources.
		if (!activePath.Add(activityId))
		{
			return false;
		}

		foreach (var sourceActivity in Activities.Where(p => p.EndPoints.Any(e => e.TargetId == activityId)))
		{
			if (sourceActivity.ActivityType == ActivityTypes.Classification ||
				HasUpstreamClassificationActivity(sourceActivity.Id, classificationLookup, activePath))
			{
				// Removes the id before returning so that sibling branches can visit it again.
				activePath.Remove(activityId);
				classificationLookup[activityId] = true;
				return true;
			}
		}

		activePath.Remove(activityId);
		if (activePath.Count == 0)
		{
			classificationLookup[activityId] = false;
		}
		return false;
	}

	private static void ResetAssignedDocumentTypes(IActivityContainer activity)
	{
		activity.AssignedDocumentTypeIds.Clear();
		// The fixed identifier replaces whatever specific document types were assigned, and the
		// feature is switched off.
		activity.AssignedDocumentTypeIds.Add(new Guid("11111111-1111-1111-1111-111111111111"));
		activity.IsEnableAssignedDocumentTypes = false;
	}

	public override XmlElement SaveToXml(XmlDocument xml)
	{
		// Names the root element after the runtime type's full name, so a subclass writes its own
		// name.
		var xmlSetting = xml.CreateElement(GetType().FullName);

		// Base properties go first, then this class's values as flat child elements.
		xmlSetting = SaveBaseToXml(xml, xmlSetting);

		XmlElement xmlElement = xml.CreateElement("WorkflowType");
		xmlElement.InnerText = WorkflowType.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("CriticalActivityId");
		xmlElement.InnerText = CriticalActivityId.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("OptimizeWorkingFolder");
		xmlElement.InnerText = OptimizeWorkingFolder.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("StoreBatchStates");
		xmlElement.InnerText = StoreBatchStates.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("IgnoreRuleBatchStateOnError");
		xmlElement.InnerText = IgnoreRuleBatchStateOnError.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("StoreExtInfo");
		xmlElement.InnerText = StoreExtInfo.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("IgnoreErrorDocuments");
		// Writes the backing field, not the property, so an Inventory workflow's forced true is
		// not saved as the user's choice.
		xmlElement.InnerText = _ignoreErrorDocuments.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("MailFolderProcessingPath");
		xmlElement.InnerText = MailFolderProcessingPath;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessResultPath");
		xmlElement.InnerText = ProcessResultPath;
		xmlSetting.AppendChild(xmlElement);

		// Each activity writes its own element under this node, in list order, which keeps the
		// graph order on reload.
		var xmlActivitiesNode = xml.CreateElement("Activities");
		xmlSetting.AppendChild(xmlActivitiesNode);

		foreach (ActivityContainer e in Activities)
		{
			xmlActivitiesNode.AppendChild(e.SaveToXml(xml));
		}

		xmlElement = xml.CreateElement("ProcessTag1");
		xmlElement.InnerText = ProcessTag1;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessTag2");
		xmlElement.InnerText = ProcessTag2;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessTag3");
		xmlElement.InnerText = ProcessTag3;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessTag4");
		xmlElement.InnerText = ProcessTag4;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessTag5");
		xmlElement.InnerText = ProcessTag5;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("ProcessTagDescription");
		xmlElement.InnerText = ProcessTagDescription;
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("IsApiVisible");
		xmlElement.InnerText = IsApiVisible.ToString();
		xmlSetting.AppendChild(xmlElement);

		xmlElement = xml.CreateElement("IsOverrideValidationChecks");
		xmlElement.InnerText = IsOverrideValidationChecks.ToString();
		xmlSetting.AppendChild(xmlElement);

		// The constructor sets this list to empty, so a new workflow writes an empty
		// ApiImportFields element. IdDb and ActiveCompletionSettings are not written.
		xmlElement = xml.CreateElement("ApiImportFields");
		foreach (var fld in ApiImportFields)
		{
			xmlElement.AppendChild(fld.SaveToXml(xml));
		}

		xmlSetting.AppendChild(xmlElement);

		return xmlSetting;
	}

	public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
	{
		// Base properties load first, matching the order used by SaveToXml.
		LoadBaseToXml(xnMain);

		var workflowTypeName = xnMain.SelectSingleNode("WorkflowType")?.InnerText;
		// A missing or blank element gives Normal. A name that does not parse, or a numeric string
		// matching no defined member, throws InvalidOperationException. Enum.TryParse accepts
		// numbers, so the IsDefined check is what rejects those.
		WorkflowType = string.IsNullOrWhiteSpace(workflowTypeName)
			? WorkflowType.Normal
			: !Enum.TryParse<WorkflowType>(workflowTypeName, out var parsedWorkflowType) || !Enum.IsDefined(parsedWorkflowType)
				? throw new InvalidOperationException($"Unknown workflow type '{workflowTypeName}'.")
				: parsedWorkflowType;

		CriticalActivityId = SettingsLoader.LoadGuid(xnMain, "CriticalActivityId", optional);
		OptimizeWorkingFolder = SettingsLoader.LoadBoolean(xnMain, "OptimizeWorkingFolder", optional);
		StoreBatchStates = SettingsLoader.LoadBoolean(xnMain, "StoreBatchStates", optional);
		IgnoreRuleBatchStateOnError = SettingsLoader.LoadBoolean(xnMain, "IgnoreRuleBatchStateOnError", optional);
		// The setter stores only the backing field, so the order against WorkflowType does not
		// matter here.
		IgnoreErrorDocuments = SettingsLoader.LoadBoolean(xnMain, "IgnoreErrorDocuments", optional);
		StoreExtInfo = SettingsLoader.LoadBoolean(xnMain, "StoreExtInfo", optional);
		MailFolderProcessingPath = SettingsLoader.LoadString(xnMain, "MailFolderProcessingPath", optional);
		ProcessResultPath = SettingsLoader.LoadString(xnMain, "ProcessResultPath", optional);
		ProcessTag1 = SettingsLoader.LoadString(xnMain, "ProcessTag1", optional);
		ProcessTag2 = SettingsLoader.LoadString(xnMain, "ProcessTag2", optional);
		ProcessTag3 = SettingsLoader.LoadString(xnMain, "ProcessTag3", optional);
		ProcessTag4 = SettingsLoader.LoadString(xnMain, "ProcessTag4", optional);
		ProcessTag5 = SettingsLoader.LoadString(xnMain, "ProcessTag5", optional);
		ProcessTagDescription = SettingsLoader.LoadString(xnMain, "ProcessTagDescription", optional);
		IsApiVisible = SettingsLoader.LoadBoolean(xnMain, "IsApiVisible", optional);
		IsOverrideValidationChecks = SettingsLoader.LoadBoolean(xnMain, "IsOverrideValidationChecks", optional);

		var xnActivities = xnMain.SelectNodes("Activities/Activity");

		// Clearing drops the default Import activity created by the constructor, so the loaded
		// list replaces the default instead of being added after it.
		Activities.Clear();
		foreach (XmlNode xnAct in xnActivities)
		{
			var ac = new ActivityContainer();
			// The `as` cast adds null if the loaded object is not an ActivityContainer.
			Activities.Add(ac.LoadFromXml(xnAct, optional) as ActivityContainer);
		}

		// API fields are also cleared first, so calling LoadFromXml twice does not duplicate
		// entries.
		ApiImportFields.Clear();
		var actImportFldNode = xnMain.SelectNodes("ApiImportFields/ApiImportField");
		foreach (XmlNode xnField in actImportFldNode)
		{
			ApiImportFields.Add(new ApiImportField().LoadFromXml(xnField, optional));
		}

		// Returns the same instance, now filled in.
		return this;
	}

	/// <summary>
	/// Merges policy errors with one extra rule for Inventory workflows: a final-write activity may
	/// not use a document condition other than None. Every message is reported as an Error tied to
	/// this workflow's Id.
	/// </summary>
	public List<ValidateResult> ValidateInventoryProcess()
	{
		var errorMessages = InventoryProcessPolicy.Validate(this).ToList();

		if (WorkflowType == WorkflowType.Inventory)
		{
			var finalWriteActivities = Activities.OfType<ActivityContainer>().Where(InventoryProcessPolicy.IsFinalWrite);

			foreach (var act in finalWriteActivities)
			{
				// Adds one message for each conditional final-write activity, so two such
				// activities give two identical messages.
				if (act.ActivityConditionSettings is ActivityConditionSettings conv && conv.ActivityConditionType != ActivityConditionTypes.None)
				{
					errorMessages.Add("InventoryProcess final update cannot use conditional document execution.");
				}
			}
		}

		return errorMessages
			.Select(error => new ValidateResult(error, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Workflow) { ObjectId = Id })
			.ToList();
	}

	/// <summary>
	/// Checks apply only when at least one ZoneSelection activity exists. The expected shape is
	/// Conversion → … → Recognition (enabled, Anonymize) → … → ZoneSelection → Redaction, with
	/// exactly one Conversion and one Recognition. IsOverrideValidationChecks lowers every finding
	/// to a Warning.
	/// </summary>
	private void ValidateDtFlow(List<ValidateResult> results)
	{
		var weight = IsOverrideValidationChecks ? ValidateResult.Weights.Warning : ValidateResult.Weights.Error;

		try
		{
			var zoneSelectionActivities = Activities.Where(p => p.ActivityType == ActivityTypes.ZoneSelection).ToList();
			if (!zoneSelectionActivities.Any())
			{
				return;
			}

			var disallowedActivities = Activities.Where(p =>
				p.ActivityType == ActivityTypes.Separation ||
				p.ActivityType == ActivityTypes.ZoneRemoval).ToList();

			foreach (var activity in disallowedActivities)
			{
				results.Add(new ValidateResult($"DT flows with ZoneSelection cannot contain a {activity.ActivityType} activity", weight, ValidateResult.ObjectTypes.Workflow));
			}

			var conversionActivities = Activities.Where(p => p.ActivityType == ActivityTypes.Conversion).ToList();
			if (conversionActivities.Count != 1)
			{
				results.Add(new ValidateResult("DT flows with ZoneSelection require exactly one Conversion activity", weight, ValidateResult.ObjectTypes.Workflow));
			}

			var recognitionActivities = Activities.Where(p => p.ActivityType == ActivityTypes.Recognition).ToList();
			if (recognitionActivities.Count != 1)
			{
				results.Add(new ValidateResult("DT flows with ZoneSelection require exactly one Recognition activity", weight, ValidateResult.ObjectTypes.Workflow));
			}
			else
			{
				var recognitionActivity = recognitionActivities.Single();
				// Null settings and IsDefault == true are both treated as disabled.
				if (recognitionActivity.ActivitySettings?.IsDefault != false)
				{
					results.Add(new ValidateResult("DT flows with ZoneSelection require a non-disabled Recognition activity before ZoneSelection", weight, ValidateResult.ObjectTypes.Workflow));
				}
				else if (recognitionActivity.ActivitySettings is not RecognitionSettings recognitionSettings ||
					recognitionSettings.Logic != RecognitionLogic.Anonymize)
				{
					results.Add(new ValidateResult("DT flows with ZoneSelection require the Recognition activity to use Anonymize", weight, ValidateResult.ObjectTypes.Workflow));
				}

				// Ordering is tested only when exactly one Conversion exists; otherwise the count
				// message above already covers it.
				if (conversionActivities.Count == 1 && !HasEndPointActivity(conversionActivities.Single(), recognitionActivity))
				{
					results.Add(new ValidateResult("DT flows with ZoneSelection require the Recognition activity to be after the Conversion activity", weight, ValidateResult.ObjectTypes.Workflow));
				}

				foreach (var zoneSelectionActivity in zoneSelectionActivities)
				{
					// Reachability through any number of steps, unlike the Redaction check below,
					// which needs a direct link.
					if (!HasEndPointActivity(recognitionActivity, zoneSelectionActivity))
					{
						results.Add(new ValidateResult($"DT flows with ZoneSelection require the Recognition activity to be before ZoneSelection activity '{zoneSelectionActivity.Name}'", weight, ValidateResult.ObjectTypes.Workflow));
					}
				}
			}

			// Only enabled Redaction activities count; a disabled one does not satisfy the rule.
			var redactionActivities = Activities.Where(p => p.ActivityType == ActivityTypes.Redaction && p.ActivitySettings?.IsDefault == false).ToList();
			if (!redactionActivities.Any())
			{
				results.Add(new ValidateResult("DT flows with ZoneSelection require a non-disabled Redaction activity after ZoneSelection", weight, ValidateResult.ObjectTypes.Workflow));
			}
			else
			{
				foreach (var zoneSelectionActivity in zoneSelectionActivities)
				{
					if (!redactionActivities.Any(redactionActivity => HasDirectEndPoint(zoneSelectionActivity, redactionActivity.Id)))
					{
						results.Add(new ValidateResult($"DT flows with ZoneSelection require ZoneSelection activity '{zoneSelectionActivity.Name}' to be connected to a non-disabled Redaction activity", weight, ValidateResult.ObjectTypes.Workflow));
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception during the checks becomes one finding with the same weight, so
			// validation never throws to the caller.
			results.Add(new ValidateResult($"DT flow validation failed: {ex.Message}", weight, ValidateResult.ObjectTypes.Workflow));
		}
	}

	/// <summary>
	/// True only when the source has exactly one endpoint and that endpoint targets the id; a
	/// ZoneSelection that branches fails even if one branch reaches Redaction.
	/// </summary>
	private static bool HasDirectEndPoint(IActivityContainer sourceActivity, Guid targetActivityId)
		=> sourceActivity.EndPoints.Count == 1 && sourceActivity.EndPoints[0].TargetId == targetActivityId;

	/// <summary>
	/// Compares against the settings reference of each activity, not the container's own Id.
	/// </summary>
	public override bool HasComponentId(Guid id)
		=> Activities.Any(p => p.ActivitySettingsId == id);

	/// <summary>
	/// Rewrites every container that refers to oldId, not just the first.
	/// </summary>
	public override void ReplaceComponentId(Guid oldId, Guid newId)
	{
		foreach (var ac in Activities)
		{
			if (ac.ActivitySettingsId == oldId)
			{
				ac.ActivitySettingsId = newId;
			}
		}
	}

	public override void StoreItems()
		=> Activities.ForEach(p => p.StoreItems());

	public override void UnStoreItems()
		=> Activities.ForEach(p => p.UnStoreItems());

	/// <summary>
	/// Lazily yields each activity's children in activity order; the list is read while the caller
	/// enumerates.
	/// </summary>
	public override IEnumerable<IItemsCopyPaste> GetChildComponents()
	{
		foreach (var ac in Activities)
		{
			foreach (var ret in ac.GetChildComponents())
			{
				yield return ret;
			}
		}
	}

	public override void Migrate(ConfigMigration migration)
	{
		// Base properties migrate first; ProcessResultPath is the only value migrated here.
		base.Migrate(migration);

		ProcessResultPath = migration.Migrate(ProcessResultPath, Brateria.Enterprise.Common.Interfaces.MigrationProperties.No, false);
	}

	public Workflow()
	{
		// A new workflow starts with a single Import activity. It uses the first content settings
		// profile, or Guid.Empty when the collection is null or empty.
		Activities =
		[
			new ActivityContainer { ActivityType = ActivityTypes.Import, ActivitySettingsId =
				ProfilesCollection.ContentSettingsProfiles?.FirstOrDefault()?.Id ?? Guid.Empty },
		];

		// Sets the "<Default>" value that MailFolderProcessingPath uses to mean the default
		// behaviour.
		MailFolderProcessingPath = "<Default>";
		ApiImportFields = [];
	}

	/// <summary>
	/// False for CompletionError, Import and CompletionProcessed; true for every other activity
	/// type.
	/// </summary>
	private bool IsNotFixedActivity(IActivityContainer p)
		=> p.ActivityType is not ActivityTypes.CompletionError && !FixedActivityTypes.Contains(p.ActivityType);
}
