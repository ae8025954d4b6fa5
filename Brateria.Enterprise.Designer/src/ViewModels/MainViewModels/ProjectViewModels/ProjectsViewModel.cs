/*
 * Presents the designer's project list as a tree node. Its rows are a lazily created observable
 * collection of ProjectLineViewModel, rebuilt from ProjectsCollection.Projects and sorted by name
 * each time Items is read. Edits flow the other way through items_CollectionChanged, which mirrors
 * row adds and removes into the shared backing project list, so AddItem, PasteItem and RemoveItem
 * only touch the row collection. ComposeContextMenu builds the commands and enables them from the
 * current selection, and RunContext sends the chosen command string to those methods. Each row's
 * LinkedTo text lists the routing profiles that refer to the project, and that text gates both
 * removal and the replace-by action.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Clipboard = Brateria.Enterprise.Designer.Helper_Classes.DesignerClipboard;
using MessageBox = System.Windows.MessageBox;
using DesignerResources = Brateria.Enterprise.Designer.Properties.Resources;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels
{
    public class ProjectsViewModel : TreeViewHeaderViewModel
    {
        #region Enums
        /// <summary>
        /// Only Project is defined, so every switch on the group below has one real case and throws
        /// NotImplementedException for any other value.
        /// </summary>
        public enum ItemGroups
        {
            Project
        }

        #endregion

        #region Fields

        private ProjectLineViewModel _selectedItem;
        private readonly ItemGroups _itemGroup;
        /// <summary>
        /// Created on the first read of Items; until then RefreshCollection returns without doing
        /// anything.
        /// </summary>
        private RadObservableCollection<ProjectLineViewModel> _items;
        private CoreSettings _settings;
        #endregion

        #region Ctor

        public ProjectsViewModel(CoreSettings settings, ItemGroups itemGroup)
            : base(true, "", null)
        {
            _settings = settings;
            _itemGroup = itemGroup;
        }

        private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // The row's Items is the backing list it was built with. The project is removed
                // there and reinserted at the row's position in _items, and only the first entry
                // of NewItems is handled. A new row appended after a refresh sits at the backing
                // list's count, e.g. index 3 with three projects, so the project is appended.
                case NotifyCollectionChangedAction.Add:
                    {
                        var l = ((ProjectLineViewModel)e.NewItems[0]).Items;
                        var index = _items.IndexOf((ProjectLineViewModel)e.NewItems[0]);
                        l.Remove(((ProjectLineViewModel)e.NewItems[0]).Item);
                        l.Insert(index, ((ProjectLineViewModel)e.NewItems[0]).Item);
                    }
                    break;
                // Removing a row deletes its project from the backing list, and script objects
                // also have their script document dropped by name. This is how RemoveItem and an
                // overwriting paste delete the project itself.
                case NotifyCollectionChangedAction.Remove:
                    {
                        var l = ((ProjectLineViewModel)e.OldItems[0]).Items;
                        var s = ((ProjectLineViewModel)e.OldItems[0]).Item;
                        l.Remove(s);
                        if (s is IScriptObject)
                            ScriptHandler.DocumentRemove(s.Name);
                    }
                    break;
                // Replace and Reset change nothing in the backing list, so clearing or rebuilding
                // the rows leaves the projects intact.
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    break;
                // Any other action, such as Move, throws.
                default:
                    throw new Exception("Unhandled Project observablecollection action: " + e.Action);
            }
        }

        #endregion

        #region Properties


        public CoreSettings BaseSettings { get { return _settings; } set { _settings = value; OnPropertyChanged("BaseSettings"); } }

        public ProjectLineViewModel SelectedItem
        {
            get { return _selectedItem; }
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
                // Renames the selected project only when the new name differs by case-sensitive
                // comparison, and raises both notifications so bindings on the row and on the text
                // update. With no selection the setter does nothing and the getter returns an
                // empty string.
                if (_selectedItem != null && !_selectedItem.Name.Equals(value))
                {
                    _selectedItem.Name = value;
                    OnPropertyChanged("SelectedItemValue");
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        public ItemGroups ProfileGroup
        {
            get { return _itemGroup; }
        }

        /// <summary>
        /// The getter depends only on the group and ignores any value passed to the setter; Icon
        /// below works the same way.
        /// </summary>
        public override string Name
        {
            get
            {
                switch (ProfileGroup)
                {
                    case ItemGroups.Project:
                        return "Project";
                    default: throw new NotImplementedException("Project group '" + _itemGroup + "' not handled");
                }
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
                switch (ProfileGroup)
                {
                    case ItemGroups.Project:
                        return "/Brateria.Enterprise.Designer;component/Images/a.project.png";
                    default: throw new NotImplementedException("Project group '" + _itemGroup + "' not handled");
                }
            }

            set
            {
                base.Icon = value;
            }
        }

        /// <summary>
        /// Every read rebuilds the rows. A reference obtained earlier is still the same instance,
        /// but its contents are replaced. Loops that call Items repeatedly, as in PasteItem,
        /// therefore refresh on each pass.
        /// </summary>
        public virtual RadObservableCollection<ProjectLineViewModel> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new RadObservableCollection<ProjectLineViewModel>();
                    _items.CollectionChanged += items_CollectionChanged;
                }

                RefreshCollection();

                return _items;
            }
        }

        public void RefreshCollection()
        {
            if (_items == null) return;

            // Notifications are suspended while the rows are cleared and refilled, so bound views
            // update once rather than once per row.
            _items.SuspendNotifications();
            _items.Clear();

            switch (ProfileGroup)
            {
                case ItemGroups.Project:
                    _items.AddRange(GenerateItemsList(ProjectsCollection.Projects, "Project"));
                    break;
                default: throw new NotImplementedException("Project group '" + _itemGroup + "' not handled");
            }
            _items.ResumeNotifications();

        }

        #endregion

        #region Methods

        private void AddItem()
        {
            Project item = null;
            var newProfileCounter = 1;

            switch (_itemGroup)
            {
                case ItemGroups.Project:
                    item = new Project();

                    // Numbering starts at the project count plus one, and names are compared
                    // case-insensitively. With two projects and "<Project 3>" taken, the
                    // post-increment makes the first pass write "<Project 3>" again and the second
                    // pass write "<Project 4>". The loop stops once that name is free.
                    newProfileCounter = ProjectsCollection.Projects.Count + 1;
                    item.Name = "<Project " + newProfileCounter + ">";
                    while (ProjectsCollection.Projects.Any(p => p.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)))
                        item.Name = "<Project " + newProfileCounter++ + ">";
                    // Adding the row is what puts the project into ProjectsCollection.Projects,
                    // through the Add case of items_CollectionChanged.
                    Items.Add(new ProjectLineViewModel(this, item, "Projects", "", ProjectsCollection.Projects));
                    break;
                default: throw new NotImplementedException("Project group '" + _itemGroup + "' not handled");
            }

            MessageHandler.SendMessage("New project added: " + item.Name);

        }

        private void CopyItem()
        {
            try
            {
                if (SelectedItem != null)
                {
                    SelectedItem.Item.StoreItems();
                    // The clipboard key joins the group name and the executing assembly's version,
                    // so CanPasteItem and PasteItem only find data copied by a designer of the
                    // same version.
                    Clipboard.SetData(_itemGroup + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(), SelectedItem.Item);
                    SelectedItem.Item.UnStoreItems();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown as a popup titled with the selected project's name rather than
                // rethrown.
                MessageHandler.SendPopupError(string.Format(DesignerResources.Message_Error_ExternalProjectCopy_Title, SelectedItem.Name), ex.Message);
            }
        }

        private bool CanPasteItem
        {
            get
            {
                return Clipboard.ContainsData(_itemGroup + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            }
        }

        private void PasteItem(RulePasteLogic logic)
        {
            var pastingName = "";
            try
            {
                if (CanPasteItem)
                {
                    Project item = null;
                    // A fresh id map is exposed through Global only for the duration of the paste.
                    // The finally block clears it whether or not the paste succeeds.
                    Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();

                    switch (_itemGroup)
                    {
                        case ItemGroups.Project:
                            Clipboard.TryGetData(_itemGroup + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(), out item);
                            break;
                        default: throw new NotImplementedException("Projects group '" + _itemGroup + "' not handled");
                    }
                    
                    var counter = 1;
                    var tItemName = item.Name;
                    pastingName = tItemName;

                    // Overwrite removes the row whose name matches case-insensitively, which also
                    // deletes that project from the backing list. Duplicate and Keep take the same
                    // path here and leave existing projects alone.
                    var existing = logic == RulePasteLogic.Overwrite ? Items.FirstOrDefault(p => p.Name.ToLower().Equals(tItemName.ToLower())) : null;
                    if (existing != null)
                        _items.Remove(existing);

                    // Items refreshes on every check, so the removal above is seen. A clashing
                    // name gets a numeric suffix: pasting "Orders" when "Orders" and "Orders_1"
                    // exist yields "Orders_2".
                    while (Items.Any(p => p.Name.ToLower().Equals(tItemName.ToLower())))
                        tItemName = item.Name + "_" + counter++;
                    item.Name = tItemName;

                    // Unless it overwrites a project, whose id it takes over, the copy gets a new id
                    // so routing profiles that point at the original project do not match it.
                    item.Id = existing != null ? existing.Item.Id : Guid.NewGuid();

                    switch (_itemGroup)
                    {
                        case ItemGroups.Project:
                            // As in AddItem, adding the row inserts the pasted project into the
                            // backing list.
                            Items.Add(new ProjectLineViewModel(this, item, "Projects", "", ProjectsCollection.Projects));
                            break;
                        default: throw new NotImplementedException("Project group '" + _itemGroup + "' not handled");
                    }

                    MessageHandler.SendMessage("Project '" + item.Name + "' pasted as " + logic);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(string.Format(DesignerResources.Message_Error_ExternalProjectPaste_Title, pastingName), ex.Message);
            }
            finally
            {
                Global.UpdatedStoredIds = null;
            }

        }

        private void RemoveItem()
        {
            if (SelectedItem != null)
            {
                // The Remove case of items_CollectionChanged deletes the project from the backing
                // list. The menu only offers this command when no routing profile links to the
                // project.
                _items.Remove(SelectedItem);
                MessageHandler.SendMessage("Project removed");
            }
        }

        /// <summary>
        /// Rows are ordered by name. Each row's LinkedTo lists every routing profile whose project
        /// ids include the project, e.g. "Routing[A] ; Routing[B]", and stays empty when none do.
        /// </summary>
        protected virtual List<ProjectLineViewModel> GenerateItemsList(List<Project> items, string typeDesc)
        {
            var result = new List<ProjectLineViewModel>();
            var linkedTo = "";
            foreach (var p in items.OrderBy(p => p.Name))
            {
                linkedTo = "";
                foreach (var p2 in ProfilesCollection.RoutingSettingsProfiles.Where(x => (x as RoutingSettings).HasProjectId(p.Id)))
                    linkedTo += (linkedTo.Equals("") ? "" : " ; ") + "Routing[" + p2.Name + "]";
                result.Add(new ProjectLineViewModel(this, p, typeDesc, linkedTo, items));
            }

            return result;
        }

        /// <summary>
        /// Repoints every routing profile from the selected project's id to newId, then rebuilds
        /// the rows so the LinkedTo texts reflect the change.
        /// </summary>
        protected virtual void ReplaceProfile(Guid newId)
        {
            var oldId = SelectedItem.Id;
            ProfilesCollection.RoutingSettingsProfiles.ForEach(p => (p as RoutingSettings).ReplaceProjectId(oldId, newId));
            RefreshCollection();
        }

        #endregion

        public override void ComposeContextMenu()
        {
            // The menu is rebuilt from scratch on each call, so enabled states follow the
            // selection at that moment.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("EDIT", DesignerResources.ContextMenu_Edit, base.RunContextCommand, (SelectedItem != null), "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("ADD", DesignerResources.ContextMenu_Add, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", DesignerResources.ContextMenu_Remove, base.RunContextCommand, (SelectedItem != null && _selectedItem.LinkedTo.Length == 0), "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY", DesignerResources.ContextMenu_Copy, base.RunContextCommand, (SelectedItem != null), "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            var smi = new ContextMenuItem("PASTE", DesignerResources.ContextMenu_Paste, base.RunContextCommand, CanPasteItem, "/Brateria.Enterprise.Designer;component/Images/a.paste.png");
            smi.SubItems.Add(new ContextMenuItem("PASTEOVERWRITE", DesignerResources.ContextMenu_Overwrite, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            smi.SubItems.Add(new ContextMenuItem("PASTEDUPLICATE", DesignerResources.ContextMenu_Duplicate, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            smi.SubItems.Add(new ContextMenuItem("PASTEKEEP", DesignerResources.ContextMenu_Keep, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
            ContextMenuItems.Add(smi);
            ContextMenuItems.Add(new ContextMenuItem(true));
            // Replace-by has no command of its own. Its sub-items carry "REPLACEBY" plus the
            // target project's id, one for each other project in the backing list, sorted by name.
            var replaceByItem = new ContextMenuItem("REPLACEBY", DesignerResources.ContextMenu_ReplaceBy, (DelegateCommand)null, (SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Items.Count > 0));
            if (SelectedItem != null)
                foreach (var p in SelectedItem.Items.OrderBy(p => p.Name))
                    if (p != _selectedItem.Item)
                        replaceByItem.SubItems.Add(new ContextMenuItem("REPLACEBY" + p.Id.ToString(), p.Name, base.RunContextCommand, true));
            ContextMenuItems.Add(replaceByItem);
        }

        protected override void RunContext(string param)
        {
            // Commands are matched case-insensitively; unknown strings fall through and do
            // nothing.
            switch (param.ToUpper())
            {
                case "ADD":
                    AddItem();
                    break;
                case "COPY":
                    CopyItem();
                    break;
                case "PASTEOVERWRITE":
                    PasteItem(RulePasteLogic.Overwrite);
                    break;
                case "PASTEDUPLICATE":
                    PasteItem(RulePasteLogic.Duplicate);
                    break;
                case "PASTEKEEP":
                    PasteItem(RulePasteLogic.Keep);
                    break;
                case "REMOVE":
                    RemoveItem();
                    break;
                case "EDIT":
                    SelectedItem.EditItem();
                    // Refreshing after the edit shows any rename and the resulting re-sort.
                    RefreshCollection();
                    break;
            }

            // The id is parsed from the text after the prefix. Uppercasing does not affect
            // parsing, because Guid accepts hex digits in either case.
            if (param.ToUpper().StartsWith("REPLACEBY"))
            {
                var id = new Guid(param.ToUpper().Replace("REPLACEBY", ""));
                ReplaceProfile(id);
            }
        }

    }
}
