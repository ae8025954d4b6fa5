/*
 * Shows a conversion step that runs a script class picked by name, and lets the user create,
 * rename, remove and edit those scripts. The available names are read through ScriptHandler from
 * the "Conversion" folder, and the selected name is stored in Settings.ScriptClass. Each
 * dialog-driven action changes ScriptClass or the script files, then re-queries the Rename, Edit
 * and Remove commands through InvalidateCanExecute and raises ScriptNamesList so the view reads
 * the folder again. All four commands need MainSettings.IsAdvancedMode.
 */
using System;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats;

public class ConversionTypeScriptViewModel : TypeSettingsViewModel
{
    /// <summary>
    /// Folder name passed to ScriptHandler for listing, creating and editing scripts; _defaultName
    /// goes with it when a document is created or opened for editing.
    /// </summary>
    private readonly string _folderName = "Conversion";
    private readonly string _defaultName = "SampleConversion";
    private RadObservableCollection<string> _scriptNamesList;
    private DelegateCommand _newScriptCommand;
    private DelegateCommand _renameScriptCommand;
    private DelegateCommand _removeScriptCommand;
    private DelegateCommand _editScriptCommand;

    public ConversionTypeScriptViewModel(ScriptSettings settings, TreeViewItemViewModel parent)
        : base(settings, parent) { }

    public ScriptSettings Settings => BaseSettings as ScriptSettings;

