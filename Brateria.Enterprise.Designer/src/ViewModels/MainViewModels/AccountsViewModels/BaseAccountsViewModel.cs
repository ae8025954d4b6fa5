/*
 * Acts as the tree node for the account list and keeps its Children, one
 * AccountPropertiesViewModel per account, in step with the static CoreSettings.AccountList. Adding
 * or removing a child raises accounts_CollectionChanged, which repeats that change on AccountList
 * and refreshes the count shown in NameSuffix. LoadChildren rebuilds the children from AccountList
 * with notifications suspended. Context menu commands reach RunContext, which adds, removes or
 * edits accounts, or copies and pastes through a static in-process clipboard dictionary. Both copy
 * and paste are gated by IsCopyPasteEnabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels
{
    public class BaseAccountsViewModel : TreeViewItemViewModel
    {
        private AccountPropertiesViewModel _selectedAccount;

        /// <summary>
        /// Controls whether copy-paste functionality is active for the Accounts tree node.
        /// </summary>
        internal static bool IsCopyPasteEnabled
        {
            // This returns a constant false, so CanPasteItem is false and CopyItem and
            // PasteItemWithDialog return at their first check.
            get => false;
        }

        /// <summary>
        /// Static, so a handler attached here receives clicks from every instance. It is raised
        /// with the child view model as sender and null arguments.
        /// </summary>
        public static event AccountPropertiesClickedHandler AccountPropertiesClicked;

        public BaseAccountsViewModel(CoreSettings settings, TreeViewItemViewModel parent)
            : base(parent, false)
        {
            Settings = settings;

            Name = Resources.AccountView_Title;

            Icon = @"/Brateria.Enterprise.Designer;component/Images/a.accounts.png";

            // From here on, each Add or Remove on Children is repeated on the settings list by the
            // handler below.
            Children.CollectionChanged += accounts_CollectionChanged;
        }

        /// <summary>
        /// Reads only the first item of NewItems or OldItems, so each notification is expected to
        /// carry one item. Move and Replace reach the default branch and throw.
        /// </summary>
        private void accounts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    #region NotifyCollectionChangedAction.Add
                    {
                        // Remove and then Insert places the account at the same index as its view
                        // model, and it never appears twice. For example, a child added as the
                        // fourth node puts its account at AccountList index 3.
                        int index = Children.IndexOf((AccountPropertiesViewModel)e.NewItems[0]);

                        CoreSettings.AccountList.Remove(((AccountPropertiesViewModel)e.NewItems[0]).BaseAccount);

                        CoreSettings.AccountList.Insert(index, ((AccountPropertiesViewModel)e.NewItems[0]).BaseAccount);
                        // Both Add and Remove fall through to Reset, because the account count in
                        // NameSuffix has changed.
                        goto case NotifyCollectionChangedAction.Reset;
                    }
                #endregion

                case NotifyCollectionChangedAction.Remove:
                    #region NotifyCollectionChangedAction.Remove
                    {
                        var account = e.OldItems[0] as AccountPropertiesViewModel;

                        CoreSettings.AccountList.Remove(account.BaseAccount);

                        goto case NotifyCollectionChangedAction.Reset;
                    }
                #endregion

                case NotifyCollectionChangedAction.Reset:
                    #region NotifyCollectionChangedAction.Reset
                    {
                        OnPropertyChanged(nameof(NameSuffix));
                        break;
                    }
                #endregion

                default:
                    throw new Exception($"Unhandled accounts observable collection action: {e.Action}");
            }
        }

        /// <summary>
        /// With three accounts this yields " (3)". It counts the settings list, not Children.
        /// </summary>
        public string NameSuffix => $" ({CoreSettings.AccountList.Count})";

        private CoreSettings Settings { get; }

        public AccountPropertiesViewModel SelectedItem
        {
            get => _selectedAccount;
            set
            {
                _selectedAccount = value;

                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// The setter replaces the shared list but does not rebuild Children. LoadChildren builds
        /// the nodes from whatever list is current.
        /// </summary>
        public List<BaseAccountSettings> AccountList
        {
            get => CoreSettings.AccountList;
            set
            {
                CoreSettings.AccountList = value;

                OnPropertyChanged(nameof(AccountList));
            }
        }

        #region Clipboard

        /// <summary>
        /// Stores copied/cut items. Keyed by a string that uniquely identifies the profile type and version.
        /// </summary>
        // NOTE: items stored here are set by the user and only used as (deep) clones
        //       to paste on this very account pane node
        private static readonly Dictionary<string, BaseAccountSettings> _clipboardItems =
            new Dictionary<string, BaseAccountSettings>(StringComparer.Ordinal);

        /// <summary>
        /// Generates a clipboard key from the profile type name combined with the application version.
        /// </summary>
        private static string GetClipboardKey()
        {
            // The key is the type name followed by the executing assembly's version string. If
            // Version is null, the ?. gives null and the key is the bare type name.
            return typeof(BaseAccountSettings).Name
                   + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        /// <summary>
        /// Indicates whether the clipboard contains a valid profile for this profile type.
        /// </summary>
        public bool CanPasteItem
        {
            // True only when copying is enabled and CopyItem has stored an entry under the current
            // key.
            get => IsCopyPasteEnabled && _clipboardItems.ContainsKey(GetClipboardKey());
        }

        /// <summary>
        /// Pastes a copied profile via a dialog, showing a component name conflict
        /// dialog for every stored reference that already exists in the current config
        /// </summary>
        private void PasteItemWithDialog()
        {
            // Flow: fetch the stored clone, give it a new Id, and let CollectConflicts decide
            // whether a dialog is needed. After a confirmed dialog, rename the clone, make the
            // name unique, and add it as a child. Then refresh every dependent collection.
            if (!IsCopyPasteEnabled) return;

            // Starts empty so the error title in the catch block can still be formatted when the
            // failure comes before the dialog.
            string pastedProfileName = "";
            
            try
            {
                if (!CanPasteItem) return;

                string key = GetClipboardKey();

                if (!_clipboardItems.TryGetValue(key, out var baseAccountSettings))
                {
                    MessageHandler.SendPopupError("Paste error", "Clipboard data could not be read.");

                    return;
                }
                //
                // assign new Guid
                //
                baseAccountSettings.Id = Guid.NewGuid();
                //
                // collect conflicts across all store collections
                //
                (PasteComponentItem profile, List<PasteComponentItem> conflicts) =
                        PasteProfileDialogViewModel.CollectConflicts(baseAccountSettings);
                //
                // what to do: (a) conflicts found, or (b) profile alone
                //
                if (profile is not null)        // conflicts OR non-store profile already in collection
                {
                    // This branch runs only when CollectConflicts returns a profile, either
                    // because of store conflicts or because the profile is already in the
                    // collection.
                    var vm = new PasteProfileDialogViewModel(profile, conflicts);

                    var dialog = new PasteProfileDialog
                    {
                        DataContext = vm,
                        Owner = Application.Current.MainWindow,
                    };

                    // ShowDialog blocks modally until the user closes the dialog.
                    dialog.ShowDialog();

                    // When the user cancels, the method returns here. The finally block still
                    // resets Global.UpdatedStoredIds, and the clipboard entry is kept for another
                    // attempt.
                    if (!vm.Confirmed) return;

                    //
                    // The profile name may have changed: use vm.PastedName
                    //
                    baseAccountSettings.Name = vm.PastedName;
                    pastedProfileName = vm.PastedName;
                    // Restore Store* references back to standard fields
                    baseAccountSettings.UnStoreItems();
                    // Removing the key makes CanPasteItem false afterwards, so one copy can be
                    // pasted only once.
                    _clipboardItems.Remove(key);
                    //
                    // check (profile) name uniqueness
                    //
                    int namecount = 1;
                    // newName keeps the base name, so suffixes don't stack. For example, "Main"
                    // with "main" and "Main_1" taken tries Main_1 and then ends at Main_2, because
                    // the comparison ignores case.
                    string newName = baseAccountSettings.Name;

                    while (AccountList.Any(p => p.Name.Equals(baseAccountSettings.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        baseAccountSettings.Name = newName + "_" + (namecount++).ToString();
                    }

                    // The Id is set again just before the account enters the tree.
                    baseAccountSettings.Id = Guid.NewGuid();

                    //
                    // create a ProfileViewModel and add to the tree
                    //
                    var newitem = new AccountPropertiesViewModel(baseAccountSettings, this, Settings);

                    // Adding the child raises the collection handler, which inserts BaseAccount
                    // into AccountList at this node's index.
                    Children.Add(newitem);

                    MessageHandler.SendMessage($"Account '{baseAccountSettings.Name}' pasted");
                    //
                    // update settings store
                    //
                    vm.ApplyToCollections();
                }
                else
                {
                    // When no profile is returned, no account is added. Only an empty
                    // Global.UpdatedStoredIds is set for the refresh loops below.
                    Global.UpdatedStoredIds = new();
                }
                //
                // Force referesh of all our NON-store collections, that's where the pasted store items might be referenced
                //
                foreach (var item in LocatorsCollectionViewModel.Instance.TreeViewItems)
                {
                    // The same refresh runs for locators, databases, validation rules, field
                    // formatters and projects, in that order.
                    item.RefreshCollection();
                }

                foreach (var item in DatabasesCollectionViewModel.Instance.TreeViewItems)
                {
                    item.RefreshCollection();
                }

                foreach (var item in ValidationRulesCollectionViewModel.Instance.TreeViewItems)
                {
                    item.RefreshCollection();
                }

                foreach (var item in FieldFormattersCollectionViewModel.Instance.TreeViewItems)
                {
                    item.RefreshCollection();
                }

                foreach (var item in ProjectsCollectionViewModel.Instance.TreeViewItems)
                {
                    item.RefreshCollection();
                }

                MessageHandler.SendMessage($"Profile '{baseAccountSettings.Name}' pasted");
            }
            catch (Exception e)
            {
                // The title carries pastedProfileName, which stays empty unless the dialog was
                // confirmed before the error.
                MessageHandler.SendPopupError(
                    string.Format(Resources.Message_Error_ProfilePaste_Title, pastedProfileName),e.Message);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the shared id set never
                // outlives one paste.
                Global.UpdatedStoredIds = null;
            }
            //
            // repaint treeview
            //
            OnPropertyChanged("Profiles"); 
        }

        #endregion


        // region Menu functions

        protected internal void AddAccount()
        {
            // With two accounts the name is "<New Account 3>". It is not checked against existing
            // names.
            var account = new BaseAccountSettings { Name = $"<New Account {AccountList.Count + 1}>" };

            var vm = new AccountPropertiesViewModel(account, this, Settings);

            // The collection handler adds the new settings object to AccountList, so no direct
            // list call is needed.
            Children.Add(vm);
           
            MessageHandler.SendMessage(Resources.Message_Account_Added);
        }

        /// <summary>
        /// Copies specific profile to clipboard: external config.
        /// </summary>
        internal void CopyItem()
        {
            // Copying works on the selected node only; with no selection nothing is stored.
            if (!IsCopyPasteEnabled) return;
            try
            {
                if (SelectedItem is not null)
                {
                    string key = GetClipboardKey();
                    //
                    // restore any store references before cloning
                    //
                    if (_clipboardItems.TryGetValue(key, out var previous))
                    {
                       // on a second copy attempt the previously copied store items
                       // must be "un-stored"
                        previous.UnStoreItems();
                    }
                    // clone and "re-store" the copied store items
                    var profileClone = ObjectCopier.Clone(SelectedItem.BaseAccount);

                    // StoreItems runs on the clone, and the clone is what the static dictionary
                    // holds under the key.
                    profileClone.StoreItems();

                    // The indexer overwrites any earlier copy, so at most one account is held per
                    // key.
                    _clipboardItems[key] = profileClone;
                    // the key is put onto the clipboard string, as it is used to find the profile clone back
                    Clipboard.SetData(key, key);
                }
            }
            catch (Exception ex)
            {
                // The title uses SelectedItem.Name, the node chosen when the copy began.
                MessageHandler.SendPopupError(
                    string.Format(Resources.Message_Error_ExternalProjectCopy_Title, SelectedItem.Name), ex.Message);
            }
        }

        public override void LoadChildren()
        {
            MessageHandler.Log("AccountsViewModel - LoadChildren - Begin", 1);

            // Raises a change for Name so bindings re-read the title together with its suffix.
            OnPropertyChanged("Name");

            // Optimization for collection changed; don't handle notifications, perform these manually
            Children.SuspendNotifications();

            // Children are cleared and refilled while notifications are suspended. This keeps the
            // Add handler from removing and inserting items in AccountList while the foreach below
            // enumerates it, which List<T> would reject.
            Children.Clear();

            foreach (var account in AccountList)
            {
                var vm = new AccountPropertiesViewModel(account, this, Settings);

                Children.Add(vm);
            }

            // Resume collection changed notifications
            Children.ResumeNotifications();

            // The log calls at the start and end pass 1 and -1 as a pair around the rebuild.
            MessageHandler.Log("AccountsViewModel - LoadChildren - End", -1);
        }

        protected internal void RemoveAccount()
        {
            SelectedItem.Dispose();

            if (SelectedItem != null)
            {
                // Removing the child raises the handler, which removes its BaseAccount from
                // AccountList.
                Children.Remove(SelectedItem);
            }

            // Clearing the selection disables EDIT and REMOVE the next time ComposeContextMenu
            // runs.
            SelectedItem = null;

            MessageHandler.SendMessage(Resources.Message_Account_Removed);
        }

        protected void OnAccountPropertiesClicked(int index)
        {
            // The as cast yields null when the child at that index is not an
            // AccountPropertiesViewModel.
            AccountPropertiesClicked?.Invoke(Children[index] as AccountPropertiesViewModel, null);
        }

        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            // EDIT and REMOVE are enabled only while a node is selected. COPY and PASTE are
            // handled in RunContext but not offered in this menu.
            ContextMenuItems.Add(new ContextMenuItem("EDIT", Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
            //
            //  divider
            //
            ContextMenuItems.Add(new ContextMenuItem(true));

            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));

            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));

        }

        public override void ComposeContextMenuTree()
        {
            ContextMenuItems.Clear();

            // The menu for the node itself offers only ADD.
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        }

        protected override void RunContext(string param)
        {
            // ToUpper makes the command match case-insensitive. A parameter not listed here is
            // ignored.
            switch (param.ToUpper())
            {
                case "ADD":
                    AddAccount();
                    break;
                case "REMOVE":
                    RemoveAccount();
                    break;
                case "COPY":
                    CopyItem();
                    break;
                case "PASTE":
                    PasteItemWithDialog();
                    break;
                case "EDIT":
                    // The selected node's position in Children is what OnAccountPropertiesClicked
                    // uses to find the view model it raises the event with.
                    OnAccountPropertiesClicked(Children.IndexOf(SelectedItem));
                    break;
            }
        }
    }
}
