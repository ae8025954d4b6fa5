/*
 * Exposes a file-import account's settings as a tree node in the designer. Each property reads and
 * writes the shared BaseAccountSettings object directly, so an edit lands in the account at once
 * and raises a change notification for the view. Two folder properties pack a path and an optional
 * alias into one string joined by "||" and split it again on write. A lazily created command opens
 * a folder dialog and writes the chosen folder back through the root-folder property. Subclasses
 * set importType in their constructors, and that value gives the node its name.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    public abstract class FileImportTypeViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Set by subclass constructors; ImportType and the node's Name both read it.
        /// </summary>
        protected TriggerTypes importType;
        public FileImportTypeViewModel(BaseAccountSettings account, TreeViewItemViewModel parent)
            : base(parent, false)
        {
            Account = account;
        }
        /// <summary>
        /// This is assigned only in the constructor, so every property reads and writes the same
        /// settings object.
        /// </summary>
        public BaseAccountSettings Account { get; private set; }
        public TriggerTypes ImportType => importType;
        public override string Name => ImportType.ToString();
        public string ImportRootFolder
        {
            // Reads as the host name, followed by "||" and the alias only when the alias is
            // non-blank; for example "C:\in" with alias "Inbox" gives "C:\in||Inbox", and with a
            // blank alias gives just "C:\in".
            get => Account.HostName + (!string.IsNullOrWhiteSpace(Account.HostNameAlias) ? "||" + Account.HostNameAlias : "");
            set
            {
                if (value.Contains("||"))
                {
                    // Splitting "C:\in || Inbox" stores the trimmed parts "C:\in" and "Inbox";
                    // when there is more than one separator, only the first and last pieces are
                    // kept.
                    Account.HostName = value.Split(@"||").First().Trim();
                    Account.HostNameAlias = value.Split(@"||").Last().Trim();
                }
                else
                {
                    // Without the separator, the value is stored as typed, untrimmed, and any
                    // previous alias is dropped.
                    Account.HostName = value;
                    Account.HostNameAlias = null;
                }
                OnPropertyChanged("ImportRootFolder");
            }
        }
        public string FileNamePattern
        {
            get => Account.FileNamePattern;
            set
            {
                Account.FileNamePattern = value;
                OnPropertyChanged("FileNamePattern");
            }
        }
        public string ParentPathPattern
        {
            get => Account.ParentPathPattern;
            set
            {
                Account.ParentPathPattern = value;
                OnPropertyChanged("ParentPathPattern");
            }
        }

        public string OrfMirrorFolder
        {
            // Uses the same path||alias packing as ImportRootFolder, here over the mirror folder
            // and its alias.
            get => Account.OrfMirrorFolder + (!string.IsNullOrWhiteSpace(Account.OrfMirrorFolderAlias) ? "||" + Account.OrfMirrorFolderAlias : "");
            set
            {
                if (value.Contains("||"))
                {
                    Account.OrfMirrorFolder = value.Split("||").First().Trim();
                    Account.OrfMirrorFolderAlias = value.Split("||").Last().Trim();
                }
                else
                {
                    Account.OrfMirrorFolder = value;
                    Account.OrfMirrorFolderAlias = null;
                }
                OnPropertyChanged("OrfMirrorFolder");
            }
        }

        public bool GenerateLastOrfOnAllFiles
        {
            get => Account.GenerateLastOrfOnAllFiles;
            set
            {
                Account.GenerateLastOrfOnAllFiles = value;
                OnPropertyChanged("GenerateLastOrfOnAllFiles");
            }
        }

        public bool ImportRecursive
        {
            get => Account.ImportRecursive;
            set
            {
                Account.ImportRecursive = value;
                OnPropertyChanged("ImportRecursive");
            }
        }

        public bool PreventLockedFileCheck
        {
            get => Account.PreventLockedFileCheck;
            set
            {
                Account.PreventLockedFileCheck = value;
                OnPropertyChanged("PreventLockedFileCheck");
            }
        }
        public bool PreventRuleStopOnFirst
        {
            get => Account.PreventRuleStopOnFirst;
            set
            {
                Account.PreventRuleStopOnFirst = value;
                OnPropertyChanged("PreventRuleStopOnFirst");
            }
        }
        public bool EnableFileIndexing
        {
            get => Account.EnableFileIndexing;
            set
            {
                Account.EnableFileIndexing = value;
                OnPropertyChanged("EnableFileIndexing");
            }
        }
        public bool PreventImpFile
        {
            get => Account.PreventImpFile;
            set
            {
                Account.PreventImpFile = value;
                OnPropertyChanged("PreventImpFile");
            }
        }

        public bool PreventErrFile
        {
            get => Account.PreventErrFile;
            set
            {
                Account.PreventErrFile = value;
                OnPropertyChanged("PreventErrFile");
            }
        }

        public bool RemoveEmptyParentFolder
        {
            get => Account.RemoveEmptyParentFolder;
            set
            {
                Account.RemoveEmptyParentFolder = value;
                OnPropertyChanged("RemoveEmptyParentFolder");
            }
        }

        /// <summary>
        /// Built anew from the StructureTypes enum on every read, as key and description pairs for
        /// a picker.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> StructureTypesList => EnumHelper.GetAllValuesAndDescriptions<StructureTypes>();
        public StructureTypes StructureType
        {
            get => Account.StructureType;
            set
            {
                Account.StructureType = value;
                OnPropertyChanged("StructureType");
            }
        }
        private DelegateCommand _browseFolderCommand;
        /// <summary>
        /// Created on first read and reused afterwards; it can always execute.
        /// </summary>
        public DelegateCommand BrowseFolderCommand
        {
            get
            {
                if (_browseFolderCommand is null)
                    _browseFolderCommand = new DelegateCommand(p => BrowseFolder(), p => true);

                return _browseFolderCommand;
            }
        }
        private void BrowseFolder()
        {
            var browseFolder = new BrowseHandler();

            // The dialog starts in the current root only when that string names an existing
            // directory; otherwise no initial directory is set.
            if (!string.IsNullOrWhiteSpace(ImportRootFolder) && Directory.Exists(ImportRootFolder))
            {
                browseFolder.InitialDirectory = ImportRootFolder;
            }

            if (browseFolder.FolderBrowserDialog())
            {
                // Assigning through the property rather than the account raises the change
                // notification, and a path without "||" also clears any alias.
                ImportRootFolder = browseFolder.SelectedLocation;
            }
        }
    }
}
