/*
 * Abstract base for nodes that bind an ActivityProcessTypeScript to a script class kept in a
 * folder. Script names are re-read from that folder every time the list is accessed. The selection
 * is exposed as an index into that list and stored as the class name. The New, Rename, Remove and
 * Edit commands open dialogs and call ScriptHandler. All four require advanced mode, and
 * subclasses decide whether removal is allowed. A rename also rewrites references to the old name
 * in every rule profile's pattern.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels
{
    public abstract class ActivityProcessTypeScriptViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Subclasses decide this; RemoveScriptCommand combines it with advanced mode.
        /// </summary>
        public abstract bool CanRemoveScript { get; }

        #region Constructor

        /// <summary>
        /// Fixed at construction and passed to every ScriptHandler call and to the editor, so all
        /// script operations target the same folder and default name.
        /// </summary>
        private readonly string _folderName = "";
        private readonly string _defaultName = "";
        public ActivityProcessTypeScriptViewModel(TreeViewItemViewModel parent, ActivityProcessTypeScript sepType, string folderName, string defaultName) : base(parent, false, "")
        {
            Settings = sepType;
            _folderName = folderName;
            _defaultName = defaultName;
        }

        #endregion Constructor

        #region Properties

        public ActivityProcessTypeScript Settings { get; set; }

        public bool CanSelectScript
        {
            get
            {
                return true;
            }
        }

        public int ScriptNameIndex
        {
            get
            {
                // A missing class name maps to -1, meaning no selection.
                if (string.IsNullOrWhiteSpace(Settings.ScriptClass))
                { return -1; }
                // ScriptNamesList is evaluated first and refreshes the list, so the lookup then
                // sees current names. For example, names A and B with class B give 1; an unknown
                // class gives null and therefore -1.
                return ScriptNamesList.IndexOf(_scriptNamesList.FirstOrDefault(p => p.Equals(Settings.ScriptClass)));
            }
            set
            {
                // A value of -1 is ignored, and the lookup uses the list as last loaded. Choosing
                // index 1 of A and B while the class is A stores B; choosing the current name does
                // nothing.
                if (value > -1 && (!(Settings.ScriptClass?.Equals(_scriptNamesList[value]) == true)))
                {
                    Settings.ScriptClass = _scriptNamesList[value];

                    OnPropertyChanged(nameof(ScriptNameIndex));
                    // These commands' CanExecute depends on ScriptClass, so they are re-queried.
                    // The parent's name and error text are recomputed as well.
                    RenameScriptCommand.InvalidateCanExecute();
                    EditScriptCommand.InvalidateCanExecute();
                    RemoveScriptCommand.InvalidateCanExecute();
                    Parent.OnPropertyChanged("ErrDesc");
                    Parent.OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// The same collection instance is kept and its contents are reloaded from the folder on
        /// each read. Notifications are suspended during the reload so bindings are not notified
        /// once per added name.
        /// </summary>
        public RadObservableCollection<string> ScriptNamesList
        {
            get
            {
                if (_scriptNamesList == null)
                { _scriptNamesList = new RadObservableCollection<string>(); }

                _scriptNamesList.SuspendNotifications();
                _scriptNamesList.Clear();
                ScriptHandler.GetClassesFromFolder(_folderName).ForEach(p => _scriptNamesList.Add(p));

                _scriptNamesList.ResumeNotifications();
                return _scriptNamesList;
            }
        }

        public DelegateCommand NewScriptCommand
        {
            get
            {
                if (_newScriptCommand == null)
                {
                    // Creating a script needs only advanced mode; the other commands also check
                    // the script state.
                    _newScriptCommand = new DelegateCommand(p =>
                    { NewScript(); }, p => MainSettings.IsAdvancedMode);
                }
                return _newScriptCommand;
            }
        }

        public DelegateCommand RenameScriptCommand
        {
            get
            {
                if (_renameScriptCommand == null)
                {
                    _renameScriptCommand = new DelegateCommand(p =>
                    { RenameScript(); }, p => !string.IsNullOrWhiteSpace(Settings.ScriptClass) && MainSettings.IsAdvancedMode);
                }
                return _renameScriptCommand;
            }
        }

        public DelegateCommand RemoveScriptCommand
        {
            get
            {
                if (_removeScriptCommand == null)
                {
                    _removeScriptCommand = new DelegateCommand(p =>
                    { RemoveScript(); }, p => MainSettings.IsAdvancedMode && CanRemoveScript);
                }
                return _removeScriptCommand;
            }
        }

        public DelegateCommand EditScriptCommand
        {
            get
            {
                if (_editScriptCommand == null)
                { _editScriptCommand = new DelegateCommand(p => EditScript(), p => MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(Settings.ScriptClass)); }
                return _editScriptCommand;
            }
        }

        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Returns without changes if the dialog is cancelled. Otherwise it creates the script with
        /// the folder and default name, refreshes the list, and selects the new name through the
        /// index setter. If the name is not found, the index is -1 and the setter leaves the
        /// selection unchanged.
        /// </summary>
        private void NewScript()
        {
            ScriptNameDialogViewModel vm = new ScriptNameDialogViewModel("Create new script", "");
            // The dialog is owned by the application's first window so it stays in front of it.
            ScriptNameDialog dialog = new ScriptNameDialog() { Owner = Application.Current.Windows[0], DataContext = vm };
            dialog.ShowDialog();
            if (dialog.DialogResult != true)
            { return; }

            Brateria.Enterprise.Scripting.ScriptHandler.DocumentLoadNoReturn(vm.ScriptName, _folderName, _defaultName);
            OnPropertyChanged(nameof(ScriptNamesList));

            var list = ScriptNamesList.ToList();
            ScriptNameIndex = list.FindIndex(p => p.Equals(vm.ScriptName));
        }

        private void RenameScript()
        {
            ScriptNameDialogViewModel vm = new ScriptNameDialogViewModel("Rename Script", Settings.ScriptClass);
            ScriptNameDialog dialog = new ScriptNameDialog() { Owner = Application.Current.Windows[0], DataContext = vm };
            dialog.ShowDialog();
            // The old name is captured before the rename so that references to it can be replaced
            // afterwards.
            string oldScriptName = Settings.ScriptClass;
            if (dialog.DialogResult == true)
            {
                // After the rename, the list is re-read and the new name selected by index. Every
                // rule profile's pattern then swaps the old class name for the new one, so rules
                // do not keep pointing at a name that no longer exists.
                Brateria.Enterprise.Scripting.ScriptHandler.UpdateDocumentName(oldScriptName, vm.ScriptName, null);
                var list = ScriptNamesList.ToList();
                ScriptNameIndex = -1;
                ScriptNameIndex = list.FindIndex(p => p.Equals(vm.ScriptName));

                foreach (RuleSettings rs in ProfilesCollection.RuleProfiles)
                {
                    rs.Pattern.ReplaceScript(oldScriptName, vm.ScriptName);
                }
            }
        }

        private void RemoveScript()
        {
            // The script document is deleted and the stored class cleared, so the index getter now
            // reports -1. The index setter skips -1 and raises nothing, so the commands and the
            // list are refreshed explicitly below.
            Brateria.Enterprise.Scripting.ScriptHandler.DocumentRemove(Settings.ScriptClass, null);
            Settings.ScriptClass = null;
            ScriptNameIndex = -1;
            EditScriptCommand.InvalidateCanExecute();
            RenameScriptCommand.InvalidateCanExecute();
            RemoveScriptCommand.InvalidateCanExecute();
            OnPropertyChanged(nameof(ScriptNamesList));
        }

        private void EditScript()
        {
            // The editor opens maximized with its test section hidden. The list is refreshed after
            // the dialog closes, so names written during editing appear.
            ScriptEditorDialogViewModel vm = new ScriptEditorDialogViewModel(Settings.ScriptClass, _folderName, _defaultName);
            vm.TestScriptVisibility = System.Windows.Visibility.Collapsed;
            ScriptDialog dialog = new ScriptDialog() { DataContext = vm, Owner = Application.Current.Windows[0], WindowState = WindowState.Maximized };
            dialog.ShowDialog();
            OnPropertyChanged(nameof(ScriptNamesList));
        }

        #endregion Private Methods

        #region Private Variables

        private RadObservableCollection<string> _scriptNamesList;

        private DelegateCommand _newScriptCommand;

        private DelegateCommand _renameScriptCommand;

        private DelegateCommand _removeScriptCommand;

        private DelegateCommand _editScriptCommand;

        #endregion Private Variables
    }
}
