/*
 * Keeps process-wide static lists of locators, one list per locator kind, and offers lookup, XML
 * import and export, cross-project merging, id remapping, path migration, validation and removal
 * over them. Several methods find the lists by reflecting over the public static properties, so
 * each such property that is a List<BaseLocator> counts as a stored kind, and names starting with
 * "All" count as derived. Loading from XML clears and refills the lists unless the project is
 * external, and it subscribes the handlers through which recognition, barcode and scripting
 * settings query locators. The merge methods give incoming locators fresh ids and record each
 * old-to-new pair in Global.UpdatedStoredIds, so a later merge of the same id reuses the earlier
 * result. AllItems is rebuilt on every read.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using System.Reflection;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Scripting.Objects;
using LocatorTypes = Brateria.Enterprise.Common.Interfaces.LocatorTypes;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings
{

    /// <summary>
    /// Has no instance state: every list and method is static, so all callers in the process share
    /// one set of locators.
    /// </summary>
    [Serializable]
    public class LocatorsCollection
    {
        /// <summary>
        /// Only RemoveItem takes this lock.
        /// </summary>
        private static readonly object _thisLock = new object();
        /// <summary>
        /// Each list of this kind is found by reflection in LoadFromXml, RemoveItem,
        /// ClearCollections and SaveToXml. A new kind added as a public static
        /// List&lt;BaseLocator&gt; is picked up there automatically, but AllItems, GetItem and both
        /// switch statements must be extended by hand.
        /// </summary>
        public static List<BaseLocator> FormatLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> BarcodeLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> TableLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> MailHeaderLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> ZoneLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> DatabaseLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> ScriptLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> ComboLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> TrainableLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> InvoiceLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> FunctionFileLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> ClassLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> NlpLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> PersonLocators { get;} = new List<BaseLocator>();
        
        public static List<BaseLocator> SignatureLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> ContentMatchLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> SelectionListLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> SelectionListModelLocators { get; } = new List<BaseLocator>();
        public static List<BaseLocator> OnnxClassifierLocators { get; } = new List<BaseLocator>();
        /// <summary>
        /// Builds a new list on each read, so adding to or removing from the result never changes
        /// storage, though the locators in it are the stored instances. Union drops repeated items,
        /// so a locator held in two lists appears once. The order starts with BarcodeLocators,
        /// unlike GetItem, which checks FormatLocators first.
        /// </summary>
        public static List<BaseLocator> AllItems => Snapshot(BarcodeLocators)
            .Union(Snapshot(FormatLocators))
            .Union(Snapshot(TableLocators))
            .Union(Snapshot(ZoneLocators))
            .Union(Snapshot(DatabaseLocators))
            .Union(Snapshot(ScriptLocators))
            .Union(Snapshot(ComboLocators))
            .Union(Snapshot(TrainableLocators))
            .Union(Snapshot(InvoiceLocators))
            .Union(Snapshot(FunctionFileLocators))
            .Union(Snapshot(ClassLocators))
            .Union(Snapshot(NlpLocators))
            .Union(Snapshot(PersonLocators))
            .Union(Snapshot(MailHeaderLocators))
            .Union(Snapshot(SignatureLocators))
            .Union(Snapshot(ContentMatchLocators))
            .Union(Snapshot(SelectionListLocators))
            .Union(Snapshot(SelectionListModelLocators))
            .Union(Snapshot(OnnxClassifierLocators))
            .ToList();

        /// <summary>
        /// Edits stored locators in place, because AllItems holds references to them. Only three
        /// locator kinds carry paths that are rewritten here. Any other kind falls through the
        /// switch unchanged.
        /// </summary>
        public static void MigratePaths(Brateria.Enterprise.Common.Interfaces.ConfigMigration migration)
        {
            foreach (var item in AllItems)
            {
                switch (item)
                {
                    case SelectionListLocator selectionList:
                        selectionList.CatalogPath = migration.Migrate(selectionList.CatalogPath);
                        selectionList.PreselectionPath = migration.Migrate(selectionList.PreselectionPath);
                        selectionList.GoldenSetPath = migration.Migrate(selectionList.GoldenSetPath);
                        selectionList.DiagnosticOutputDirectory = migration.Migrate(selectionList.DiagnosticOutputDirectory);
                        break;

                    case SelectionListModelLocator selectionListModel:
                        selectionListModel.ModelRoot = migration.Migrate(selectionListModel.ModelRoot);
                        selectionListModel.CatalogPath = migration.Migrate(selectionListModel.CatalogPath);
                        selectionListModel.GoldenSetPath = migration.Migrate(selectionListModel.GoldenSetPath);
                        break;

                    case OnnxClassifierLocator onnxClassifier:
                        onnxClassifier.ModelFolder = migration.Migrate(onnxClassifier.ModelFolder);
                        onnxClassifier.GoldenSetPath = migration.Migrate(onnxClassifier.GoldenSetPath);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns an empty array for a null list and drops null entries, so AllItems and
        /// everything built on it never sees a null locator.
        /// </summary>
        private static BaseLocator[] Snapshot(List<BaseLocator> items)
        {
            return items?.Where(item => item != null).ToArray() ?? Array.Empty<BaseLocator>();
        }



        /// <summary>
        /// Hands the lookup straight to the shared settings helper. Nothing locator-specific
        /// happens here.
        /// </summary>
        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
        {
            return BaseItemsCollection.LoadSettings(id, items);
        }

        /// <summary>
        /// Fixes the generic argument to BaseLocator, so the shared save logic treats itemsList as
        /// a locator list.
        /// </summary>
        public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, IList itemsList)
        {
            return BaseItemsCollection.SaveSettings<BaseLocator>(item, bSaveAsNew, itemsList);
        }

        /// <summary>
        /// Returns a clone rather than the stored instance. First throws InvalidOperationException
        /// when no locator has the id, and it would also fail on a null list entry.
        /// </summary>
        public static BaseLocator LoadSettingsCopy(Guid id, List<BaseLocator> items)
        {
            return ObjectCopier.Clone(items.First(a => a.Id == id));
        }

        /// <summary>
        /// The reflected property list includes AllItems as well as the per-kind lists. Which of
        /// them end up written to XML is decided by the shared SaveToXml.
        /// </summary>
        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
        {
            PropertyInfo[] proplist = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            {
                return BaseItemsCollection.SaveToXml(xml, xnNodeItems, proplist);
            }
        }

        /// <summary>
        /// Rejects the whole import before any list is touched when the XML holds an
        /// AddressLocators entry, or any element whose local name contains ".AddressLocator". This
        /// leaves the current lists intact on that failure.
        /// </summary>
        public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
        {
            if (xnMain.SelectSingleNode("Locators/AddressLocators/*") != null ||
                xnMain.SelectSingleNode(".//*[contains(local-name(), '.AddressLocator')]") != null)
            {
                throw new NotSupportedException(
                    "AddressLocator has been removed in Brateria 6.0. Remove its locator and field references in the source configuration before importing; no automatic replacement is available.");
            }

            // Each property name doubles as the element name under Locators, for example
            // Locators/ZoneLocators.
            PropertyInfo[] proplist = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            // Subscribing here ensures the lookup events are wired before any locator is loaded.
            // The flag inside keeps repeated loads from subscribing twice.
            InitializeEvents();

            // Skips AllItems. It is computed and has no XML section of its own.
            foreach (var propertyInfo in proplist.Where(p => !p.Name.StartsWith("All")))
            {
                // Set once a locator type has been resolved for this section. Together with the
                // count check below, it makes a section that named a real type but produced no
                // locators an error.
                var bItemsForceAdded = false;

                // A public static property that is not a List<BaseLocator> stops the whole load
                // with this exception.
                var items = propertyInfo.GetValue(null, null) as List<BaseLocator> ?? throw new InvalidOperationException($"Locators collection '{propertyInfo.Name}' is not a locator list.");
                // A normal project replaces the list outright. An external, linked project keeps
                // the existing entries so that its locators merge into them.
                if (!isExternalProject)
                    items.Clear();
                var nodeCollecction = xnMain.SelectSingleNode("Locators/" + propertyInfo.Name);

                if (nodeCollecction != null)
                {
                    if (nodeCollecction.ChildNodes.Count > 0)
                    {
                        // The type is taken from the first child only. Children of any other type
                        // in the same section are not selected by the type-based query below and
                        // are skipped.
                        var firstChild = nodeCollecction.FirstChild;
                        if (firstChild == null)
                        {
                            continue;
                        }
                        // Uses the AssemblyQualifiedName attribute when present, otherwise the
                        // element name. If Type.GetType cannot resolve either, the section is
                        // skipped quietly and the list stays as it was after the clear.
                        var typeString = firstChild.Attributes?["AssemblyQualifiedName"]?.Value ?? firstChild.Name;
                        var loadType = Type.GetType(typeString);

                        if (loadType != null)
                        {
                            bItemsForceAdded = true;
                            // load with dynamic type
                            var nodes = xnMain.SelectNodes("Locators/" + propertyInfo.Name + "/" + loadType.FullName);
                            if (nodes == null)
                            {
                                continue;
                            }
                            foreach (XmlNode nodeItem in nodes)
                            {
                                var newItem = Activator.CreateInstance(loadType) as BaseLocator ?? throw new InvalidOperationException($"Locator type '{loadType.FullName}' could not be created.");
                                // ProjectId is set before LoadFromXml runs, so the loaded item
                                // carries the importing project's id when it is compared below.
                                newItem.ProjectId = projectId;
                                var item = newItem.LoadFromXml(nodeItem, optional) as BaseLocator ?? throw new InvalidOperationException($"Locator type '{loadType.FullName}' did not load as a locator.");
                                // Reloading a locator from the same project replaces the earlier
                                // copy instead of duplicating it. For example, importing id A for
                                // project P twice leaves one A.
                                items.RemoveAll(p => p.Id == item.Id && p.ProjectId == item.ProjectId);
                                var itemArray = items.ToArray();
                                // After that removal, any remaining match on Id must belong to
                                // another project. Two linked projects sharing a locator id
                                // therefore stop the load here.
                                if (itemArray.Any(p => p.Id.Equals(item.Id)))
                                {
                                    throw new Exception($"Conflicting locator ids between projects {newItem.Name}. Please make sure each linked project has unique ids for all their components");
                                }
                                items.Add(item);
                            }
                        }
                    }
                    // Reached only when a type resolved, so an unresolvable type never raises this
                    // error.
                    if (items.Count == 0 && bItemsForceAdded)
                    {
                        throw new Exception("Locators list was not filled correctly");
                    }
                }

            }
        }

        /// <summary>
        /// Removes the id from every per-kind list, not just the first list that holds it. An id
        /// that is not found anywhere is a no-op.
        /// </summary>
        public static void RemoveItem(Guid id)
        {
            lock (_thisLock)
            {
                PropertyInfo[] proplist = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
                // Matches the exact name AllItems. That list is rebuilt on each read, so removing
                // from it would change nothing.
                foreach (var propertyInfo in proplist.Where(p => !p.Name.Equals("AllItems")))
                {
                    if (propertyInfo.GetValue(null, null) is List<BaseLocator> items)
                    {
                        items.RemoveAll(a => a.Id == id);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the lists in a fixed order and returns the first match, so if the same id sat in
        /// two lists the earlier list wins, for example FormatLocators over BarcodeLocators.
        /// Returns null when no list holds the id.
        /// </summary>
        public static BaseLocator GetItem(Guid locId)
        {
            BaseLocator item = null;
            item = FormatLocators.FirstOrDefault(p => p.Id.Equals(locId))
                   ?? BarcodeLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = TableLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = MailHeaderLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = ZoneLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = DatabaseLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = ScriptLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = ComboLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = TrainableLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = InvoiceLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = FunctionFileLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = ClassLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = NlpLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = PersonLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = SignatureLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = ContentMatchLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = SelectionListLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = SelectionListModelLocators.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = OnnxClassifierLocators.FirstOrDefault(p => p.Id.Equals(locId));
            return item;
        }

        /// <summary>
        /// Merges a locator from another source into the matching list. Each item gets a new id,
        /// and the old-to-new pair is recorded so references elsewhere can be remapped. A null item
        /// is ignored.
        /// </summary>
        public static void AddItemGlobal(BaseLocator item, bool duplicateIfExists)
        {
            if (item == null) return;
            // An id already seen as a key or a value means this item was merged before. Its id is
            // set to the recorded target and nothing is added. With the pair {A to B}, an item
            // with id A becomes B, and an item with id B stays B.
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }
            List<BaseLocator> items;
            // Picks the target list from LocatorType. AmountLocator maps to InvoiceLocators, and
            // any kind not listed throws.
            switch (item.LocatorType)
            {
                case LocatorTypes.BarcodeLocator:
                    items = BarcodeLocators;
                    break;
                case LocatorTypes.FormatLocator:
                    items = FormatLocators;
                    break;
                case LocatorTypes.TableLocator:
                    items = TableLocators;
                    break;
                case LocatorTypes.MailHeader:
                    items = MailHeaderLocators;
                    break;
                case LocatorTypes.ZoneLocator:
                    items = ZoneLocators;
                    break;
                case LocatorTypes.DatabaseLocator:
                    items = DatabaseLocators;
                    break;
                case LocatorTypes.ScriptLocator:
                    items = ScriptLocators;
                    break;
                case LocatorTypes.ComboLocator:
                    items = ComboLocators;
                    break;
                case LocatorTypes.TrainableLocator:
                    items = TrainableLocators;
                    break;
                case LocatorTypes.AmountLocator:
                    items = InvoiceLocators;
                    break;
                case LocatorTypes.FunctionFileLocator:
                    items = FunctionFileLocators;
                    break;
                case LocatorTypes.Classifier:
                    items = ClassLocators;
                    break;
                case LocatorTypes.Nlp:
                    items = NlpLocators;
                    break;
                case LocatorTypes.PersonLocator:
                    items = PersonLocators;
                    break;
                case LocatorTypes.SignatureLocator:
                    items = SignatureLocators;
                    break;
                case LocatorTypes.ContentMatch:
                    items = ContentMatchLocators;
                    break;
                case LocatorTypes.SelectionList:
                    items = SelectionListLocators;
                    break;
                case LocatorTypes.SelectionListModel:
                    items = SelectionListModelLocators;
                    break;
                case LocatorTypes.OnnxClassifier:
                    items = OnnxClassifierLocators;
                    break;
                default:
                    throw new Exception("Unhandled locator type: " + item.LocatorType);
            }

            {
                // The id is replaced before the name check, so every path below records oldid
                // against the id the locator ends up with.
                var oldid = item.Id;
                item.Id = Guid.NewGuid();

                // Names are compared case-insensitively, so "Total" and "TOTAL" clash.
                if (items.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (duplicateIfExists)
                    {
                        // Tries numeric suffixes on the original name until one is free. With
                        // "Total" and "Total1" present, "Total" clashes, then "Total1" clashes,
                        // and "Total2" is used. The suffix replaces the previous one rather than
                        // piling up.
                        var i = 1;
                        var sName = item.Name;
                        while (items.Any(p => p.Name.Equals(sName, StringComparison.OrdinalIgnoreCase)))
                        {
                            sName = item.Name + i++;
                        }

                        item.Name = sName;
                        items.Add(item);
                        Global.UpdatedStoredIds.Add(oldid, item.Id);
                    }
                    else
                    {
                        // Without duplication the incoming locator is not added. It takes the id
                        // of the same-named locator already stored, so references to the old id
                        // resolve to that existing one.
                        item.Id = items.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                        Global.UpdatedStoredIds.Add(oldid, item.Id);
                    }

                }
                else
                {
                    items.Add(item);
                    Global.UpdatedStoredIds.Add(oldid, item.Id);
                }
            }
        }

        /// <summary>
        /// Works like AddItemGlobal, but a same-named locator already in the list is replaced by
        /// the incoming one instead of being renamed or reused. Ids that were already mapped are
        /// handled the same way, returning early.
        /// </summary>
        public static void ReplaceItemGlobal(BaseLocator item)
        {
            if (item == null) return;
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }
            List<BaseLocator> items;
            switch (item.LocatorType)
            {
                case LocatorTypes.BarcodeLocator:
                    items = BarcodeLocators;
                    break;
                case LocatorTypes.FormatLocator:
                    items = FormatLocators;
                    break;
                case LocatorTypes.TableLocator:
                    items = TableLocators;
                    break;
                case LocatorTypes.MailHeader:
                    items = MailHeaderLocators;
                    break;
                case LocatorTypes.ZoneLocator:
                    items = ZoneLocators;
                    break;
                case LocatorTypes.DatabaseLocator:
                    items = DatabaseLocators;
                    break;
                case LocatorTypes.ScriptLocator:
                    items = ScriptLocators;
                    break;
                case LocatorTypes.ComboLocator:
                    items = ComboLocators;
                    break;
                case LocatorTypes.TrainableLocator:
                    items = TrainableLocators;
                    break;
                case LocatorTypes.AmountLocator:
                    items = InvoiceLocators;
                    break;
                case LocatorTypes.FunctionFileLocator:
                    items = FunctionFileLocators;
                    break;
                case LocatorTypes.Classifier:
                    items = ClassLocators;
                    break;
                case LocatorTypes.Nlp:
                    items = NlpLocators;
                    break;
                case LocatorTypes.PersonLocator:
                    items = PersonLocators;
                    break;
                case LocatorTypes.SignatureLocator:
                    items = SignatureLocators;
                    break;
                case LocatorTypes.ContentMatch:
                    items = ContentMatchLocators;
                    break;
                case LocatorTypes.SelectionList:
                    items = SelectionListLocators;
                    break;
                case LocatorTypes.SelectionListModel:
                    items = SelectionListModelLocators;
                    break;
                case LocatorTypes.OnnxClassifier:
                    items = OnnxClassifierLocators;
                    break;
                default:
                    throw new Exception("Unhandled locator type: " + item.LocatorType);
            }

            {
                var oldid = item.Id;
                item.Id = Guid.NewGuid();

                // Only the first same-named match is replaced. Its id is mapped to the new id so
                // that anything pointing at the removed locator follows the replacement.
                var existing = items.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    Global.UpdatedStoredIds.Add(existing.Id, item.Id);
                    items.Remove(existing);
                }
                items.Add(item);
                // Guards against recording oldid twice. This happens when the replaced locator had
                // the same id as the incoming one, because the line above already added that key.
                if (!Global.UpdatedStoredIds.ContainsKey(oldid))
                {
                    Global.UpdatedStoredIds.Add(oldid, item.Id);
                }
            }
        }
        
        /// <summary>
        /// Forwards the remap to every stored locator so each can update the component ids it
        /// references. The locators themselves keep their own ids.
        /// </summary>
        public static void ReplaceIdGlobal(Guid oldId, Guid newId)
        {
            List<BaseLocator> items;
            items = AllItems;
            foreach (var item in items)
            {
                item.ReplaceComponentId(oldId, newId);
            }
        }

        /// <summary>
        /// Collects results from every locator into one flat list, tagging each result with the
        /// owning locator's id, type name and name so callers can trace it back.
        /// </summary>
        public static IEnumerable<ValidateResult> ValidateAllItems()
        {
            var lResults = new List<ValidateResult>();
            // One context is shared by all SelectionListModelLocators in this call. Every other
            // kind validates without a context.
            var modelValidationContext = new ModelValidationContext();
            var list = AllItems;
            foreach (var item in list)
            {
                var result = item is SelectionListModelLocator selectionListModelLocator
                    ? selectionListModelLocator.Validate(modelValidationContext)
                    : item.Validate();
                foreach (var validateResult in result)
                {
                    validateResult.ObjectId = item.Id;
                    validateResult.ObjectTypeString = item.GetType().Name;
                    validateResult.ObjectName = item.Name;
                    validateResult.ObjectType = ValidateResult.ObjectTypes.Locator;
                    lResults.Add(validateResult);
                }
            }
            return lResults;
        }

        /// <summary>
        /// Set once and never reset, not even by ClearCollections, so the handlers stay subscribed
        /// for the life of the process.
        /// </summary>
        private static bool _eventsInitialized;

        /// <summary>
        /// The flag makes repeated calls harmless. Without it, each LoadFromXml would add another
        /// subscription to every event.
        /// </summary>
        public static void InitializeEvents()
        {
            if (_eventsInitialized) return;
            _eventsInitialized = true;
            SCProjectCollections.GetLocatorCollection += SCProjectCollections_GetLocatorCollection;
            SCProjectCollections.GetLocaterByNameEvent += SCProjectCollections_GetLocatorByName;
            RecognitionSettings.GetZoneLocator += RecognitionSettings_GetZoneLocator;
            RecognitionSettings.GetClassLocator += RecognitionSettings_GetClassLocator;
            BarcodeEngineAbbyySettings.GetBarcodeLocator += BarcodeEngineAbbyySettings_GetBarcodeLocator;
        }

        /// <summary>
        /// Searches only BarcodeLocators, so an id from another kind yields null.
        /// </summary>
        private static ILocator BarcodeEngineAbbyySettings_GetBarcodeLocator(Guid arg)
        {
            return LocatorsCollection.BarcodeLocators.FirstOrDefault(p => p.Id == arg);
        }

        /// <summary>
        /// Searches only ZoneLocators. Returns null when the id is not found there.
        /// </summary>
        private static ILocator RecognitionSettings_GetZoneLocator(Guid arg)
        {
            return ZoneLocators.FirstOrDefault(p => p.Id == arg);
        }

        /// <summary>
        /// Searches every list through GetItem. Returns null when the id is missing or when the
        /// found locator does not implement IClassificationLocator.
        /// </summary>
        private static ILocator RecognitionSettings_GetClassLocator(Guid arg)
        {
            return GetItem(arg) as IClassificationLocator;
        }

        /// <summary>
        /// Hands out clones, so changes made by scripting callers do not reach the stored locators.
        /// </summary>
        private static List<ILocator> SCProjectCollections_GetLocatorCollection()
        {
            return AllItems.Select(p => ObjectCopier.Clone(p)).ToList<ILocator>();
        }

        /// <summary>
        /// Name matching ignores case under the invariant culture. The first match in AllItems
        /// order wins, and a clone is returned, or null when no name matches.
        /// </summary>
        private static ILocator SCProjectCollections_GetLocatorByName(string name)
        {
            var item = AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            return item != null ? ObjectCopier.Clone(item) : null;
        }

        /// <summary>
        /// Empties each per-kind list in place. The list instances and the event subscriptions
        /// remain, so later loads refill the same lists.
        /// </summary>
        public static void ClearCollections()
        {
            PropertyInfo[] proplist = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            {
                foreach (var propertyInfo in proplist.Where(p => !p.Name.StartsWith("All")))
                {
                    if (propertyInfo.GetValue(null, null) is List<BaseLocator> items)
                    {
                        items.Clear();
                    }
                }
            }
        }
    }

}
