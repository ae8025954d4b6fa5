/*
 * Lets the user pick, create, rename, edit and remove the script class that a file-insertion
 * download setting uses. The chosen class name is kept in Settings.ScriptClass. Each read of
 * ScriptNamesList reloads the name list from the script folder through ScriptHandler, and
 * ScriptNameIndex maps between that list and the stored name. The dialogs pass names to
 * ScriptHandler, raise ScriptNamesList so the list reloads, and then select the result by index.
 * All four commands need advanced mode, and their enabled state is only re-queried when
 * InvalidateCanExecute is called, which the index setter, RemoveScript and RefreshView do.
 */
using System.Windows;
using System.Linq;
using Brateria.Enterprise.Activities.FileInsertion.Settings;
using Brateria.Enterprise.Activities.FileInsertion.Settings.DownloadType;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.FileInsertSettingsViewModels;

public class DownloadTypeScriptViewModel : TreeViewItemViewModel
{
    private DelegateCommand _newScriptCommand;

    private DelegateCommand _removeScriptCommand;

    private DelegateCommand _renameScriptCommand;
    private DelegateCommand _editScriptCommand;
    private RadObservableCollection<string> _scriptNamesList;
    /// <summary>
    /// The script folder and template class name are handed to ScriptHandler and to the editor
    /// dialog; both are set once in the constructor.
    /// </summary>
    private readonly string _folderName = "";
    private readonly string _defaultName = "";
    public DownloadTypeScriptViewModel(TreeViewItemViewModel parent, DownloadTypeScript type) : base(parent, false, "")
    {
        Settings = type;
        _folderName = @"FileInsertion";
        _defaultName = "SampleFileInsertionDownload";
    }

    #region Properties
    public DownloadTypeScript Settings { get; set; }
    public int ScriptNameIndex
    {
        get
        {
            // ScriptNamesList is evaluated first and reloads _scriptNamesList from the folder, so
            // the FirstOrDefault search runs on the fresh list. A stored name that is no longer in
            // the folder gives null, and IndexOf(null) gives -1, the same result as a blank
            // ScriptClass.
            return string.IsNullOrWhiteSpace(Settings.ScriptClass) ? -1 : ScriptNamesList.IndexOf(_scriptNamesList.FirstOrDefault(p => p.Equals(Settings.ScriptClass)));
        }

        set
        {
            // A negative value, such as the -1 from FindIndex when a name is missing, leaves the
            // stored name unchanged; any other value must be a valid index into the last loaded
            // list.
            if (value <= -1)
                return;

            // Selecting the current name again raises nothing.
            if (Settings.ScriptClass?.Equals(_scriptNamesList[value]) == true)
                return;
            
            Settings.ScriptClass = _scriptNamesList[value];
            OnPropertyChanged(nameof(ScriptNameIndex));
            // Rename, edit and remove depend on ScriptClass, so their enabled state has to be
            // re-queried after it changes.
            RenameScriptCommand.InvalidateCanExecute();
            EditScriptCommand.InvalidateCanExecute();
            RemoveScriptCommand.InvalidateCanExecute();
        }
    }

    public RadObservableCollection<string> ScriptNamesList
    {
        get
        {
            // One collection instance is kept and refilled in place, so bindings keep the same
            // object. Notifications are suspended while it is cleared and refilled, so views
            // update once on resume rather than once per item.
            _scriptNamesList ??= new RadObservableCollection<string>();
            _scriptNamesList.SuspendNotifications();
            _scriptNamesList.Clear();
            ScriptHandler.GetClassesFromFolder(_folderName).ForEach(p => _scriptNamesList.Add(p));
            _scriptNamesList.ResumeNotifications();
            return _scriptNamesList;
        }
    }
    #endregion

    #region Commands

    public DelegateCommand NewScriptCommand
    {
        get
        {
            // Each command is created once, on first read; NewScript needs only advanced mode.
            return _newScriptCommand ?? (_newScriptCommand = new DelegateCommand(p => NewScript(),
                p => MainSettings.IsAdvancedMode));
        }
    }

    public DelegateCommand RenameScriptCommand
    {
        get
        {
            return _renameScriptCommand ?? (_renameScriptCommand = new DelegateCommand(
                p => RenameScript(), p => MainSettings.IsAdvancedMode &&
                                          !string.IsNullOrWhiteSpace(Settings.ScriptClass)));
        }
    }

