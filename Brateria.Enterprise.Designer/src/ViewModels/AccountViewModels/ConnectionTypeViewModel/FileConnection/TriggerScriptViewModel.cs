/*
 * View model for a file-import trigger of script type, letting the user select, create, rename,
 * remove and edit script classes in the "FileImport" script folder. The chosen class lives in the
 * trigger settings' ScriptClass and is exposed as an index into ScriptNamesList, which is rebuilt
 * from the folder on every read. Each command method opens a modal dialog or calls ScriptHandler,
 * then raises ScriptNamesList changes and re-selects by index so the bound list refreshes. All
 * four commands require advanced mode, and those that need a selected script are re-evaluated
 * whenever the selection changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection;
public class TriggerScriptViewModel : FileImportTypeViewModel
{
    #region Private Variables
    private RadObservableCollection<string>   _scriptNamesList;
    private DelegateCommand?                  _newScriptCommand;
    private DelegateCommand?                  _renameScriptCommand;
    private DelegateCommand?                  _removeScriptCommand;
    private DelegateCommand?                  _editScriptCommand;
    #endregion

    public TriggerScriptViewModel(BaseAccountSettings account, TreeViewItemViewModel parent) : base(account, parent)
    {
        // Marks this trigger as the script kind after the base constructor has run.
        importType = TriggerTypes.Script;
    }


    /// <summary>
    /// The direct cast requires the account's Trigger to be a TriggerScript.
    /// </summary>
    public TriggerScript Settings => (TriggerScript)Account.Trigger;

    public bool CanSelectScript => true;

    public int ScriptNameIndex
    {
        get
        {
            // Returns -1 when no script is set. Otherwise reading ScriptNamesList rebuilds the
            // list first. Example: with a list of "A", "B", "C" and ScriptClass "B", the result is
            // 1. A class that is not in the folder gives -1.
            if (string.IsNullOrWhiteSpace(Settings.ScriptClass))
                return -1;

            return ScriptNamesList.IndexOf(_scriptNamesList.FirstOrDefault(p => p.Equals(Settings.ScriptClass)));
        }
        set
        {
            // Negative values are ignored, so assigning -1 never clears ScriptClass and raises
            // nothing. The setter indexes the cached list, which must hold at least value + 1
            // names.
            if (value <= -1) return;

            // Writes only on a real change, then invalidates the three commands whose CanExecute
            // depends on ScriptClass.
            if (!Equals(Settings.ScriptClass, _scriptNamesList[value]))
            {
                Settings.ScriptClass = _scriptNamesList[value];
                OnPropertyChanged();
                RenameScriptCommand.InvalidateCanExecute();
                EditScriptCommand.InvalidateCanExecute();
                RemoveScriptCommand.InvalidateCanExecute();
            }
        }
    }
    public RadObservableCollection<string> ScriptNamesList
    {
        get
        {
            // Every read clears and refills the same collection instance. Notifications are
            // suspended during the refill, so bound controls see one batched update rather than
            // one per name.
            _scriptNamesList ??= [];
            _scriptNamesList.SuspendNotifications();
            _scriptNamesList.Clear();
            ScriptHandler.GetClassesFromFolder("FileImport").ForEach(p => _scriptNamesList.Add(p));
            _scriptNamesList.ResumeNotifications();

            return _scriptNamesList;
        }
    }
    /// <summary>
    /// False when no script is set, or when any other account references the script. This account
    /// is excluded from the count.
    /// </summary>
    public bool CanRemoveScript
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Settings.ScriptClass))
                return false;

            // Stops at the first other account whose HasScriptCnt for this class is above zero.
            var foundCnt = 0;
            foreach (var account in CoreSettings.AccountList.Where(p => !Equals(p.Id, Account.Id)))
            {
                foundCnt += account.HasScriptCnt(Settings.ScriptClass);
                if (foundCnt > 0)
                    return false;
            }
            if (foundCnt > 0)
                return false;

            return true;
        }
    }
    /// <summary>
    /// These pass straight through to the account and notify on every assignment, even when the
    /// value is unchanged.
    /// </summary>
    public bool   PreventImpFile
    {
        get { return Account.PreventImpFile; }
        set
        {
            Account.PreventImpFile = value;
            OnPropertyChanged();
        }
    }
    public bool   PreventBsyFile
    {
        get { return Account.PreventBsyFile; }
        set
        {
            Account.PreventBsyFile = value;
            OnPropertyChanged();
        }
    }
    public bool   PreventErrFile
    {
        get { return Account.PreventErrFile; }
        set
        {
            Account.PreventErrFile = value;
            OnPropertyChanged();
        }
    }
        
    
    #region Commands
    public DelegateCommand NewScriptCommand
    {
        get 
        {
            // Created lazily on first access and then reused, so InvalidateCanExecute calls reach
            // the same command the view bound to.
            _newScriptCommand ??= new DelegateCommand(p => NewScript(),
                                                      p => MainSettings.IsAdvancedMode);
            return _newScriptCommand;
        }
    }
    public DelegateCommand RenameScriptCommand
    {
        get
        {
            _renameScriptCommand ??= new DelegateCommand(p => RenameScript(),
                                                         p => !string.IsNullOrWhiteSpace(Settings.ScriptClass) &&
                                                              MainSettings.IsAdvancedMode);
            return _renameScriptCommand;
        }
    }
    public DelegateCommand RemoveScriptCommand
    {
        get
        {
            // CanRemoveScript walks every other account each time this CanExecute is evaluated.
            _removeScriptCommand ??= new DelegateCommand(p => RemoveScript(),
                                                         p => MainSettings.IsAdvancedMode && CanRemoveScript);
            return _removeScriptCommand;
        }
    }
    public DelegateCommand EditScriptCommand
    {
        get
        {
            _editScriptCommand ??= new DelegateCommand(p => EditScript(),
                                                       p => MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(Settings.ScriptClass));
            return _editScriptCommand;
        }
    }
    #endregion


    #region Command Methods
    private void NewScript()
    {
        // Opens a name dialog, with an empty name, owned by the application's first window. Cancel
        // or close returns without changes.
        var vm = new ScriptNameDialogViewModel("Create new script", "");
        var newScriptDialog = new ScriptNameDialog
                              {
                                  Owner = Application.Current.Windows[0],
                                  DataContext = vm,
                              };
        newScriptDialog.ShowDialog();
        if (newScriptDialog.DialogResult != true)
            return;

        // Passes the entered name, the folder and a sample name to ScriptHandler, then signals the
        // list change.
        ScriptHandler.DocumentLoadNoReturn(vm.ScriptName, "FileImport", "SampleFileImport");
        OnPropertyChanged("ScriptNamesList");

        var scriptNamesList = ScriptNamesList.ToList();
        // Selects the new name in a freshly read list. If the name is missing, FindIndex gives -1
        // and the setter ignores it.
        ScriptNameIndex = scriptNamesList.FindIndex(p => p.Equals(vm.ScriptName));
    }
    private void RenameScript()
    {
        var vm = new ScriptNameDialogViewModel("Rename Script", Settings.ScriptClass);
        var newScriptDialog = new ScriptNameDialog
                              {
                                  Owner = Application.Current.Windows[0],
                                  DataContext = vm,
                              };
        newScriptDialog.ShowDialog();
        // Read before any change is made, so it still holds the name being renamed.
        var oldName = Settings.ScriptClass;
        if (newScriptDialog.DialogResult != true)
            return;

        ScriptHandler.UpdateDocumentName(oldName, vm.ScriptName, "FileImport");
        // Rewrites script references in every account, this one included.
        foreach (var account in CoreSettings.AccountList)
            account.ReplaceScript(oldName, vm.ScriptName);

        var scriptNamesList = ScriptNamesList.ToList();
        // Assigning -1 is ignored by the setter. The real selection happens on the next line, from
        // the just-rebuilt list.
        ScriptNameIndex = -1;
        ScriptNameIndex = scriptNamesList.FindIndex(p => p.Equals(vm.ScriptName));
    }
    private void RemoveScript()
    {
        // Deletes the script, then clears ScriptClass directly. Because the setter ignores -1, the
        // three commands are invalidated here explicitly.
        ScriptHandler.DocumentRemove(Settings.ScriptClass, "FileImport");
        Settings.ScriptClass = null;
        ScriptNameIndex = -1;
        EditScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        OnPropertyChanged("ScriptNamesList");
    }
    private void EditScript()
    {
        // Show Script Editor
        var vm = new ScriptEditorDialogViewModel(Settings.ScriptClass, "FileImport", "SampleFileImport")
                 {
                     TestScriptVisibility = Visibility.Collapsed
                 };
        var newScriptDialog = new ScriptDialog
                              {
                                  DataContext = vm,
                                  Owner = Application.Current.Windows[0],
                                  WindowState = WindowState.Maximized
                              };
        newScriptDialog.ShowDialog();
        OnPropertyChanged("ScriptNamesList");
    }
    #endregion
}
