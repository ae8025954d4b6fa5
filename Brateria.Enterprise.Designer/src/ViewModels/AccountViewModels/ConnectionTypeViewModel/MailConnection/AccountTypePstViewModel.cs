/*
 * Shows the import settings of a PST mail account for editing and writes every change straight
 * back to the shared BaseAccountSettings object. Each setter also raises a change notification
 * under its own property name. The constructor builds a folder-tree view model and a folder-alias
 * view model over that same account, so all three edit one settings object. UpdateMailFolders
 * flattens a MailFolder hierarchy into path strings, stores them as the account's full folder
 * list, and then has the folder tree rebuild itself from that list. The import root folder is kept
 * in the account's HostName field and can be picked with a folder browser dialog.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    public class AccountTypePstViewModel : AccountTypeBaseViewModel
    {
        private DelegateCommand _browseFolderCommand;

        public AccountTypePstViewModel(BaseAccountSettings account, AccountTypes accountType)
            : base(account, accountType)
        {
            // The tree is created with addDefault false, so it gets no default folder entry. Its
            // Folders collection stays empty until RefreshFolders runs, which happens through
            // UpdateMailFolders.
            AccountFoldersVM = new MailAccountFoldersViewModel(account, account.MailFolders, false);
            AccountFolderAliasesVM = new MailAccountFolderAliasesViewModel(account);
        }

        public MailAccountFolderAliasesViewModel AccountFolderAliasesVM { get; set; }
        public MailAccountFoldersViewModel AccountFoldersVM { get; set; }

        #region Source Import Settings

        /// <summary>
        /// The command is created on the first read and then reused. Its can-execute delegate
        /// always returns true, so browsing is never disabled.
        /// </summary>
        public DelegateCommand BrowseFolderCommand
        {
            get
            {
                if (_browseFolderCommand == null)
                {
                    _browseFolderCommand = new DelegateCommand(
                        delegate (object p) { BrowseFolder(); },
                        delegate (object p) { return true; });
                }

                return _browseFolderCommand;
            }
        }

        private void BrowseFolder()
        {
            var browse = new BrowseHandler();

            // The dialog starts in the current root only when that value names a directory that
            // exists. Otherwise the dialog opens at its own default location.
            if (!string.IsNullOrWhiteSpace(ImportRootFolder) && System.IO.Directory.Exists(ImportRootFolder))
                browse.InitialDirectory = ImportRootFolder;

            // The root folder changes only when the dialog reports a selection. Cancelling leaves
            // the account's HostName as it was.
            if (browse.FolderBrowserDialog())
            {
                this.ImportRootFolder = browse.SelectedLocation;
            }
        }

        /// <summary>
        /// The order matters here. RefreshFolders rebuilds the tree from Account.AllMailFolders, so
        /// that list must be replaced first or the tree would show the old folders.
        /// </summary>
        internal void UpdateMailFolders(List<MailFolder> folders)
        {
            Account.AllMailFolders = this.MailFoldersToString(folders);
            this.AccountFoldersVM.RefreshFolders();
        }

        /// <summary>
        /// A null list gives an empty result rather than an exception. Each top-level folder adds
        /// every string its FullPathString("") returns, in the order the folders are listed.
        /// </summary>
        public List<string> MailFoldersToString(List<MailFolder> mailFolders)
        {
            List<string> folders = new List<string>();

            if (mailFolders != null)
                foreach (MailFolder folder in mailFolders)
                {
                    folders.AddRange(folder.FullPathString(""));
                }
            return folders;
        }

        /// <summary>
        /// The root folder is stored in the account's HostName field, so anything that reads
        /// HostName on this account sees this path.
        /// </summary>
        public string ImportRootFolder
        {
            get { return this.Account.HostName; }
            set
            {
                Account.HostName = value;
                OnPropertyChanged("ImportRootFolder");
            }
        }

        public string FileNamePattern
        {
            get { return this.Account.FileNamePattern; }
            set
            {
                Account.FileNamePattern = value;
                OnPropertyChanged("FileNamePattern");
            }
        }


        public bool ImportPstRecursive
        {
            get { return this.Account.ImportPstRecursive; }
            set
            {
                Account.ImportPstRecursive = value;
                OnPropertyChanged("ImportPstRecursive");
            }
        }

        public bool ImportRecursive
        {
            get { return this.Account.ImportRecursive; }
            set
            {
                Account.ImportRecursive = value;
                OnPropertyChanged("ImportRecursive");
            }
        }

        public bool ImportUnreadOnly
        {
            get { return Account.ImportUnreadOnly; }
            set
            {
                Account.ImportUnreadOnly = value;
                OnPropertyChanged("ImportUnreadOnly");
            }
        }

        public bool ImportAllMailFolders
        {
            get { return this.Account.ImportAllMailFolders; }
            set
            {
                Account.ImportAllMailFolders = value;
                OnPropertyChanged("ImportAllMailFolders");
            }
        }

        public bool ExtractContainerDataOnly
        {
            get { return this.Account.ExtractContainerDataOnly; }
            set
            {
                Account.ExtractContainerDataOnly = value;
                OnPropertyChanged("ExtractContainerDataOnly");
            }
        }

        public bool PreventImpFile
        {
            get { return this.Account.PreventImpFile; }
            set
            {
                Account.PreventImpFile = value;
                OnPropertyChanged("PreventImpFile");
            }
        }

        public bool PreventErrFile
        {
            get { return this.Account.PreventErrFile; }
            set
            {
                Account.PreventErrFile = value;
                OnPropertyChanged("PreventErrFile");
            }
        }

        public MailAttachmentTypes AttachmentType
        {
            get { return this.Account.AttachmentType; }
            set
            {
                this.Account.AttachmentType = value;
                OnPropertyChanged("AttachmentType");
            }
        }

        /// <summary>
        /// Pairs each MailAttachmentTypes value with its description, for use as the attachment
        /// type choices. Because the property is expression-bodied, the sequence is built again on
        /// every read.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AttachmentTypesList => EnumHelper.GetAllValuesAndDescriptions<MailAttachmentTypes>();

        #endregion

        #region dispose

        /// <summary>
        /// Cleanup runs only when disposing is true. The base is disposed first, then the folder
        /// tree is disposed and its reference cleared.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
                // Free any other managed objects here.
                AccountFoldersVM?.Dispose();
                AccountFoldersVM = null;
            }
        }
        #endregion
    }
}
