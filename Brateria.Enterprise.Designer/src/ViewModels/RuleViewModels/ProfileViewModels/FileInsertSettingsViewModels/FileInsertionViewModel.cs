/*
 * Builds the designer view models for a file-insertion settings profile. FileInsertionViewModel
 * wraps the profile as FileInsertionSettings and exposes insert location, proxy, download type and
 * insertion type. When the insertion type or download type changes, it writes the value to the
 * settings and rebuilds the matching child view model (TypeVm or DownloadTypeVm), which the view
 * binds to. The fixed-type child edits a list of file paths through browse, add and remove
 * commands. The duplicate-type child maps display strings to a stored "--" value and lists
 * document type names from the enclosing workflow. The field-type child sets its extraction field
 * type to Document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.FileInsertion.Settings.FileInsertionType;
using Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType;
using Brateria.Enterprise.Activities.FileInsertion.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FileInsertSettingsViewModels
{

    /// <summary>
    /// Every property reads and writes through a cast of SelectedProfile, so the profile given to
    /// the constructor must be a FileInsertionSettings or the first property access throws.
    /// </summary>
    public class FileInsertionViewModel : SettingsProfileViewModel
    {
        #region Public Properties

        /// <summary>
        /// The setter raises a change only for Settings. Properties derived from it, such as
        /// InsertLocation or TypeVm, get no notification here.
        /// </summary>
        public FileInsertionSettings Settings { get { return (FileInsertionSettings)SelectedProfile; } set { SelectedProfile = value; OnPropertyChanged("Settings"); } }

        #region InsertLocation

        public InsertLocations InsertLocation { get { return Settings.InsertLocation; } set { if (value != Settings.InsertLocation) { Settings.InsertLocation = value; OnPropertyChanged("InsertLocation"); } } }
        /// <summary>
        /// This is recomputed from the enum's values and descriptions on every read, so each
        /// binding refresh gets a new sequence.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> InsertLocationsList => EnumHelper.GetAllValuesAndDescriptions<InsertLocations>();

        #endregion

        #region Proxy

        /// <summary>
        /// When the stored proxy is null or empty, the setter always assigns and raises a change,
        /// even when the value is the same. For example, a stored "" and a new value "" still
        /// notify. Otherwise it only acts when the value differs.
        /// </summary>
        public string Proxy { get { return Settings.Proxy; } set { if (string.IsNullOrEmpty(Settings.Proxy) || !Settings.Proxy.Equals(value)) { Settings.Proxy = value; OnPropertyChanged("Proxy"); } } }

        /// <summary>
        /// The proxy field is shown only for DownloadTypes.Default. Every other download type
        /// collapses it.
        /// </summary>
        public Visibility ProxyServerVisibility => this.DownloadType != DownloadTypes.Default ? Visibility.Collapsed : Visibility.Visible;

        #endregion

        #region DownloadType

        public DownloadTypes DownloadType
        {
            get { return this.Settings.DownloadType; }
            set
            {
                if (value != this.Settings.DownloadType)
                {
                    this.Settings.DownloadType = value;
                    this.OnPropertyChanged("DownloadType");

                    // ProxyServerVisibility is derived from DownloadType and has no setter of its
                    // own, so it must be raised here or the proxy field keeps its old visibility.
                    this.OnPropertyChanged("ProxyServerVisibility");

                    // RefreshDownloadType reads Settings.DownloadTypeObject, so it runs after the
                    // new type has been stored.
                    this.RefreshDownloadType();
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> DownloadTypesList => EnumHelper.GetAllValuesAndDescriptions<DownloadTypes>();

        private TreeViewItemViewModel _downloadTypeVm;

        public TreeViewItemViewModel DownloadTypeVm { get => this._downloadTypeVm; set { this._downloadTypeVm = value; this.OnPropertyChanged("DownloadTypeVm"); } }

        public void RefreshDownloadType()
        {
            // Clearing first means that any download object other than DownloadTypeScript leaves
            // DownloadTypeVm null. A script object causes two notifications: one for null, then
            // one for the new child.
            this.DownloadTypeVm = null;

            if (this.Settings.DownloadTypeObject is DownloadTypeScript)
            {
                this.DownloadTypeVm = new DownloadTypeScriptViewModel(this, this.Settings.DownloadTypeObject as DownloadTypeScript);
            }
        }

        #endregion

        #region Type

        public FileInsertionTypes Type
        {
            get { return this.Settings.FileInsertionType; }
            set
            {
                if (value != this.Settings.FileInsertionType)
                {
                    this.Settings.FileInsertionType = value;
                    this.OnPropertyChanged("Type");
                    // The child is rebuilt after the settings hold the new type, because
                    // RefreshFileInsertionType switches on Settings.FileInsertionType.
                    this.RefreshFileInsertionType();
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> TypesList => EnumHelper.GetAllValuesAndDescriptions<FileInsertionTypes>();

        private TreeViewItemViewModel _typeVm;

        public TreeViewItemViewModel TypeVm { get => _typeVm; set { _typeVm = value; OnPropertyChanged("TypeVm"); } }

        #endregion
        #endregion Public Properties

        #region constructors

        /// <summary>
        /// Both refreshes run after the base constructor has stored the profile, because they read
        /// Settings. An unhandled insertion type makes construction throw.
        /// </summary>
        public FileInsertionViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        { 
            // preset
            this.Icon = "/Brateria.Enterprise.Designer;component/Images/a.fileinsertion.png";
            this.RefreshFileInsertionType();
            this.RefreshDownloadType();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Only the insertion-type child is rebuilt here. DownloadTypeVm keeps its current
        /// instance.
        /// </summary>
        protected override void UpdateSubElements()
        {
            RefreshFileInsertionType();
        }

        /// <summary>
        /// This only forwards the refresh when the download child is a
        /// ClassificationTypeScriptViewModel. For any other child, or for null, it does nothing.
        /// </summary>
        internal void RefreshView()
        {
            if (_downloadTypeVm is ClassificationTypeScriptViewModel)
            {
                (_downloadTypeVm as ClassificationTypeScriptViewModel).RefreshView();
            }
        }

        /// <summary>
        /// Each call builds a new child and replaces TypeVm. The Fixed case passes the settings
        /// object unchanged, while the other cases cast with "as", so a mismatched object reaches
        /// the child as null. Any other enum value throws before TypeVm is touched.
        /// </summary>
        public void RefreshFileInsertionType()
        {
            TreeViewItemViewModel typeVm;
            switch (Settings.FileInsertionType)
            {
                case FileInsertionTypes.Fixed:
                    typeVm = new FileInsertionTypeFixedViewModel(this, Settings.FileInsertionTypeObject);
                    break;
                case FileInsertionTypes.ExtractionField:
                    typeVm = new FileInsertionTypeFieldViewModel(this, Settings.FileInsertionTypeObject as ActivityProcessTypeField);
                    break;
                case FileInsertionTypes.Duplicate:
                    typeVm = new FileInsertionTypeDuplicateViewModel(this, Settings.FileInsertionTypeObject as FileInsertionTypeDuplicate);
                    break;
                default:
                    throw new System.Exception("Unhandled file insertion type: " + Settings.FileInsertionType.ToString());
            }

           TypeVm = typeVm;
        }
        #endregion
    }

    public class FileInsertionTypeFixedViewModel : ActivityProcessTypeFixedViewModel
    {
        private string _selectedFile;
        private string _newFile;

        public FileInsertionTypeFixedViewModel(TreeViewItemViewModel parent, ActivityProcessType type) : base(parent, type)
        {
            // If the type object is not a FileInsertionTypeFixed, Settings becomes null and
            // reading Files throws.
            Settings = type as FileInsertionTypeFixed;
        }

        public FileInsertionTypeFixed Settings { get; set; }

        public string SelectedFile
        {
            get => _selectedFile;
            set
            {
                _selectedFile = value;
                // Copying the selection into NewFile puts the selected path into the edit box.
                // RemoveIgnoredFileFormat depends on this copy.
                NewFile = value;
                OnPropertyChanged("SelectedFile");
                // RemoveFileCommand can only execute while SelectedFile is non-empty, so its state
                // must be re-evaluated on every selection change.
                this.RemoveFileCommand.InvalidateCanExecute();
            }
        }

        public string NewFile
        {
            get => _newFile;
            set
            {
                _newFile = value;
                OnPropertyChanged("NewFile");
            }
        }

        public List<string> Files
        {
            get => Settings.Files;
            set
            {
                // This replaces the list reference held in the settings and always raises a
                // change, even when the same list is assigned.
                Settings.Files = value;
                OnPropertyChanged("Files");
            }
        }

        private Telerik.Windows.Controls.DelegateCommand _browseCommand;
        public Telerik.Windows.Controls.DelegateCommand BrowseCommand
        {
            get
            {
                // The command is created on first read and cached, so every binding shares one
                // instance.
                return this._browseCommand ?? (this._browseCommand = new Telerik.Windows.Controls.DelegateCommand(
                    p => this.Browse(),
                    p => true
                    ));
            }
        }

        private void Browse()
        {
            var uihandler = new BrowseHandler { DefaultExtension = ".*", DefaultFilter = "All files |*.*" };
            // NewFile is resolved to an absolute path against the loaded configuration. Its folder
            // becomes the dialog's start folder only if that folder exists. A cancelled dialog
            // leaves NewFile unchanged.
            var absoluteFilePath = Brateria.Enterprise.Activities.Routing.Settings.ProjectsCollection.ParseRelativePath(this.NewFile, Global.LoadedConfigId);
            if (!string.IsNullOrWhiteSpace(absoluteFilePath) && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(absoluteFilePath)))
            {
                uihandler.InitialDirectory = System.IO.Path.GetDirectoryName(absoluteFilePath);
            }

            if (uihandler.OpenFileDialog())
            {
                this.NewFile = uihandler.SelectedLocation;
            }
        }

        private Telerik.Windows.Controls.DelegateCommand _addFileCommand;
        public Telerik.Windows.Controls.DelegateCommand AddFileCommand
        {
            get
            {
                return this._addFileCommand ?? (this._addFileCommand = new Telerik.Windows.Controls.DelegateCommand(
                    p => this.AddIgnoredFileFormat(),
                    p => true
                    ));
            }
        }

        private Telerik.Windows.Controls.DelegateCommand _removeFileCommand;
        public Telerik.Windows.Controls.DelegateCommand RemoveFileCommand
        {
            get
            {
                return this._removeFileCommand ?? (this._removeFileCommand = new Telerik.Windows.Controls.DelegateCommand(
                    p => this.RemoveIgnoredFileFormat(),
                    p => !string.IsNullOrEmpty(this.SelectedFile)
                    ));
            }
        }

        /// <summary>
        /// Null entries are removed from the stored list first. The new path is added only if it is
        /// non-blank and not already present, using a case-sensitive Equals. For example, with the
        /// list ["a.txt"] and NewFile "a.txt", only NewFile is cleared and no message is sent.
        /// </summary>
        private void AddIgnoredFileFormat()
        {
            var newFile = this.NewFile;
            var filters = this.Settings.Files;
            filters.RemoveAll(x => x == null);
            if (!string.IsNullOrWhiteSpace(newFile) && !filters.Exists(p => p.Equals(newFile)))
            {
                // Files is set to null and then back to the same list, so a bound view first gets
                // a different value and then reloads the updated list.
                this.Files = null;
                filters.Add(newFile);
                this.Files = filters;
                this.NewFile = "";
                MessageHandler.SendMessage(Properties.Resources.Message_Content_IgnoredFileFormat);
            }
            else
            {
                this.NewFile = "";
            }
        }

        /// <summary>
        /// This removes the first occurrence of SelectedFile, removes null entries, then removes
        /// the first occurrence of the current NewFile text. Because selecting a file copies it
        /// into NewFile, selecting "a" in ["a","a"] removes both entries. If NewFile was edited
        /// after the selection, the entry matching the edited text is removed as well.
        /// </summary>
        private void RemoveIgnoredFileFormat()
        {
            var filters = this.Settings.Files;
            filters.Remove(this.SelectedFile);
            filters.RemoveAll(x => x == null);
            this.Files = null;
            filters.Remove(this._newFile);
            this.Files = filters;
        }
    }

    public class FileInsertionTypeDuplicateViewModel : TreeViewItemViewModel
    {
        private const string AllTypesString = "<All Types>";
        public FileInsertionTypeDuplicateViewModel(TreeViewItemViewModel parent, FileInsertionTypeDuplicate type) : base(parent, false)
        {
            Settings = type;
        }

        public FileInsertionTypeDuplicate Settings { get; set; }

        public string DocumentTypeName
        {
            get
            {
                // A stored "--" (compared ignoring case) is shown as "<All>". A null value is
                // returned as null, and any other value is returned unchanged.
                if (!(Settings.DocumentTypeName?.Equals("--", System.StringComparison.InvariantCultureIgnoreCase) ?? false))
                {
                    return Settings.DocumentTypeName;
                }
                return "<All>";

            }
            set
            {
                // Only "<All Types>" or "<All>" (any case) is stored as "--". Every other value, null
                // included, is stored as given.
                Settings.DocumentTypeName = (value?.Equals(AllTypesString, System.StringComparison.InvariantCultureIgnoreCase) == true || value?.Equals("<All>", System.StringComparison.InvariantCultureIgnoreCase) == true) ? "--" : value;
                OnPropertyChanged("DocumentTypeName");
            }
        }

        public bool RemoveOriginalDocs
        {
            get => this.Settings.RemoveOriginalDoc;
            set
            {
                this.Settings.RemoveOriginalDoc = value;
                OnPropertyChanged("RemoveOriginalDocs");
            }
        }

        /// <summary>
        /// Walks up the parent chain to the nearest WorkflowViewModel and returns the names of that
        /// workflow's document types, sorted with the default string comparer. Without a parent,
        /// the list holds only the stored name. Without a workflow ancestor, the list is empty.
        /// </summary>
        public List<string> DocumentTypeNamesList
        {
            get
            {
                List<string> types = new List<string>();
                if (Parent != null)
                {
                    var rootVm = Parent;
                    while (rootVm != null && !(rootVm is Designer.ViewModels.RuleViewModels.Workflow.WorkflowViewModel))
                    {
                        rootVm = rootVm.Parent;
                    }

                    if (rootVm != null)
                    {
                        var profileVm = (TreeViewItemViewModel)this;
                        while (!(profileVm is Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels.BaseProfileSelectViewModel))
                        {
                            profileVm = profileVm.Parent;
                        }

                        var workflow = (rootVm as Designer.ViewModels.RuleViewModels.Workflow.WorkflowViewModel).Workflow;
                        // The workflow is cast to WorkflowBase to reach DocumentTypesInFlow. Each
                        // type contributes its Name, and duplicate names are kept.
                        types = ((Common.Interfaces.WorkflowBase)workflow).DocumentTypesInFlow.Select(p => p.Name).OrderBy(p => p).ToList();

                    }
                }
                else
                {
                    types.Add(Settings.DocumentTypeName);
                }
                return types;
            }
        }

    }

    public class FileInsertionTypeFieldViewModel : ActivityProcessTypeFieldViewModel
    {
        public FileInsertionTypeFieldViewModel(TreeViewItemViewModel parent, ActivityProcessTypeField type) : base(parent, type)
        {
            // This runs after the base constructor, so it overrides whatever extraction field type
            // the base set.
            this.ExtractionFieldType = Common.Interfaces.FieldTypes.Document;
        }
    }

}
