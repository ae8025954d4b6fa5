/*
 * Backs the designer's scripting page. It lists script classes grouped by script type, shows which
 * settings use each script, and manages the scripting solution's assembly references. Choosing a
 * type in SelectedScriptType clears and refills ScriptsCollection from ScriptHandler. Each item
 * gets a LinkedTo text that GetScriptLinkedTo builds from workflows, profiles, accounts and
 * component collections. The new, rename, remove and edit commands open dialogs and call
 * ScriptHandler, then assign SelectedScriptType to itself so the list is rebuilt. The reference
 * commands change the solution through ScriptHandler and then raise References, whose getter
 * rereads the list on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using ProjectReferencesDialog = Brateria.Enterprise.Designer.ViewModels.Dialogs.ProjectReferencesDialog;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

public class ScriptingViewModel : TreeViewHeaderViewModel
{
    /// <summary>
    /// Kept from the constructor but not read anywhere in this class; account lookups go through
    /// the static CoreSettings.AccountList instead.
    /// </summary>
    private readonly CoreSettings _settings;
    /// <summary>
    /// When true, References also lists assemblies from framework reference folders that are
    /// otherwise filtered out.
    /// </summary>
    private bool _isShowAllReferences;
    private ProjectReferencesDialog.AssemblyViewModel _selectedReference;
    /// <summary>
    /// A single collection instance, cleared and refilled by the References getter, so bound
    /// controls keep the same object.
    /// </summary>
    private RadObservableCollection<ProjectReferencesDialog.AssemblyViewModel> _references;
    /// <summary>
    /// Written directly in the constructor, so the list is not loaded until SelectedScriptType is
    /// assigned through its setter.
    /// </summary>
    private ScriptTypes _selectedScriptType;
    private RadObservableCollection<ScriptItemViewModel> _scriptsCollection;
    private ScriptItemViewModel _selectedScript;
    /// <summary>
    /// Command fields are created lazily on first access of their property and reused after that.
    /// </summary>
    private DelegateCommand _defaultReferenceCommand;
    private DelegateCommand _addLocalReferenceCommand;
    private DelegateCommand _removeReferenceCommand;
    private DelegateCommand _newScriptCommand;
    private DelegateCommand _renameScriptCommand;
    private DelegateCommand _removeScriptCommand;
    private DelegateCommand _editScriptCommand;

    public ScriptingViewModel(CoreSettings settings, Common.UI.Gui.TreeViewItemViewModel parent) : base(true,
        Resources.ScriptingView_Title, parent)
    {
        _settings = settings;
        // The constructor sets the backing field rather than the property, so ScriptsCollection
        // stays empty until the view assigns SelectedScriptType.
        Icon = "/Brateria.Enterprise.Designer;component/Images/a.script.png";
        _selectedScriptType = ScriptTypes.ActivityScript;
    }
    public bool IsShowAllReferences
    {
        get => _isShowAllReferences;
        set
        {
            _isShowAllReferences = value;
            OnPropertyChanged(nameof(IsShowAllReferences));
            // Raising References makes bindings call its getter again, which rebuilds the list
            // under the new filter.
            OnPropertyChanged(nameof(References));
        }
    }
    public ProjectReferencesDialog.AssemblyViewModel SelectedReference
    {
        get => _selectedReference;
        set
        {
            _selectedReference = value;
            OnPropertyChanged(nameof(SelectedReference));
            // Remove is only allowed while a reference is selected, so its CanExecute must be
            // re-evaluated here.
            RemoveReferenceCommand.InvalidateCanExecute();
        }
    }
    public RadObservableCollection<ProjectReferencesDialog.AssemblyViewModel> References
    {
        // Rebuilds the list from ScriptHandler on every read instead of caching it; callers
        // refresh it by raising PropertyChanged for References.
        get
        {
            _references ??= [];
            _references.Clear();
            var referenceList = ScriptHandler.GetAllReferences();
            foreach (var assemblyInfo in referenceList)
                if (IsShowAllReferences || !assemblyInfo.Path.Contains("\\ref\\") && !assemblyInfo.Path.Contains("\\v4.8\\"))
                {
                    var viewModel = new ProjectReferencesDialog.AssemblyViewModel
                    {
                        Name = assemblyInfo.Name,
                        Path = assemblyInfo.Path,
                        Version = assemblyInfo.Version,
                        PublicKeyToken = assemblyInfo.PublicKeyToken
                    };
                    _references.Add(viewModel);
                }
            return _references;
        }
    }
    public ScriptTypes SelectedScriptType
    {
        get => _selectedScriptType;
        // Assigning the current value again is how the other methods refresh the list after they
        // change scripts on disk.
        set
        {
            _selectedScriptType = value;
            OnPropertyChanged(nameof(SelectedScriptType));

            // Clears the selection first so the selection-dependent commands are re-evaluated
            // before the old items disappear.
            SelectedScript = null;
            // Notifications stay suspended during the clear and the many Adds, and
            // ResumeNotifications lets the UI refresh once.
            ScriptsCollection.SuspendNotifications();
            ScriptsCollection.Clear();
            // OtherScript spans several folders and shows only unlinked scripts. Every other type
            // reads the single folder registered for it.
            if (_selectedScriptType == ScriptTypes.OtherScript)
            {
                AddOtherScripts();
            }
            else if (ScriptTypeRegistry.TryGetByScriptType(_selectedScriptType, out var scriptType) &&
                     !string.IsNullOrWhiteSpace(scriptType.FolderName))
            {
                AddScriptItems(scriptType.FolderName, scriptName => GetScriptLinkedTo(scriptType.FolderName, scriptName));
            }
            else
            {
                // A type with no registry entry, or whose entry has a blank folder name, cannot be
                // listed and raises an exception.
                throw new Exception("Unhandled script type: " + _selectedScriptType);
            }
            ScriptsCollection.ResumeNotifications();
            // New is disabled for OtherScript, so its CanExecute depends on the type just chosen.
            NewScriptCommand.InvalidateCanExecute();
        }
    }

    public IEnumerable<KeyValuePair<string, string>> ScriptTypesList
    {
        // Offers only the script types that ScriptTypeRegistry defines for the scripting view.
        // Enum values are matched by their ToString name against the keys from EnumHelper, using
        // ordinal comparison, so the match is case-sensitive.
        get
        {
            var visibleScriptTypes = ScriptTypeRegistry.GetScriptingViewDefinitions()
                .Where(p => p.ScriptType.HasValue)
                .Select(p => p.ScriptType.Value.ToString())
                .ToHashSet(StringComparer.Ordinal);

            return EnumHelper.GetAllValuesAndDescriptions<ScriptTypes>()
                .Where(p => visibleScriptTypes.Contains(p.Key));
        }
    }

    public RadObservableCollection<ScriptItemViewModel> ScriptsCollection
    {
        get
        {
            _scriptsCollection ??= [];
            return _scriptsCollection;
        }
    }

    public ScriptItemViewModel SelectedScript
    {
        get => _selectedScript;
        set
        {
            if (_selectedScript == value)
                return;
            _selectedScript = value;
            OnPropertyChanged(nameof(SelectedScript));

            // The edit, rename and remove commands all require a selected script; remove also
            // requires that the script is not linked.
            EditScriptCommand.InvalidateCanExecute();
            RenameScriptCommand.InvalidateCanExecute();
            RemoveScriptCommand.InvalidateCanExecute();
        }
    }

    /// <summary>
    /// Each command's CanExecute is evaluated only when InvalidateCanExecute is called. A change to
    /// MainSettings.IsAdvancedMode is therefore not picked up here until one of those calls
    /// happens.
    /// </summary>
    public DelegateCommand DefaultReferenceCommand
    {
        get
        {
            if (_defaultReferenceCommand == null)
                _defaultReferenceCommand = new DelegateCommand(p => SetDefaultReferencePaths(), p => true);

            return _defaultReferenceCommand;
        }
    }

    public DelegateCommand AddLocalReferenceCommand
    {
        get
        {
            if (_addLocalReferenceCommand == null)
                _addLocalReferenceCommand = new DelegateCommand(p => AddLocalReference(), p => true);

            return _addLocalReferenceCommand;
        }
    }

    public DelegateCommand RemoveReferenceCommand
    {
        get
        {
            if (_removeReferenceCommand == null)
                _removeReferenceCommand = new DelegateCommand(p => RemoveReference(),
                    p => SelectedReference != null);

            return _removeReferenceCommand;
        }
    }

    public DelegateCommand NewScriptCommand
    {
        get
        {
            if (_newScriptCommand == null)
                _newScriptCommand = new DelegateCommand(p => NewScript(),
                    p => MainViewModels.MainSettings.IsAdvancedMode && SelectedScriptType != ScriptTypes.OtherScript);

            return _newScriptCommand;
        }
    }

    public DelegateCommand RenameScriptCommand
    {
        get
        {
            if (_renameScriptCommand == null)
                _renameScriptCommand = new DelegateCommand(p => RenameScript(),
                    p => MainViewModels.MainSettings.IsAdvancedMode && SelectedScript != null);

            return _renameScriptCommand;
        }
    }

    public DelegateCommand RemoveScriptCommand
    {
        get
        {
            if (_removeScriptCommand == null)
                _removeScriptCommand = new DelegateCommand(p => RemoveScript(),
                    p => MainViewModels.MainSettings.IsAdvancedMode && SelectedScript != null && string.IsNullOrEmpty(SelectedScript.LinkedTo));

            return _removeScriptCommand;
        }
    }

    public DelegateCommand EditScriptCommand
    {
        get
        {
            if (_editScriptCommand == null)
                _editScriptCommand = new DelegateCommand(p => EditScript(),
                    p => MainViewModels.MainSettings.IsAdvancedMode && SelectedScript != null);

            return _editScriptCommand;
        }
    }

    /// <summary>
    /// Method to add scripts from folder to collection.
    /// </summary>
    /// <param name="folderName">Folder name to get scripts from.</param>
    private void AddScriptItems(string folderName, Func<string, string> getLinkedTo)
    {
        // Items are added sorted by name. For every item, LinkedTo is computed by the supplied
        // callback.
        var scriptList = ScriptHandler.GetClassesFromFolder(folderName);

        foreach (var scriptName in scriptList.OrderBy(p => p))
            ScriptsCollection.Add(new ScriptItemViewModel { Name = scriptName, FolderName = folderName, LinkedTo = getLinkedTo(scriptName) });
    }

    private void AddOtherScripts()
    {
        // Lists, from every folder the registry marks as "other", only the scripts that no setting
        // uses. A folder that GetScriptLinkedTo does not know yields an empty link, so all of its
        // scripts are shown.
        foreach (var folderName in ScriptTypeRegistry.GetOtherScriptFolders())
        {
            foreach (var scriptName in GetClassesFromFolderSafe(folderName).OrderBy(p => p))
            {
                if (string.IsNullOrWhiteSpace(GetScriptLinkedTo(folderName, scriptName)))
                    ScriptsCollection.Add(new ScriptItemViewModel { Name = scriptName, FolderName = folderName, LinkedTo = string.Empty });
            }
        }
    }

    private static IEnumerable<string> GetClassesFromFolderSafe(string folderName)
    {
        try
        {
            // Any exception from the folder read, or a null result, becomes an empty sequence, so
            // one unreadable folder does not stop the others from listing.
            return ScriptHandler.GetClassesFromFolder(folderName) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Folder names are matched case-sensitively. Each case scans a different source of settings,
    /// and an unknown folder returns an empty string, meaning the script is treated as unlinked.
    /// </summary>
    private string GetScriptLinkedTo(string folderName, string scriptName)
    {
        switch (folderName)
        {
            case "FlowConditions":
                return GetFlowConditionLinkedTo(scriptName);
            case "ActivityConditions":
                return GetWorkflowActivityLinkedTo(scriptName);
            case "FileImport":
                return GetFileImportLinkedTo(scriptName);
            case "Conversion":
                return GetConversionLinkedTo(scriptName);
            case "Classification":
                return GetClassificationLinkedTo(scriptName);
            case "SelectionListClassification":
                // A selection-list model counts as linked when its AfterClassifyScript names the
                // script, ignoring case.
                return JoinLinks((LocatorsCollection.SelectionListModelLocators ?? [])
                    .OfType<SelectionListModelLocator>()
                    .Where(locator => NameEquals(locator.AfterClassifyScript, scriptName))
                    .Select(locator => $"SelectionListModel[{locator.Name}]"));
            case "RulePatterns":
                return GetRulePatternLinkedTo(scriptName);
            case "Activities":
                // Script settings are matched by profile name rather than by references inside the
                // profile. The Activities folder takes non-error profiles and the Error folder
                // takes error profiles.
                return GetScriptSettingsLinkedTo(ProfilesCollection.ScriptSettingsProfiles, scriptName, false, "Scripting");
            case "Error":
                return GetScriptSettingsLinkedTo(ProfilesCollection.ScriptErrorSettingsProfiles, scriptName, true, "ScriptingError");
            case "Extraction":
                return GetProfileNameLinkedTo(ProfilesCollection.ExtractionSettingsProfiles, "Extraction", scriptName);
            case "Validation":
                return GetProfileNameLinkedTo(ProfilesCollection.ValidationSettingsProfiles, "Validation", scriptName);
            case "ZoneSelection":
                return GetProfileNameLinkedTo(ProfilesCollection.ZoneSelectionSettingsProfiles, "ZoneSelection", scriptName);
            case "DocReview":
                return GetProfileNameLinkedTo(ProfilesCollection.DocReviewSettingsProfiles, "DocReview", scriptName);
            case "FileInsertion":
                return GetProfileScriptReferenceLinkedTo(ProfilesCollection.FileInsertionSettingsProfiles, "FileInsertion", scriptName);
            case "Locators":
                return GetComponentNameLinkedTo(LocatorsCollection.AllItems?.OfType<ScriptLocator>(), "Locator", scriptName);
            case "FieldFormatters":
                return GetComponentNameLinkedTo(FieldFormattersCollection.AllItems?.OfType<FieldFormatterScript>(), "FieldFormatter", scriptName);
            case "ValidationRules":
                return GetComponentNameLinkedTo(ValidationRulesCollection.AllItems?.OfType<ValidationRuleScript>(), "ValidationRule", scriptName);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Produces one "[workflow]activity" entry for each activity in each workflow that references
    /// the script at least once. For example, activity Start in workflow WF1 gives "[WF1]Start".
    /// </summary>
    private string GetWorkflowActivityLinkedTo(string scriptName)
    {
        var links = new List<string>();
        foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles ?? [])
        {
            foreach (var activity in workflow.Activities)
            {
                if (activity.HasScriptCnt(scriptName) > 0)
                    links.Add($"[{workflow.Name}]{activity.Name}");
            }
        }

        return JoinLinks(links);
    }

    private string GetFlowConditionLinkedTo(string scriptName)
    {
        // Flow-condition scripts can also be used by workflow activities. The joined activity
        // links are split back into single entries so the condition links can be appended and the
        // whole list deduplicated by JoinLinks.
        var links = SplitLinks(GetWorkflowActivityLinkedTo(scriptName)).ToList();
        foreach (var profile in ProfilesCollection.FlowConditionSettingsProfiles ?? [])
        {
            if (profile.HasScriptCnt(scriptName) > 0)
                links.Add($"Condition[{profile.Name}]");
        }

        return JoinLinks(links);
    }

    private string GetFileImportLinkedTo(string scriptName)
    {
        var links = new List<string>();
        // Reads the static account list; each account that references the script contributes
        // "[account name]".
        foreach (var account in CoreSettings.AccountList ?? [])
        {
            if (account.HasScriptCnt(scriptName) > 0)
                links.Add($"[{account.Name}]");
        }

        return JoinLinks(links);
    }

    private static string GetConversionLinkedTo(string scriptName)
    {
        var links = new List<string>();
        foreach (var profile in ((ProfilesCollection.ConvertSettingsProfiles ?? []).OfType<ConvertSettings>()))
        {
            // For each profile, specific-format matches are listed before the general one, e.g.
            // "[P]Specific[Pdf]; [P]General" when both use the script.
            foreach (var specificSetting in profile.SpecificSettings)
            {
                if (specificSetting.HasScript(scriptName) > 0)
                    links.Add($"[{profile.Name}]Specific[{specificSetting.FileFormat}]");
            }

            if (profile.GeneralSettings.HasScript(scriptName) > 0)
                links.Add($"[{profile.Name}]General");
        }

        return JoinLinks(links);
    }

    private static string GetClassificationLinkedTo(string scriptName)
    {
        var links = new List<string>();
        foreach (var profile in ((ProfilesCollection.ClassificationSettingsProfiles ?? []).OfType<ClassificationSettings>()))
        {
            foreach (var pattern in profile.Patterns)
            {
                // Each matching pattern adds one entry named after the profile and the pattern's
                // PatternTypeString.
                if (pattern.HasScript(scriptName) > 0)
                    links.Add($"[{profile.Name}]{pattern.PatternTypeString}");
            }
        }

        return JoinLinks(links);
    }

    private static string GetRulePatternLinkedTo(string scriptName)
    {
        var links = new List<string>();
        foreach (var profile in ((ProfilesCollection.RuleProfiles ?? []).OfType<RuleSettings>()))
        {
            // Rule links are the bare profile name, with no prefix or brackets.
            if (profile.Pattern.HasScriptCnt(scriptName) > 0)
                links.Add(profile.Name);
        }

        return JoinLinks(links);
    }

    private static string GetScriptSettingsLinkedTo(IEnumerable<Common.Settings.SettingsProfile> profiles, string scriptName, bool isError, string prefix)
    {
        return JoinLinks((profiles ?? [])
            .OfType<ScriptSettings>()
            .Where(p => p.IsError == isError && NameEquals(p.Name, scriptName))
            .Select(p => $"{prefix}[{p.Name}]"));
    }

    /// <summary>
    /// Links a profile only when its name equals the script name, ignoring case. The profile's
    /// contents are not inspected.
    /// </summary>
    private static string GetProfileNameLinkedTo(IEnumerable<Common.Settings.SettingsProfile> profiles, string prefix, string scriptName)
    {
        return JoinLinks((profiles ?? [])
            .Where(p => NameEquals(p.Name, scriptName))
            .Select(p => $"{prefix}[{p.Name}]"));
    }

    /// <summary>
    /// Unlike GetProfileNameLinkedTo, this scans each profile for references to the script,
    /// whatever the profile is named.
    /// </summary>
    private static string GetProfileScriptReferenceLinkedTo(IEnumerable<Common.Settings.SettingsProfile> profiles, string prefix, string scriptName)
    {
        return JoinLinks((profiles ?? [])
            .Where(p => p.HasScriptCnt(scriptName) > 0)
            .Select(p => $"{prefix}[{p.Name}]"));
    }

    /// <summary>
    /// Links components of type T whose Name equals the script name, ignoring case; a null sequence
    /// gives an empty result.
    /// </summary>
    private static string GetComponentNameLinkedTo<T>(IEnumerable<T> items, string prefix, string scriptName) where T : class, Common.Interfaces.ISettingsObject
    {
        return JoinLinks((items ?? [])
            .Where(p => NameEquals(p.Name, scriptName))
            .Select(p => $"{prefix}[{p.Name}]"));
    }

    /// <summary>
    /// Reverses JoinLinks. For example, "[WF1]Start; [WF1]End" splits on ';' and trims to
    /// "[WF1]Start" and "[WF1]End"; blank or null input gives no entries.
    /// </summary>
    private static IEnumerable<string> SplitLinks(string links)
    {
        return string.IsNullOrWhiteSpace(links)
            ? []
            : links.Split(';').Select(p => p.Trim());
    }

    /// <summary>
    /// Drops blank entries and case-insensitive duplicates, keeping the first spelling, then joins
    /// with "; ". For example, "A", "a", " ", "B" becomes "A; B", and no entries give an empty
    /// string.
    /// </summary>
    private static string JoinLinks(IEnumerable<string> links)
    {
        return string.Join("; ", links
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// A null name never matches. Otherwise the comparison ignores case under the invariant
    /// culture.
    /// </summary>
    private static bool NameEquals(string name, string scriptName)
    {
        return name?.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }

    /// <summary>
    /// Maps Script type enum to ScriptHandler method to create new document.
    /// </summary>
    /// <param name="scriptType">Type of script to value.</param>
    /// <param name="folderName">Folder to create new document in.</param>
    /// <param name="defaultName">Document name to default to.</param>
    /// <returns>The 'is valid type of script' value.</returns>
    private static bool TryGetScriptTemplate(ScriptTypes scriptType, out string folderName, out string defaultName)
    {
        // On failure both outputs are empty strings and the method returns false.
        folderName = "";
        defaultName = "";
        // Only types whose registry entry allows creation from the scripting view yield a
        // template. EditScript depends on this too, so a type that cannot be created also cannot
        // be edited here unless it is OtherScript.
        if (ScriptTypeRegistry.TryGetByScriptType(scriptType, out var definition) && definition.CanCreateFromScriptingView)
        {
            folderName = definition.FolderName;
            defaultName = definition.DefaultName;
            return true;
        }

        return false;
    }

    private static string GetDefaultNameForFolder(string folderName)
    {
        return ScriptTypeRegistry.GetDefaultNameForFolder(folderName);
    }

    /// <summary>
    /// Method to create new script.
    /// </summary>
    private void NewScript()
    {
        var scriptNameModel = new ScriptNameDialogViewModel(Resources.ScriptingView_NewScript_Title, "");
        var dialog = new ScriptNameDialog { Owner = Application.Current.Windows[0], DataContext = scriptNameModel };
        // The name is asked for before the template lookup. For a type without a template, the
        // entered name is dropped without a message.
        dialog.ShowDialog();
        if (dialog.DialogResult == true)
        {
            if (!TryGetScriptTemplate(SelectedScriptType, out var folderName, out var defaultName))
                return;

            // Passes the entered name with the template folder and default name to ScriptHandler,
            // then reloads the current type's list.
            ScriptHandler.DocumentLoadNoReturn(scriptNameModel.ScriptName, folderName, defaultName);
            SelectedScriptType = _selectedScriptType;
        }
    }

    /// <summary>
    /// Method to rename selected script.
    /// </summary>
    private void RenameScript()
    {
        var scriptNameModel = new ScriptNameDialogViewModel("Rename Script", SelectedScript.Name);
        var dialog = new ScriptNameDialog { Owner = Application.Current.Windows[0], DataContext = scriptNameModel };
        dialog.ShowDialog();
        // The old name is read before the dialog result is checked but after the dialog closes;
        // the dialog edits scriptNameModel, not SelectedScript.
        var oldScriptName = SelectedScript.Name;
        if (dialog.DialogResult != true)
            return;
        // The script is renamed first, then references to the old name are rewritten in the
        // settings for the listed types. For the other script types, no setting is changed here.
        ScriptHandler.UpdateDocumentName(oldScriptName, scriptNameModel.ScriptName, SelectedScript.FolderName);

        switch (SelectedScriptType)
        {
            case ScriptTypes.ActivityConditionScript:
                foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles)
                    foreach (var item in workflow.Activities)
                        item.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                break;
            case ScriptTypes.ActivityScript:
                foreach (Workflow workflow in ProfilesCollection.WorkflowProfiles)
                    foreach (var item in workflow.Activities)
                        item.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                break;
            case ScriptTypes.ClassificationScript:
                foreach (ClassificationSettings profile in ProfilesCollection.ClassificationSettingsProfiles)
                foreach (var pattern in profile.Patterns)
                    pattern.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                    break;
            case ScriptTypes.FileImportScript:
                foreach (var account in CoreSettings.AccountList)
                    account.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                break;
            case ScriptTypes.ConversionScript:
                foreach (ConvertSettings profile in ProfilesCollection.ConvertSettingsProfiles)
                {
                    profile.GeneralSettings.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                    foreach (var specificSetting in profile.SpecificSettings)
                        specificSetting.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                }
                break;
            case ScriptTypes.RulePatternScript:
                foreach (RuleSettings profile in ProfilesCollection.RuleProfiles)
                    profile.Pattern.ReplaceScript(oldScriptName, scriptNameModel.ScriptName);
                break;
        }
        // Reloads the list so the renamed item and its recomputed LinkedTo appear; the list reload
        // also clears the selection.
        SelectedScriptType = _selectedScriptType;
    }

    /// <summary>
    /// Method to remove selected script.
    /// </summary>
    private void RemoveScript()
    {
        // The remove command is enabled only for unlinked scripts, so no setting refers to the
        // script being deleted.
        ScriptHandler.DocumentRemove(SelectedScript.Name, SelectedScript.FolderName);
        SelectedScript = null;
        EditScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        // Reloads the current type's list so the removed script disappears.
        SelectedScriptType = _selectedScriptType;
    }

    /// <summary>
    /// Method to edit selected script.
    /// </summary>
    private void EditScript()
    {
        // OtherScript items come from several folders, so the folder is taken from the selected
        // item and its default name from the registry. Other types use their registered template.
        if (SelectedScriptType == ScriptTypes.OtherScript)
        {
            var folderName = SelectedScript.FolderName;
            OpenScriptEditor(folderName, GetDefaultNameForFolder(folderName));
            return;
        }

        if (!TryGetScriptTemplate(SelectedScriptType, out var templateFolder, out var templateDefaultName))
            return;

        OpenScriptEditor(templateFolder, templateDefaultName);
    }

    private void OpenScriptEditor(string folderName, string defaultName)
    {
        // Opens the selected script maximized with the test-script option hidden.
        var scriptNameModel = new ScriptEditorDialogViewModel(SelectedScript.Name, folderName, defaultName)
        {
            TestScriptVisibility = Visibility.Hidden
        };
        var dialog = new ScriptDialog {DataContext = scriptNameModel, Owner = Application.Current.Windows[0], WindowState = WindowState.Maximized};
        dialog.ShowDialog();
    }

    /// <summary>
    /// Method to add local reference.
    /// </summary>
    private void AddLocalReference()
    {
        // Confirms first because the change saves and reloads the scripting solution; if the user
        // declines or cancels the file dialog, nothing is added.
        if (MessageHandler.SendConfirm("Add reference",
                @"Adding a reference will save and reload the scripting solution. Are you sure you want to continue?"))
        {
            var browseHandler = new BrowseHandler
            {
                DefaultExtension = ".dll",
                DefaultFilter = "Assemblies (.dll .exe)|*.dll;*.exe",
                InitialDirectory = ScriptHandler.GetAssemblyDirectory()
            };

            if (browseHandler.OpenFileDialog())
                ScriptHandler.AddReference(browseHandler.SelectedLocation);
        }

        // Raised on every path, so the list is reread even when nothing changed.
        OnPropertyChanged(nameof(References));
    }

    /// <summary>
    /// Method to default reference paths to what is specified in the config-file.
    /// </summary>
    private void SetDefaultReferencePaths()
    {
        // Asks for confirmation first, because resetting the paths also saves and reloads the
        // scripting solution.
        if (MessageHandler.SendConfirm("Default reference path",
                @"Defaulting reference path will save and reload the scripting solution. Are you sure you want to continue?"))
            ScriptHandler.DefaultReferencePaths();

        OnPropertyChanged(nameof(References));
    }

    /// <summary>
    /// Method to remove selected reference
    /// </summary>
    private void RemoveReference()
    {
        // Reached only through RemoveReferenceCommand, which requires a selected reference; the
        // removal is keyed by the reference's path.
        ScriptHandler.RemoveReference(SelectedReference.Path);
        OnPropertyChanged(nameof(References));
    }
}
