/*
 * Keeps a bindable list of mail folder aliases in step with the account's MailFolderAliases list.
 * The list is filled from the account the first time Aliases is read. The constructor reads
 * Aliases before attaching the change handler, so this initial load is not copied back into the
 * account. After that, the handler mirrors each add or remove in the bindable list into the
 * account list. Commands and context menu entries add a placeholder alias, or remove either the
 * passed alias or the selected one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    public class MailAccountFolderAliasesViewModel : ObservableObjectWithContext
    {
        private DelegateCommand _addAliasCommand;
        private DelegateCommand _removeAliasCommand;
        private readonly BaseAccountSettings _account;

        private MailFolderAlias _selectedAlias;
        private RadObservableCollection<MailFolderAlias> _aliases;

        public MailAccountFolderAliasesViewModel(BaseAccountSettings account)
        {
            _account = account;
            this.Aliases.CollectionChanged += Users_CollectionChanged;
        }

        /// <summary>
        /// Only the first item of NewItems or OldItems is handled. On Add, the new alias is found
        /// in the bindable list, any existing copy is removed from the account list, and the alias
        /// is inserted at the same index, so the two orders match. For example, with [A,B] and C
        /// added: ix is 2, and the account list [A,B] becomes [A,B,C]. Insert throws if the account
        /// list has fewer than ix items. Reset is ignored, and Move or Replace throw.
        /// </summary>
        private void Users_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int ix;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    ix = this.Aliases.IndexOf((MailFolderAlias)e.NewItems[0]);
                    _account.MailFolderAliases.Remove((MailFolderAlias)e.NewItems[0]);
                    _account.MailFolderAliases.Insert(ix, (MailFolderAlias)e.NewItems[0]);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    _account.MailFolderAliases.Remove(e.OldItems[0] as MailFolderAlias);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled MailFolderAlias observablecollection action: " + e.Action.ToString());
            }
        }

        public MailFolderAlias SelectedAlias
        {
            get => _selectedAlias;
            set
            {
                _selectedAlias = value;
                OnPropertyChanged("SelectedAlias");
            }
        }

        /// <summary>
        /// The collection is created on the first read and filled from the account at that moment.
        /// Later changes made directly to the account list are not picked up.
        /// </summary>
        public RadObservableCollection<MailFolderAlias> Aliases
        {
            get
            {
                if (_aliases == null)
                {
                    _aliases = new RadObservableCollection<MailFolderAlias>();
                    LoadUsers();
                }

                return _aliases;
            }
        }

        /// <summary>
        /// Copies the account's aliases in their stored order. Notifications are suspended so the
        /// load is batched instead of sending one event per alias.
        /// </summary>
        private void LoadUsers()
        {
            Aliases.SuspendNotifications();
            foreach (var rule in _account.MailFolderAliases)
            {
                this.Aliases.Add(rule);
            }
            Aliases.ResumeNotifications();
        }

        public DelegateCommand AddAliasCommand
        {
            get
            {
                if (_addAliasCommand == null)
                {
                    _addAliasCommand = new DelegateCommand(
                        delegate (object p) { AddAlias(); },
                        delegate (object p) { return true; });
                }
                return _addAliasCommand;
            }
        }

        /// <summary>
        /// The command can execute only while an alias is selected. It removes the alias passed as
        /// its parameter, or falls back to the selection when no alias is passed.
        /// </summary>
        public DelegateCommand RemoveAliasCommand
        {
            get
            {
                if (_removeAliasCommand == null)
                {
                    _removeAliasCommand = new DelegateCommand(
                        delegate (object p) { RemoveAlias(p as MailFolderAlias); },
                        delegate (object p) { return SelectedAlias != null; });
                }
                return _removeAliasCommand;
            }
        }

        /// <summary>
        /// Every new alias starts from the same fixed placeholder text. The Add handler then
        /// appends it to the account list.
        /// </summary>
        protected void AddAlias()
        {
            this.Aliases.Add(new MailFolderAlias("FolderAlias1;FolderAlias2"));
        }

        private void RemoveAlias(MailFolderAlias p)
        {
            if (p != null)
                this.Aliases.Remove(p);
            else
                this.Aliases.Remove(_selectedAlias);
        }

        /// <summary>
        /// The Remove entry is enabled or disabled from SelectedAlias at the moment the menu is
        /// composed. It is not updated if the selection changes afterwards.
        /// </summary>
        public override void ComposeContextMenu()
        {
            this.ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("Add", Resources.ContextMenu_Add, RunContextCommand, true,
                "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("Remove", Resources.ContextMenu_Remove, RunContextCommand,
                SelectedAlias != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        /// <summary>
        /// Matches the menu key without regard to case by upper-casing it. Unknown keys do nothing.
        /// The context-menu Remove always acts on the current selection.
        /// </summary>
        protected override void RunContext(string param)
        {
            {
                switch (param.ToUpper())
                {
                    case "ADD":
                        AddAlias();
                        break;
                    case "REMOVE":
                        RemoveAlias(null);
                        break;
                }
            }
        }

        #region dispose

        /// <summary>
        /// Detaching the handler stops later list edits from reaching the account. The selection is
        /// then cleared.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
                // Free any other managed objects here.
                this.Aliases.CollectionChanged -= Users_CollectionChanged;
                SelectedAlias = null;
            }
        }
        #endregion
    }
}