    /// <summary>
    /// ScriptNamesList is evaluated first here as the receiver, which rebuilds and, on first use,
    /// creates _scriptNamesList before the argument reads the field. If ScriptClass names a class
    /// no longer in the folder, FirstOrDefault yields null, IndexOf(null) gives -1, and the
    /// selector shows nothing.
    /// </summary>
    public int ScriptNameIndex
    {
        get => string.IsNullOrWhiteSpace(Settings.ScriptClass)
            ? -1
            : ScriptNamesList.IndexOf(_scriptNamesList.FirstOrDefault(p => p.Equals(Settings.ScriptClass)));
        set
        {
            // Negative values and re-selecting the current name change nothing, so setting -1
            // never clears ScriptClass. Any other value must be a valid index into the list as
            // last built.
            if (value > -1 && Settings.ScriptClass?.Equals(_scriptNamesList[value]) != true)
            {
                Settings.ScriptClass = _scriptNamesList[value];
                OnPropertyChanged("ScriptNameIndex");

                // These three command predicates read ScriptClass, so they are re-queried once it
                // changes.
                RenameScriptCommand.InvalidateCanExecute();
                EditScriptCommand.InvalidateCanExecute();
                RemoveScriptCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// True only when the selected script is referenced at most once across all convert profiles.
    /// HasScript returns a count that is summed. For example, one use in this profile's general
    /// settings plus one in another profile's specific settings gives 2, so removal is refused.
    /// </summary>
    public bool CanRemoveScript
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Settings.ScriptClass))
            {
                return false;
            }

            // Parent must be a ConvertSettingsViewModel; otherwise the null-forgiving cast still
            // yields null and the next access throws.
            var currProfile = (Parent as ConvertSettingsViewModel)!.Settings;

            //we only want to remove the script if it is not used in any other rule in any other profile, 
            //as the script will be removed from all ConvertSettings
            var curr = 0;

            foreach (var specificSetting in currProfile.SpecificSettings)
            {
                curr += specificSetting.HasScript(Settings.ScriptClass);
            }

            curr += currProfile.GeneralSettings.HasScript(Settings.ScriptClass);

            // The current profile is skipped by Id because its uses were already counted above.
            // The loop stops at the first profile that pushes the total past 1.
            foreach (ConvertSettings profile in ProfilesCollection.ConvertSettingsProfiles.Where(p => !p.Id.Equals(currProfile.Id)))
            {
                foreach (var specificSetting in profile.SpecificSettings)
                {
                    curr += specificSetting.HasScript(Settings.ScriptClass);
                }

                curr += profile.GeneralSettings.HasScript(Settings.ScriptClass);

                if (curr > 1)
                {
                    return false;
                }
            }

            return curr <= 1;
        }
    }

    /// <summary>
    /// Every read clears the one shared collection and refills it from the folder. Notifications
    /// are suspended meanwhile, so the view gets one refresh rather than one per name.
    /// </summary>
    public RadObservableCollection<string> ScriptNamesList
    {
        get
        {
            _scriptNamesList ??= [];

            _scriptNamesList.SuspendNotifications();

            _scriptNamesList.Clear();

            ScriptHandler.GetClassesFromFolder(_folderName).ForEach(p => _scriptNamesList.Add(p));

            _scriptNamesList.ResumeNotifications();
            return _scriptNamesList;
        }
    }

    /// <summary>
    /// Each command is created once on first access. Its predicate is re-read when
    /// InvalidateCanExecute is called.
    /// </summary>
    public DelegateCommand NewScriptCommand => _newScriptCommand ??= new DelegateCommand(
        p => NewScript(),
        p => MainSettings.IsAdvancedMode);

    public DelegateCommand RenameScriptCommand => _renameScriptCommand ??= new DelegateCommand(
        p => RenameScript(),
        p => MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(Settings.ScriptClass));

    /// <summary>
    /// CanRemoveScript walks every convert profile each time this predicate is evaluated.
    /// </summary>
    public DelegateCommand RemoveScriptCommand => _removeScriptCommand ??= new DelegateCommand(
        p => RemoveScript(),
        p => MainSettings.IsAdvancedMode && CanRemoveScript);

    public DelegateCommand EditScriptCommand => _editScriptCommand ??= new DelegateCommand(
        p => EditScript(),
        p => MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(Settings.ScriptClass));

    /// <summary>
    /// The dialog is owned by the application's first window. On cancel nothing changes. Otherwise
    /// the new name is loaded with the default name, the list is re-read and the new name is
    /// selected. If the name is missing, FindIndex gives -1 and the setter ignores it.
    /// </summary>
    private void NewScript()
    {
        var vm = new ScriptNameDialogViewModel("Create new script", "");
        var dialog = new ScriptNameDialog
        {
            Owner = Application.Current.Windows[0],
            DataContext = vm
        };

        dialog.ShowDialog();
        if (dialog.DialogResult != true)
        {
            return;
        }

        ScriptHandler.DocumentLoadNoReturn(vm.ScriptName, _folderName, _defaultName);

        OnPropertyChanged("ScriptNamesList");

        var list = ScriptNamesList.ToList();
        ScriptNameIndex = list.FindIndex(p => p.Equals(vm.ScriptName));
    }

    private void RenameScript()
    {
        var vm = new ScriptNameDialogViewModel("Rename Script", Settings.ScriptClass);
        var dialog = new ScriptNameDialog
        {
            Owner = Application.Current.Windows[0],
            DataContext = vm
        };
        dialog.ShowDialog();

        // The old name is kept before the index setter below overwrites ScriptClass, because the
        // rule patterns must be given both the old and the new name.
        var currName = Settings.ScriptClass;

        if (dialog.DialogResult == true)
        {
            // Renaming happens only when the dialog is confirmed; on cancel the script and every
            // rule are left unchanged.
            ScriptHandler.UpdateDocumentName(currName, vm.ScriptName);

            var list = ScriptNamesList.ToList();
            ScriptNameIndex = -1;
            ScriptNameIndex = list.FindIndex(p => p.Equals(vm.ScriptName));

            // Every rule profile's pattern receives the old and new name, not only the rules that
            // use this convert profile.
            foreach (RuleSettings rule in ProfilesCollection.RuleProfiles)
            {
                rule.Pattern.ReplaceScript(currName, vm.ScriptName);
            }
        }
    }

    /// <summary>
    /// Deletes the selected script document and clears ScriptClass to null. That disables Rename
    /// and Edit and makes the index getter return -1. The list is raised so the deleted name
    /// disappears from the view.
    /// </summary>
    private void RemoveScript()
    {
        ScriptHandler.DocumentRemove(Settings.ScriptClass);
        Settings.ScriptClass = null;
        ScriptNameIndex = -1;
        EditScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        OnPropertyChanged("ScriptNamesList");
    }

    /// <summary>
    /// Opens the script in a maximized editor with its test-script control hidden. After the editor
    /// closes, the list is raised so the view reads the folder's class names again.
    /// </summary>
    private void EditScript()
    {
        var vm = new ScriptEditorDialogViewModel(Settings.ScriptClass, _folderName, _defaultName)
        {
            TestScriptVisibility = Visibility.Collapsed
        };

        var scriptEditor = new ScriptDialog
        {
            DataContext = vm,
            Owner = Application.Current.Windows[0],
            WindowState = WindowState.Maximized
        };

        scriptEditor.ShowDialog();

        OnPropertyChanged("ScriptNamesList");
    }

    /// <summary>
    /// Lets code outside this class make the view re-query the Edit, Remove and Rename command
    /// states.
    /// </summary>
    internal void RefreshView()
    {
        EditScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
    }
}
