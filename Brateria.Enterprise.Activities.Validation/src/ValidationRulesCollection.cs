/*
 * Keeps a process-wide registry of validation rules in eight static lists, one per rule type,
 * which reflection treats as a set by reading every public static property. LoadFromXml fills the
 * lists from XML elements named after those properties and rejects rules whose ids clash across
 * projects. AddItemGlobal and ReplaceItemGlobal bring in rules from other components, giving them
 * new ids and recording each old-to-new id pair in Global.UpdatedStoredIds. InitializeEvents,
 * which LoadFromXml calls first, connects static events on locator, pattern and project classes to
 * the lookups here. AllItems merges the lists for reading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Activities.Validation.Settings
{
	[Serializable]
	public class ValidationRulesCollection
	{
		#region Static Fields

		/// <summary>
		/// Only RemoveItem takes this lock; the other methods here read and change the lists
		/// without it.
		/// </summary>
		private static readonly object _thisLock = new object();
		/// <summary>
		/// Set on the first InitializeEvents call so that later calls skip it and the handlers are
		/// not subscribed a second time.
		/// </summary>
		private static bool _eventsInitialized;

		/// <summary>
		/// Each list holds one ValidationRuleTypes value, as chosen in AddItemGlobal. The property
		/// names that expose these lists are also the XML element names that LoadFromXml reads, so
		/// renaming a property changes the stored format.
		/// </summary>
		private static readonly List<ValidationRuleBase> _regexValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _listValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _lookupValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _simpleValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _dateValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _functionValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _scriptValidationRules =
			new List<ValidationRuleBase>();

		private static readonly List<ValidationRuleBase> _invoiceValidationRules =
			new List<ValidationRuleBase>();

		#endregion

		#region Static Properties

		/// <summary>
		/// Returns the live list and not a copy, so callers that change it change the registry.
		/// </summary>
		public static List<ValidationRuleBase> RegexValidationRules
		{
			get
			{
				return _regexValidationRules;
			}
		}

		public static List<ValidationRuleBase> ListValidationRules
		{
			get
			{
				return _listValidationRules;
			}
		}

		public static List<ValidationRuleBase> LookupValidationRules
		{
			get
			{
				return _lookupValidationRules;
			}
		}

		public static List<ValidationRuleBase> SimpleValidationRules
		{
			get
			{
				return _simpleValidationRules;
			}
		}

		public static List<ValidationRuleBase> DateValidationRules
		{
			get
			{
				return _dateValidationRules;
			}
		}

		public static List<ValidationRuleBase> FunctionValidationRules
		{
			get
			{
				return _functionValidationRules;
			}
		}

		public static List<ValidationRuleBase> ScriptValidationRules
		{
			get
			{
				return _scriptValidationRules;
			}
		}

		public static List<ValidationRuleBase> InvoiceValidationRules
		{
			get
			{
				return _invoiceValidationRules;
			}
		}

		/// <summary>
		/// Use this for all global
		/// </summary>
		public static List<ValidationRuleBase> AllItems
		{
			get
			{
				// Snapshot drops null entries and copies each list before Union runs. The result
				// is a new list, so adding to it or removing from it leaves the stored lists as
				// they were, but it holds the same rule instances.
				return Snapshot(_listValidationRules).Union(Snapshot(RegexValidationRules)).Union(Snapshot(LookupValidationRules)).Union(Snapshot(SimpleValidationRules)).Union(Snapshot(DateValidationRules)).Union(Snapshot(FunctionValidationRules)).Union(Snapshot(ScriptValidationRules)).Union(Snapshot(InvoiceValidationRules)).ToList();
			}
		}

		/// <summary>
		/// Use this for all global
		/// </summary>
		public static List<ValidationRuleBase> AllItemsSingle
		{
			get
			{
				// Leaves out the Lookup and Invoice lists that AllItems includes.
				return Snapshot(_listValidationRules).Union(Snapshot(RegexValidationRules)).Union(Snapshot(SimpleValidationRules)).Union(Snapshot(DateValidationRules)).Union(Snapshot(FunctionValidationRules)).Union(Snapshot(ScriptValidationRules)).ToList();
			}
		}

		private static ValidationRuleBase[] Snapshot(List<ValidationRuleBase> items)
		{
			return items.Where(item => item != null).ToArray();
		}

		#endregion

		#region Static Methods

		public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
		{
			return BaseItemsCollection.LoadSettings(id, items);
		}

		public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
		{
			return BaseItemsCollection.SaveSettings<ValidationRuleBase>(item, bSaveAsNew, itemsList);
		}

		/// <summary>
		/// First throws when no rule has the id. The caller gets an ObjectCopier.Clone of the match
		/// and not the stored instance.
		/// </summary>
		public static ValidationRuleBase LoadSettingsCopy(Guid id, List<ValidationRuleBase> items)
		{
			ValidationRuleBase settingsObject = items.First(a => a.Id == id);
			return ObjectCopier.Clone(settingsObject);
		}

		public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
		{
			// Every public static property is passed on, including the merged AllItems and
			// AllItemsSingle.
			var properties = typeof(ValidationRulesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
			return BaseItemsCollection.SaveToXml(xml, xnNodeItems, properties);
		}

		public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
		{
			// Subscribes the event handlers before any rules load, so other components' lookups
			// can reach these lists.
			InitializeEvents();

			var properties = typeof(ValidationRulesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
			const string nodeName = "ValidationRules";

			// Properties starting with "All" are computed merges and have no XML of their own.
			foreach (var property in properties.Where(p => (!p.Name.StartsWith("All"))))
			{
				bool storedRuleFound = false;
				// The getter returns the stored static list, so the Clear and Add calls below
				// change the registry itself.
				var list = property.GetValue(null) as List<ValidationRuleBase>
					?? throw new InvalidOperationException("Validation rule collection '" + property.Name + "' is not a validation rule list.");

				// Clear existing items only for the main project; extension projects append.
				if (!isExternalProject)
				{
					list.Clear();
				}

				// For RegexValidationRules the path is "ValidationRules/RegexValidationRules".
				var valNode = xnMain.SelectSingleNode(nodeName + "/" + property.Name);
				if (valNode != null)
				{
					if (valNode.ChildNodes.Count > 0)
					{
						var firstChildNode = valNode.FirstChild;
						if (firstChildNode == null)
						{
							continue;
						}
						// The first child alone decides the type for the whole list. An
						// AssemblyQualifiedName attribute is used if present; otherwise the
						// element name is passed to Type.GetType. If the type does not resolve,
						// the list is left as it is.
						var nodeType = firstChildNode.Attributes?["AssemblyQualifiedName"]?.Value
							?? firstChildNode.Name;
						var typeToLoad = Type.GetType(nodeType);

						if (typeToLoad != null)
						{
							storedRuleFound = true;
							// Only children whose element name equals the type's FullName are
							// loaded; children with other names are skipped.
							var valRuleList = xnMain.SelectNodes(nodeName + "/" + property.Name + "/" + typeToLoad.FullName);
							if (valRuleList == null)
							{
								continue;
							}
							foreach (XmlNode node in valRuleList)
							{
								// The rule type needs a public parameterless constructor for
								// Activator.CreateInstance.
								var item = Activator.CreateInstance(typeToLoad) as ValidationRuleBase
									?? throw new InvalidOperationException("Validation rule type '" + typeToLoad.FullName + "' could not be created.");
								// ProjectId is set before item.LoadFromXml runs, and the duplicate
								// check below relies on it.
								item.ProjectId = projectId;
								var loadedItem = item.LoadFromXml(node, optional) as ValidationRuleBase
									?? throw new InvalidOperationException("Validation rule type '" + typeToLoad.FullName + "' did not load as a validation rule.");

								// Reloading a rule with the same Id and ProjectId replaces the
								// earlier copy. If a rule with the same Id still exists after
								// that, it must belong to another project, so loading stops with
								// an error.
								list.RemoveAll(p => p.Id == loadedItem.Id && p.ProjectId == loadedItem.ProjectId);
								var validationRuleBases = list.ToArray();
								if (validationRuleBases.Any(p => ((IGuidIdentified)p).Id.Equals(loadedItem.Id)))
								{
									throw new Exception("Conflicting validation rule ids between projects " + item.Name + ". Please make sure each linked project has unique ids for all their components");
								}

								list.Add(loadedItem);
							}
						}
					}

					// If we did not find anything but should have, throw exception
					if (list.Count == 0 & storedRuleFound)
					{
						// Reached when the type resolved but the list is still empty, for example
						// when no child element matched the type's FullName.
						throw new Exception(nodeName + " list was not filled correctly");
					}
				}
			}
		}

		public static List<ValidateResult> Validate(List<Guid> parentIds)
		{
			var result = new List<ValidateResult>();

			return result;
		}

		/// <summary>
		/// Searches Regex, List, Lookup, Simple, Date, Function, Script and then Invoice, returning
		/// the first match or null if no list holds the id.
		/// </summary>
		public static ValidationRuleBase GetItem(Guid id)
		{
			ValidationRuleBase settingsObject = RegexValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			if (settingsObject == null)
			{
				settingsObject = ListValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = LookupValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = SimpleValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = DateValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = FunctionValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = ScriptValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}
			if (settingsObject == null)
			{
				settingsObject = InvoiceValidationRules.FirstOrDefault(p => p.Id.Equals(id));
			}

			return settingsObject;
		}

		/// <summary>
		/// Removes the id from every list whatever its ProjectId, so the same id from all linked
		/// projects goes.
		/// </summary>
		public static void RemoveItem(Guid id)
		{
			lock (_thisLock)
			{
				// first remove from global lists
				var properties = typeof(ValidationRulesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
				foreach (var property in properties.Where(p => (!p.Name.Equals("AllItems"))))
				{
					var list = property.GetValue(null) as List<ValidationRuleBase>;
					if (list != null) list.RemoveAll(a => a.Id == id);
				}
			}
		}

		/// <summary>
		/// If the item's id appears as a key or a value in UpdatedStoredIds, it was already brought
		/// in. The item then takes the mapped value and is not added again.
		/// </summary>
		public static void AddItemGlobal(ValidationRuleBase item, bool duplicateIfExists)
		{
			if (item == null)
				return;

			// First check if this id is not in the conversion list. Change id if found
			if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
			{
				var i = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id);
				item.Id = i.Value;
				return;
			}

			// Get correct list
			List<ValidationRuleBase> mainList;
			switch (item.ValidationRuleType)
			{
				case ValidationRuleTypes.Regex:
					mainList = RegexValidationRules;
					break;
				case ValidationRuleTypes.List:
					mainList = ListValidationRules;
					break;
				case ValidationRuleTypes.Lookup:
					mainList = LookupValidationRules;
					break;
				case ValidationRuleTypes.Simple:
					mainList = SimpleValidationRules;
					break;
				case ValidationRuleTypes.Date:
					mainList = DateValidationRules;
					break;
				case ValidationRuleTypes.Function:
					mainList = FunctionValidationRules;
					break;
				case ValidationRuleTypes.Script:
					mainList = ScriptValidationRules;
					break;
				case ValidationRuleTypes.Invoice:
					mainList = InvoiceValidationRules;
					break;
				default:
					throw new Exception("Unhandled validation rule type: " + item.ValidationRuleType.ToString());
			}

			var oldId = item.Id;
			// A fresh id is assigned before the name check, so a newly added rule never keeps its
			// incoming id.
			item.Id = Guid.NewGuid();

			// Does name exists?
			if (mainList.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
			{
				// If we want to duplicate, we add number at the end of the name
				if (duplicateIfExists)
				{
					// Suffixes are always added to the original name and not to the previous
					// attempt. If "Amount" and "Amount1" both exist, the loop tries "Amount1" and
					// then "Amount2", and picks "Amount2".
					int i = 1;
					var name = item.Name;
					while (mainList.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
						name = (item.Name) + (i++);
					item.Name = name;
					mainList.Add(item);
					Global.UpdatedStoredIds.Add(oldId, item.Id);
				}
				else // If we dont want to duplicate, we try load the method already loaded
				{
					// Find correct and change Guid
					item.Id = mainList.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
					// The incoming rule is not added. Its old id is mapped to the existing rule's
					// id, so references to it resolve to the rule already loaded.
					Global.UpdatedStoredIds.Add(oldId, item.Id);
				}
			}
			else // Name does not exist, so we add it
			{
				mainList.Add(item);
				Global.UpdatedStoredIds.Add(oldId, item.Id);
			}
		}

		/// <summary>
		/// Works like AddItemGlobal, except that a rule with the same name is replaced instead of
		/// being reused or renamed.
		/// </summary>
		public static void ReplaceItemGlobal(ValidationRuleBase item)
		{
			if (item == null)
				return;

			// First check if this id is not in the conversion list. Change id if found
			if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
			{
				var i = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id);
				item.Id = i.Value;
				return;
			}

			// Get correct list
			List<ValidationRuleBase> mainList;
			switch (item.ValidationRuleType)
			{
				case ValidationRuleTypes.Regex:
					mainList = RegexValidationRules;
					break;
				case ValidationRuleTypes.List:
					mainList = ListValidationRules;
					break;
				case ValidationRuleTypes.Lookup:
					mainList = LookupValidationRules;
					break;
				case ValidationRuleTypes.Simple:
					mainList = SimpleValidationRules;
					break;
				case ValidationRuleTypes.Date:
					mainList = DateValidationRules;
					break;
				case ValidationRuleTypes.Function:
					mainList = FunctionValidationRules;
					break;
				case ValidationRuleTypes.Script:
					mainList = ScriptValidationRules;
					break;
				case ValidationRuleTypes.Invoice:
					mainList = InvoiceValidationRules;
					break;
				default:
					throw new Exception("Unhandled validation rule type: " + item.ValidationRuleType.ToString());
			}

			var oldId = item.Id;
			item.Id = Guid.NewGuid();

			// Does name exists?
			var existing = mainList.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
			if (existing != null)
			{
				{
					// The replaced rule's id is mapped to the new id, so anything that still
					// refers to the removed rule can be redirected to its replacement.
					Global.UpdatedStoredIds.Add(existing.Id, item.Id);
					mainList.Remove(existing);
				}
			}

			mainList.Add(item);

			// Skipped when oldId is already a key, which happens when the incoming rule kept the
			// same id as the rule it replaced.
			if (!Global.UpdatedStoredIds.ContainsKey(oldId))
			{
				Global.UpdatedStoredIds.Add(oldId, item.Id);
			}
		}

		/// <summary>
		/// The flag is set before subscribing. A second call returns at once, so each handler is
		/// added to each event only once.
		/// </summary>
		public static void InitializeEvents()
		{
			if (_eventsInitialized)
			{
				return;
			}
			_eventsInitialized = true;
			PatternTypeField.GetValidationRule += GetValidationRule;
			PatternTypeField.ValidationRuleAddItemGlobal += ValidationRuleAddItemGlobal;
			PatternTypeField.ValidationRuleReplaceItemGlobal += ValidationRuleReplaceItemGlobal;

			BaseLocator.GetValidationRule += GetValidationRule;
			BaseLocator.ValidationRuleAddItemGlobal += ValidationRuleAddItemGlobal;
			BaseLocator.ValidationRuleReplaceItemGlobal += ValidationRuleReplaceItemGlobal;

			DatabaseLocatorField.GetValidationRule += GetValidationRule;
			DatabaseLocatorField.ValidationRuleAddItemGlobal += ValidationRuleAddItemGlobal;
			DatabaseLocatorField.ValidationRuleReplaceItemGlobal += ValidationRuleReplaceItemGlobal;

			SCProjectCollections.GetValidationRuleCollection += SCProjectCollections_GetValidationRuleCollection;
			SCProjectCollections.GetValidationRuleByNameEvent += SCProjectCollections_GetValidationRuleByName;
			ApiImportField.GetValidationRule += GetValidationRule;
		}

		static List<IValidationRule> SCProjectCollections_GetValidationRuleCollection()
		{
			return AllItems.Select(p => p as IValidationRule).ToList();
		}

		static IValidationRule SCProjectCollections_GetValidationRuleByName(string name)
		{
			// Uses InvariantCultureIgnoreCase, while AddItemGlobal and ReplaceItemGlobal compare
			// names with OrdinalIgnoreCase. The first match follows AllItems order, with List
			// rules first.
			return AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		}

		static void ValidationRuleReplaceItemGlobal(IValidationRule obj)
		{
			ReplaceItemGlobal(obj as ValidationRuleBase);
		}

		static void ValidationRuleAddItemGlobal(IValidationRule rule, bool duplicateIfExists)
		{
			AddItemGlobal(rule as ValidationRuleBase, duplicateIfExists);
		}

		static IValidationRule GetValidationRule(Guid id)
		{
			// Searches AllItems, which puts List before Regex, so its order differs from GetItem
			// and it skips null entries.
			return AllItems.FirstOrDefault(p => p.Id.Equals(id));
		}

		/// <summary>
		/// Each rule updates its own references from oldId to newId. The rules' own ids are left
		/// unchanged.
		/// </summary>
		public static void ReplaceIdGlobal(Guid oldId, Guid newId)
		{
			var list = AllItems;
			foreach (var item in list)
				item.ReplaceComponentId(oldId, newId);
		}

		public static IEnumerable<ValidateResult> ValidateAllItems()
		{
			var result = new List<ValidateResult>();

			foreach (var item in AllItems)
			{
				// Each result is stamped with the owning rule's id, type name and name so the
				// caller can trace it back to that rule.
				var results = item.Validate();
				foreach (var r in results)
				{
					r.ObjectId = item.Id;
					r.ObjectTypeString = item.GetType().Name;
					r.ObjectName = item.Name;
					r.ObjectType = ValidateResult.ObjectTypes.ValidationRule;
					result.Add(r);
				}
			}

			return result;
		}

		/// <summary>
		/// Empties only the per-type lists. _eventsInitialized is not reset, so the event handlers
		/// stay subscribed.
		/// </summary>
		public static void ClearCollections()
		{
			var properties = typeof(ValidationRulesCollection).GetProperties(BindingFlags.Static | BindingFlags.Public);
			foreach (var property in properties.Where(p => (!p.Name.StartsWith("All"))))
			{
				var list = property.GetValue(null) as List<ValidationRuleBase>;
				if (list != null) list.Clear();
			}
		}

		#endregion
	}
}
