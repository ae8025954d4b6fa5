using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    /// <summary>
    /// Pasting a copied component (an account, workflow, profile, locator, validation rule, formatter or dataset) that carries
    /// the components it uses (StoreItems): each carried component is compared with the one of the same id, else of the same
    /// name, in the open configuration, and the user chooses per component whether it is added as a duplicate, the existing
    /// one is kept, or it overwrites the existing one. ApplyToCollections then does so through the collections' AddItemGlobal
    /// and ReplaceItemGlobal, which record the ids the pasted component's references are moved to (Global.UpdatedStoredIds),
    /// and re-points those references.
    /// </summary>
    public class PasteProfileDialogViewModel : ViewModelBase
    {
        private string _pastedName;

        public PasteProfileDialogViewModel(PasteComponentItem pasted, List<PasteComponentItem> components)
        {
            Pasted = pasted;
            Components = new ObservableCollection<PasteComponentItem>(components);
            _pastedName = pasted.ComponentName;
            // A pasted component whose name is taken gets the first free name with a number appended.
            for (var i = 1; pasted.ExistingItem != null && string.Equals(_pastedName, pasted.ExistingItem.Name, StringComparison.OrdinalIgnoreCase); i++)
            {
                _pastedName = pasted.ComponentName + "_" + i;
            }
        }

        public PasteComponentItem Pasted { get; }

        public ObservableCollection<PasteComponentItem> Components { get; }

        public string PastedName
        {
            get => _pastedName;
            set
            {
                _pastedName = value;
                OnPropertyChanged(nameof(PastedName));
            }
        }

        /// <summary>Set when the user confirms the paste.</summary>
        public bool Confirmed { get; set; }

        /// <summary>
        /// The pasted component (its existing one by name) and the components it carries. The first is never null: the
        /// callers add nothing themselves, so each paste goes through the dialog and ApplyToCollections.
        /// </summary>
        public static (PasteComponentItem, List<PasteComponentItem>) CollectConflicts(ISettingsObject pasted)
        {
            var components = new List<PasteComponentItem>();
            foreach (var component in CarriedComponents(pasted as IItemsCopyPaste, new HashSet<object>()))
            {
                var existing = FindExisting(component);
                components.Add(new PasteComponentItem(component, existing, Compare(component, existing)));
            }

            var existingByName = FindExisting(pasted, byNameOnly: true);
            var root = new PasteComponentItem(pasted, existingByName, existingByName == null ? ConflictStatus.WillBeAdded : ConflictStatus.DifferentContent);
            return (root, components);
        }

        /// <summary>The settings whose stored value differs between the pasted component and the existing one.</summary>
        public static List<ComponentDiffEntry> GetDiff(ISettingsObject stored, ISettingsObject existing)
        {
            var storedValues = Values(stored);
            var existingValues = Values(existing);
            return storedValues.Keys.Union(existingValues.Keys)
                .Where(name => storedValues.GetValueOrDefault(name) != existingValues.GetValueOrDefault(name))
                .Select(name => new ComponentDiffEntry { PropertyName = name, StoredValue = storedValues.GetValueOrDefault(name), ExistingValue = existingValues.GetValueOrDefault(name) })
                .ToList();
        }

        /// <summary>Adds or replaces the carried components as chosen, then adds the pasted component under its (free) name.</summary>
        public void ApplyToCollections()
        {
            Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
            foreach (var component in Components.Append(Pasted))
            {
                var duplicate = component.PasteLogic == RulePasteLogic.Duplicate;
                var replace = component.PasteLogic == RulePasteLogic.Overwrite;
                switch (component.StoredItem)
                {
                    case SettingsProfile profile:
                        if (replace) ProfilesCollection.ReplaceItemGlobal(profile); else ProfilesCollection.AddItemGlobal(profile, duplicate);
                        break;
                    case BaseLocator locator:
                        if (replace) LocatorsCollection.ReplaceItemGlobal(locator); else LocatorsCollection.AddItemGlobal(locator, duplicate);
                        break;
                    case BaseDataset dataset:
                        if (replace) DatabasesCollection.ReplaceItemGlobal(dataset); else DatabasesCollection.AddItemGlobal(dataset, duplicate);
                        break;
                    case ValidationRuleBase rule:
                        if (replace) ValidationRulesCollection.ReplaceItemGlobal(rule); else ValidationRulesCollection.AddItemGlobal(rule, duplicate);
                        break;
                    case FieldFormatterBase formatter:
                        if (replace) FieldFormattersCollection.ReplaceItemGlobal(formatter); else FieldFormattersCollection.AddItemGlobal(formatter, duplicate);
                        break;
                    case Project project:
                        if (replace) ProjectsCollection.ReplaceItemGlobal(project); else ProjectsCollection.AddItemGlobal(project, duplicate);
                        break;
                }
            }

            // The references of the pasted and carried components follow the ids the collections gave.
            foreach (var (oldId, newId) in Global.UpdatedStoredIds)
                foreach (var component in Components.Append(Pasted))
                    (component.StoredItem as IItemsCopyPaste)?.ReplaceComponentId(oldId, newId);
        }

        // The carried components that are settings objects, each once, the ones they carry included.
        private static IEnumerable<ISettingsObject> CarriedComponents(IItemsCopyPaste item, HashSet<object> seen)
        {
            foreach (var child in item?.GetChildComponents() ?? [])
            {
                if (child == null || !seen.Add(child))
                {
                    continue;
                }

                if (child is ISettingsObject component && !(component is SettingsProfile { IsDefault: true }))
                {
                    yield return component;
                }

                foreach (var carried in CarriedComponents(child, seen))
                {
                    yield return carried;
                }
            }
        }

        private static ISettingsObject FindExisting(ISettingsObject component, bool byNameOnly = false)
        {
            IEnumerable<ISettingsObject> candidates = component switch
            {
                SettingsProfile profile => ProfilesCollection.AllProfiles.Where(p => p.GetType() == profile.GetType()),
                BaseLocator => LocatorsCollection.AllItems,
                BaseDataset => DatabasesCollection.AllItems,
                ValidationRuleBase => ValidationRulesCollection.AllItems,
                FieldFormatterBase => FieldFormattersCollection.AllItems,
                Project => ProjectsCollection.Projects,
                BaseAccountSettings => CoreSettings.AccountList,
                _ => [],
            };
            var list = candidates.Where(p => !ReferenceEquals(p, component)).ToList();
            return (byNameOnly ? null : list.FirstOrDefault(p => p.Id == component.Id))
                ?? list.FirstOrDefault(p => string.Equals(p.Name, component.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static ConflictStatus Compare(ISettingsObject component, ISettingsObject existing)
        {
            if (existing == null)
            {
                return ConflictStatus.WillBeAdded;
            }

            return existing.Id == component.Id && GetDiff(component, existing).Count == 0 ? ConflictStatus.SameContent : ConflictStatus.DifferentContent;
        }

        // The settings as the configuration file stores them: the inner XML of each element, by element name.
        private static Dictionary<string, string> Values(ISettingsObject component)
        {
            var element = component.SaveToXml(new XmlDocument());
            return element.ChildNodes.OfType<XmlElement>()
                .Where(p => p.Name != "Id" && p.Name != "ProjectId")
                .GroupBy(p => p.Name)
                .ToDictionary(p => p.Key, p => string.Concat(p.Select(e => e.InnerXml)));
        }
    }
}
