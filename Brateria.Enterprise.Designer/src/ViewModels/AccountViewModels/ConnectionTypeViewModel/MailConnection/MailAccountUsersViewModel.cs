/*
 * Keeps an observable, reorderable list of mail users in step with the account's MailAccountUsers
 * list. Users is built lazily from the account list. A collection-changed handler then copies each
 * later add, remove or move back into the account list at the same position. The commands change
 * only Users and rely on that handler. Remove and move fall back to SelectedUser when given no
 * user.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    public sealed class MailAccountUsersViewModel : ObservableObjectWithContext
    {
        private readonly BaseAccountSettings _account;
        private MailAccountUser _selectedUser;
        private RadObservableCollection<MailAccountUser> _users;

        private DelegateCommand _addUserCommand;
        private DelegateCommand _moveDownUserCommand;
        private DelegateCommand _moveUpUserCommand;
        private DelegateCommand _removeUserCommand;

        public MailAccountUsersViewModel(BaseAccountSettings account)
        {
            _account = account;
            // Reading Users here loads it from the account before the handler is attached, so the
            // initial fill is not echoed back into the account list.
            Users.CollectionChanged += Users_CollectionChanged;
        }

        private void Users_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the first item of each change is mirrored; a Reset is ignored, and any other
            // action, such as Replace, throws.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // Removing before inserting keeps the account list free of a duplicate,
                        // and inserting at the item's index in Users keeps both lists in the same
                        // order.
                        var index = Users.IndexOf((MailAccountUser)e.NewItems[0]);
                        _account.MailAccountUsers.Remove((MailAccountUser)e.NewItems[0]);
                        _account.MailAccountUsers.Insert(index, (MailAccountUser)e.NewItems[0]);
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    _account.MailAccountUsers.Remove(e.OldItems[0] as MailAccountUser);
                    break;
                case NotifyCollectionChangedAction.Move:
                    {
                        // For a move from 2 to 1 in [A,B,C], Users becomes [A,C,B]; C is found at
                        // 1, removed from the account list to give [A,B], and inserted at 1 to
                        // give [A,C,B].
                        var index = Users.IndexOf((MailAccountUser)e.NewItems[0]);
                        _account.MailAccountUsers.Remove((MailAccountUser)e.NewItems[0]);
                        _account.MailAccountUsers.Insert(index, (MailAccountUser)e.NewItems[0]);
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled mailusers observablecollection action: " + e.Action.ToString());
            }
        }

        public MailAccountUser SelectedUser
        {
            get { return _selectedUser; }
            set
            {
                _selectedUser = value;
                OnPropertyChanged("SelectedUser");
                // The three commands' can-execute checks depend on SelectedUser, so they are
                // re-evaluated on every change of selection.
                RemoveUserCommand.InvalidateCanExecute();
                MoveDownUserCommand.InvalidateCanExecute();
                MoveUpUserCommand.InvalidateCanExecute();
            }
        }
        public RadObservableCollection<MailAccountUser> Users
        {
            get
            {
                if (_users is null)
                {
                    // The field is assigned before LoadUsers runs, so the Users reads inside it
                    // return this collection instead of recursing.
                    _users = new RadObservableCollection<MailAccountUser>();
                    LoadUsers();
                }

                return _users;
            }
        }
        private void LoadUsers()
        {
            Users.SuspendNotifications();
            foreach (var mailAccUser in _account.MailAccountUsers)
            {
                {
                    Users.Add(mailAccUser);
                }
            }
            Users.ResumeNotifications();
        }
        /// <summary>
        /// Write-only: the value goes to the selected user and is dropped when none is selected.
        /// </summary>
        public string Password
        {
            set
            {
                var user = SelectedUser;
                if (user is null) return;
                user.PassWord = value;
            }
        }
        public string ClientSecret
        {
            set
            {
                var user = SelectedUser;
                if (user is null) return;
                user.ClientSecret = value;
            }
        }
        public bool IsBasicAuth => _account.ExchangeMailProtocol == ExchangeMailProtocols.Ews
                                   && _account.ExchangeAuthType == ExchangeAuthTypes.Basic;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true for Ews with Ropc or Basic auth,
        /// or for MsGraph with ClientCredentials.
        /// </summary>
        public bool IsUserVisible => _account.ExchangeMailProtocol == ExchangeMailProtocols.Ews && (_account.ExchangeAuthType == ExchangeAuthTypes.Ropc || _account.ExchangeAuthType == ExchangeAuthTypes.Basic)
                                     || _account.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph && _account.MsGraphAuthType == MsGraphAuthTypes.ClientCredentials;
        public bool IsTenantVisible => _account.ExchangeMailProtocol == ExchangeMailProtocols.Ews && (_account.ExchangeAuthType == ExchangeAuthTypes.Ropc || _account.ExchangeAuthType == ExchangeAuthTypes.ClientCreds);


        public DelegateCommand AddUserCommand
        {
            get
            {
                if (_addUserCommand is null)
                    _addUserCommand = new DelegateCommand(p => AddUser(), p => true);

                return _addUserCommand;
            }
        }
        public DelegateCommand RemoveUserCommand
        {
            get
            {
                // Can run whenever a user is selected, even if the parameter names another user; a
                // parameter that is not a user becomes null, and the selected user is used
                // instead.
                if (_removeUserCommand is null)
                    _removeUserCommand = new DelegateCommand(p => RemoveUser(p as MailAccountUser), p => SelectedUser != null);

                return _removeUserCommand;
            }
        }
        public DelegateCommand MoveUpUserCommand
        {
            get
            {
                if (_moveUpUserCommand is null)
                    _moveUpUserCommand = new DelegateCommand(p => MoveUpUser(p as MailAccountUser), p => SelectedUser != null);

                return _moveUpUserCommand;
            }
        }
        public DelegateCommand MoveDownUserCommand
        {
            get
            {
                if (_moveDownUserCommand is null)
                    _moveDownUserCommand = new DelegateCommand(p => MoveDownUser(p as MailAccountUser), p => SelectedUser != null);

                return _moveDownUserCommand;
            }
        }

        private void AddUser()
        {
            // Users is evaluated before the argument, so _users already exists; with two users,
            // the new entry is named "<New MailAccountUser 3>", and the handler inserts it into
            // the account list.
            Users.Add(new MailAccountUser("<New MailAccountUser " + (_users.Count + 1) + ">", "******"));
        }

        private void RemoveUser(MailAccountUser p)
        {
            if (p is object)
            {
                Users.Remove(p);
            }
            else
                Users.Remove(_selectedUser);
        }

        private void MoveUpUser(MailAccountUser p)
        {
            var user = p ?? SelectedUser;
            // A user not in the list gives -1, and the check makes that, like the first position,
            // a no-op.
            var index = Users.IndexOf(user);
            if (index > 0)
            {
                Users.Move(index, index - 1);
            }
        }

        private void MoveDownUser(MailAccountUser p)
        {
            var user = p ?? SelectedUser;
            var index = Users.IndexOf(user);
            // Moves only users that are in the list and not already last; with three users, only
            // indexes 0 and 1 can move down.
            if (index >= 0 && index < Users.Count - 1)
            {
                Users.Move(index, index + 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Once the handler is detached, later edits to Users no longer reach the account
                // list, and clearing the selection makes the selection-based commands unable to
                // run.
                base.Dispose(true);

                Users.CollectionChanged -= Users_CollectionChanged;
                SelectedUser = null;
            }
        }

    }
}
