/*
 * Drives the designer's main window. It holds the loaded configuration's CoreSettings, rebuilds
 * the navigation tree from a BaseApplicationViewModel, and exposes ribbon and backstage commands
 * to load, create, save, activate, publish and restore .ocf configurations. Opening a file follows
 * one path: take a ConfigurationLockManager lock, set read-only or writable mode from the result,
 * then let LoadSettings read or upgrade the XML, hand Settings to the shared collection view
 * models and refill TreeViewItems. Saving, activating and publishing recheck the lock, then
 * validate, write XML and compile scripts on a pool thread. AllowSave, IsReadOnlyMode,
 * IsConfigLoaded and ConfigFile form shared state that the command CanExecute predicates read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Packaging;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ApplicationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProfilesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.WorkflowsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow;
using Brateria.Enterprise.Designer.Views.AccountViews;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Designer.Views.MainViews;
using Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Exceptions;
using Brateria.Enterprise.Scripting.ProjectVersioning;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using AccountSettings = Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels
{
    /// <summary>
    /// The constructor stores the new object in the static Instance, so any code reading Instance
    /// sees whichever MainViewModel was constructed last.
    /// </summary>
    public class MainViewModel : ObservableObjectWithContext, IUnsubscribeable
    {

        /// <summary>
        /// Static, so one source is shared by all instances. SaveConfig with validation,
        /// ActivateConfig and PublishConfig each replace it before starting ValidateConfig, and
        /// CancelTest cancels whichever source is current at that moment.
        /// </summary>
        public static CancellationTokenSource cts;

        /// <summary>
        /// Null until the first constructor run. Each later construction overwrites it.
        /// </summary>
        private static MainViewModel _instance;

        public static MainViewModel Instance
        {
            get
            {
                return _instance;
            }
        }

        public string Version
        {
            get
            {
                // Reads the version of the assembly that contains this class. The null-forgiving
                // operator only silences the compiler; a missing version would still throw when
                // ToString is called.
                return Assembly.GetExecutingAssembly().GetName().Version!.ToString();
            }
        }

        /// <summary>
        /// Raised through OnPreviewViewModelChange with null event arguments, so handlers must not
        /// rely on the args.
        /// </summary>
        public event ViewModelChangedHandler PreviewViewModelChange;

        /// <summary>
        /// Passed by BrowseAndLoadConfig and SetSelectedMRUConfig into the automaticUpgrade
        /// parameter of the inner LoadSettings. With the default true, a plain XML load that throws
        /// is retried in upgrade mode, but only when advanced mode is on.
        /// </summary>
        public bool AllowMissingSettings { get; set; } = true;

        /// <summary>
        /// InitializeCommands runs first so that RibbonClickedCommand exists before any binding can
        /// read it. Settings stays null here and is first assigned by LoadSettings.
        /// </summary>
        public MainViewModel()
        {
            InitializeCommands();

            _instance = this;

            // The collection view models are shared singletons taken from each type's own
            // Instance. Constructing a second MainViewModel therefore reuses them rather than
            // creating fresh ones.
            ProfilesCollectionViewModel = ViewModels.MainViewModels.ProfilesViewModels.ProfilesCollectionViewModel.Instance;
            LocatorsCollectionViewModel = ViewModels.MainViewModels.LocatorViewModels.LocatorsCollectionViewModel.Instance;
            DatabasesCollectionViewModel = ViewModels.MainViewModels.DatabaseViewModels.DatabasesCollectionViewModel.Instance;
            ValidationRulesCollectionViewModel = ViewModels.MainViewModels.ValidationRulesViewModels.ValidationRulesCollectionViewModel.Instance;
            FieldFormattersCollectionViewModel = ViewModels.MainViewModels.FieldFormattersViewModels.FieldFormattersCollectionViewModel.Instance;
            ProjectsCollectionViewModel = ViewModels.MainViewModels.ProjectViewModels.ProjectsCollectionViewModel.Instance;
            WorkflowsCollectionViewModel = ViewModels.MainViewModels.WorkflowsViewModels.WorkflowsCollectionViewModel.Instance;
            TestDocumentsViewModel = ViewModels.MainViewModels.TestDocumentsViewModel.Instance;

            // These view models are created per instance. ValidationViewModel must exist before
            // Settings is first assigned, because the Settings setter writes into it.
            StatusBarViewModel = new StatusBarViewModel();
            OutputViewModel = new OutputViewModel();
            ValidationViewModel = new ViewModels.MainViewModels.ValidationViewModels.ValidationViewModel();
            TestResultsViewModel = new TestResultsViewModel();

            // English comes first on purpose: SelectedLanguage falls back to the first entry
            // whenever the stored language id matches no entry.
            Languages = new List<LanguageModel>()
            {
                new("en", "English"),
                new("nl", "Nederlands")
            };
            // Assigning through the setter keeps the stored language (or the first entry when it
            // is unknown) in MainSettings.Language and switches the culture on every construction.
            SelectedLanguage = SelectedLanguage;
        }


        #region Commands and defaultcommands

        private DelegateCommand _clickRibbonCommand;
        /// <summary>
        /// Lazily created on first read. The parameter is cast with (string), so a non-string
        /// parameter throws InvalidCastException, whereas RibbonClickedCommand uses an as-cast.
        /// Both end in ChangeViewModelByRibbon.
        /// </summary>
        public DelegateCommand ClickRibbonCommand
        {
            get
            {
                if (_clickRibbonCommand == null)
                {
                    _clickRibbonCommand = new DelegateCommand(
                        (p) =>
                        {
                            ChangeViewModelByRibbon((string)p);
                        },
                        (p) => { return true; });
                }
                return _clickRibbonCommand;
            }
        }

        #endregion

        #region Properties

        private bool _isMailImport;

        /// <summary>
        /// Static and false by default, so nothing can be saved until a configuration is opened
        /// with write access. Writable lock results and NewConfig set it to true. A read-only lock
        /// result or a ScriptEnvironmentException during load sets it to false. SaveConfigIfChanged
        /// treats false as nothing to save and returns true.
        /// </summary>
        public static bool AllowSave { get; set; } = false;

        private bool _isReadOnlyMode = false;

        /// <summary>Gets or sets a value indicating whether this instance is read only.</summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnlyMode
        {
            get
            {
                return _isReadOnlyMode;
            }
            // Raises the notification and re-evaluates six commands even when the value does not
            // change, because their CanExecute predicates read this flag. A new command gated on
            // read-only mode must be added to this list to refresh.
            set
            {
                _isReadOnlyMode = value;
                OnPropertyChanged(nameof(IsReadOnlyMode));
                SaveConfigCommand.InvalidateCanExecute();
                BrowseAndSaveConfigCommand.InvalidateCanExecute();
                NewConfigCommand.InvalidateCanExecute();
                ActivateConfigCommand.InvalidateCanExecute();
                PublishConfigCommand.InvalidateCanExecute();
                RestoreProjectVersionCommand.InvalidateCanExecute();
            }
        }

        public Visibility DebugVisibility
        {
            get
            {
                // Evaluated on every read, and this class never raises a change notification for
                // it. The value is the debugger state at the moment a binding reads it.
                return Debugger.IsAttached ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        /// <summary>Gets or sets the available languages.</summary>
        /// <value>The languages.</value>
        public List<LanguageModel> Languages { get; set; }

        /// <summary>Gets or sets the current selected language.</summary>
        /// <value>The selected language.</value>
        public LanguageModel SelectedLanguage
        {
            get
            {
                // Compares each LanguageID with the stored MainSettings.Language using Equals. A
                // stored value that matches neither "en" nor "nl", such as "de", falls back to the
                // first entry, English.
                return Languages.FirstOrDefault(p => p.LanguageID.Equals(MainSettings.Language)) ?? Languages.First();
            }
            set
            {
                // A null value selects the first language. The id is persisted to MainSettings
                // before the culture switch, so the getter already returns the new entry when
                // OnPropertyChanged runs.
                var languageId = value != null ? value.LanguageID : Languages.First().LanguageID;
                MainSettings.Language = languageId;
                global::Brateria.Enterprise.Designer.Helper_Classes.CultureResources.ChangeCulture(new CultureInfo(languageId));
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }

        public bool IsAdvancedMode
        {
            get
            {
                return MainSettings.IsAdvancedMode;
            }
            set
            {
                // Nothing changes when the value equals the stored mode or the user declines the
                // prompt. After confirmation the new mode is stored first, then every open window
                // is closed. An exception from one Close is swallowed so that the remaining
                // windows still close.
                if (value != MainSettings.IsAdvancedMode && MessageHandler.SendConfirm("Designer mode switch", "Switching between designer modes requires the designer to be restarted. Are you sure you want to continue?"))
                {
                    MainSettings.IsAdvancedMode = value;
                    foreach (Window window in global::System.Windows.Application.Current.Windows)
                    {
                        try
                        {
                            window.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        public Visibility AdminVisibility
        {
            get
            {
                // Builds a WindowsPrincipal for the current process identity on every read and
                // checks membership of the built-in Administrators role. Under User Account
                // Control a process that is not elevated usually reports false.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private string _selectedItemPath;
        public string SelectedItemPath
        {
            get
            {
                return _selectedItemPath;
            }
            set
            {
                _selectedItemPath = value;
                OnPropertyChanged(nameof(SelectedItemPath));
            }
        }

        private RadObservableCollection<TreeViewItemViewModel> _treeviewItems;
        /// <summary>
        /// Created once and never replaced, so bindings keep the same collection instance.
        /// LoadSettings clears and refills it in place.
        /// </summary>
        public RadObservableCollection<TreeViewItemViewModel> TreeViewItems
        {
            get
            {
                if (_treeviewItems == null)
                {
                    _treeviewItems = new RadObservableCollection<TreeViewItemViewModel>();
                }

                return _treeviewItems;
            }
        }

        /// <summary>
        /// These properties are assigned in the constructor. LoadSettings pushes Settings through
        /// each type's static Instance, not through these properties.
        /// </summary>
        public ProfilesCollectionViewModel ProfilesCollectionViewModel { get; set; }

        public LocatorsCollectionViewModel LocatorsCollectionViewModel { get; set; }

        public DatabasesCollectionViewModel DatabasesCollectionViewModel { get; set; }

        public FieldFormattersCollectionViewModel FieldFormattersCollectionViewModel { get; set; }

        public ProjectsCollectionViewModel ProjectsCollectionViewModel { get; set; }

        public WorkflowsCollectionViewModel WorkflowsCollectionViewModel { get; set; }

        public ValidationRulesCollectionViewModel ValidationRulesCollectionViewModel { get; set; }

        public StatusBarViewModel StatusBarViewModel { get; set; }

        public OutputViewModel OutputViewModel { get; set; }

        public TestResultsViewModel TestResultsViewModel { get; set; }

        public TestDocumentsViewModel TestDocumentsViewModel { get; set; }

        public ValidationViewModel ValidationViewModel { get; set; }

        private BaseApplicationViewModel _appViewModel;

        /// <summary>Gets or sets the application view model.</summary>
        /// <value>The application view model.</value>
        public BaseApplicationViewModel AppViewModel
        {
            get
            {
                return _appViewModel;
            }

            set
            {
                _appViewModel = value;
                OnPropertyChanged(nameof(AppViewModel));
            }
        }

        private TreeViewItemViewModel _currentPageViewModel;

        /// <summary>Gets or sets the current page view model.</summary>
        /// <value>The current page view model.</value>
        public TreeViewItemViewModel CurrentPageViewModel
        {
            get
            {
                return _currentPageViewModel;
            }

            // Only a different reference is stored and announced, so assigning the current page
            // again does nothing.
            set
            {
                if (_currentPageViewModel != value)
                {
                    _currentPageViewModel = value;

                    // A RulesflowViewModel page needs an AccountPropertiesViewModel as its Parent.
                    // Any other parent makes the as-cast null, and reading AccountType then throws
                    // NullReferenceException.
                    if (value is RulesflowViewModel)
                    {
                        // A rules flow page sets the loaded plugin from the account type of its
                        // parent properties page: mail accounts map to MailImport, file-based
                        // accounts to FileImport. Any other type throws.
                        Global.LoadedPlugin = ((value.Parent as AccountPropertiesViewModel).AccountType) switch
                        {
                            AccountTypes.Exchange or AccountTypes.Pst => Applications.MailImport,
                            AccountTypes.FileSystem => Applications.FileImport,
                            _ => throw new Exception("Unhandled account type: " + (value.Parent as AccountPropertiesViewModel).AccountType),
                        };
                    }

                    OnPropertyChanged(nameof(CurrentPageViewModel));
                }
            }
        }

        public bool IsMailImport
        {
            get
            {
                return _isMailImport;
            }
            set
            {
                _isMailImport = value;
                OnPropertyChanged(nameof(IsMailImport));
            }
        }

        private bool _isConfigLoaded;

        /// <summary>Gets or sets a value indicating whether this instance is configuration loaded.</summary>
        /// <value><c>true</c> if this instance is configuration loaded; otherwise, <c>false</c>.</value>
        public bool IsConfigLoaded
        {
            get
            {
                return _isConfigLoaded;
            }
            // Re-evaluates the Save and Restore commands, which both read this flag.
            // IsBackstageOpen also reads it but is not re-evaluated here, so set IsConfigLoaded to
            // true before closing the backstage, or the close is turned back into open.
            set
            {
                _isConfigLoaded = value;
                OnPropertyChanged(nameof(IsConfigLoaded));
                SaveConfigCommand.InvalidateCanExecute();
                RestoreProjectVersionCommand.InvalidateCanExecute();
            }
        }

        private CoreSettings _settings;
        public CoreSettings Settings
        {
            get
            {
                return _settings;
            }
            // Forwards the value to ValidationViewModel before notifying, so bindings reading
            // ValidationViewModel see the new settings. A null value, as assigned after a failed
            // load, is forwarded too.
            set
            {
                _settings = value;
                ValidationViewModel.Settings = value;
                OnPropertyChanged(nameof(Settings));
                OnPropertyChanged(nameof(ValidationViewModel));
            }
        }

        #endregion Properties

        public bool IsTreeViewLoaded
        {
            get
            {
                // TreeViewItems never returns null, so this is true once LoadSettings has filled
                // the tree. No change notification is raised for it.
                return TreeViewItems != null && TreeViewItems.Count > 0;
            }
        }

        #region Commands

        /// <summary>
        /// Looks for wwwroot/helpfiles/Designer/&lt;language&gt;/index.html next to the executing
        /// assembly. The Dutch file is preferred whatever language is selected, and the English
        /// file is used only when the Dutch one is missing and the English one exists. When neither
        /// exists, the exception names the Dutch path.
        /// </summary>
        private void ShowHelp()
        {
            // get the location where the executable is executed from
            var designerAssemblyLocation = Assembly.GetExecutingAssembly().Location;

            // get the path to the assembly
            var uri = new UriBuilder(designerAssemblyLocation);
            // Passing the location through a file URI and UnescapeDataString yields a local path
            // with percent escapes such as %20 decoded before the directory is taken.
            var designerExecutableDir = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Uri.LocalPath));

            var application = "Designer";
            var helpFileDutch = Path.Combine(designerExecutableDir, "wwwroot", "helpfiles", application, "nl", "index.html");
            var helpFileEnglish = Path.Combine(designerExecutableDir, "wwwroot", "helpfiles", application, "en", "index.html");

            var helpfile = helpFileDutch;
            if (!File.Exists(helpFileDutch) && File.Exists(helpFileEnglish))
            {
                helpfile = helpFileEnglish;
            }

            if (File.Exists(helpfile))
            {
                try
                {
                    // UseShellExecute hands the .html file to the shell, so the system's default
                    // handler for that file type opens it. Failures to start it are swallowed.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(helpfile) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // nothing can be done
                }
            }
            else
            {
                // ShowHelpCommand does not catch this, so the exception propagates to whoever
                // executes the command.
                throw new Exception(string.Format(Designer.Properties.Resources.Message_Error_HelpFileNotFound, helpfile));
            }
        }

        /// <summary>
        /// Returns true when saving is not permitted and after a confirmed save. It returns false
        /// when there are no changes, no Settings or no accounts, when the user declines, and in
        /// the branch with no file on disk. That last branch starts BrowseAndSaveConfig, which is
        /// async void and is not awaited. The callers in this class ignore the result.
        /// </summary>
        protected internal async Task<bool> SaveConfigIfChanged(bool validate)
        {
            if (!AllowSave || IsReadOnlyMode)
                return true;

            var changed = false;

            // We can only save a configuration when we are not in read only mode and there is at least one account
            if (Settings != null && CoreSettings.AccountList.Count > 0)
            {
                // Without a file on disk there is nothing to compare against, so any loaded
                // settings with accounts count as unsaved.
                if (string.IsNullOrWhiteSpace(ConfigFile) || !File.Exists(ConfigFile))
                {
                    IsBackstageOpen = false;

                    if (MessageHandler.SendConfirm?.Invoke(Designer.Properties.Resources.Message_ConfigurationSave_Title, Designer.Properties.Resources.Message_ConfigurationChanged) == true)
                    {
                        BrowseAndSaveConfig(null);
                    }
                }
                else
                {
                    // The regex removes parts that are excluded from the change check:
                    // ModifiedDateTime attributes, PassWord and ZipFilePassWords elements,
                    // connection strings in the BRATERIA:PWENC:v2 form, and ActivityScriptProperty
                    // elements. A difference only in these parts does not count as a change. The
                    // timestamp pattern takes 13 to 19 characters of digits, dashes, colons, 'T'
                    // and spaces; the 19-character form yyyy-MM-ddTHH:mm:ss is the longest it
                    // matches.
                    var regEx = new Regex("(ModifiedDateTime=\"[0-9-:T ]{13,19}\")|(<PassWord>[^<]*</PassWord>)|(<ZipFilePassWords>[^<]*</ZipFilePassWords>)|(<ConnectionString>BRATERIA:PWENC:v2:[^<]*</ConnectionString>)|(<ActivityScriptProperty>(.*?)</ActivityScriptProperty>)");

                    // Serialises the in-memory settings by calling SaveToXml with an empty path
                    // and uses the returned text. Both sides are stripped by the same regex and
                    // CRLF removal, so only the remaining markup is compared.
                    var documentInMemory = regEx.Replace(Settings.SaveToXml(string.Empty), "").Replace("\r\n", "");
                    var savedDocument = new XmlDocument();
                    savedDocument.Load(ConfigFile);
                    var stripSavedDocument = regEx.Replace(savedDocument.InnerXml, "").Replace("\r\n", "");

                    // The dirty flags of ScriptHandler and CoreSettings count as changes even when
                    // the stripped XML is identical. For example, an upgrade or a new project sets
                    // ScriptHandler.IsDirty, which forces the save prompt.
                    if (!documentInMemory.Equals(stripSavedDocument) || ScriptHandler.IsDirty || CoreSettings.IsDirty)
                    {
                        IsBackstageOpen = false;

                        if (MessageHandler.SendConfirm?.Invoke(Designer.Properties.Resources.Message_ConfigurationSave_Title, Designer.Properties.Resources.Message_ConfigurationChanged) == true)
                        {
                            // The caller's validate flag is passed on, so
                            // SaveConfigIfChanged(true) runs the full validate, compile and
                            // version path of SaveConfig.
                            await SaveConfig(validate);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// async void, so callers cannot await it. Exceptions from the awaited change check and
        /// from the load are caught below and shown as a popup. A cancelled dialog, a failed load
        /// or an exception all fall through to reopen the backstage with no configuration loaded.
        /// Only AlreadyLocked and a successful load return early.
        /// </summary>
        protected internal async void BrowseAndLoadConfig(string initialDir)
        {
            try
            {
                // Offers to save pending changes to the current file before the dialog opens.
                if (AllowSave)//Don't try to save config when readonly
                    await SaveConfigIfChanged(true);

                // With no initial folder given, the dialog opens in the folder of the most recent
                // MRU entry, if there is one.
                if (string.IsNullOrEmpty(initialDir) && RecentMRUConfigs.FirstOrDefault() != null)
                {
                    initialDir = RecentMRUConfigs.FirstOrDefault().FolderPath;
                }

                var bh = new BrowseHandler();
                bool browserResult = false;
                bh.DefaultExtension = ".ocf";
                bh.DefaultFilter = "Brateria Configuration files (.ocf)|*.ocf";
                bh.InitialDirectory = initialDir;
                browserResult = bh.OpenFileDialog();

                // A true result means a file was chosen, and its path is in SelectedLocation.
                if (browserResult)
                {
                    // Release lock on previous config file before loading new one
                    if (!string.IsNullOrEmpty(ConfigFile))
                    {
                        ConfigurationLockManager.Instance.ReleaseLock(ConfigFile);
                    }

                    // ReadOnlyAccess opens the file without saving. Success and ForcedAccess open
                    // it writable. AlreadyLocked returns without loading or changing any state.
                    // Any other result leaves both modes as they were.
                    var lockResult = ConfigurationLockManager.Instance.TryAcquireLock(bh.SelectedLocation);
                    switch (lockResult)
                    {
                        case ConfigurationLockManager.LockResult.AlreadyLocked:
                            return;

                        case ConfigurationLockManager.LockResult.ReadOnlyAccess:
                            IsReadOnlyMode = true;
                            AllowSave = false;
                            break;

                        case ConfigurationLockManager.LockResult.Success:
                        case ConfigurationLockManager.LockResult.ForcedAccess:
                            IsReadOnlyMode = false;
                            AllowSave = true;
                            break;
                    }

                    // Assigned before loading so that the setter updates
                    // Global.LoadedProjectFolder. LoadSettings assigns it again once the tree has
                    // been rebuilt.
                    ConfigFile = bh.SelectedLocation;

                    // bLoadActivatedConfig is false, so LoadSettings takes no lock itself; the
                    // lock was taken just above.
                    if (LoadSettings(ConfigFile, AllowMissingSettings, false))
                    {
                        // The MRU list changes only on success. Both notifications are needed
                        // because RecentMRUConfigFolders rebuilds its contents on each read.
                        MRUManager.AddMRU(bh.SelectedLocation);
                        OnPropertyChanged(nameof(RecentMRUConfigs));
                        OnPropertyChanged(nameof(RecentMRUConfigFolders));
                        IsBackstageOpen = false;
                        IsConfigLoaded = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_LoadingConfiguration_Title, ex.Message);
            }
            IsBackstageOpen = true;
            IsConfigLoaded = false;
        }

        /// <summary>
        /// Refuses when saving is not permitted or there are no accounts. Otherwise it asks for a
        /// target file, stores it as ConfigFile and in the MRU, then awaits a validating
        /// SaveConfig. The backstage is closed whether or not a file was chosen, though the
        /// IsBackstageOpen setter keeps it open while no configuration is loaded.
        /// </summary>
        protected internal async void BrowseAndSaveConfig(string initialDir)
        {
            try
            {
                if (!AllowSave)
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_LoadingConfiguration_Title, Designer.Properties.Resources.Message_Error_ConfigurationReadOnly);
                    return;
                }

                if (!CoreSettings.AccountList.Any())
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Accounts_Title, Designer.Properties.Resources.Message_Error_NoAccounts);
                    return;
                }

                if (string.IsNullOrEmpty(initialDir) && RecentMRUConfigs.FirstOrDefault() != null)
                {
                    initialDir = RecentMRUConfigs.FirstOrDefault().FolderPath;
                }

                var bh = new BrowseHandler();
                bool browserResult = false;
                bh.DefaultExtension = ".ocf";
                bh.DefaultFilter = "Brateria Configuration files (.ocf)|*.ocf";
                bh.InitialDirectory = initialDir;
                browserResult = bh.SaveFileDialog();

                if (browserResult)
                {
                    // Dispatcher.Invoke runs the assignment synchronously on the UI thread,
                    // because the ConfigFile setter updates bound state and commands. This method
                    // can also be reached from SaveConfig, which SaveConfigCommand runs on a pool
                    // thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        ConfigFile = bh.SelectedLocation;
                        MRUManager.AddMRU(bh.SelectedLocation);
                    }));
                    await SaveConfig(true);
                }
                IsBackstageOpen = false;
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_ConfigurationSaveFailed_Title, ex.Message);
            }
        }

        /// <summary>
        /// Depth-first and pre-order: each item is tested before its children, and the first match
        /// wins. A match is the exact type or the item's direct base type only. For classes C : B :
        /// A, searching for A does not find a C. Null items or no match return null.
        /// </summary>
        protected internal TreeViewItemViewModel FindViewModelByType(IEnumerable<TreeViewItemViewModel> items, Type t)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    if(item.GetType() == t || item.GetType().BaseType == t)
                    {
                        return item;
                    }

                    var result = FindViewModelByType(item.Children, t);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        protected internal void OnPreviewViewModelChange()
        {
            PreviewViewModelChange?.Invoke(this, null);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called at the end of each successful LoadSettings, after CurrentPageViewModel has been
        /// set to the first tree item.
        /// </summary>
        public void InitializeApp()
        {
        }

        #region IUnsubscribeable Members

        /// <summary>
        /// LoadSettings calls Unsubscribe before creating a new AppViewModel and Subscribe right
        /// after it, and Dispose calls Unsubscribe.
        /// </summary>
        public void Subscribe()
        {
        }

        public void Unsubscribe()
        {
        }

        /// <summary>
        /// Releases the lock held for the current ConfigFile and does nothing when no file is set.
        /// It is called from Dispose(true).
        /// </summary>
        public void CleanupConfigurationLock()
        {
            if (!string.IsNullOrEmpty(ConfigFile))
            {
                ConfigurationLockManager.Instance.ReleaseLock(ConfigFile);
            }
        }

        /// <summary>
        /// Shows a Telerik confirm dialog on the UI thread through Dispatcher.Invoke and returns
        /// what its Closed callback stored. confirmed becomes true only for a DialogResult of true;
        /// a null result counts as Cancel.
        /// </summary>
        private static bool ConfirmConfigurationUpgrade(string configFile)
        {
            var confirmed = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The owner is the active window, or null when no window is active.
                var dialog = new DialogParameters
                {
                    Header = Designer.Properties.Resources.Message_ConfigurationUpgrade_Title,
                    Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive),
                    Content = new TextBlock
                    {
                        Text = "This configuration requires an upgrade:"
                            + Environment.NewLine + configFile
                            + Environment.NewLine + Environment.NewLine
                            + "Upgrade now converts legacy encrypted settings and updates the configuration to this version of Designer. A backup is saved next to the original file before replacement. Secrets are preserved using the configured settings encryption key. If the key is missing or a value cannot be read, the original file is kept.",
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480,
                        Margin = new Thickness(10, 0, 5, 0)
                    },
                    OkButtonContent = "Upgrade now",
                    CancelButtonContent = "Cancel",
                    Closed = (object _, WindowClosedEventArgs args) =>
                    {
                        confirmed = args.DialogResult ?? false;
                    }
                };

                RadWindow.Confirm(dialog);
            }));

            return confirmed;
        }

        #endregion IUnsubscribeable Members
        /// <summary>
        /// Uses the first MRU entry as the last loaded configuration, which the inner overload
        /// falls back to only when bLoadActivatedConfig is set. allowMissingSettings is passed into
        /// the automaticUpgrade parameter.
        /// </summary>
        public bool LoadSettings(string configFile, bool allowMissingSettings, bool bLoadActivatedConfig, bool isNew = false)
        {
            string lastLoadedConfig = null;
            if (MainSettings.MRU?.Count > 0)
            {
                lastLoadedConfig = MainSettings.MRU[0];
            }
            return LoadSettings(configFile, allowMissingSettings, bLoadActivatedConfig, lastLoadedConfig, isNew);
        }

        /// <summary>
        /// Returns true only when a configuration file was read, or upgraded, and the tree was
        /// rebuilt. The steps run in order: reset the dirty flag, fresh Settings and AppViewModel,
        /// default profiles, cleared collections, an optional new project folder, resolving the
        /// file to load, a lock for activated loads, upgrade or plain load, handing Settings to the
        /// collection view models, the tree rebuild, then validation. A failure inside the inner
        /// try reports, releases the lock and returns false. Other failures reset Settings,
        /// ConfigFile and the tree in the outer catch.
        /// </summary>
        protected bool LoadSettings(string configFile, bool automaticUpgrade, bool bLoadActivatedConfig, string lastLoadedConfig, bool isNew = false)
        {
            MessageHandler.Log?.Invoke("MailMainViewModel - LoadSettings - Begin", 1);
            // Cleared first so that script changes from the previous configuration do not count
            // for this one. A new project, an upgrade or the fallback load set it to true again
            // below.
            ScriptHandler.IsDirty = false;
            try
            {
                // Clears the displayed file name first; it is sent again once loading succeeds.
                MessageHandler.SendConfigurationFilename?.Invoke("");

                // Settings is replaced before AppViewModel is built, because the new
                // BaseApplicationViewModel receives this instance.
                Settings = new CoreSettings();
                Unsubscribe();

                Splash.Loading("Loading application views...");
                AppViewModel = new BaseApplicationViewModel(Settings);
                Subscribe();

                // load default profiles
                var xmlDefaultProfiles = new XmlDocument();
                // The default profiles come from an embedded resource in the CoreSettings
                // assembly. If the resource is missing, the stream is null, Load throws, and the
                // outer catch reports it.
                xmlDefaultProfiles.Load(Assembly.GetAssembly(typeof(CoreSettings)).GetManifestResourceStream("Brateria.Enterprise.Core.DefaultProfiles.xml"));
                var xconfiguration = xmlDefaultProfiles.SelectSingleNode("Configuration");
                // The profile collection is seeded from the Configuration node of the defaults
                // before the configuration file is read.
                ProfilesCollection.LoadContentSettingsFromXml(xconfiguration, true, false, Global.LoadedConfigId);

                // These collections are cleared so that items from the previous configuration do
                // not remain once the new file is loaded.
                LocatorsCollection.ClearCollections();
                DatabasesCollection.ClearCollections();
                FieldFormattersCollection.ClearCollections();
                ValidationRulesCollection.ClearCollections();
                ProjectsCollection.ClearCollections();

                // A new project asks for a folder. On cancel it returns false with the backstage
                // open. On success it writes settings built from null XML to the new .ocf, so the
                // File.Exists check below finds it.
                if (isNew)
                {
                    //Force the scripting folder to be generated
                    ScriptHandler.IsDirty = true;
                    configFile = GenerateProjectFolder(null);
                    if (configFile == null)
                    {
                        IsConfigLoaded = false;
                        IsBackstageOpen = true;
                        return false;
                    }
                    else
                    {
                        string xmlSettings = null;
                        Settings = Settings.LoadFromXml(xmlSettings, true);
                        Settings.SaveToXml(configFile);
                    }
                }

                // When no file was given and the activated configuration is wanted, the name comes
                // first from Settings.GetActivatedConfigFileName and, failing that, from the last
                // MRU entry.
                if (String.IsNullOrEmpty(configFile) & bLoadActivatedConfig)
                {
                    configFile = Settings.GetActivatedConfigFileName(MainSettings.MainConnectionString, ServiceTypes.Unknown);
                }

                //If the istreamservice has no active configuration 
                // then take the last config loaded in the standard view
                if (string.IsNullOrWhiteSpace(configFile) & bLoadActivatedConfig)
                {
                    configFile = lastLoadedConfig;
                }

                // File.Exists is false for a null or empty path, so an unresolved configFile ends
                // in the load error branch.
                if (File.Exists(configFile))
                {
                    Splash.Loading("Loading activated configuration file:" + Environment.NewLine + configFile);
                    // Only activated-config loads take the lock here. Browse, MRU and restore
                    // loads take it before calling, and a new project takes none.
                    if (bLoadActivatedConfig && !isNew)
                    {
                        var lockResult = ConfigurationLockManager.Instance.TryAcquireLock(configFile);
                        switch (lockResult)
                        {
                            case ConfigurationLockManager.LockResult.AlreadyLocked:
                                IsConfigLoaded = false;
                                IsBackstageOpen = true;
                                return false;

                            case ConfigurationLockManager.LockResult.ReadOnlyAccess:
                                IsReadOnlyMode = true;
                                AllowSave = false;
                                break;

                            case ConfigurationLockManager.LockResult.Success:
                            case ConfigurationLockManager.LockResult.ForcedAccess:
                                IsReadOnlyMode = false;
                                AllowSave = true;
                                break;
                        }
                    }

                    try
                    {
                        // The project folder is set before the file is read and set again after
                        // the read succeeds.
                        Global.LoadedProjectFolder = Path.GetDirectoryName(configFile);

                        // An upgrade needs advanced mode, a writable session and user
                        // confirmation, checked in that order. The splash is closed first, so any
                        // prompt or error below is shown without it.
                        if (ConfigurationFileUpgrade.IsRequired(configFile))
                        {
                            Splash.EndDisplay();

                            if (!MainSettings.IsAdvancedMode)
                            {
                                throw new InvalidOperationException(Designer.Properties.Resources.Message_Error_UpgradeConfigurationNotInStandardMode);
                            }

                            // Checked once before prompting, and also handed to Upgrade as a
                            // callback.
                            VerifyWritableConfigurationSession();
                            if (!ConfirmConfigurationUpgrade(configFile))
                            {
                                // Declining releases the lock even when the caller took it. The
                                // fresh empty Settings and AppViewModel built above stay in place.
                                ConfigurationLockManager.Instance.ReleaseLock(configFile);
                                IsConfigLoaded = false;
                                IsBackstageOpen = true;
                                return false;
                            }

                            Splash.Loading("Upgrading configuration...");
                            // Upgrade returns the backup path shown below. Marking the scripts
                            // dirty makes the next change check treat the configuration as
                            // modified.
                            var backupFile = ConfigurationFileUpgrade.Upgrade(configFile, Settings, VerifyWritableConfigurationSession);
                            ScriptHandler.IsDirty = true;

                            Splash.EndDisplay();
                            MessageHandler.SendPopupMessage.Invoke(
                                Designer.Properties.Resources.Message_ConfigurationUpgrade_Title,
                                $"The configuration has been upgraded. A backup of the original file was saved to:{Environment.NewLine}{backupFile}");

                        }
                        else
                        {
                            try
                            {
                                // A failed plain load is retried with the second argument true
                                // only when automaticUpgrade and advanced mode both hold. The
                                // filter is evaluated before any catch runs, so otherwise the
                                // exception goes straight to the catch below. A failing retry
                                // lands there too.
                                Settings.LoadFromXml(configFile);

                            }
                            catch when (automaticUpgrade && MainSettings.IsAdvancedMode)
                            {
                                ScriptHandler.IsDirty = true;
                                Settings.LoadFromXml(configFile, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Splash.EndDisplay();
                        MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationUpgrade_Title, ex.Message);
                        ConfigurationLockManager.Instance.ReleaseLock(configFile);
                        IsConfigLoaded = false;
                        IsBackstageOpen = true;
                        return false;
                    }

                    Global.LoadedProjectFolder = Path.GetDirectoryName(configFile);

                    MessageHandler.SendConfigurationFilename?.Invoke(ConfigFile);

                    // Set before the tree is rebuilt, so any later IsBackstageOpen = false in the
                    // callers actually closes the backstage.
                    IsConfigLoaded = true;
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationLoad_Title, Designer.Properties.Resources.Message_Error_ConfigurationLoad);
                    IsConfigLoaded = false;
                    IsBackstageOpen = true;
                    return false;
                }

                // Each shared collection view model gets the same Settings instance, through its
                // static Instance.
                ProfilesCollectionViewModel.Instance.Settings = Settings;
                LocatorsCollectionViewModel.Instance.Settings = Settings;
                DatabasesCollectionViewModel.Instance.Settings = Settings;
                ValidationRulesCollectionViewModel.Instance.Settings = Settings;
                FieldFormattersCollectionViewModel.Instance.Settings = Settings;
                ProjectsCollectionViewModel.Instance.Settings = Settings;
                WorkflowsCollectionViewModel.Instance.Settings = Settings;

                // Suspending notifications lets the bound tree take one refresh instead of one
                // change per added item.
                TreeViewItems.SuspendNotifications();
                TreeViewItems.Clear();
                TreeViewItems.AddRange(AppViewModel.Children);
                TreeViewItems.ResumeNotifications();
                // Assigned after the tree is filled, so the setter forwards the path to the new
                // first tree item rather than the old one.
                ConfigFile = configFile;

                (TreeViewItems.First(p => p is LicenseViewModel) as LicenseViewModel).RefreshLicenseFile(Settings.LicenseSettings.ActivatedLicenseFile, false);
                new ScriptHandler().InitializeScriptSolution(MainSettings.IsAdvancedMode);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                IsConfigLoaded = false;
                if (!string.IsNullOrEmpty(configFile))
                {
                    ConfigurationLockManager.Instance.ReleaseLock(configFile);
                }
                ConfigFile = null;
                IsBackstageOpen = true;

                TreeViewItems.SuspendNotifications();
                TreeViewItems.Clear();
                TreeViewItems.AddRange(AppViewModel.Children);
                TreeViewItems.ResumeNotifications();
                Settings = null;
                if (ex is ScriptEnvironmentException)
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ScriptEnvironmentException, Designer.Properties.Resources.Message_Error_ScriptEnvironmentException + Environment.NewLine + Environment.NewLine + ex.Message);
                    AllowSave = false;
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationLoad_Title, ex.Message + " - Innerexception: " + ex.InnerException?.ToString());
                }
                SaveConfigCommand.InvalidateCanExecute();
                NewConfigCommand.InvalidateCanExecute();

                return false;
            }

            // Success path: announce the file, select the first tree item, load each project's
            // workflows, then validate.
            MessageHandler.SendConfigurationFilename?.Invoke(ConfigFile);

            CurrentPageViewModel = AppViewModel.Children[0];

            InitializeApp();

            ProjectsCollection.Projects.ForEach(p => p.LoadWorkflowsCollection<Core.Settings.Workflow>());

            // Validation runs on a pool thread without being awaited, so LoadSettings returns true
            // before it finishes. With PreventInitialValidation set, ValidateEmpty runs
            // synchronously instead.
            if (!PreventInitialValidation)
            {
                _ = Task.Run(() =>
                {
                    ValidationViewModel.ValidateConfig();
                });
            }
            else
            {
                ValidationViewModel.ValidateEmpty();
            }

            MessageHandler.Log?.Invoke("MailMainViewModel - LoadSettings - End", -1);

            return true;

            // A local function capturing configFile. It throws when the session is read-only, when
            // the file has the ReadOnly attribute, or when ConfigurationLockManager no longer
            // validates this session's lock. At the pre-check its exception reaches the inner
            // catch above.
            void VerifyWritableConfigurationSession()
            {
                if (IsReadOnlyMode || (File.GetAttributes(configFile) & FileAttributes.ReadOnly) != 0)
                {
                    throw new InvalidOperationException("Open this configuration with write access to upgrade it.");
                }

                if (!ConfigurationLockManager.Instance.ValidateSessionLock(configFile))
                {
                    throw new InvalidOperationException("The configuration lock is no longer owned by this session. Reopen the configuration before upgrading.");
                }
            }
        }


        /// <summary>
        /// Shows the project folder dialog. On OK it creates
        /// &lt;ProjectsFolder&gt;\&lt;ProjectName&gt;\Assemblies, then extracts
        /// ScriptingBaseCore.zip into a Scripting subfolder and returns the .ocf path. With
        /// ProjectsFolder C:\Projects and name Invoice, the result is
        /// C:\Projects\Invoice\Invoice.ocf. On cancel it shows an error and returns null.
        /// </summary>
        private string GenerateProjectFolder(string configFile)
        {
            ProjectFolderDialogViewModel vm = new ProjectFolderDialogViewModel();
            ProjectFolderDialog dlg = new ProjectFolderDialog()
            {
                Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                DataContext = vm
            };

            // A given path prefills the dialog with its file name and folder. LoadSettings passes
            // null, so the fields start empty.
            if (!string.IsNullOrWhiteSpace(configFile))
            {
                vm.ProjectName = Path.GetFileNameWithoutExtension(configFile);
                vm.ProjectsFolder = Path.GetDirectoryName(configFile);
            }

            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                IsConfigLoaded = true;
                Global.LoadedProjectFolder = Path.Combine(vm.ProjectsFolder, vm.ProjectName);
                // CreateDirectory also creates the project folder itself, since it is the parent
                // of Assemblies.
                Directory.CreateDirectory(Path.Combine(Global.LoadedProjectFolder, "Assemblies"));
                // The file is named after the folder's last segment, which satisfies the rule in
                // ActivateConfig that the .ocf name and its folder name match.
                ConfigFile = Path.Combine(Global.LoadedProjectFolder, new DirectoryInfo(Global.LoadedProjectFolder).Name + ".ocf");
                string demoScriptingZip = Path.Combine(Importer.GetAssemblyDirectory(), "Scripting", "ScriptingBaseCore.zip");
                new Packager().ExtractZip(Path.Combine(Global.LoadedProjectFolder, "Scripting"), demoScriptingZip);
                return ConfigFile;
            }
            else
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationNew_Title, Designer.Properties.Resources.Message_Error_ConfigurationNew);
                IsConfigLoaded = false;
                IsBackstageOpen = true;

            }
            return null;
        }

        #endregion

        #region Commands

        private DelegateCommand _showHelpCommand;

        /// <summary>Gets the show help command.</summary>
        /// <value>The show help command.</value>
        public DelegateCommand ShowHelpCommand
        {
            get
            {
                if (_showHelpCommand == null)
                {
                    _showHelpCommand = new DelegateCommand(
                        (p) =>
                        {
                            ShowHelp();
                        },
                        (p) => { return true; });
                }
                return _showHelpCommand;
            }
        }


        private DelegateCommand _browseAndLoadConfigCommand;

        /// <summary>Gets the browse and load configuration command.</summary>
        /// <value>The browse and load configuration command.</value>
        public DelegateCommand BrowseAndLoadConfigCommand
        {
            get
            {
                if (_browseAndLoadConfigCommand == null)
                {
                    _browseAndLoadConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            BrowseAndLoadConfig(null);
                        },
                        (p) => { return true; });
                }
                return _browseAndLoadConfigCommand;
            }
        }


        private DelegateCommand _browseandSaveConfigCommand;

        /// <summary>Gets the browse and save configuration command.</summary>
        /// <value>The browse and save configuration command.</value>
        public DelegateCommand BrowseAndSaveConfigCommand
        {
            get
            {
                if (_browseandSaveConfigCommand == null)
                {
                    _browseandSaveConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            BrowseAndSaveConfig(null);

                        },
                        (p) => { return AllowSave && !IsReadOnlyMode; });
                }
                return _browseandSaveConfigCommand;
            }
        }


        private DelegateCommand _saveConfigCommand;
        /// <summary>
        /// Gets the Save Configuration Command.
        /// </summary>
        public DelegateCommand SaveConfigCommand
        {
            get
            {
                if (_saveConfigCommand == null)
                {
                    _saveConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            // SaveConfig runs on a pool thread and is not awaited. It catches its
                            // own exceptions and shows them as popups.
                            _ = Task.Run(() => SaveConfig(validate: true));
                        },
                        (p) => { return AllowSave && !IsReadOnlyMode
                            && !string.IsNullOrWhiteSpace(ConfigFile)
                            && Directory.Exists(Path.GetDirectoryName(ConfigFile))
                            && Path.GetExtension(ConfigFile).Equals(".ocf"); });
                }
                return _saveConfigCommand;
            }
        }

        private DelegateCommand _restoreProjectVersionCommand;

        public DelegateCommand RestoreProjectVersionCommand
        {
            get
            {
                if (_restoreProjectVersionCommand == null)
                {
                    _restoreProjectVersionCommand = new DelegateCommand(
                        (p) =>
                        {
                            ShowProjectVersionsDialog();
                        },
                        (p) =>
                        {
                            // Restoring does not depend on AllowSave or read-only mode; it needs
                            // only a loaded configuration with an .ocf path, compared
                            // case-insensitively.
                            return IsConfigLoaded
                                && !string.IsNullOrWhiteSpace(ConfigFile)
                                && Path.GetExtension(ConfigFile).Equals(".ocf", StringComparison.InvariantCultureIgnoreCase);
                        });
                }
                return _restoreProjectVersionCommand;
            }
        }

        private DelegateCommand _newConfigCommand;
        /// <summary>
        /// Gets the New Configuration Command.
        /// </summary>
        public DelegateCommand NewConfigCommand
        {
            get
            {
                if (_newConfigCommand == null)
                {
                    _newConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            NewConfig();
                        },
                        (p) => { return IsAdvancedMode && AllowSave && !IsReadOnlyMode; });
                }
                return _newConfigCommand;
            }
        }

        /// <summary>The _activate configuration command</summary>
        private DelegateCommand _activateConfigCommand;

        /// <summary>Gets the Activate Configuration Command.</summary>
        /// <value>The activate configuration command.</value>
        public DelegateCommand ActivateConfigCommand
        {
            get
            {
                if (_activateConfigCommand == null)
                {
                    _activateConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            ActivateConfig();
                        },
                        (p) => { return File.Exists(ConfigFile) && !IsReadOnlyMode; });
                }
                return _activateConfigCommand;
            }
        }


        /// <summary>The _publish configuration command</summary>
        private DelegateCommand _publishConfigCommand;

        /// <summary>Gets the publish configuration command.</summary>
        /// <value>The publish configuration command.</value>
        public DelegateCommand PublishConfigCommand
        {
            get
            {
                if (_publishConfigCommand == null)
                {
                    _publishConfigCommand = new DelegateCommand(
                        (p) =>
                        {
                            PublishConfig();
                        },
                        (p) => { return !IsReadOnlyMode; });
                }
                return _publishConfigCommand;
            }
        }



        /// <summary>Gets the recent MRU configs.</summary>
        /// <value>The recent MRU configs.</value>
        public RadObservableCollection<RecentMRUs> RecentMRUConfigs
        {
            get
            {
                // Returns the MRUManager's own list, so clearing it here (as CLEARLIST does)
                // clears that list directly.
                return MRUManager.MRUList;
            }
        }

        private RadObservableCollection<RecentMRUs> _recentMRUConfigFolders;

        /// <summary>Gets the recent MRU folder.</summary>
        /// <value>The recent MRU folder.</value>
        public RadObservableCollection<RecentMRUs> RecentMRUConfigFolders
        {
            // Rebuilt on every read: the list is cleared, then each MRU entry is added unless an
            // entry with the same FolderName, compared case-insensitively, is already present.
            // Entries with FolderName "Proj" and then "PROJ" keep only the first, and MRU order is
            // preserved.
            get
            {
                if (_recentMRUConfigFolders == null)
                {
                    _recentMRUConfigFolders = new RadObservableCollection<RecentMRUs>();
                }
                _recentMRUConfigFolders.Clear();

                foreach (var mru in MRUManager.MRUList)
                {
                    if (!_recentMRUConfigFolders.Any(p => p.FolderName.Equals(mru.FolderName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        _recentMRUConfigFolders.Add(mru);
                    }
                }

                return _recentMRUConfigFolders;
            }
        }

        private RecentMRUs _selectedMRUConfig;

        /// <summary>Gets or sets the selected MRU configuration.</summary>
        /// <value>The selected MRU configuration.</value>
        public RecentMRUs SelectedMRUConfig
        {
            get
            {
                return _selectedMRUConfig;
            }

            // Stores the selection without loading it. Loading goes through SetSelectedMRUConfig,
            // and the REMOVE context command reads this value.
            set
            {
                _selectedMRUConfig = value;
            }
        }

        /// <summary>
        /// async void, and value must not be null, since its FolderPath is read. The backstage
        /// closes first, pending changes are offered for saving, the old lock is released and a new
        /// one acquired. Then the file loads as in BrowseAndLoadConfig. AlreadyLocked reopens the
        /// backstage without loading.
        /// </summary>
        internal async void SetSelectedMRUConfig(RecentMRUs value)
        {
            IsBackstageOpen = false;
            _selectedMRUConfig = value;

            await SaveConfigIfChanged(true);

            var configPath = Path.Combine(value.FolderPath, value.FileName);

            // Release lock on previous config file before loading new one
            if (!string.IsNullOrEmpty(ConfigFile))
            {
                ConfigurationLockManager.Instance.ReleaseLock(ConfigFile);
            }

            var lockResult = ConfigurationLockManager.Instance.TryAcquireLock(configPath);
            switch (lockResult)
            {
                case ConfigurationLockManager.LockResult.AlreadyLocked:
                    IsBackstageOpen = true;
                    return;

                case ConfigurationLockManager.LockResult.ReadOnlyAccess:
                    IsReadOnlyMode = true;
                    AllowSave = false;
                    break;

                case ConfigurationLockManager.LockResult.Success:
                case ConfigurationLockManager.LockResult.ForcedAccess:
                    IsReadOnlyMode = false;
                    AllowSave = true;
                    break;
            }

            // A failed load leaves the backstage state to LoadSettings, which reopens it. The MRU
            // notifications below are raised in both cases.
            if (LoadSettings(configPath, AllowMissingSettings, false))
            {
                MRUManager.AddMRU(configPath);
                IsBackstageOpen = false;
            }

            OnPropertyChanged(nameof(RecentMRUConfigs));
            OnPropertyChanged(nameof(RecentMRUConfigFolders));
        }


        private RecentMRUs _selectedMRUConfigFolder;

        /// <summary>Gets or sets the selected MRU configuration.</summary>
        /// <value>The selected MRU configuration.</value>
        public RecentMRUs SelectedMRUConfigFolder
        {
            get
            {
                return _selectedMRUConfigFolder;
            }

            set
            {
                // Closes the backstage; the IsBackstageOpen setter keeps it open while no
                // configuration is loaded.
                IsBackstageOpen = false;
                _selectedMRUConfigFolder = value;
            }
        }
        /// <summary>
        /// When set, LoadSettings calls ValidateEmpty instead of starting the background
        /// ValidateConfig.
        /// </summary>
        public bool PreventInitialValidation { get; set; }

        private bool _isBackstageOpen;

        /// <summary>Gets or sets a value indicating whether this instance is backstage open.</summary>
        /// <value><c>true</c> if this instance is backstage open; otherwise, <c>false</c>.</value>
        public bool IsBackstageOpen
        {
            get
            {
                return _isBackstageOpen;
            }
            set
            {
                // The backstage cannot be closed while no configuration is loaded: with
                // IsConfigLoaded false, assigning false still stores true.
                _isBackstageOpen = value || !IsConfigLoaded;
                OnPropertyChanged(nameof(IsBackstageOpen));
            }
        }


        private string _configFile;

        /// <summary>
        /// Gets or Sets the Config File Name.
        /// </summary>
        public string ConfigFile
        {
            get
            {
                return _configFile;
            }
            // The new path is pushed to the first tree item, which must be a
            // BaseConfigurationViewModel, or the member access on the null as-cast throws
            // NullReferenceException. Global.LoadedProjectFolder follows the file's directory, or
            // is cleared for a null or blank value.
            set
            {
                SaveConfigCommand.InvalidateCanExecute();
                RestoreProjectVersionCommand.InvalidateCanExecute();
                _configFile = value;
                OnPropertyChanged(nameof(ConfigFile));

                if (TreeViewItems.Count > 0)
                {
                    (TreeViewItems[0] as BaseConfigurationViewModel).ConfigFile = value;
                }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    Global.LoadedProjectFolder = Path.GetDirectoryName(value);
                }
                else
                {
                    Global.LoadedProjectFolder = null;
                }
            }
        }

        /// <summary>
        /// async void. It offers to save current changes, releases the old lock, clears ConfigFile
        /// and switches to writable mode, then loads through the public LoadSettings with isNew.
        /// Neither this method nor LoadSettings takes a lock for the new file. Exceptions show a
        /// popup and reopen the backstage.
        /// </summary>
        protected async void NewConfig()
        {
            try
            {
                if (AllowSave)
                    await SaveConfigIfChanged(validate: true);

                // Release lock on previous config file before creating new one
                if (!string.IsNullOrEmpty(ConfigFile))
                {
                    ConfigurationLockManager.Instance.ReleaseLock(ConfigFile);
                }

                // For new configs, clear the config file first then create
                ConfigFile = null;
                IsReadOnlyMode = false;
                AllowSave = true;
                MessageHandler.SendMessage(Designer.Properties.Resources.Message_NewConfiguration);
                // automaticUpgrade is false and no path is given, so LoadSettings builds the file
                // from GenerateProjectFolder.
                if (LoadSettings(null, false, false, true))
                    IsConfigLoaded = true;
                else
                {
                    IsConfigLoaded = false;
                    IsBackstageOpen = true;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationNew_Title, ex.Message);
                IsConfigLoaded = false;
                IsBackstageOpen = true;
            }
        }

        /// <summary>
        /// Guards run in order: write access, at least one account, a file name (otherwise it hands
        /// over to BrowseAndSaveConfig), an existing folder with an .ocf extension, then the lock
        /// check. Validation never blocks the write. An invalid configuration is still saved, and
        /// bValid only picks the final message. Without validation no scripts are compiled, no
        /// success popup appears, and the project version is recorded as NotBuilt.
        /// </summary>
        protected async Task SaveConfig(bool validate)
        {
            try
            {
                if (!AllowSave)
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationSave_Title, Designer.Properties.Resources.Message_Error_ReadOnly);
                    return;
                }

                if (!CoreSettings.AccountList.Any())
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Accounts_Title, Designer.Properties.Resources.Message_Error_NoAccounts);
                    return;
                }

                if (string.IsNullOrEmpty(ConfigFile))
                {
                    // BrowseAndSaveConfig is async void and not awaited. After the user picks a
                    // file it calls SaveConfig(true) itself.
                    BrowseAndSaveConfig(null);
                    return;
                }

                // Invalid configuration filename or folder name
                if (!Directory.Exists(Path.GetDirectoryName(ConfigFile))
                    || !Path.GetExtension(ConfigFile).Equals(".ocf", StringComparison.InvariantCultureIgnoreCase))
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ConfigurationSave_Title, Designer.Properties.Resources.Message_Error_NoFilename);
                    return;
                }

                // Verify that the lock is still held before saving
                var lockManager = ConfigurationLockManager.Instance;
                // False means the user cancelled the lock conflict prompt, so nothing is written.
                if (!lockManager.ValidateAndHandleSaveConflict(ConfigFile))
                {
                    return; // User cancelled
                }

                if (validate)
                {
                    BusyContent = Designer.Properties.Resources.MainView_Validating;
                    // A fresh source for each save, so CancelTest affects only the validation of
                    // this run.
                    cts = new CancellationTokenSource();

                    var bValid = false;
                    string errDesc = null;
                    IsBusy = true;

                    // The backup must run before SaveToXml. It compares the in-memory settings
                    // with the file still on disk and copies that old file; after the write there
                    // would be nothing left to back up.
                    await Task.Run(() =>
                    {
                        bValid = ValidationViewModel.ValidateConfig(cts.Token);

                        // Save a backup version of the file before the main save
                        SaveBackupConfig(ConfigFile);

                        Settings.SaveToXml(ConfigFile);

                        errDesc = CompileAndBuildScripts();
                        // The build status is stored as the enum member's name: "Succeeded" when
                        // compilation returned no error text, otherwise "Failed".
                        var buildStatus = errDesc == null ? nameof(ProjectVersionBuildStatus.Succeeded) : nameof(ProjectVersionBuildStatus.Failed);
                        SaveProjectVersionSafe(buildStatus, errDesc);
                    });

                    IsBusy = false;

                    // A script build error overrides a successful validation, so the user sees the
                    // saved-with-errors message together with the compiler output.
                    if (errDesc != null)
                    {
                        bValid = false;
                    }

                    if (bValid)
                    {
                        MessageHandler.SendPopupMessage.Invoke(Designer.Properties.Resources.Message_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_ConfigurationFileSaved, ConfigFile));
                    }
                    else
                    {
                        if (errDesc != null) MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveScriptFailed_Title, errDesc);

                        MessageHandler.SendPopupMessage.Invoke(Designer.Properties.Resources.Message_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_ConfigurationFileSavedWithErrors, ConfigFile));
                    }
                }
                else
                {
                    // Save a backup version of the file before the main save

                    SaveBackupConfig(ConfigFile);

                    Settings.SaveToXml(ConfigFile);
                    SaveProjectVersionSafe(nameof(ProjectVersionBuildStatus.NotBuilt));
                }
            }
            catch (Exception ex)
            {
                IsBusy = false;
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_Error_ConfigurationFileSaved, ConfigFile, ex.Message));
            }
        }

        /// <summary>
        /// Copies the file on disk into a Backup subfolder before it is overwritten. It skips the
        /// copy when the file does not exist, or when the regex-stripped in-memory XML equals the
        /// stripped file, so saves that differ only in the parts the regex strips leave no backup.
        /// Errors become popups and are never thrown, so the main save in SaveConfig still runs.
        /// </summary>
        private void SaveBackupConfig(string configFile)
        {
            try
            {
                if (!File.Exists(configFile))
                    return;

                var projectFolder = Path.GetDirectoryName(configFile);
                var backupFolder = Path.Combine(projectFolder, "Backup");
                if (!Directory.Exists(backupFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(backupFolder);
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_Error_ConfigurationBackupFolder, backupFolder, ex.Message));
                        // Without a backup folder only the backup is abandoned; the caller
                        // continues with the main save.
                        return;
                    }
                }

                var regEx = new Regex("(ModifiedDateTime=\"[0-9-:T ]{13,19}\")|(<PassWord>[^<]*</PassWord>)|(<ZipFilePassWords>[^<]*</ZipFilePassWords>)|(<ConnectionString>BRATERIA:PWENC:v2:[^<]*</ConnectionString>)|(<ActivityScriptProperty>(.*?)</ActivityScriptProperty>)");
                var documentInMemory = regEx.Replace(Settings.SaveToXml(string.Empty), "").Replace("\r\n", "");
                var savedDocument = new XmlDocument();
                savedDocument.Load(configFile);
                var stripSavedDocument = regEx.Replace(savedDocument.InnerXml, "").Replace("\r\n", "");
                if (documentInMemory.Equals(stripSavedDocument))
                {
                    return;
                }

                // The suffix is the local time to the minute, the eight-digit date followed by
                // _HHmm. Two saves at 14:05:10 and 14:05:40 get the same suffix _1405, so the
                // second deletes and replaces the first backup.
                var backupFile = Path.Combine(backupFolder, Path.GetFileName(configFile) + "." + DateTime.Now.ToString("yyyyMMdd_HHmm"));
                try
                {
                    if (File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                    File.Copy(configFile, backupFile);
                }
                catch (Exception ex)
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_Error_ConfigurationSaveOriginalConfig, ex.Message));
                }

            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveConfiguration_Title, string.Format(Designer.Properties.Resources.Message_Error_ConfigurationFileSaved, configFile, ex.Message));
            }
        }


        /// <summary>
        /// Returns null on success, and also in standard mode, where nothing is compiled. In
        /// advanced mode, a failed SaveSolution gives a fixed message. Compiler messages from
        /// CompileSolution, which returns null when there are none, are joined one per line after a
        /// header.
        /// </summary>
        private string CompileAndBuildScripts()
        {
            string errDesc = null;

            if (IsAdvancedMode)
            {
                if (ScriptHandler.SaveSolution())
                {
                    var errMessages = ScriptHandler.CompileSolution();
                    if (errMessages != null)
                    {
                        errDesc = "Failed to compile and build scripting solution. Please check for compilation errors" + Environment.NewLine + Environment.NewLine + string.Join(System.Environment.NewLine, errMessages);
                    }
                }
                else
                {
                    errDesc = "Failed to save changes to scripting solution.";
                }
            }

            return errDesc;
        }

        /// <summary>
        /// Opens the version list stored in the project folder, asks for confirmation on the chosen
        /// entry, then restores it. Any exception, including failures to load the index, becomes a
        /// popup.
        /// </summary>
        private void ShowProjectVersionsDialog()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ConfigFile) || !File.Exists(ConfigFile))
                {
                    MessageHandler.SendPopupError.Invoke("Restore backup", "No configuration file is loaded.");
                    return;
                }

                var projectFolder = Path.GetDirectoryName(ConfigFile);
                var service = new ProjectVersioningService();
                var index = service.LoadIndex(projectFolder);

                var vm = new ProjectVersionsDialogViewModel(index, projectFolder, ConfigFile);
                var dlg = new ProjectVersionsDialog()
                {
                    Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current.MainWindow,
                    DataContext = vm
                };

                dlg.ShowDialog();

                // A cancelled dialog or no selected version ends here without changes.
                if (dlg.DialogResult != true || vm.SelectedVersion == null)
                {
                    return;
                }

                var selectedVersion = vm.SelectedVersion;
                var message = $"Restore project version '{selectedVersion.VersionId}' from {selectedVersion.CreatedAtText}?" + Environment.NewLine + Environment.NewLine
                    + "The current .ocf file, Scripting folder and Assemblies folder will be replaced by the selected backup. Current unsaved changes will be lost.";
                if (!MessageHandler.SendConfirm.Invoke("Restore backup", message))
                {
                    return;
                }

                if (RestoreProjectVersion(selectedVersion.VersionId))
                {
                    MessageHandler.SendPopupMessage.Invoke("Restore backup", "Project version restored successfully." + Environment.NewLine + selectedVersion.VersionId);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke("Restore backup", "Error opening project versions: " + ex.Message);
            }
        }

        /// <summary>
        /// The versioning service restores the files and returns the configuration path, which then
        /// replaces ConfigFile and is reloaded without taking a new lock. Script build errors are
        /// shown but still return true. It returns false when no file is set, when the reload fails
        /// or when an exception is raised.
        /// </summary>
        protected internal bool RestoreProjectVersion(string versionId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ConfigFile))
                {
                    return false;
                }

                var projectFolder = Path.GetDirectoryName(ConfigFile);
                var service = new ProjectVersioningService();
                var result = service.RestoreVersion(projectFolder, versionId);
                ConfigFile = result.ConfigFile;

                if (!LoadSettings(ConfigFile, allowMissingSettings: true, bLoadActivatedConfig: false, isNew: false))
                {
                    return false;
                }

                var errDesc = CompileAndBuildScripts();
                if (!string.IsNullOrWhiteSpace(errDesc))
                {
                    MessageHandler.SendPopupError.Invoke("Restore backup", errDesc);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_LoadingConfiguration_Title, "Error restoring project version: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records a project version for the current file with the CoreSettings assembly version,
        /// the loaded config id and the Windows user name. A missing file skips the record.
        /// Failures are reported but not thrown, so a save that already wrote the .ocf is not
        /// undone.
        /// </summary>
        private void SaveProjectVersionSafe(string buildStatus, string buildMessage = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ConfigFile) || !File.Exists(ConfigFile))
                {
                    return;
                }

                var version = Assembly.GetAssembly(typeof(CoreSettings))?.GetName().Version?.ToString();
                var service = new ProjectVersioningService();
                service.SaveVersion(new ProjectVersionRequest()
                {
                    ProjectFolder = Path.GetDirectoryName(ConfigFile),
                    ConfigFile = ConfigFile,
                    ConfigId = Global.LoadedConfigId.ToString(),
                    BuildStatus = buildStatus,
                    BuildMessage = buildMessage,
                    ApplicationVersion = version,
                    UserName = Environment.UserName
                });
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_SaveConfiguration_Title, "Configuration was saved, but the project version backup could not be created. Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires write access and a confirmed lock. It then validates, writes the XML and
        /// compiles scripts on a pool thread. Activation goes ahead only when validation and the
        /// build both succeed, but the file is written whatever the result. Unlike SaveConfig, it
        /// makes no backup and records no project version.
        /// </summary>
        protected async void ActivateConfig()
        {
            bool bValid;
            string errDesc;
            try
            {
                if (_isReadOnlyMode)
                {
                    MessageHandler.SendPopupError.Invoke("Error saving configuration", "Config activation is not allowed in read only mode");
                    return;
                }

                // Verify that the lock is still held before activating
                var lockManager = ConfigurationLockManager.Instance;
                if (!lockManager.ValidateAndHandleSaveConflict(ConfigFile))
                {
                    return; // User cancelled
                }

                IsBusy = true;
                cts = new CancellationTokenSource();
                BusyContent = Designer.Properties.Resources.MainView_Validating;
                bValid = false;
                errDesc = null;

                await Task.Run(() =>
                {
                    bValid = ValidationViewModel.ValidateConfig(cts.Token);

                    Settings.SaveToXml(ConfigFile);

                    errDesc = CompileAndBuildScripts();
                });

                IsBusy = false;

                if (errDesc != null)
                {
                    bValid = false;
                }

                if (bValid)
                {
                    // Validate that project folder name matches .ocf file name
                    if (ConfigFile != null && File.Exists(ConfigFile))
                    {
                        // The file name without extension must equal the last folder segment.
                        // C:\P\Invoice\Invoice.ocf passes, while C:\P\Invoice\Other.ocf is
                        // rejected; the comparison ignores case.
                        if (!Path.GetFileNameWithoutExtension(ConfigFile).Equals(Path.GetDirectoryName(ConfigFile).Split(Path.DirectorySeparatorChar).Last(), StringComparison.OrdinalIgnoreCase))
                        {
                            MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_ActivatingConfiguration_Title, "Project folder and .ocf must have the same name: " + ConfigFile);
                            return;
                        }
                        try
                        {
                            // Add the project to the com-db 
                            if (CheckConfigConflicts())
                            {
                                // Initialize the database for this config file
                                new ReportDataHandler().SynchronizeDatabase(_settings, addService: true);
                                MessageHandler.SendPopupMessage.Invoke(Designer.Properties.Resources.Message_ActivateConfiguration_Title, Designer.Properties.Resources.Message_ConfigurationActive);
                            }
                            return;
                        }
                        catch (Exception ex)
                        {
                            MessageHandler.SendPopupError.Invoke("Synchronization error", "Error synchronizing the current configuration with the database: " + ex.Message);
                            return;
                        }
                    }
                    // Reached when validation succeeded but ConfigFile is null or missing on disk.
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_ActivatingConfiguration_Title, Designer.Properties.Resources.Message_Error_ConfigurationActive);
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_ActivatingConfiguration_Title, Designer.Properties.Resources.Message_Error_ConfigurationActive_Error + Environment.NewLine + errDesc);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_ActivatingConfiguration_Title, "Error activating config file: " + ex.Message + " - " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Loads every project row from the configured database and matches it against
        /// Global.LoadedConfigId. Without a row for that id, a row whose Path and Name + ".ocf"
        /// equal ConfigFile, ignoring case, may take over the id; if no such row exists, a new
        /// active row is added. With a row for that id but a different location, the row may be
        /// moved to ConfigFile. Declining either prompt returns false.
        /// </summary>
        private bool CheckConfigConflicts()
        {
            List<Common.Structures.Projects> lProjects = new List<Projects>();
            using (SqlDbContext ctx = new SqlDbContext(new DbContextOptions<SqlDbContext>()) { ConnString = Settings.DataBaseSettings.ConnectionString })
            {
                lProjects.AddRange(ctx.Projects.ToList());
                Projects loadedProject = lProjects.FirstOrDefault(p => p.ProjectGuid == Global.LoadedConfigId);

                if (loadedProject == null) //check if there is already a project with the same path and filename
                {
                    // For a row with Path C:\P\Invoice and Name Invoice, the combined path
                    // C:\P\Invoice\Invoice.ocf is compared with ConfigFile.
                    Projects conflictingProject = lProjects.FirstOrDefault(p => Path.Combine(p.Path, p.Name + ".ocf").Equals(ConfigFile, StringComparison.InvariantCultureIgnoreCase));
                    if (conflictingProject != null)
                    {
                        if (MessageHandler.SendConfirm("Configuration conflict", "A configuration file with the same location and filename but a different project ID already exists (" + Path.Combine(conflictingProject.Path, conflictingProject.Name + ".ocf") + "). Do you want to update the existing record with the new project ID?"))
                        {
                            conflictingProject.ProjectGuid = Global.LoadedConfigId;
                            ctx.Update(conflictingProject);
                            ctx.SaveChanges();
                        }
                        else
                        {
                            MessageHandler.SendPopupError.Invoke("Configuration conflict", "Service activation has conflicting projects and cannot be performed");
                            return false;
                        }
                    }
                    else
                    {
                        loadedProject = new Projects()
                        {
                            ProjectGuid = Global.LoadedConfigId,
                            Path = Path.GetDirectoryName(ConfigFile),
                            Name = Path.GetFileNameWithoutExtension(ConfigFile),
                            IsActive = true
                        };
                        ctx.Projects.Add(loadedProject);
                        ctx.SaveChanges();
                    }
                }
                else
                {
                    if (!Path.Combine(loadedProject.Path, loadedProject.Name + ".ocf").Equals(ConfigFile, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (MessageHandler.SendConfirm("Configuration conflict", "A configuration file with the same project Id already exists, but its location and/or filename are different (" + Path.Combine(loadedProject.Path, loadedProject.Name + ".ocf") + "). Do you want to update the existing record with the new location and filename?"))
                        {
                            loadedProject.Path = Path.GetDirectoryName(ConfigFile);
                            loadedProject.Name = Path.GetFileNameWithoutExtension(ConfigFile);
                            ctx.Update(loadedProject);
                            ctx.SaveChanges();
                        }
                        else
                        {
                            MessageHandler.SendPopupError.Invoke("Configuration conflict", "Service activation has conflicting projects and cannot be performed");
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validates and compiles on a pool thread, but writes the file only when both succeed.
        /// LastPublished is set to the current local time just before the write. A failed
        /// validation or build leaves the file on disk untouched.
        /// </summary>
        protected async void PublishConfig()
        {
            bool bValid;
            string errDesc;
            try
            {
                if (_isReadOnlyMode)
                {
                    MessageHandler.SendPopupError.Invoke("Error saving configuration", "Publishing is not allowed in read only mode");
                    return;
                }

                // Verify that the lock is still held before publishing
                var lockManager = ConfigurationLockManager.Instance;
                if (!lockManager.ValidateAndHandleSaveConflict(ConfigFile))
                {
                    return; // User cancelled
                }

                IsBusy = true;
                cts = new CancellationTokenSource();
                BusyContent = Designer.Properties.Resources.MainView_Publishing;
                bValid = false;
                errDesc = null;

                await Task.Run(() =>
                {
                    bValid = ValidationViewModel.ValidateConfig(cts.Token);

                    errDesc = CompileAndBuildScripts();
                });

                IsBusy = false;

                if (errDesc != null)
                {
                    bValid = false;
                }

                if (bValid)
                {
                    Settings.LastPublished = DateTime.Now;
                    // Save config after everything else
                    Settings.SaveToXml(ConfigFile);

                    MessageHandler.SendPopupMessage.Invoke(Designer.Properties.Resources.MainView_PublishConfiguration, Designer.Properties.Resources.MainView_PublishConfiguration_ToolTip);
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_PublishingConfiguration_Title, Designer.Properties.Resources.Message_Error_PublishingConfiguration);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_Error_PublishingConfiguration_Title, ex.Message);
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // Notifies only on an actual change, so repeated assignments of the same value
                // raise nothing.
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        private string _busyContent;
        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged(nameof(BusyContent));
                }
            }
        }

        private DelegateCommand _cancelTestCommand;

        /// <summary>
        /// Gets the CancelTestCommand.
        /// </summary>
        public DelegateCommand CancelTestCommand
        {
            get
            {
                if (_cancelTestCommand == null)
                {
                    _cancelTestCommand = new DelegateCommand(
                        (p) =>
                        {
                            CancelTest();
                        },
                        (p) => { return true; });
                }
                return _cancelTestCommand;
            }
        }

        /// <summary>
        /// Only cancels the token passed to the running ValidateConfig. The steps after it inside
        /// the same Task.Run, such as the write and the compilation, still run unless
        /// ValidateConfig throws.
        /// </summary>
        private void CancelTest()
        {
            BusyContent = "Cancelling...";
            cts.Cancel();
        }

        #endregion

        #region ContextMenu

        /// <summary>
        /// Compose the context menu instance and add menu items.
        /// This ComposeContextMenu is called from the MenuItemsView
        /// </summary>
        public override void ComposeContextMenu()
        {
            // The REMOVE and CLEARLIST keys are handled by RunContext; the boolean constructor
            // adds a separator between them.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_RemoveFromList, RunContextCommand));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("CLEARLIST", Resources.ContextMenu_ClearList, RunContextCommand));
        }

        /// <summary>
        /// Invokes when a context menu item is clicked.
        /// </summary>
        /// <param name="param">The parameter.</param>
        protected override void RunContext(string param)
        {
            // Keys are compared after ToUpper, and unknown keys are ignored. REMOVE needs
            // SelectedMRUConfig to be set: a null selection passes null parts to Path.Combine,
            // which throws ArgumentNullException.
            switch (param.ToUpper())
            {
                case "REMOVE":
                    MRUManager.RemoveMRU(Path.Combine(SelectedMRUConfig?.FolderPath, SelectedMRUConfig?.FileName));
                    break;

                case "CLEARLIST":
                    // The bound list is cleared first, then the MRU manager clears its stored
                    // entries.
                    RecentMRUConfigs.Clear();
                    MRUManager.ClearAllMRU();
                    break;

                default:
                    break;
            }
        }

        #endregion ContextMenu

        #region Dispose

        private bool _disposed;

        /// <summary>
        /// Releases the configuration lock and unsubscribes only on an explicit Dispose. The
        /// _disposed flag keeps a second call from releasing again, while the base implementation
        /// is called every time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Release configuration lock
                    CleanupConfigurationLock();
                    // Unsubscribe
                    Unsubscribe();
                }
                _disposed = true;
            }

            // Call base class implementation
            base.Dispose(disposing);
        }

        /// <summary>
        /// The finalizer passes false, so it does not release the configuration lock.
        /// </summary>
        ~MainViewModel()
        {
            Dispose(false);
        }
        #endregion Dispose


        public DelegateCommand RibbonClickedCommand { get; private set; }

        private void InitializeCommands()
        {
            // Uses the execute-only constructor; the handler casts its parameter with as.
            RibbonClickedCommand = new DelegateCommand(ChangeViewModelByRibbon);
        }

        /// <summary>
        /// TreeViewItems[0] and its first child are read before the switch, so every key needs a
        /// loaded tree. An empty tree throws ArgumentOutOfRangeException even for keys that ignore
        /// them. Keys are upper-cased, and unknown keys do nothing.
        /// </summary>
        private void ChangeViewModelByRibbon(object o)
        {
            var controller = o as string;
            var viewmodel = TreeViewItems[0] as BaseConfigurationViewModel;
            var accounts = TreeViewItems[0].Children[0] as BaseAccountsViewModel;
            switch (controller.ToUpper())
            {
                case "CONFIGURATION":
                    CurrentPageViewModel = viewmodel;
                    break;

                case "CONFIGURATIONLOAD":
                    CurrentPageViewModel = viewmodel;
                    // Navigates to the configuration page first, then runs the load command, which
                    // opens the file dialog.
                    BrowseAndLoadConfigCommand.Execute(null);
                    break;


                case "CONFIGURATIONSAVE":
                    SaveConfigCommand.Execute(null);
                    break;


                case "CONFIGURATIONACTIVATE":
                    ActivateConfigCommand.Execute(null);
                    break;


                case "CONFIGURATIONPUBLISH":
                    PublishConfigCommand.Execute(null);
                    break;


                case "LICENSE":
                case "LICENSELOAD":
                case "LICENSEREQUEST":
                    CurrentPageViewModel = TreeViewItems.FirstOrDefault(p => p is LicenseViewModel);
                    // Plain LICENSE only navigates. LICENSEREQUEST also saves a license request
                    // file, and LICENSELOAD also opens the load-license command.
                    if (controller.Equals("LICENSEREQUEST", StringComparison.OrdinalIgnoreCase))
                    {
                        (CurrentPageViewModel as LicenseViewModel).SaveLicenseRequestFileCommand.Execute(null);
                    }
                    else if (controller.ToUpper().Equals("LICENSELOAD", StringComparison.OrdinalIgnoreCase))
                    {
                        (CurrentPageViewModel as LicenseViewModel).LoadLicenseFileCommand.Execute(null);
                    }
                    break;


                case "SHOWSTRUCTURELOG":
                    // Runs the logging page's structure log command without navigating to that
                    // page.
                    var loggingViewModel = TreeViewItems.FirstOrDefault(p => p is LoggingViewModel);
                    (loggingViewModel as LoggingViewModel).ShowStructureLogCommand.Execute(null);
                    break;


                case "GENERATESEPARATOR":
                    // Opens the separator sheet dialog modeless, owned by the first application
                    // window.
                    SeparatorSheetsDialogViewModel separatorSheetsDialogViewModel = new SeparatorSheetsDialogViewModel();
                    SeparatorSheetsDialog separatorSheetsDialog = new SeparatorSheetsDialog()
                    {
                        Owner = Application.Current.Windows[0],
                        DataContext = separatorSheetsDialogViewModel
                    };
                    separatorSheetsDialog.Show();
                    break;


                case "LOGGING":
                    CurrentPageViewModel = TreeViewItems.FirstOrDefault(p => p is LoggingViewModel);
                    break;


                case "SERVICES":
                    CurrentPageViewModel = TreeViewItems.FirstOrDefault(p => p is ServiceViewModel);
                    break;


                case "ACCOUNTADD":
                    // Accounts are always added through the accounts view model under the
                    // configuration node, whatever page is showing.
                    accounts.AddAccount();
                    break;


                case "ACCOUNTREMOVE":
                    // Removing works only while the accounts page is the current page; on any
                    // other page this key does nothing.
                    if (CurrentPageViewModel is BaseAccountsViewModel)
                    {
                        (CurrentPageViewModel as BaseAccountsViewModel).RemoveAccount();
                    }
                    break;
            }
        }

    }
}
