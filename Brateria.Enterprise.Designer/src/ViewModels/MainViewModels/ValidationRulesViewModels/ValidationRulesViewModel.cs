/*
 * Shows one group of validation rules, chosen by an ItemGroups value, as a tree node whose
 * children are view models wrapping the rules of that group's list in ValidationRulesCollection.
 * The Items collection is rebuilt from that list on every read. Its change handler writes
 * additions and removals back into the underlying list, so adding or removing a view model is how
 * rules are created and deleted. ComposeContextMenu builds the commands and RunContext dispatches
 * them, to add, edit, remove, copy, paste or redirect references to a rule. Copy and paste use the
 * clipboard under a format key made of the group name and the executing assembly version, and
 * paste rebuilds the trees of several other collections afterwards.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Scripting;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRulesViewModel : TreeViewHeaderViewModel
    {
        #region Members and Constructors ...

        /// <summary>
        /// Each group picks the rule list, display name, icon, new-rule type and naming pattern
        /// used by the switches below. All eight values are handled in Name, Icon,
        /// RefreshCollection and AddItem. A new value needs a case in each, or those members throw
        /// NotImplementedException.
        /// </summary>
        public enum ItemGroups
        {
            Regex,
            List,
            Database,
            Date,
            Simple,
            Function,
            Script,
            Invoice
        }

        ValidationRuleViewModel _selectedItem = null;
        /// <summary>
        /// Set once at construction and used as the key of every switch here, so one instance only
        /// ever shows one group.
        /// </summary>
        private readonly ItemGroups _itemGroup;
        /// <summary>
        /// Created lazily by the Items getter, which also subscribes the change handler. Until
        /// Items is first read this stays null and RefreshCollection returns at once.
        /// </summary>
        private RadObservableCollection<ValidationRuleViewModel> _items = null;
        CoreSettings _settings = null;

        public ValidationRulesViewModel(CoreSettings settings, ItemGroups itemGroup)
            : base(true, "", null)
        {
            _settings = settings;
            _itemGroup = itemGroup;
        }

        /// <summary>
        /// Keeps the underlying rule list in step with _items. Only the first new or old item of
        /// each event is handled, which fits the single Add and Remove calls made in this class.
        /// The AddRange in RefreshCollection runs while notifications are suspended.
        /// </summary>
        private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // The rule is removed and then inserted at the view model's index in _items, so a
                // rule already in the list is moved rather than duplicated. For example, a view
                // model added as the fourth entry puts its rule at index 3 of the list.
                case NotifyCollectionChangedAction.Add:
                    var items = ((ValidationRuleViewModel)e.NewItems[0]).Items;
                    var it = _items.IndexOf((ValidationRuleViewModel)e.NewItems[0]);
                    items.Remove(((ValidationRuleViewModel)e.NewItems[0]).Item);
                    items.Insert(it, ((ValidationRuleViewModel)e.NewItems[0]).Item);

                    break;

                // Deleting a view model deletes its rule from the list. For a rule that is a
                // script object, it also drops the script document named after the rule.
                case NotifyCollectionChangedAction.Remove:
                    var item = ((ValidationRuleViewModel)e.OldItems[0]);

                    var rules = item.Items;
                    var rule = item.Item;
                    rules.Remove(rule);

                    if (rule is IScriptObject)
                        ScriptHandler.DocumentRemove(rule.Name, null);
                    break;

                // Reset, such as from the Clear in RefreshCollection, and Replace leave the rule
                // lists untouched, so rebuilding the view never deletes rules. Any other action,
                // such as Move, throws.
                case NotifyCollectionChangedAction.Reset:
                case NotifyCollectionChangedAction.Replace:
                    break;
                default:
                    throw new Exception("Unhandled validation rules observablecollection action: " + e.Action.ToString());
            }
        }

        #endregion

        #region Properties ...

        public CoreSettings BaseSettings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
                OnPropertyChanged("BaseSettings");
            }
        }

        /// <summary>
        /// The commands other than ADD act on this selection, and the context menu disables them
        /// while it is null.
        /// </summary>
        public ValidationRuleViewModel SelectedItem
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

        /// <summary>
        /// Exposes the selected rule's name for editing. Reads give an empty string when nothing is
        /// selected. Writes are ignored when nothing is selected or the name is unchanged;
        /// otherwise both this property and SelectedItem raise change notifications.
        /// </summary>
        public string SelectedItemValue
        {
            get
            {
                if (_selectedItem != null)
                    return _selectedItem.Name;
                else
                    return "";
            }
            set
            {
                if (_selectedItem != null)
                {
                    if (!_selectedItem.Name.Equals(value))
                    {
                        _selectedItem.Name = value;
                        OnPropertyChanged("SelectedItemValue");
                        OnPropertyChanged("SelectedItem");
                    }
                }
            }
        }

        public ItemGroups ProfileGroup
        {
            get
            {
                return _itemGroup;
            }
        }

        /// <summary>
        /// The displayed name comes from the group alone. The setter forwards to the base, but this
        /// getter does not read that value back.
        /// </summary>
        public override string Name
        {
            get
            {
                switch (ProfileGroup)
                {
                    case ItemGroups.Regex:
                        return "Regular Expression";
                    case ItemGroups.List:
                        return "List";
                    case ItemGroups.Database:
                        return "Database";
                    case ItemGroups.Simple:
                        return "Standard";
                    case ItemGroups.Date:
                        return "Date";
                    case ItemGroups.Function:
                        return "Function";
                    case ItemGroups.Script:
                        return "Script";
                    case ItemGroups.Invoice:
                        return "Invoice";
                    default:
                        throw new NotImplementedException("Validation rule group '" + _itemGroup.ToString() + "' not handled");
                }
            }
            set
            {
                base.Name = value;
            }

        }

        /// <summary>
        /// Pack URIs of the group's icon inside the designer assembly, chosen per group in the same
        /// way as Name.
        /// </summary>
        public override string Icon
        {
            get
            {

                switch (ProfileGroup)
                {
                    case ItemGroups.Regex:
                        return "/Brateria.Enterprise.Designer;component/Images/a.locatorformat.png";
                    case ItemGroups.List:
                        return "/Brateria.Enterprise.Designer;component/Images/a.validationrulelist.png";
                    case ItemGroups.Database:
                        return "/Brateria.Enterprise.Designer;component/Images/a.search.png";
                    case ItemGroups.Simple:
                        return "/Brateria.Enterprise.Designer;component/Images/a.validationrulesimple.png";
                    case ItemGroups.Date:
                        return "/Brateria.Enterprise.Designer;component/Images/a.validationruledate.png";
                    case ItemGroups.Function:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case ItemGroups.Script:
                        return "/Brateria.Enterprise.Designer;component/Images/a.script.png";
                    case ItemGroups.Invoice:
                        return "/Brateria.Enterprise.Designer;component/Images/a.currency.png";
                    default:
                        throw new NotImplementedException("Locator group '" + _itemGroup.ToString() + "' not handled");
                }
            }
            set
            {
                base.Icon = value;
            }
        }

        /// <summary>
        /// Every read clears and rebuilds the collection with new view model instances. Code that
        /// must act on instances it already holds uses _items directly instead.
        /// </summary>
        public virtual RadObservableCollection<ValidationRuleViewModel> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new RadObservableCollection<ValidationRuleViewModel>();
                    _items.CollectionChanged += items_CollectionChanged;
                }

                RefreshCollection();
                return _items;
            }
        }

        /// <summary>
        /// Rebuilds _items from the group's current rule list, sorted by GenerateItemsList.
        /// Notifications are suspended around Clear and AddRange, so bound views are not updated
        /// item by item. The string argument becomes the type description given to each rule view
        /// model.
        /// </summary>
        public void RefreshCollection()
        {
            if (_items == null)
                return;

            _items.SuspendNotifications();
            _items.Clear();
            switch (ProfileGroup)
            {
                case ItemGroups.Regex:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.RegexValidationRules, "Regex"));
                    break;
                case ItemGroups.List:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.ListValidationRules, "Dictionary"));
                    break;
                case ItemGroups.Database:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.LookupValidationRules, "Database"));
                    break;
                case ItemGroups.Simple:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.SimpleValidationRules, "Standard"));
                    break;
                case ItemGroups.Date:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.DateValidationRules, "Date"));
                    break;
                case ItemGroups.Function:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.FunctionValidationRules, "Function"));
                    break;
                case ItemGroups.Script:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.ScriptValidationRules, "Script"));
                    break;
                case ItemGroups.Invoice:
                    _items.AddRange(GenerateItemsList(ValidationRulesCollection.InvoiceValidationRules, "Invoice"));
                    break;
                default:
                    throw new NotImplementedException("Validation rule group '" + _itemGroup.ToString() + "' not handled");
            }
            _items.ResumeNotifications();

        }

        #endregion

        #region Rule management ...

        /// <summary>
        /// Creates a rule of the group's type with a name unique across all validation rules. It
        /// then adds the rule's view model through Items, so the change handler inserts the rule
        /// into the group's list.
        /// </summary>
        private void AddItem()
        {
            ValidationRuleBase newValidationRuleException = null;

            int n = 1;
            switch (_itemGroup)
            {
                case ItemGroups.Regex:
                    newValidationRuleException = new ValidationRuleRegex(true);
                    // Naming starts at the group's count plus one and climbs until no rule in any
                    // group has the name, compared ignoring case. With two regex rules the first
                    // try is "<valRegex 3>"; if that is taken, the post-increment tries 3 once
                    // more, then 4, 5 and so on.
                    n = ValidationRulesCollection.RegexValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valRegex " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valRegex " + n++.ToString() + ">";
                    // Reading Items here refreshes the collection and subscribes the handler
                    // before the add. The list passed last is where the handler places the new
                    // rule.
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Regex Validation Rules ", "", ValidationRulesCollection.RegexValidationRules));
                    break;
                case ItemGroups.List:
                    newValidationRuleException = new ValidationRuleList();
                    n = ValidationRulesCollection.ListValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valList " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valList " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Dictionary Validation Rules", "", ValidationRulesCollection.ListValidationRules));
                    break;
                case ItemGroups.Database:
                    newValidationRuleException = new ValidationRuleLookup();
                    n = ValidationRulesCollection.LookupValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valDatabase " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valDatabase " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Database Validation Rules","", ValidationRulesCollection.LookupValidationRules));
                    break;
                case ItemGroups.Simple:
                    newValidationRuleException = new ValidationRuleSimple();
                    n = ValidationRulesCollection.SimpleValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valStandard " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valStandard " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Standard Validation Rules", "", ValidationRulesCollection.SimpleValidationRules));
                    break;
                case ItemGroups.Date:
                    newValidationRuleException = new ValidationRuleDate();
                    n = ValidationRulesCollection.DateValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valDate " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valDate " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Date Validation Rules", "", ValidationRulesCollection.DateValidationRules));
                    break;
                case ItemGroups.Function:
                    newValidationRuleException = new ValidationRuleFunction();
                    n = ValidationRulesCollection.FunctionValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valFunc " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valFunc " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Function Validation Rules", "", ValidationRulesCollection.FunctionValidationRules));
                    break;
                case ItemGroups.Invoice:
                    newValidationRuleException = new ValidationRuleInvoice();
                    n = ValidationRulesCollection.InvoiceValidationRules.Count + 1;
                    newValidationRuleException.Name = "<valInvoice " + n.ToString() + ">";
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newValidationRuleException.Name, StringComparison.InvariantCultureIgnoreCase)))
                        newValidationRuleException.Name = "<valInvoice " + n++.ToString() + ">";
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Invoice Validation Rules", "", ValidationRulesCollection.InvoiceValidationRules));
                    break;
                case ItemGroups.Script:
                    newValidationRuleException = new ValidationRuleScript();
                    n = ValidationRulesCollection.ScriptValidationRules.Count + 1;
                    // Script rules get a plain name without angle brackets. The loop skips any
                    // name that ScriptHandler already reports as a class name, as well as names of
                    // existing rules.
                    var newName = "ScriptValidationRule" + n.ToString();
                    while (ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase)) || ScriptHandler.ClassNameExists(newName))
                        newName = "ScriptValidationRule" + n++.ToString();
                    newValidationRuleException.Name = newName;
                    Items.Add(new ValidationRuleViewModel(this, newValidationRuleException, "Script Validation Rules", "", ValidationRulesCollection.ScriptValidationRules));
                    break;
                default:
                    throw new NotImplementedException("Validation rule group '" + _itemGroup.ToString() + "' not handled");

            }
            // The rule is non-null here, because every case that reaches this line assigned it and
            // the default case throws.
            MessageHandler.SendMessage("New validation rule added: " + newValidationRuleException.Name);
        }

        /// <summary>
        /// Puts the selected rule on the clipboard under the group-and-version format key, calling
        /// StoreItems before and UnStoreItems after on the same rule. Any exception is shown as a
        /// popup titled with the selected name.
        /// </summary>
        private void CopyItem()
        {
            try
            {
                if (SelectedItem != null)
                {
                    SelectedItem.Item.StoreItems();
                    Clipboard.SetData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), SelectedItem.Item);
                    SelectedItem.Item.UnStoreItems();
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(string.Format(Resources.Message_Error_ValidationRuleCopy_Title, SelectedItem.Name), ex.Message);
            }
        }

        /// <summary>
        /// Paste needs both matching clipboard data and a selection, because the data is converted
        /// to the selected rule's runtime type. Data copied from another group, or under another
        /// assembly version, has a different key and does not match.
        /// </summary>
        private bool CanPasteItem
        {
            get
            {
                return Clipboard.ContainsData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()) && SelectedItem != null;
            }
        }


        /// <summary>
        /// Pasting runs in order: convert the clipboard data, give it a new id, run the conflict
        /// dialog when needed, rebuild the affected trees, then call UnStoreItems. The finally
        /// block sets UpdatedStoredIds back to null on every path, including a cancelled dialog or
        /// an error.
        /// </summary>
        private void PasteItemWithDialog()
        {
            string name = "";
            try
            {
                if (!CanPasteItem) { return; }
                Type t = SelectedItem.Item.GetType();
                // dynamic lets Id, Name and UnStoreItems be set and called on whatever rule type
                // the selection has, resolved at run time.
                dynamic newItem = Convert.ChangeType(Clipboard.GetData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()), t);

                if (newItem == null)
                {
                    MessageHandler.SendPopupError("Paste error", "Clipboard data could not be read.");
                    return;
                }

                // A fresh Guid keeps the pasted rule from sharing its id with the copied one.
                // Profiles, locators and rules refer to components by id through HasComponentId
                // and ReplaceComponentId.
                newItem.Id = Guid.NewGuid();

                // A non-null anchor means the dialog is needed. With a null anchor no dialog is
                // shown and UpdatedStoredIds is set to an empty dictionary.
                var (anchor, conflicts) = Designer.ViewModels.Dialogs.PasteProfileDialogViewModel.CollectConflicts(newItem as ISettingsObject);
                if (anchor != null)
                {
                    var vm = new Designer.ViewModels.Dialogs.PasteProfileDialogViewModel(anchor, conflicts);
                    var dlg = new Views.Dialogs.PasteProfileDialog { DataContext = vm, Owner = Application.Current.MainWindow };
                    dlg.ShowDialog();
                    // Cancelling returns before any tree is rebuilt. The confirmed name is also
                    // kept in name, so an error popup raised later can show it.
                    if (!vm.Confirmed) { return; }
                    newItem.Name = vm.PastedName;
                    name = vm.PastedName;
                    vm.ApplyToCollections();
                }
                else
                {
                    Brateria.Enterprise.Common.Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
                }

                // All child nodes of the locator, database, validation rule, field formatter and
                // project collections are rebuilt, so their trees show the state after the paste.
                foreach (var child in Designer.ViewModels.MainViewModels.LocatorViewModels.LocatorsCollectionViewModel.Instance.TreeViewItems)
                    child.RefreshCollection();
                foreach (var child in Designer.ViewModels.MainViewModels.DatabaseViewModels.DatabasesCollectionViewModel.Instance.TreeViewItems)
                    child.RefreshCollection();
                foreach (var child in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
                    child.RefreshCollection();
                foreach (var child in Designer.ViewModels.MainViewModels.FieldFormattersViewModels.FieldFormattersCollectionViewModel.Instance.TreeViewItems)
                    child.RefreshCollection();
                foreach (var child in Designer.ViewModels.MainViewModels.ProjectViewModels.ProjectsCollectionViewModel.Instance.TreeViewItems)
                    child.RefreshCollection();

                newItem.UnStoreItems();
                MessageHandler.SendMessage("Validation rule '" + newItem.Name + "' pasted");
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(string.Format(Resources.Message_Error_ValidationRulePaste_Title, name), ex.Message);
            }
            finally
            {
                Brateria.Enterprise.Common.Global.UpdatedStoredIds = null;
            }
        }

        /// <summary>
        /// Refuses removal while CoreSettings reports the selected id as in use. Otherwise,
        /// removing the view model from _items makes the change handler delete the rule from its
        /// list.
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
                // _items is used rather than Items, because reading Items would first rebuild the
                // collection with new view models.
                _items.Remove(SelectedItem);
                MessageHandler.SendMessage("Validation rule Removed");
            }
        }

        /// <summary>
        /// Builds one view model per rule, sorted by name, with a link text naming every
        /// validation, classification and flow-condition profile and every locator that refers to
        /// the rule's id. For a rule used by validation profile A and locator L, the text is
        /// "Validation[A] ; " followed by the locator type name and "[L]". An empty text means
        /// nothing links to the rule; ComposeContextMenu uses that to enable REMOVE and REPLACEBY.
        /// </summary>
        protected virtual List<ValidationRuleViewModel> GenerateItemsList(List<ValidationRuleBase> items, string typeDesc)
        {
            var ret = new List<ValidationRuleViewModel>();
            var linkedTo = "";
            foreach (var item in items.OrderBy(p => p.Name))
            {
                // linkedTo restarts empty for each rule, and the " ; " separator is added only
                // once the text is non-empty.
                linkedTo = "";
            foreach (var set in ProfilesCollection.ValidationSettingsProfiles.Where(x => x.HasComponentId(item.Id)))
                    linkedTo = linkedTo + (linkedTo.Equals("") ? "" : " ; ") + "Validation[" + set.Name + "]";
                foreach (var set in ProfilesCollection.ClassificationSettingsProfiles.Where(x => x.HasComponentId(item.Id)))
                    linkedTo = linkedTo + (linkedTo.Equals("") ? "" : " ; ") + "Classification[" + set.Name + "]";
                foreach (var set in ProfilesCollection.FlowConditionSettingsProfiles.Where(x => x.HasComponentId(item.Id)))
                    linkedTo = linkedTo + (linkedTo.Equals("") ? "" : " ; ") + "Condition[" + set.Name + "]";
                foreach (var set in Activities.Extraction.Settings.LocatorsCollection.AllItems.Where(x => x.HasComponentId(item.Id)))
                    linkedTo = linkedTo + (linkedTo.Equals("") ? "" : " ; ") + set.LocatorType.ToString() + "[" + set.Name + "]";

                ret.Add(new ValidationRuleViewModel(this, item, typeDesc, linkedTo, items));
            }
            return ret;
        }

        /*
        * Replaces the current profile/flow/locator with the profile/flow/locator indicated by the newId
        * This is used to replace profiles/flows/locators that have the same functionality, but different ids, such as copies
        */
        protected virtual void ReplaceProfile(Guid newId)
        {
            // Every profile, flow profile, locator and validation rule that refers to the selected
            // rule's id is pointed at newId instead. The selected rule itself stays in its list,
            // and the refresh recomputes the link texts.
            var oldId = SelectedItem.Id;

            ProfilesCollection.AllProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));
            ProfilesCollection.AllFlowProfiles.ToList().ForEach(p => p.ReplaceComponentId(oldId, newId));

            Activities.Extraction.Settings.LocatorsCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));
            Activities.Validation.Settings.ValidationRulesCollection.AllItems.ForEach(p => p.ReplaceComponentId(oldId, newId));

            RefreshCollection();
        }

        #endregion

        /// <summary>
        /// The menu is rebuilt on each call, so enablement follows the current selection and mode.
        /// Each command id string is the value RunContext switches on.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();

            // For script rules, edit, add and remove need advanced mode; other groups allow them
            // in any mode.
            ContextMenuItems.Add(new ContextMenuItem(
                "EDIT",
                Resources.ContextMenu_Edit,
                RunContextCommand,
                SelectedItem != null && (MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script),
                "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));

            ContextMenuItems.Add(new ContextMenuItem(true));

            ContextMenuItems.Add(new ContextMenuItem(
                "ADD",
                Resources.ContextMenu_Add,
                RunContextCommand,
                MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script,
                "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));

            // Remove is disabled while the selected rule has any link text, on top of the in-use
            // check that RemoveItem makes itself.
            ContextMenuItems.Add(new ContextMenuItem(
                "REMOVE",
                Resources.ContextMenu_Remove,
                RunContextCommand,
                SelectedItem != null && _selectedItem.LinkedTo.Length == 0 && (MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script),
                "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));

            ContextMenuItems.Add(new ContextMenuItem(true));

            // Copy and paste are offered only in advanced mode.
            ContextMenuItems.Add(new ContextMenuItem(
                "COPY",
                Resources.ContextMenu_Copy,
                RunContextCommand,
                MainSettings.IsAdvancedMode && SelectedItem != null,
                "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));

            ContextMenuItems.Add(new ContextMenuItem(
                "PASTE",
                 Resources.ContextMenu_Paste,
                RunContextCommand,
                MainSettings.IsAdvancedMode && CanPasteItem,
                "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));

            ContextMenuItems.Add(new ContextMenuItem(true));

            // The parent entry has no command of its own. It is enabled only when the selected
            // rule is linked somewhere and its list holds rules. Each child's id is "REPLACEBY"
            // plus a rule's Guid, and the children list the other rules of the same list by name.
            var subItems = new ContextMenuItem(
                 "REPLACEBY",
                 Resources.ContextMenu_ReplaceBy,
                 (DelegateCommand)null,
                 SelectedItem != null && _selectedItem.LinkedTo.Length > 0 && _selectedItem.Items.Count > 0);

            if (SelectedItem != null)
            {
                foreach (var item in SelectedItem.Items.OrderBy(p => p.Name))
                {
                    // Skips the selected rule so it cannot be offered as its own replacement.
                    if (item != _selectedItem.Item)
                        subItems.SubItems.Add(new ContextMenuItem(
                             "REPLACEBY" + item.Id.ToString(),
                             item.Name,
                             RunContextCommand,
                             true));
                }
            }

            ContextMenuItems.Add(subItems);
        }

        /// <summary>
        /// Commands are matched without regard to case by upper-casing them, and ids not listed do
        /// nothing. EDIT refreshes afterwards so the rebuilt list reflects the edit.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddItem();
                    break;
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
                    RefreshCollection();
                    break;
            }

            // REPLACEBY ids match no case in the switch and are handled here. The prefix is
            // stripped and the rest parsed as a Guid; upper-casing does no harm because Guid.Parse
            // accepts hex digits in either case.
            if (param.ToUpper().StartsWith("REPLACEBY"))
            {
                var guid = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
                ReplaceProfile(guid);
            }
        }
    }
}