    public DelegateCommand RemoveScriptCommand
    {
        get
        {
            // Remove also needs CanRemoveScript, which scans the other file-insertion profiles, so
            // it can become false even when ScriptClass does not change.
            return _removeScriptCommand ?? (_removeScriptCommand = new DelegateCommand(
                p => RemoveScript(), p => MainSettings.IsAdvancedMode && CanRemoveScript));
        }
    }

    public DelegateCommand EditScriptCommand
    {
        get
        {
            return _editScriptCommand ?? (_editScriptCommand = new DelegateCommand(
                p => EditScript(), p => MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(Settings.ScriptClass)));
        }
    }

    private void NewScript()
    {
        var vm = new ScriptNameDialogViewModel("Create new script", "");
        var dlg = new ScriptNameDialog { Owner = Application.Current.Windows[0], DataContext = vm };
        dlg.ShowDialog();
        // A cancelled or closed dialog leaves the scripts and the selection as they were.
        if (dlg.DialogResult != true)
            return;

        ScriptHandler.DocumentLoadNoReturn(vm.ScriptName, _folderName, _defaultName);
        // Raising the list makes bound views reload it. The next read reloads it again and selects
        // the new name, or selects nothing when the name is absent (index -1).
        OnPropertyChanged(nameof(ScriptNamesList));
        var items = ScriptNamesList.ToList();
        ScriptNameIndex = items.FindIndex(p => p.Equals(vm.ScriptName));
    }

    private void RenameScript()
    {
        var vm = new ScriptNameDialogViewModel("Rename Script", Settings.ScriptClass);
        var dlg = new ScriptNameDialog { Owner = Application.Current.Windows[0], DataContext = vm };
        dlg.ShowDialog();

        // The old name is captured here so it can be passed to UpdateDocumentName and
        // ReplaceScript.
        var scriptName = Settings.ScriptClass;
        if (dlg.DialogResult == true)
        {
            ScriptHandler.UpdateDocumentName(scriptName, vm.ScriptName, null);
            var items = ScriptNamesList.ToList();
            ScriptNameIndex = -1;
            // Selecting the new name through the setter stores it in Settings.ScriptClass and
            // refreshes the commands.
            ScriptNameIndex = items.FindIndex(p => p.Equals(vm.ScriptName));

            //check and rename script definitions
            foreach (RuleSettings profile in ProfilesCollection.RuleProfiles)
            {
                // Rule profile patterns that refer to the old name are pointed at the new one.
                profile.Pattern.ReplaceScript(scriptName, vm.ScriptName);
            }
        }
    }

    private void RemoveScript()
    {
        // The document is removed before ScriptClass is cleared, because the call needs the name.
        ScriptHandler.DocumentRemove(Settings.ScriptClass, null);
        Settings.ScriptClass = null;
        ScriptNameIndex = -1;
        // ScriptClass is now null, so edit, rename and remove all become disabled.
        EditScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        OnPropertyChanged(nameof(ScriptNamesList));
    }

    private void EditScript()
    {
        var vm = new ScriptEditorDialogViewModel(Settings.ScriptClass, _folderName, _defaultName) { TestScriptVisibility = Visibility.Collapsed };
        var dlg = new ScriptDialog { DataContext = vm, Owner = Application.Current.Windows[0], WindowState = WindowState.Maximized };
        dlg.ShowDialog();
        // The bound list reloads from the folder once the editor has closed.
        OnPropertyChanged(nameof(ScriptNamesList));
    }

    #endregion

    public bool CanRemoveScript
    {
        get
        {
            //if no script is selected return false
            if (string.IsNullOrWhiteSpace(Settings.ScriptClass)) return false;
            //get profile from parent
            var currProfile = (Parent as FileInsertionViewModel).Settings;
            // Example: if two other profiles each report one use, cnt is 2 and removal is refused.
            // The current profile, found by Id through the parent view model, is never counted.
            int cnt = 0;
            //loop thru other profiles and see if script is included
            foreach (FileInsertionSettings profile in ProfilesCollection.FileInsertionSettingsProfiles.Where(p => !p.Id.Equals(currProfile.Id)))
            {
                cnt += profile.DownloadTypeObject.HasScriptCnt(Settings.ScriptClass);
            }

            // if count is 1 or more, script is used elsewhere and is not removable
            return (cnt < 1);
        }
    }

    internal void RefreshView()
    {
        // Callers use this to re-query the three commands; otherwise their enabled state is
        // re-queried only after this view model's own changes.
        EditScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
    }
}
