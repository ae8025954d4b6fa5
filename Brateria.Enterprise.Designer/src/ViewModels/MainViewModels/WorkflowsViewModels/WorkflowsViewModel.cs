/*
 * Group node of the workflow tree that lists either all workflow profiles or all rule profiles
 * from ProfilesCollection as WorkflowLineViewModel lines. Items rebuilds its lines on every read.
 * A collection handler mirrors adds and removes back into each line's shared profile list. The
 * context menu drives edit, remove, copy, paste and relinking ("replace by"). Copy and paste go
 * through DesignerClipboard under a key made from the group and the assembly version, and paste
 * may resolve name conflicts through a dialog before the other trees are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.WorkflowsViewModels
{
    public class WorkflowsViewModel : TreeViewHeaderViewModel
    {
        public enum ItemGroups
        {
            Workflow,
            Rules,
        }

        private WorkflowLineViewModel _selectedItem;
        private RadObservableCollection<WorkflowLineViewModel> _items;

        public WorkflowsViewModel(CoreSettings settings, ItemGroups itemGroup) : base(true, "", null)
        {
            Settings = settings;
            ItemGroup = itemGroup;
        }

        /// <summary>
        /// Keeps the profile list in step with the lines; only the first entry of NewItems or
        /// OldItems is handled.
        /// </summary>
        private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        var list = ((WorkflowLineViewModel)e.NewItems[0]).Items;
                        // The profile is taken out of the list and put back at the line's index;
                        // for example, a line added at index 2 moves its profile to index 2. This
                        // assumes the lines and the profile list share one order.
                        var index = _items.IndexOf((WorkflowLineViewModel)e.NewItems[0]);
                        list.Remove(((WorkflowLineViewModel)e.NewItems[0]).Item);
                        list.Insert(index, ((WorkflowLineViewModel)e.NewItems[0]).Item);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    {
                        var list = ((WorkflowLineViewModel)e.OldItems[0]).Items;
                        var oldItem = ((WorkflowLineViewModel)e.OldItems[0]).Item;
                        list.Remove(oldItem);
                        // Script profiles are also dropped from ScriptHandler, matched by their
                        // name.
                        if (oldItem is IScriptObject)
                            ScriptHandler.DocumentRemove(oldItem.Name, null);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    // Move and any other action throw.
                    throw new Exception("Unhandled Project observablecollection action: " + e.Action);
            }
        }

        public CoreSettings Settings { get; set; }

        public WorkflowLineViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public string SelectedItemValue
        {
            get
            {
                return _selectedItem != null ? _selectedItem.Name : "";
            }
            set
            {
                // The Name setter may reject the new name; both notifications still fire so the
                // view shows whatever name was stored.
                if (_selectedItem != null && !_selectedItem.Name.Equals(value))
                {
                    _selectedItem.Name = value;
                    OnPropertyChanged("SelectedItemValue");
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        public ItemGroups ItemGroup { get; set; }

        public override string Name
        {
            get
            {
                return ItemGroup switch
                {
                    ItemGroups.Workflow => "Workflow",
                    ItemGroups.Rules => "Rules",
                    _ => throw new NotImplementedException("Workflow group '" + ItemGroup + "' not handled"),
                };
            }
            set
            {
                base.Name = value;
            }
        }

        public override string Icon
        {
            get
            {
                return ItemGroup switch
                {
                    ItemGroups.Workflow => "/Brateria.Enterprise.Designer;component/Images/a.combo.png",
                    ItemGroups.Rules => "/Brateria.Enterprise.Designer;component/Images/a.rules.png",
                    _ => throw new NotImplementedException("Workflow group '" + ItemGroup + "' not handled"),
                };
            }
            set
            {
                base.Icon = value;
            }
        }

        /// <summary>
        /// Every read clears the collection and builds new line objects, so a line held from an
        /// earlier read, such as SelectedItem, is no longer in the collection.
        /// </summary>
        public virtual RadObservableCollection<WorkflowLineViewModel> Items
        {
            get
            {
                if (_items == null)
                {
                    // The handler is attached only once, when the collection is first created.
                    _items = [];
                    _items.CollectionChanged += items_CollectionChanged;
                }

                RefreshCollection();

                return _items;
            }
        }

        public void RefreshCollection()
        {
            // Does nothing until Items has been read once.
            if (_items == null) return;
            _items.SuspendNotifications();

            _items.Clear();

            switch (ItemGroup)
            {
                case ItemGroups.Workflow:
                    _items.AddRange(GenerateItemsList(ProfilesCollection.WorkflowProfiles, "Workflows"));
                    break;
                case ItemGroups.Rules:
                    _items.AddRange(GenerateItemsList(ProfilesCollection.RuleProfiles, "Rules"));
                    break;
                default:
                    throw new NotImplementedException("Workflow group '" + ItemGroup + "' not handled");
            }

            _items.ResumeNotifications();
        }

        private void CopyItem()
        {
            try
            {
                if (SelectedItem != null)
                {
                    var item = SelectedItem.Item;
                    // StoreItems runs before the clipboard write, and UnStoreItems runs in finally
                    // so the profile is put back even when SetData throws.
                    item.StoreItems();
                    try
                    {
                        DesignerClipboard.SetData(GetClipboardKey(), item);
                    }
                    finally
                    {
                        item.UnStoreItems();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(
                    string.Format(Resources.Message_Error_ExternalProjectCopy_Title, SelectedItem.Name), ex.Message);
            }
        }

        private string GetClipboardKey()
        {
            // The key is the group name followed by the assembly version string, for example
            // "Rules" plus the version. Data copied from the other group, or by a build with
            // another version, is therefore never offered for paste here. A null version leaves
            // only the group name.
            return ItemGroup + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        private bool CanPasteItem
        {
            get { return DesignerClipboard.ContainsData(GetClipboardKey()); }
        }

        private void PasteItemWithDialog()
        {
            string pastedNameForErrors = "";
            try
            {
                if (!CanPasteItem)
                    return;

                var key = GetClipboardKey();
                var type = GetPasteItemType();
                // Rejects data that is missing or of the wrong profile type for this group:
                // Workflow or RuleSettings.
                if (!DesignerClipboard.TryGetData(key, out SettingsProfile item) ||
                    !type.IsInstanceOfType(item))
                    throw new InvalidOperationException($"Clipboard data does not contain a valid '{ItemGroup}' item");

                // A fresh Id keeps the pasted profile from sharing an identity with its source.
                item.Id = Guid.NewGuid();

                var (firstConflict, allConflicts) = PasteProfileDialogViewModel.CollectConflicts(item);

                if (firstConflict != null)
                {
                    var dialogVm = new PasteProfileDialogViewModel(firstConflict, allConflicts);
                    var dialog = new Views.Dialogs.PasteProfileDialog
                    {
                        DataContext = dialogVm,
                        Owner = Application.Current.MainWindow
                    };
                    dialog.ShowDialog();

                    // Cancelling returns early; finally still clears UpdatedStoredIds, but the
                    // Items notification at the end is skipped.
                    if (!dialogVm.Confirmed)
                        return;

                    item.Name = dialogVm.PastedName;

                    // This stays empty unless the conflict dialog ran, so errors raised before
                    // that point show an empty name in the title.
                    pastedNameForErrors = dialogVm.PastedName;

                    dialogVm.ApplyToCollections();
                }
                else
                {
                    // With no conflicts, the id map is set to an empty dictionary. It exists only
                    // while the paste runs and is reset to null in finally.
                    Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
                }

                item.UnStoreItems();

                // Every other tree group is refreshed after the paste.
                foreach (var c in LocatorsCollectionViewModel.Instance.TreeViewItems)
                    c.RefreshCollection();
                foreach (var c in DatabasesCollectionViewModel.Instance.TreeViewItems)
                    c.RefreshCollection();
                foreach (var c in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
                    c.RefreshCollection();
                foreach (var c in FieldFormattersCollectionViewModel.Instance.TreeViewItems)
                    c.RefreshCollection();
                foreach (var c in ProjectsCollectionViewModel.Instance.TreeViewItems)
                    c.RefreshCollection();
                
                MessageHandler.SendMessage("Profile '" + item.Name + "' pasted");
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(
                    string.Format(Resources.Message_Error_ProfilePaste_Title, pastedNameForErrors), ex.Message);
            }
            finally
            {
                Global.UpdatedStoredIds = null;
            }
            // Reached after a successful paste or a caught error, so the view reads Items again
            // and gets rebuilt lines.
            OnPropertyChanged("Items");
        }

        private Type GetPasteItemType()
        {
            return ItemGroup switch
            {
                ItemGroups.Workflow => typeof(Workflow),
                ItemGroups.Rules => typeof(RuleSettings),
                _ => throw new NotImplementedException("Workflow group '" + ItemGroup + "' not handled"),
            };
        }

        private void RemoveItem()
        {
            if (SelectedItem == null)
                return;

            // Removing the line fires the collection handler, which removes the profile from its
            // list and, for scripts, from ScriptHandler. The message says "Workflow" for both
            // groups.
            _items.Remove(SelectedItem);

            MessageHandler.SendMessage("Workflow removed");
        }

        /// <summary>
        /// Lines are sorted by name. For each profile, LinkedTo joins with " ; " the name of every
        /// account that has an activity whose ActivitySettingsId matches the profile's Id. Accounts
        /// A and B give "A ; B", and an account with two matching activities appears twice, as "A ;
        /// A".
        /// </summary>
        protected virtual List<WorkflowLineViewModel> GenerateItemsList(List<SettingsProfile> items, string typeDesc)
        {
            var itemList = new List<WorkflowLineViewModel>();
            string linkedTo = "";
            foreach (var i in items.OrderBy(p => p.Name))
            {
                linkedTo = "";
                foreach (var account in CoreSettings.AccountList) // Check linked workflows
                    foreach (var workFlow in account.Rulesflow.Activities)
                        if (workFlow.ActivitySettingsId == i.Id)
                            linkedTo = linkedTo + (linkedTo.Equals("") ? "" : " ; ") + account.Name;

                itemList.Add(new WorkflowLineViewModel(this, i, typeDesc, linkedTo, items));
            }

            return itemList;
        }

        /// <summary>
        /// Points every account activity linked to the selected profile at newId, then rebuilds so
        /// that each line's LinkedTo is computed again.
        /// </summary>
        protected virtual void ReplaceProfile(Guid newId)
        {
            Guid oldId = SelectedItem.Id;
            foreach (var account in CoreSettings.AccountList) // Check linked workflows
                foreach (var workFlow in account.Rulesflow.Activities)
                    if (workFlow.ActivitySettingsId == oldId)
                        workFlow.ActivitySettingsId = newId;

            RefreshCollection();
        }

        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("EDIT",
               Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // Remove is enabled only for a profile no account links to, which is an empty
            // LinkedTo.
            ContextMenuItems.Add(new ContextMenuItem("REMOVE",
                Resources.ContextMenu_Remove, RunContextCommand, SelectedItem != null && _selectedItem.LinkedTo.Length == 0, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY",
                Resources.ContextMenu_Copy, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            // Paste needs advanced mode and matching data on the clipboard.
            ContextMenuItems.Add(new ContextMenuItem("PASTE",
                Resources.ContextMenu_Paste, RunContextCommand, MainSettings.IsAdvancedMode && CanPasteItem, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // The parent entry has no command. It is enabled only for a linked profile, and its
            // sub-items list every other profile in the list, each with the command "REPLACEBY"
            // followed by that profile's Id.
            var ri = new ContextMenuItem("REPLACEBY",
               Resources.ContextMenu_ReplaceBy, null, SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Items.Count > 0);
            if (SelectedItem != null)
                foreach (var i in SelectedItem.Items.OrderBy(p => p.Name))
                    if (i != _selectedItem.Item)
                        ri.SubItems.Add(new ContextMenuItem("REPLACEBY" + i.Id.ToString(), i.Name, RunContextCommand, true));
            ContextMenuItems.Add(ri);
        }

        protected override void RunContext(string param)
        {
            // Commands are compared in upper case; the menu enables EDIT only when SelectedItem is
            // set.
            switch (param.ToUpper())
            {
                case "COPY":
                    CopyItem();
                    break;
                case "PASTE":
                    PasteItemWithDialog();
                    break;
                case "REMOVE":
                    RemoveItem();
                    break;
                case "EDIT":
                    SelectedItem.EditItem();
                    // EditItem opens a modeless dialog, so this refresh runs right away and does
                    // not wait for the edits.
                    RefreshCollection();
                    break;
            }
            if (param.ToUpper().StartsWith("REPLACEBY"))
            {
                // Stripping the prefix leaves the upper-cased Guid text, which Guid.Parse accepts;
                // the selected profile's links then move to that Id.
                Guid gid = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
                ReplaceProfile(gid);
            }
        }
    }
}
