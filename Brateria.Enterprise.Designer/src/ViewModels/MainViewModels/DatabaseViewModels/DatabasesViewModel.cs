/*
 * Shows one group of datasets (dictionaries, local databases or relational databases, fixed by the
 * DatabaseGroups value given to the constructor) as a tree-view header. Its Items are rebuilt from
 * the matching DatabasesCollection list each time they are read. A CollectionChanged handler
 * copies adds and removes made on Items back into the dataset list each DatabaseViewModel exposes.
 * ComposeContextMenu builds the menu, and RunContext dispatches its commands to add, copy, paste,
 * remove or edit a dataset, or to swap its id for another one's. Pasting refreshes the locator,
 * database, validation rule, field formatter and project trees.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using Telerik.Windows.Data;


namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class DatabasesViewModel : TreeViewHeaderViewModel
    {
        /// <summary>
        /// Backing field for SelectedItem; ComposeContextMenu reads it directly to decide which
        /// entries are enabled.
        /// </summary>
        private DatabaseViewModel _selectedItem;
        private readonly DatabaseGroups _group;
        /// <summary>
        /// Stays null until Items is first read, and RefreshCollection does nothing while it is
        /// null.
        /// </summary>
        private RadObservableCollection<DatabaseViewModel> _items;
        private CoreSettings _settings;
        /// <summary>
        /// The group cannot change after construction, and Name, Icon, RefreshCollection and
        /// AddItem all switch on it.
        /// </summary>
        public DatabasesViewModel(CoreSettings settings, DatabaseGroups group) : base(true, "", null)
        {
            _settings = settings;
            _group = group;
        }

        /// <summary>
        /// Keeps the dataset lists in step with _items, and only the first entry of NewItems or
        /// OldItems is read. On Add, the dataset is removed from its list and reinserted at the
        /// index its view model has in _items. For example, a view model appended as the fourth
        /// item puts its dataset at position 3. On Remove, the dataset is simply taken out of its
        /// list.
        /// </summary>
        private void Locators_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        List<BaseDataset> databases = (e.NewItems[0] as DatabaseViewModel).Databases;
                        var index = _items.IndexOf(e.NewItems[0] as DatabaseViewModel);
                        databases.Remove((e.NewItems[0] as DatabaseViewModel).Database);
                        databases.Insert(index, (e.NewItems[0] as DatabaseViewModel).Database);
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        List<BaseDataset> databases = (e.OldItems[0] as DatabaseViewModel).Databases;
                        databases.Remove((e.OldItems[0] as DatabaseViewModel).Database);
                        break;
                    }
                // Replace and Reset leave the dataset lists as they are; the only other action,
                // Move, falls to the throw below.
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset: break;
                default: throw new Exception("Unhandled accounts observablecollection action: " + e.Action.ToString());
            }
        }



        public CoreSettings BaseSettings
        {
            get { return _settings; }
            set { _settings = value; OnPropertyChanged(nameof(BaseSettings)); }
        }

        public DatabaseViewModel SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); }
        }

        /// <summary>
        /// Reads as an empty string with no selection, and a write is then ignored. A write that
        /// equals the current name raises no notifications.
        /// </summary>
        public string SelectedItemValue
        {
            get { return (_selectedItem != null ? _selectedItem.Name : ""); }
            set
            {
                if (_selectedItem != null && !_selectedItem.Name.Equals(value))
                {
                    _selectedItem.Name = value;
                    OnPropertyChanged(nameof(SelectedItemValue));
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        public DatabaseGroups ProfileGroup
        {
            get { return _group; }
        }

        /// <summary>
        /// The getter always derives the label from the group, so a value stored through the setter
        /// is not what this property returns.
        /// </summary>
        public override string Name
        {
            get 
            {
                switch (ProfileGroup)
                {
                    case DatabaseGroups.Dictionary: return Resources.Databases_Dictionaries;
                    case DatabaseGroups.LocalDatabase: return Resources.Databases_LocalDatabases;
                    case DatabaseGroups.RelationalDatabase: return Resources.Databases_RelationalDatabases;
                    default: throw new NotImplementedException("Database group '" + _group.ToString() + "' not handled");
                }
            }
            set
            {
                base.Name = value;
            }
        }

        /// <summary>
        /// Like Name, the icon path comes from the group and ignores what the setter stores in the
        /// base class.
        /// </summary>
        public override string Icon
        {
            get 
            {
                switch (ProfileGroup)
                {
                    case DatabaseGroups.Dictionary: return "/Brateria.Enterprise.Designer;component/Images/a.locatorformat.png";
                    case DatabaseGroups.LocalDatabase: return "/Brateria.Enterprise.Designer;component/Images/a.localdb.png";
                    case DatabaseGroups.RelationalDatabase: return "/Brateria.Enterprise.Designer;component/Images/a.database.png";
                    default: throw new NotImplementedException("Database group '" + _group.ToString() + "' not handled");
                }
            }
            set
            {
                base.Icon = value;
            }
        }

        /// <summary>
        /// Each read clears and rebuilds the contents, so view models held from an earlier read,
        /// SelectedItem included, are no longer members of the collection. The change handler is
        /// attached only once, when the collection is first created.
        /// </summary>
        public virtual RadObservableCollection<DatabaseViewModel> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new RadObservableCollection<DatabaseViewModel>();
                    _items.CollectionChanged += Locators_CollectionChanged;
                }

                RefreshCollection();
                return _items;
            }
        }

        /// <summary>
        /// Notifications are suspended during Clear and AddRange so bound views get the rebuilt
        /// list in one update at ResumeNotifications.
        /// </summary>
        public void RefreshCollection()
        {
            if (_items == null) return;

            _items.SuspendNotifications();
            _items.Clear();
            
            switch (ProfileGroup)
            {
                case DatabaseGroups.Dictionary: _items.AddRange(GenerateProfilesList(DatabasesCollection.Dictionaries, Resources.Databases_Dictionaries)); break;
                case DatabaseGroups.LocalDatabase: _items.AddRange(GenerateProfilesList(DatabasesCollection.LocalDatabases, Resources.Databases_LocalDatabases)); break;
                case DatabaseGroups.RelationalDatabase: _items.AddRange(GenerateProfilesList(DatabasesCollection.RelationalDatabases, Resources.Databases_RelationalDatabases)); break;
                default: throw new NotImplementedException("Database group '" + _group.ToString() + "' not handled");
            }

            _items.ResumeNotifications();
        }

        /// <summary>
        /// Creates a dataset of the group's type with a placeholder name unique, ignoring case,
        /// across DatabasesCollection.AllItems. Adding it through Items also appends it to its list
        /// via Locators_CollectionChanged.
        /// </summary>
        private void AddItem()
        {
            BaseDataset newItem = null;
            int uniqueNumber = 1;

            switch (_group)
            {
                case DatabaseGroups.Dictionary:
                    newItem = new Dictionary();
                    // Example: with two dictionaries the first try is "<Dictionary 3>". If taken,
                    // the post-increment makes the first retry test "<Dictionary 3>" again while
                    // uniqueNumber becomes 4, and the next retry tests "<Dictionary 4>".
                    uniqueNumber = DatabasesCollection.Dictionaries.Count + 1;
                    newItem.Name = "<Dictionary " + uniqueNumber + ">";
                    while (DatabasesCollection.AllItems.Any(p => p.Name.Equals(newItem.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newItem.Name = "<Dictionary " + (uniqueNumber++) + ">";
                    // Reading Items refreshes the collection first, so the new view model is
                    // appended after the sorted existing ones.
                    Items.Add(new DatabaseViewModel(this, newItem, Resources.Databases_Dictionaries, "", DatabasesCollection.Dictionaries));
                    break;
                case DatabaseGroups.LocalDatabase:
                    newItem = new LocalDatabase();
                    uniqueNumber = DatabasesCollection.LocalDatabases.Count + 1;
                    newItem.Name = "<LocalDB " + uniqueNumber + ">";
                    while (DatabasesCollection.AllItems.Any(p => p.Name.Equals(newItem.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newItem.Name = "<LocalDB " + (uniqueNumber++) + ">";
                    Items.Add(new DatabaseViewModel(this, newItem, Resources.Databases_LocalDatabases, "", DatabasesCollection.LocalDatabases));
                    break;
                case DatabaseGroups.RelationalDatabase:
                    newItem = new RelationalDatabase();
                    uniqueNumber = DatabasesCollection.RelationalDatabases.Count + 1;
                    newItem.Name = "<RelationalDB " + uniqueNumber + ">";
                    while (DatabasesCollection.AllItems.Any(p => p.Name.Equals(newItem.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newItem.Name = "<RelationalDB " + (uniqueNumber++) + ">";
                    Items.Add(new DatabaseViewModel(this, newItem, Resources.Databases_RelationalDatabases, "", DatabasesCollection.RelationalDatabases));
                    break;
                default: throw new NotImplementedException("Database group '" + _group.ToString() + "' not handled");
            }

            MessageHandler.SendMessage("New database added: " + newItem.Name);
        }
        /// <summary>
        /// The clipboard format name joins the group name and the executing assembly's version.
        /// Paste therefore only finds data copied from the same group by a build with the same
        /// version. Failures are shown as a popup.
        /// </summary>
        private void CopyItem()
        {
            try
            {
                if (SelectedItem != null)
                    Clipboard.SetData(_group.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), SelectedItem.Database);
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(Resources.Message_Error_DatabaseCopy_Title, ex.Message);
            }
        }
        /// <summary>
        /// A selection is required as well as clipboard data because paste converts the data to the
        /// selected dataset's runtime type.
        /// </summary>
        private bool CanPasteItem
        {
            get
            {
                return (Clipboard.ContainsData(_group.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()) && SelectedItem != null);
            }
        }
        /// <summary>
        /// Global.UpdatedStoredIds is only non-null for the duration of this call: it is set on the
        /// no-conflict path or filled by the dialog path, and the finally block always clears it.
        /// </summary>
        private void PasteItemWithDialog()
        {
            string notifyName = "";
            try
            {
                if (!CanPasteItem) return;

                string dataTitle = _group.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                Type tgt = SelectedItem.Database.GetType();
                // Declared dynamic, so setting Id and Name below is resolved at run time against
                // the converted type.
                dynamic? pasteData = Convert.ChangeType(Clipboard.GetData(dataTitle), tgt);
                if (pasteData == null)
                {
                    MessageHandler.SendPopupError("Paste error", "Clipboard data could not be read.");
                    return;
                }
                // A fresh Id keeps the pasted dataset from sharing an identity with the one it was
                // copied from.
                pasteData.Id = Guid.NewGuid();
                var (conflicting, allConflicts) = PasteProfileDialogViewModel.CollectConflicts(pasteData as ISettingsObject);
                // When CollectConflicts reports a conflict, the dialog picks the name. Cancelling
                // returns before any collection is refreshed, and the finally block still clears
                // the global id map.
                if (conflicting != null)
                {
                    PasteProfileDialogViewModel vm = new PasteProfileDialogViewModel(conflicting, allConflicts);
                    var dlg = new PasteProfileDialog
                    {
                        DataContext = vm,
                        Owner = Application.Current.MainWindow
                    };
                    dlg.ShowDialog();
                    if (!vm.Confirmed) return;
                    pasteData.Name = vm.PastedName;
                    notifyName = vm.PastedName;
                    vm.ApplyToCollections();
                }
                else
                    Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();

                // All five trees are refreshed so every view model is rebuilt from the collections
                // as they stand after the paste.
                foreach (LocatorsViewModel item in LocatorsCollectionViewModel.Instance.TreeViewItems)
                    item.RefreshCollection();
                foreach (DatabasesViewModel item in DatabasesCollectionViewModel.Instance.TreeViewItems)
                    item.RefreshCollection();
                foreach (ValidationRulesViewModel item in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
                    item.RefreshCollection();
                foreach (FieldFormattersViewModels.FieldFormattersViewModel item in FieldFormattersViewModels.FieldFormattersCollectionViewModel.Instance.TreeViewItems)
                    item.RefreshCollection();
                foreach (ProjectsViewModel item in ProjectsCollectionViewModel.Instance.TreeViewItems)
                    item.RefreshCollection();
            
                MessageHandler.SendMessage("Database '" + pasteData.Name + "' pasted");
            }
            catch (Exception ex)
            {
                // notifyName is only set after the dialog is confirmed, so earlier failures show
                // an empty name in the title.
                MessageHandler.SendPopupError(string.Format(Resources.Message_Error_LocatorPaste_Title, notifyName), ex.Message);
            }
            finally
            {
                Global.UpdatedStoredIds = null;
            }
        }
        /// <summary>
        /// Removal is refused while CoreSettings reports the id in use. Otherwise removing from
        /// _items raises Remove, and the handler takes the dataset out of its list.
        /// </summary>
        private void RemoveItem()
        {
            if (SelectedItem != null)
            {
                if (CoreSettings.IsComponentInUse(SelectedItem.Id))
                {
                    MessageHandler.SendPopupError("Cannot remove component", "The component is still in use in other profiles, locators or validation rules. Please remove all links before removing.");
                    return;
                }
                
                _items.Remove(SelectedItem);
                MessageHandler.SendMessage("Locator Removed");
            }
        }

        /// <summary>
        /// Builds one view model per dataset, sorted by name, each with a description of what
        /// references it. Rule profile patterns are scanned first, then locators, validation rules
        /// and zone selection profiles. Matches are joined with " ; ". For example, a dataset used
        /// by rule profile B and a locator named A gives "RulePattern[B] ; " followed by the
        /// locator type and "[A]".
        /// </summary>
        protected virtual List<DatabaseViewModel> GenerateProfilesList(List<BaseDataset> databases, string typeDesc)
        {
            List<DatabaseViewModel> items = new List<DatabaseViewModel>();
            string linkedDesc = "";
            foreach (BaseDataset variant in databases.OrderBy(p => p.Name))
            {
                // Reset for each dataset so descriptions do not carry over between iterations.
                linkedDesc = "";
                foreach (RuleSettings setting in ProfilesCollection.RuleProfiles)
                {
                    if (setting.Pattern.HasComponentId(variant.Id))
                        linkedDesc += (linkedDesc.Equals("") ? "" : " ; ") + "RulePattern[" + setting.Name + "]";
                }
                foreach (BaseLocator locator in LocatorsCollection.AllItems)
                {
                    if (locator.HasComponentId(variant.Id))
                        linkedDesc += (linkedDesc.Equals("") ? "" : " ; ") + locator.LocatorType.ToString() + "[" + locator.Name + "]";
                }
                foreach (ValidationRuleBase table in ValidationRulesCollection.AllItems)
                {
                    if (table.HasComponentId(variant.Id))
                        linkedDesc += (linkedDesc.Equals("") ? "" : " ; ") + table.ValidationRuleType.ToString() + "[" + table.Name + "]";
                }
                foreach (SettingsProfile profile in ProfilesCollection.ZoneSelectionSettingsProfiles)
                {
                    if (profile.HasComponentId(variant.Id))
                        linkedDesc += (linkedDesc.Equals("") ? "" : " ; ") + "ZoneSelection[" + profile.Name + "]";
                }

                items.Add(new DatabaseViewModel(this, variant, typeDesc, linkedDesc, databases));
            }
            return items;
        }
        /// <summary>
        /// Rewrites every reference to the selected dataset's id in profiles, flow profiles,
        /// locators and validation rules so they point at newId. The selected dataset stays in its
        /// list. It expects a selection, which the REPLACEBY sub-items only offer when one exists.
        /// </summary>
        protected virtual void ReplaceItem(Guid newId)
        {
            Guid oldId = SelectedItem.Id;
            ProfilesCollection.AllProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
            ProfilesCollection.AllFlowProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
            LocatorsCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
            ValidationRulesCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));

            // Rebuilding recomputes the link descriptions, so the replaced dataset now shows none.
            RefreshCollection();
        }


        /// <summary>
        /// Rebuilt on each call, with enablement taken from the current selection.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("EDIT", Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            ContextMenuItems.Add(new ContextMenuItem("EDITNOCONNECT", Resources.ContextMenu_EditWithoutConnect, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            // Remove is offered only when the selection has no link description.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedItem != null && _selectedItem.LinkedTo.Length == 0, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            // Paste also requires MainSettings.IsAdvancedMode, on top of the clipboard and
            // selection checks in CanPasteItem.
            ContextMenuItems.Add(new ContextMenuItem("PASTE", Resources.ContextMenu_Paste, RunContextCommand, MainSettings.IsAdvancedMode && CanPasteItem, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // The parent entry is enabled only for a linked selection whose list has entries. It
            // gets one sub-item per other dataset in the same list, sorted by name, with a command
            // id of "REPLACEBY" followed by that dataset's Guid.
            var replaceGroups = new ContextMenuItem("REPLACEBY", Resources.ContextMenu_ReplaceBy, null, SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Databases.Count > 0);
            if (SelectedItem != null)
                foreach (BaseDataset item in SelectedItem.Databases.OrderBy(p => p.Name))
                    if (item != _selectedItem.Database)
                        replaceGroups.SubItems.Add(new ContextMenuItem("REPLACEBY" + item.Id.ToString(), item.Name, RunContextCommand, true));
            ContextMenuItems.Add(replaceGroups);
        }

        /// <summary>
        /// The parameter is upper-cased before matching. The nameof values give the same uppercase
        /// ids used when composing the menu.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case nameof(ContextMenuResource.ADD): AddItem(); break;
                case nameof(ContextMenuResource.COPY): CopyItem(); break;
                case nameof(ContextMenuResource.PASTE): PasteItemWithDialog(); break;
                case nameof(ContextMenuResource.REMOVE): RemoveItem(); break;
                // Editing is followed by a rebuild so names and link descriptions are recomputed
                // from the edited settings.
                case nameof(ContextMenuResource.EDIT): SelectedItem.EditItem(false); RefreshCollection(); break;
                case nameof(ContextMenuResource.EDITNOCONNECT): SelectedItem.EditItem(true); RefreshCollection(); break;
            }
            // Replace commands are not in the switch and are matched by prefix here. Guid.Parse
            // accepts upper-case hex, so upper-casing the embedded id does not affect parsing.
            if (param.ToUpper().StartsWith("REPLACEBY"))
            {
                Guid newId = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
                ReplaceItem(newId);
            }
        }

        /// <summary>
        /// Each value selects a label resource, an icon, a source list and a default name prefix.
        /// Every switch in the class throws NotImplementedException for any other value.
        /// </summary>
        public enum DatabaseGroups
        {
            Dictionary,
            LocalDatabase,
            RelationalDatabase,
        }
    }
}
