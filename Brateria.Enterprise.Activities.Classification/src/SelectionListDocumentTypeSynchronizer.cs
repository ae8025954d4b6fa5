/*
 * Rebuilds a document-type subtree inside ClassificationSettings from a selection list catalog,
 * under a top-level root named from the catalog id. It picks the processes that apply to the
 * active actors, plus their ancestors. Existing nodes are reused by case-insensitive name, so
 * their ids and mappings survive. Every node named after a process key or a reserved name is
 * detached and then reattached by parent key. Nodes with other names stay in place and are
 * reported as retained, and the locator's fields are mapped onto the root.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Classification.Settings
{
    public static class SelectionListDocumentTypeSynchronizer
    {
        /// <summary>
        /// The root is looked up case-insensitively among top-level types only; catalog "C1" owns
        /// the root named with this prefix followed by "C1".
        /// </summary>
        public const string RootPrefix = "__SELECTIONLIST_ROOT__.";

        /// <summary>
        /// Replaces only the SelectionList-generated subtree. Manually modeled document types outside that subtree are preserved.
        /// </summary>
        public static SelectionListDocumentTypeSyncResult Synchronize(ClassificationSettings settings, SelectionListLocator locator, SelectionListCatalog catalog)
            => SynchronizeCore(settings, locator, catalog, SearchTypes.SearchSelectionList);

        /// <summary>
        /// Same rebuild as the other overload; only the search type stamped on the root's
        /// extraction fields differs.
        /// </summary>
        public static SelectionListDocumentTypeSyncResult Synchronize(ClassificationSettings settings, SelectionListModelLocator locator, SelectionListCatalog catalog)
            => SynchronizeCore(settings, locator, catalog, SearchTypes.SearchSelectionListClassification);

        private static SelectionListDocumentTypeSyncResult SynchronizeCore(ClassificationSettings settings, IClassificationLocator locator, SelectionListCatalog catalog, SearchTypes searchType)
        {
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(locator);
            ArgumentNullException.ThrowIfNull(catalog);
            var rootName = RootPrefix+catalog.CatalogId;
            var root = settings.DocumentTypes.FirstOrDefault(type=>string.Equals(type.Name,rootName,StringComparison.OrdinalIgnoreCase));
            var rootCreated = root is null;
            // A missing root is appended to the top-level list, and RootCreated reports it.
            if(root is null){root=new DocumentType(rootName){DisplayName=catalog.Customer+" — "+catalog.CatalogId};settings.DocumentTypes.Add(root);}
            var existing=Flatten(root.DocumentTypes).ToList();
            // Duplicate names under the root collapse to the first found in depth-first order, and
            // only that instance is reused.
            var existingByName=existing.GroupBy(type=>type.Name,StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.First(),StringComparer.OrdinalIgnoreCase);
            var processes=ApplicableProcesses(catalog);
            // The reserved review and unmatched names are active too, so those nodes are detached
            // and rebuilt on every run.
            var activeKeys=processes.Select(process=>process.ProcessKey).Append("__SELECTIONLIST_REVIEW__").Append("__SELECTIONLIST_UNMATCHED__").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var retainedDocumentTypeNames=existing.Where(type=>!activeKeys.Contains(type.Name)).Select(type=>type.Name).OrderBy(name=>name,StringComparer.Ordinal).ToList();
            var mapped = new Dictionary<string,DocumentType>(StringComparer.OrdinalIgnoreCase);var created=0;var updated=0;

            foreach(var process in processes.OrderBy(ProcessDepth).ThenBy(process=>process.ProcessKey,StringComparer.Ordinal))
            {
                // A reused node keeps its id and fields; for example, code "A1" with title
                // "Intake" displays "A1 Intake", and a blank code displays just "Intake".
                var isNew = !existingByName.TryGetValue(process.ProcessKey, out var type); type ??= new DocumentType(process.ProcessKey);
                type.Name=process.ProcessKey;type.DisplayName=string.IsNullOrWhiteSpace(process.Code)?process.Official.Title:process.Code+" "+process.Official.Title;
                mapped[process.ProcessKey]=type;if(isNew)created++;else updated++;
            }
            var review = Unclassified("__SELECTIONLIST_REVIEW__","Selection list — review required");var unmatched = Unclassified("__SELECTIONLIST_UNMATCHED__","Selection list — unmatched");
            // A reused node still carries its old children, so active nodes are also stripped from
            // the mapped nodes' own lists to avoid attaching them twice.
            RemoveRecursively(root.DocumentTypes,activeKeys);foreach(var value in mapped.Values.Append(review).Append(unmatched)) RemoveRecursively(value.DocumentTypes,activeKeys);

            // All mapped nodes already exist, so this pass sets placement and child order (depth,
            // then key); a parent key absent from the catalog makes the indexer throw
            // KeyNotFoundException.
            foreach(var process in processes.OrderBy(ProcessDepth).ThenBy(process=>process.ProcessKey,StringComparer.Ordinal))
            {
                var parent = string.IsNullOrWhiteSpace(process.ParentProcessKey) ? root : mapped[process.ParentProcessKey];
                parent.DocumentTypes.Add(mapped[process.ProcessKey]);
            }
            // Review and unmatched always come last under the root, and only the root receives
            // fields.
            root.DocumentTypes.Add(review); root.DocumentTypes.Add(unmatched);SynchronizeFields(root,locator,searchType);root.Validate();
            return new SelectionListDocumentTypeSyncResult
            {
                RootDocumentTypeId=root.Id,
                RootCreated=rootCreated,
                CreatedProcessCount=created,
                UpdatedProcessCount=updated,
                RetainedDocumentTypeNames=retainedDocumentTypeNames
            };

            // Shares the captured counters, so the reserved nodes also count toward the created
            // and updated totals.
            DocumentType Unclassified(string name,string displayName)
            {
                var isNew = !existingByName.TryGetValue(name, out var type); type ??= new DocumentType(name);
                type.DisplayName=displayName;if(isNew)created++;else updated++;
                return type;
            }
        }

        /// <summary>
        /// Missing root fields are created with the locator field's id and name. On every run each
        /// matched field is re-pointed at this locator, search type and document field type. Root
        /// fields with no locator counterpart stay untouched.
        /// </summary>
        private static void SynchronizeFields(DocumentType root, IClassificationLocator locator, SearchTypes searchType)
        {
            foreach(var locatorField in locator.Fields)
            {
                var field = root.DocumentTypeFields.FirstOrDefault(field=>string.Equals(field.Name,locatorField.Name,StringComparison.OrdinalIgnoreCase));
                if(field is null){field=new DocumentTypeField(new ExtractionField(),new ValidationField()){Id=locatorField.Id,Name=locatorField.Name};root.DocumentTypeFields.Add(field);}
                field.ExtractionField.SetSearchType(searchType);
                field.ExtractionField.LocatorId=locator.Id;
                field.ExtractionField.LocatorField=locatorField;
                field.ExtractionField.FieldType=FieldTypes.Document;
            }
        }

        /// <summary>
        /// Lazy depth-first pre-order: each node comes before its descendants.
        /// </summary>
        private static IEnumerable<DocumentType> Flatten(IEnumerable<DocumentType> values)
        {
            foreach(var value in values)
            {
                yield return value;
                foreach(var child in Flatten(value.DocumentTypes)) yield return child;
            }
        }

        /// <summary>
        /// A null path counts as depth 0, sorting with top-level processes.
        /// </summary>
        private static int ProcessDepth(SelectionListProcess process)
            => process.Path?.Count ?? 0;

        /// <summary>
        /// With no active actors every process applies. Otherwise a process with an active excluded
        /// actor is dropped, and one listing no actors or any active one is kept: with active
        /// {"A"}, one listing only "B" is dropped.
        /// </summary>
        private static List<SelectionListProcess> ApplicableProcesses(SelectionListCatalog catalog)
        {
            if(catalog.ActiveActorIds.Count==0)
                return catalog.Processes.ToList();
            var activeActors=catalog.ActiveActorIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var included=catalog.Processes.Where(process=>
            {
                if(process.Applicability.ExcludedActorIds.Any(activeActors.Contains))return false;
                var actors=process.ActorIds.Concat(process.Applicability.IncludedActorIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return actors.Count==0 || actors.Any(activeActors.Contains);
            }).Select(process=>process.ProcessKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws ArgumentException on keys that differ only by case.
            var processesByKey=catalog.Processes.ToDictionary(process=>process.ProcessKey,StringComparer.OrdinalIgnoreCase);
            // Iterating a snapshot lets ancestors be added to the set; each chain stops at a blank
            // key or one missing from the catalog.
            foreach(var key in included.ToArray())
            {
                var parent=processesByKey[key].ParentProcessKey;
                while(!string.IsNullOrWhiteSpace(parent)&&processesByKey.TryGetValue(parent,out var parentProcess)){included.Add(parent);parent=parentProcess.ParentProcessKey;}
            }
            return catalog.Processes.Where(process=>included.Contains(process.ProcessKey)).ToList();
        }

        private static void RemoveRecursively(List<DocumentType> values,HashSet<string> activeKeys)
        {
            // Walking backwards keeps indexes valid after RemoveAt; a removed node's children are
            // not visited.
            for(var i=values.Count-1;i>=0;i--)
            {
                if(activeKeys.Contains(values[i].Name))values.RemoveAt(i);
                else RemoveRecursively(values[i].DocumentTypes,activeKeys);
            }
        }
    }

    /// <summary>
    /// Counts include the review and unmatched nodes; RetainedDocumentTypeNames defaults to empty.
    /// </summary>
    public sealed class SelectionListDocumentTypeSyncResult
    {
        public Guid RootDocumentTypeId{get;init;}
        public bool RootCreated{get;init;}
        public int CreatedProcessCount{get;init;}
        public int UpdatedProcessCount{get;init;}
        public IReadOnlyList<string> RetainedDocumentTypeNames{get;init;}=Array.Empty<string>();
    }
}
