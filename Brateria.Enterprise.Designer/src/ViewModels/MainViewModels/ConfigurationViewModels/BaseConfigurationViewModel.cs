/*
 * Backs the configuration node of the designer's tree. It exposes sections of a CoreSettings
 * object (folders, Abbyy engine paths and license keys, archive purge options, database storage
 * flags and error alert mail) as bindable properties, and each setter writes straight into those
 * settings and raises change notification. Lazily built commands route UI actions to private
 * handlers: browse dialogs, a background purge that CancelTestCommand can cancel through the
 * shared _cts, project-wide id assignment and regeneration, removal of unreferenced components,
 * and applying a migration file. ProjectId lives in Global.LoadedConfigId. The error-handling
 * properties go through CoreSettings.MainErrorHandlingSettings rather than through _baseSettings.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Interfaces;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels
{
    /// <summary>
    /// The base constructor receives the same localized title that Name returns, so the tree header
    /// and Name always agree.
    /// </summary>
    public class BaseConfigurationViewModel : TreeViewHeaderViewModel, IRelationalDataBaseViewModel
    {
        /// <summary>
        /// PurgeNow creates a new source for each run and disposes it in its finally block, and
        /// CancelTest cancels it, so it is only meaningful while a purge is running.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Every settings-backed property reads from or writes to this object at access time; no
        /// copies are kept.
        /// </summary>
        private CoreSettings _baseSettings;
        private List<ValidateResult> _validateList;
        /// <summary>
        /// The constructor fills this list with one view model per relational database type.
        /// SelectedDbTypeViewModel picks from it by DbType.
        /// </summary>
        private List<BaseDbTypeViewModel> _dbTypeViewModels;
        /// <summary>
        /// RegenerateComponentIds writes the rewritten XML to this path and then reloads the
        /// settings from it.
        /// </summary>
        private string _configFile;
        /// <summary>
        /// ApplyMigrationFile reads this path, and ApplyMigrationFileCommand's CanExecute checks
        /// that it exists on disk.
        /// </summary>
        private string _migrationFile;
        /// <summary>
        /// Both key lists are built on first read with "&lt;Default&gt;" as their first entry, and
        /// the refresh commands rebuild them.
        /// </summary>
        private RadObservableCollection<string> _abbyyLicenseKeyList;
        private RadObservableCollection<string> _abbyyLicenseDesignerKeyList;
        /// <summary>
        /// Set back to false whenever the selected database type changes, so a new type starts out
        /// as not validated.
        /// </summary>
        private bool _isDatabaseValid;
        /// <summary>
        /// Stays null until outgoing mail profiles exist. See OutgoingMailSettingsVm.
        /// </summary>
        private ProfileStringSelectViewModel _outgoingMailSettingsVm;
        /// <summary>
        /// Each field caches the DelegateCommand that its matching property creates on first read.
        /// </summary>
        private DelegateCommand _generateProjectIdCommand, _regenerateComponentIdsCommand, _makeAllWorkflowsDtCommand, _cleanupAllUnusedCommand, _browseTempFolderCommand, _browseAbbyyTempFolderCommand, _browseAbbyyFolderCommand, _browseAbbyyFolderDesignerCommand, _browseAbbyyLicensePathCommand, _refreshAbbyyLicenseListDesignerCommand, _refreshAbbyyLicenseListCommand, _purgeNowCommand, _browseMigrationFileCommand, _applyMigrationFileCommand;
        private bool _isBusy;
        private string _busyContent;
        private DelegateCommand _cancelTestCommand;

        /// <summary>
        /// Both database view models share baseSettings.DataBaseSettings, so whichever one the user
        /// edits changes the same settings object that SelectedDbTypeViewModel matches on.
        /// </summary>
        public BaseConfigurationViewModel(CoreSettings baseSettings, TreeViewItemViewModel parent)
            : base(true, Resources.ConfigurationView_Title, parent)
        {
            Icon = "/Brateria.Enterprise.Designer;component/Images/a.configuration.png";
            _baseSettings = baseSettings;
            DbTypeViewModels.Add(new DbTypeSqlServerViewModel(baseSettings.DataBaseSettings, RelationalDbTypes.SqlServer, this, false));
            DbTypeViewModels.Add(new DbTypeOracleViewModel(baseSettings.DataBaseSettings, RelationalDbTypes.Oracle, this, false));
        }

        public string Name => Resources.ConfigurationView_Title;

        /// <summary>
        /// Replacing the object raises only "BaseSettings". The properties that read through it
        /// pick up the new object on their next read.
        /// </summary>
        public CoreSettings BaseSettings
        {
            get => _baseSettings;
            set
            {
                _baseSettings = value;
                OnPropertyChanged("BaseSettings");
            }
        }

        public string ConfigFile
        {
            get => _configFile;
            set
            {
                _configFile = value;
                OnPropertyChanged("ConfigFile");
            }
        }

        /// <summary>
        /// Backed by Global.LoadedConfigId rather than a field, so every reader of that global sees
        /// the same value this property shows.
        /// </summary>
        public Guid ProjectId
        {
            get => Global.LoadedConfigId;
            set
            {
                Global.LoadedConfigId = value;
                OnPropertyChanged("ProjectId");
            }
        }

        public bool IsProfileSaveVisible => true;

        /// <summary>
        /// The getter returns the list entry whose DbType matches the stored type, or null if none
        /// matches. The setter acts only on a real change: it writes the new type into the shared
        /// DataBaseSettings and clears IsDatabaseValid so the new type must be checked again.
        /// </summary>
        public BaseDbTypeViewModel SelectedDbTypeViewModel
        {
            get => DbTypeViewModels.Find(i => i.DbType == _baseSettings.DataBaseSettings.DbType);
            set
            {
                if (_baseSettings.DataBaseSettings.DbType != value.DbType)
                {
                    _baseSettings.DataBaseSettings.DbType = value.DbType;
                    OnPropertyChanged("SelectedDbTypeViewModel");
                    IsDatabaseValid = false;
                }
            }
        }

        public List<BaseDbTypeViewModel> DbTypeViewModels => _dbTypeViewModels ?? (_dbTypeViewModels = new List<BaseDbTypeViewModel>());
        /// <summary>
        /// The assignment runs when the value is blank or differs from the current path, so setting
        /// the same non-blank path twice does nothing. InvalidateCanExecute makes the Apply button
        /// re-run its File.Exists check for the new path.
        /// </summary>
        public string MigrationFile
        {
            get => _migrationFile;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || !value.Equals(_migrationFile))
                {
                    _migrationFile = value;
                    OnPropertyChanged("MigrationFile");
                    ApplyMigrationFileCommand.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// Maps to FolderSettings.TempFolder in the settings, not to a property with this name.
        /// </summary>
        public string WorkingFolder
        {
            get => BaseSettings.FolderSettings.TempFolder;
            set
            {
                BaseSettings.FolderSettings.TempFolder = value;
                OnPropertyChanged("WorkingFolder");
            }
        }

        public string AbbyyWorkingFolder
        {
            get => BaseSettings.FolderSettings.AbbyyTempFolder;
            set
            {
                BaseSettings.FolderSettings.AbbyyTempFolder = value;
                OnPropertyChanged("AbbyyWorkingFolder");
            }
        }

        /// <summary>
        /// Maps to FolderSettings.IsNoDeletion.
        /// </summary>
        public bool WorkingFolderNoDeletion
        {
            get => BaseSettings.FolderSettings.IsNoDeletion;
            set
            {
                BaseSettings.FolderSettings.IsNoDeletion = value;
                OnPropertyChanged("WorkingFolderNoDeletion");
            }
        }

        public string AbbyyFolder
        {
            get => BaseSettings.AbbyyFolder;
            set
            {
                BaseSettings.AbbyyFolder = value;
                OnPropertyChanged("AbbyyFolder");
            }
        }

        public string AbbyyLicensePath
        {
            get => BaseSettings.AbbyyLicensePath;
            set
            {
                BaseSettings.AbbyyLicensePath = value;
                OnPropertyChanged("AbbyyLicensePath");
            }
        }

        /// <summary>
        /// Write-only: a binding can push a password into the settings, but nothing reads it back
        /// through this view model.
        /// </summary>
        public string AbbyyLicensePassword
        {
            set
            {
                BaseSettings.AbbyyLicensePassword = value;
                OnPropertyChanged("AbbyyLicensePassword");
            }
        }

        /// <summary>
        /// A real change stores the folder, clears the designer license key and unloads the engine.
        /// Notifications for both properties are raised even when the value is unchanged, and the
        /// key notification makes its getter return "&lt;Default&gt;" after the clear.
        /// </summary>
        public string AbbyyFolderDesigner
        {
            get => BaseSettings.AbbyyFolderDesigner;
            set
            {
                if (BaseSettings.AbbyyFolderDesigner != value)
                {
                    BaseSettings.AbbyyFolderDesigner = value;
                    BaseSettings.AbbyyLicenseKeyDesigner = "";
                    AbbyyEngine.UnloadEngine();
                }
                OnPropertyChanged("AbbyyFolderDesigner");
                OnPropertyChanged("AbbyyLicenseDesignerKey");
            }
        }

        /// <summary>
        /// Empty or whitespace keys are shown as "&lt;Default&gt;", and the setter turns null or
        /// "&lt;Default&gt;" back into an empty string. The setter stores nothing unless the
        /// AbbyyFolder directory exists, but it still notifies, so a binding rereads the unchanged
        /// key. For example, picking "X" while the folder is missing leaves the old key displayed.
        /// </summary>
        public string AbbyyLicenseKey
        {
            get => !string.IsNullOrWhiteSpace(BaseSettings.AbbyyLicenseKey) ? BaseSettings.AbbyyLicenseKey : "<Default>";
            set
            {
                if (Directory.Exists(AbbyyFolder))
                {
                    if (value?.Equals("<Default>") ?? true)
                    {
                        _baseSettings.AbbyyLicenseKey = "";
                    }
                    else
                    {
                        _baseSettings.AbbyyLicenseKey = value;
                    }
                }
                OnPropertyChanged("AbbyyLicenseKey");
            }
        }

        /// <summary>
        /// Works like AbbyyLicenseKey but also applies the license to the engine at once. Choosing
        /// "&lt;Default&gt;" falls back to the non-designer AbbyyLicenseKey. Because
        /// "&lt;Default&gt;" never equals the stored empty string, choosing it again still runs the
        /// branch and reapplies the license.
        /// </summary>
        public string AbbyyLicenseDesignerKey
        {
            get => !string.IsNullOrWhiteSpace(BaseSettings.AbbyyLicenseKeyDesigner) ? BaseSettings.AbbyyLicenseKeyDesigner : "<Default>";
            set
            {
                if (value != _baseSettings.AbbyyLicenseKeyDesigner && Directory.Exists(AbbyyFolderDesigner))
                {
                    if (value?.Equals("<Default>") ?? true)
                    {
                        _baseSettings.AbbyyLicenseKeyDesigner = "";
                        AbbyyEngine.SetLicense(BaseSettings.AbbyyLicenseKey);
                    }
                    else
                    {
                        _baseSettings.AbbyyLicenseKeyDesigner = value;
                        AbbyyEngine.SetLicense(value);
                    }
                }
                OnPropertyChanged("AbbyyLicenseDesignerKey");
            }
        }

        /// <summary>
        /// The first read builds the list as "&lt;Default&gt;" plus the stored key, if there is
        /// one. After that the same instance is returned until RefreshAbbyyLicenseList repopulates
        /// it.
        /// </summary>
        public RadObservableCollection<string> AbbyyLicenseKeyList
        {
            get
            {
                if (_abbyyLicenseKeyList == null)
                {
                    _abbyyLicenseKeyList = new RadObservableCollection<string>() { "<Default>" };
                    if (!string.IsNullOrWhiteSpace(BaseSettings.AbbyyLicenseKey))
                    {
                        _abbyyLicenseKeyList.Add(BaseSettings.AbbyyLicenseKey);
                    }
                }
                return _abbyyLicenseKeyList;
            }
        }

        /// <summary>
        /// Built the same way as AbbyyLicenseKeyList, but from the designer key.
        /// RefreshAbbyyLicenseListDesigner repopulates it.
        /// </summary>
        public RadObservableCollection<string> AbbyyLicenseDesignerKeyList
        {
            get
            {
                if (_abbyyLicenseDesignerKeyList == null)
                {
                    _abbyyLicenseDesignerKeyList = new RadObservableCollection<string>() { "<Default>" };
                    if (!string.IsNullOrWhiteSpace(BaseSettings.AbbyyLicenseKeyDesigner))
                    {
                        _abbyyLicenseDesignerKeyList.Add(BaseSettings.AbbyyLicenseKeyDesigner);
                    }
                }
                return _abbyyLicenseDesignerKeyList;
            }
        }

        /// <summary>
        /// Collapsed when there is no cached license, when the license has no addons, or when the
        /// addons do not include Addons.AbbyyBase.
        /// </summary>
        public Visibility AbbyyVisibility => LicenseViewModel.LicenseCached?.Addons?.Contains(Addons.AbbyyBase) ?? false ? Visibility.Visible : Visibility.Collapsed;
        public List<ValidateResult> ValidateList
        {
            get => _validateList;
            set
            {
                _validateList = value;
                OnPropertyChanged("ValidateList");
            }
        }

        /// <summary>
        /// A new list is built on every read, from this fixed set of month choices.
        /// </summary>
        public List<int> AvailablePurgeMonths => new[] { 0, 1, 2, 3, 4, 5, 6, 9, 12, 18, 24, 36, 60, 120, 180, 240, 300, 999 }.ToList();
        public int PurgeMonths
        {
            get => BaseSettings.ArchivePurgeSettings.PurgeMonths;
            set
            {
                BaseSettings.ArchivePurgeSettings.PurgeMonths = value;
                OnPropertyChanged("PurgeMonths");
            }
        }

        public bool IsPurgeArchivedFiles
        {
            get => BaseSettings.ArchivePurgeSettings.IsPurgeArchivedFiles;
            set
            {
                BaseSettings.ArchivePurgeSettings.IsPurgeArchivedFiles = value;
                OnPropertyChanged("IsPurgeArchivedFiles");
            }
        }

        public bool IsPurgeArchivedMessage
        {
            get => BaseSettings.ArchivePurgeSettings.IsPurgeArchivedMessage;
            set
            {
                BaseSettings.ArchivePurgeSettings.IsPurgeArchivedMessage = value;
                OnPropertyChanged("IsPurgeArchivedMessage");
            }
        }

        public bool IsPurgeDatabase
        {
            get => BaseSettings.ArchivePurgeSettings.IsPurgeDatabase;
            set
            {
                BaseSettings.ArchivePurgeSettings.IsPurgeDatabase = value;
                OnPropertyChanged("IsPurgeDatabase");
            }
        }

        public LicensedServer SelectedPurgeServer
        {
            get => BaseSettings.ArchivePurgeSettings.PurgeServer;
            set
            {
                BaseSettings.ArchivePurgeSettings.PurgeServer = value;
                OnPropertyChanged("SelectedPurgeServer");
            }
        }

        /// <summary>
        /// The purge server choices come from the licensed server list, not from the settings.
        /// </summary>
        public List<LicensedServer> PurgeServerList => LicenseSettings.Servers;
        public bool IsStoreInfoFrom
        {
            get => BaseSettings.DataBaseSettings.IsStoreInfoFrom;
            set
            {
                BaseSettings.DataBaseSettings.IsStoreInfoFrom = value;
                OnPropertyChanged("IsStoreInfoFrom");
            }
        }

        public bool IsStoreInfoSubject
        {
            get => BaseSettings.DataBaseSettings.IsStoreInfoSubject;
            set
            {
                BaseSettings.DataBaseSettings.IsStoreInfoSubject = value;
                OnPropertyChanged("IsStoreInfoSubject");
            }
        }

        public bool IsStoreInfoAttachments
        {
            get => BaseSettings.DataBaseSettings.IsStoreInfoAttachments;
            set
            {
                BaseSettings.DataBaseSettings.IsStoreInfoAttachments = value;
                OnPropertyChanged("IsStoreInfoAttachments");
            }
        }

        /// <summary>
        /// The three mail-storage options are shown only when the loaded plugin is
        /// Applications.MailImport.
        /// </summary>
        public Visibility IsStoreInfoMailVisibility => Global.LoadedPlugin == Applications.MailImport ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Notifies only on an actual change, so setting the same value again raises no event.
        /// </summary>
        public bool IsDatabaseValid
        {
            get => _isDatabaseValid;
            set
            {
                if (_isDatabaseValid != value)
                {
                    _isDatabaseValid = value;
                    OnPropertyChanged("IsDatabaseValid");
                }
            }
        }

        /// <summary>
        /// This setter and the other two alert-mail setters also raise IsSendAlertMail, because
        /// that value is computed from all three.
        /// </summary>
        public bool SendAlertMailOnActivityTimeout
        {
            get => CoreSettings.MainErrorHandlingSettings.SendAlertMailOnActivityTimeout;
            set
            {
                CoreSettings.MainErrorHandlingSettings.SendAlertMailOnActivityTimeout = value;
                OnPropertyChanged("SendAlertMailOnActivityTimeout");
                OnPropertyChanged("IsSendAlertMail");
            }
        }

        public int ActivityTimeout
        {
            get => CoreSettings.MainErrorHandlingSettings.ActivityTimeout;
            set
            {
                CoreSettings.MainErrorHandlingSettings.ActivityTimeout = value;
                OnPropertyChanged("ActivityTimeout");
            }
        }

        public int ErrorNotificationInterval
        {
            get => CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval;
            set
            {
                CoreSettings.MainErrorHandlingSettings.ErrorNotificationInterval = value;
                OnPropertyChanged("ErrorNotificationInterval");
            }
        }

        public bool SendAlertMailOnInitialError
        {
            get => CoreSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError;
            set
            {
                CoreSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError = value;
                OnPropertyChanged("SendAlertMailOnInitialError");
                OnPropertyChanged("IsSendAlertMail");
            }
        }

        public bool SendAlertMailOnUnfinishedImport
        {
            get => CoreSettings.MainErrorHandlingSettings.SendAlertMailOnUnfinishedImport;
            set
            {
                CoreSettings.MainErrorHandlingSettings.SendAlertMailOnUnfinishedImport = value;
                OnPropertyChanged("SendAlertMailOnUnfinishedImport");
                OnPropertyChanged("IsSendAlertMail");
            }
        }

        /// <summary>
        /// True when at least one alert trigger is on. For example, with only the unfinished-import
        /// alert on, it is true.
        /// </summary>
        public bool IsSendAlertMail => (SendAlertMailOnInitialError || SendAlertMailOnUnfinishedImport || SendAlertMailOnActivityTimeout);

        public string OutgoingMailErrorTo
        {
            get => CoreSettings.MainErrorHandlingSettings.OutgoingMailErrorTo;
            set
            {
                CoreSettings.MainErrorHandlingSettings.OutgoingMailErrorTo = value;
                OnPropertyChanged("OutgoingMailErrorTo");
            }
        }

        /// <summary>
        /// The selector is created only when OutgoingMailSettingsProfiles is non-null and
        /// non-empty. Until then each read returns null and checks again, so profiles added later
        /// are picked up on the next read. IsSelectable and SettingsVisible both depend on whether
        /// this is null.
        /// </summary>
        public ProfileStringSelectViewModel OutgoingMailSettingsVm
        {
            get
            {
                if (_outgoingMailSettingsVm == null && ProfilesCollection.OutgoingMailSettingsProfiles != null && ProfilesCollection.OutgoingMailSettingsProfiles.Count > 0)
                {
                    _outgoingMailSettingsVm = new ProfileStringSelectViewModel(Resources.OutgoingMailSettingsView_Title, ProfilesCollection.OutgoingMailSettingsProfiles, CoreSettings.MainErrorHandlingSettings.OutgoingMailSettingsError, typeof(OutgoingMailSettingsViewModel), CoreSettings.MainErrorHandlingSettings, this);
                }
                return _outgoingMailSettingsVm;
            }
            set
            {
                _outgoingMailSettingsVm = value;
                OnPropertyChanged("OutgoingMailSettingsVm");
            }
        }

        public bool IsSelectable => OutgoingMailSettingsVm == null;
        public Visibility SettingsVisible => OutgoingMailSettingsVm != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Each command property creates its DelegateCommand on first read and caches it in its
        /// field. All of them except PurgeNowCommand and ApplyMigrationFileCommand pass a
        /// CanExecute that always returns true.
        /// </summary>
        public DelegateCommand GenerateProjectIdCommand
        {
            get { return _generateProjectIdCommand ?? (_generateProjectIdCommand = new DelegateCommand(p => { GenerateProjectId(); }, p => true)); }
        }

        public DelegateCommand RegenerateComponentIdsCommand
        {
            get { return _regenerateComponentIdsCommand ?? (_regenerateComponentIdsCommand = new DelegateCommand(p => { RegenerateComponentIds(); }, p => true)); }
        }

        public DelegateCommand MakeAllWorkflowsDtCommand
        {
            get { return _makeAllWorkflowsDtCommand ?? (_makeAllWorkflowsDtCommand = new DelegateCommand(p => { ConvertAllWorkflowsToDt(); }, p => true)); }
        }

        public DelegateCommand CleanupAllUnusedCommand
        {
            get { return _cleanupAllUnusedCommand ?? (_cleanupAllUnusedCommand = new DelegateCommand(p => { CleanupAllUnused(); }, p => true)); }
        }

        public DelegateCommand BrowseTempFolderCommand
        {
            get { return _browseTempFolderCommand ?? (_browseTempFolderCommand = new DelegateCommand(p => { BrowseTempFolder(); }, p => true)); }
        }

        public DelegateCommand BrowseAbbyyTempFolderCommand
        {
            get { return _browseAbbyyTempFolderCommand ?? (_browseAbbyyTempFolderCommand = new DelegateCommand(p => { BrowseAbbyyTempFolder(); }, p => true)); }
        }

        public DelegateCommand BrowseAbbyyFolderCommand
        {
            get { return _browseAbbyyFolderCommand ?? (_browseAbbyyFolderCommand = new DelegateCommand(p => { BrowseAbbyyFolder(); }, p => true)); }
        }

        public DelegateCommand BrowseAbbyyFolderDesignerCommand
        {
            get { return _browseAbbyyFolderDesignerCommand ?? (_browseAbbyyFolderDesignerCommand = new DelegateCommand(p => { BrowseAbbyyFolderDesigner(); }, p => true)); }
        }

        public DelegateCommand BrowseAbbyyLicensePathCommand
        {
            get { return _browseAbbyyLicensePathCommand ?? (_browseAbbyyLicensePathCommand = new DelegateCommand(p => { BrowseAbbyyLicensePath(); }, p => true)); }
        }

        public DelegateCommand RefreshAbbyyLicenseListDesignerCommand
        {
            get { return _refreshAbbyyLicenseListDesignerCommand ?? (_refreshAbbyyLicenseListDesignerCommand = new DelegateCommand(p => { RefreshAbbyyLicenseListDesigner(); }, p => true)); }
        }

        public DelegateCommand RefreshAbbyyLicenseListCommand
        {
            get { return _refreshAbbyyLicenseListCommand ?? (_refreshAbbyyLicenseListCommand = new DelegateCommand(p => { RefreshAbbyyLicenseList(); }, p => true)); }
        }

        /// <summary>
        /// Built with only an execute action and no CanExecute delegate.
        /// </summary>
        public DelegateCommand PurgeNowCommand
        {
            get { return _purgeNowCommand ?? (_purgeNowCommand = new DelegateCommand(p => { PurgeNow(); })); }
        }

        public DelegateCommand BrowseMigrationFileCommand
        {
            get { return _browseMigrationFileCommand ?? (_browseMigrationFileCommand = new DelegateCommand(p => { BrowseMigrationFile(); }, p => true)); }
        }

        public DelegateCommand ApplyMigrationFileCommand
        {
            // Enabled only for a non-blank path to a file that exists. The MigrationFile setter
            // asks for this check to run again after each change.
            get { return _applyMigrationFileCommand ?? (_applyMigrationFileCommand = new DelegateCommand(p => { ApplyMigrationFile(); }, p => !string.IsNullOrWhiteSpace(MigrationFile) && File.Exists(MigrationFile))); }
        }

        /// <summary>
        /// Notifies only on change. PurgeNow sets this around its background work.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// Updated by SendMessage from progress reports and by CancelTest.
        /// </summary>
        public string BusyContent
        {
            get => _busyContent;
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }

        public DelegateCommand CancelTestCommand => _cancelTestCommand ?? (_cancelTestCommand = new DelegateCommand(p => CancelTest(), p => true));

        /// <summary>
        /// Shows the cancelling text first, then signals the token that PurgeNow passed to both
        /// Task.Run and ReportDataHandler.
        /// </summary>
        private void CancelTest()
        {
            BusyContent = "Cancelling...";
            _cts.Cancel();
        }

        /// <summary>
        /// Declared async void so it can be a command action. All exceptions are caught inside, so
        /// nothing escapes to the caller. The work runs only after the user confirms the prompt,
        /// which shows the chosen month count.
        /// </summary>
        protected async void PurgeNow()
        {
            if (MessageHandler.SendConfirm(Resources.Message_Database_Title, string.Format(Resources.Message_PurgeNow, PurgeMonths.ToString())))
            {
                try
                {
                    // Progress<T> captures the synchronization context of the thread it is created
                    // on. Creating it here, on the command's thread, means SendMessage runs there
                    // rather than on the worker thread.
                    var progress = new Progress<ProgressMessage>(data => { SendMessage(data); });
                    _cts = new CancellationTokenSource();
                    var dataHandler = new ReportDataHandler(null, progress, _cts.Token);
                    MessageHandler.SendMessage(Resources.Message_PurgingStarted);
                    var history = new PurgeHistory();
                    var filesPurged = 0;
                    var processesPurged = 0;
                    IsBusy = true;
                    // The file purge runs when either archive option is on, and the database purge
                    // runs when IsPurgeDatabase is on. If both options are off, the task does
                    // nothing and both counts stay 0. A token that is cancelled before the task
                    // starts makes the await throw OperationCanceledException.
                    await Task.Run(() =>
                    {
                        if (IsPurgeArchivedFiles || IsPurgeArchivedMessage)
                        {
                            filesPurged = dataHandler.PurgeArchivedFiles(BaseSettings.DataBaseSettings, 0, BaseSettings.ArchivePurgeSettings, history);
                        }
                        if (IsPurgeDatabase)
                        {
                            processesPurged = dataHandler.PurgeDatabase(BaseSettings.DataBaseSettings, 0, BaseSettings.ArchivePurgeSettings, history);
                        }
                    }, _cts.Token);

                    // The counters are read after the await, so they hold whatever the task
                    // assigned. For example, with only the database purge enabled, filesPurged is
                    // still 0 in the popup.
                    IsBusy = false;
                    MessageHandler.SendPopupMessage(Resources.Message_PurgingDatabase_Title, string.Format(Resources.Message_PurgingEnded, processesPurged, filesPurged));
                }
                catch (OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    MessageHandler.SendPopupError(Resources.Message_Error_PurgingDatabase_Title, ex.Message);
                }
                finally
                {
                    // Runs on success, on cancellation and on failure, so the token source is
                    // always disposed and the busy indicator is always cleared.
                    _cts.Dispose();
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// The dialog opens in the current folder only if that folder exists. Cancelling the dialog
        /// leaves the setting unchanged.
        /// </summary>
        private void BrowseTempFolder()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(WorkingFolder) && Directory.Exists(WorkingFolder))
            {
                browser.InitialDirectory = WorkingFolder;
            }
            if (browser.FolderBrowserDialog())
            {
                WorkingFolder = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// Follows the same pattern as BrowseTempFolder, for the Abbyy temporary folder.
        /// </summary>
        private void BrowseAbbyyTempFolder()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(AbbyyWorkingFolder) && Directory.Exists(AbbyyWorkingFolder))
            {
                browser.InitialDirectory = AbbyyWorkingFolder;
            }
            if (browser.FolderBrowserDialog())
            {
                AbbyyWorkingFolder = browser.SelectedLocation;
            }
        }
        /// <summary>
        /// Creates one new GUID, stores it globally through ProjectId, then stamps it on every
        /// profile, flow profile, locator, validation rule, field formatter and database item. The
        /// profile collections go through ToList because ForEach is a List&lt;T&gt; method, while
        /// AllItems is used with ForEach directly.
        /// </summary>
        private void GenerateProjectId()
        {
            ProjectId = Guid.NewGuid();
            ProfilesCollection.AllProfiles.ToList().ForEach(p => p.ProjectId = ProjectId);
            ProfilesCollection.AllFlowProfiles.ToList().ForEach(p => p.ProjectId = ProjectId);
            LocatorsCollection.AllItems.ForEach(p => p.ProjectId = ProjectId);
            ValidationRulesCollection.AllItems.ForEach(p => p.ProjectId = ProjectId);
            FieldFormattersCollection.AllItems.ForEach(p => p.ProjectId = ProjectId);
            DatabasesCollection.AllItems.ForEach(p => p.ProjectId = ProjectId);
        }

        /// <summary>
        /// Maps each component id to a new GUID: non-default profiles and flow profiles, locators,
        /// rules, formatters, databases, accounts, and each account's rulesflow activities. It then
        /// rewrites every textual occurrence in the serialized XML, so references change along with
        /// the definitions. If an id appears twice, Dictionary.Add throws before anything is
        /// written, and the catch only shows a popup.
        /// </summary>
        private void RegenerateComponentIds()
        {
            if (MessageHandler.SendConfirm("Component Id regeneration", "Are you sure you want to regenerate all internal component Ids? This action will automatically save the current configuration and cannot be undone."))
            {
                try
                {
                    Dictionary<Guid, Guid> dict = new Dictionary<Guid, Guid>();
                    ProfilesCollection.AllProfiles.Where(q => !q.IsDefault).Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    ProfilesCollection.AllFlowProfiles.Where(q => !q.IsDefault).Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    LocatorsCollection.AllItems.Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    ValidationRulesCollection.AllItems.Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    FieldFormattersCollection.AllItems.Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    DatabasesCollection.AllItems.Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    CoreSettings.AccountList.Select(p => p.Id).ToList().ForEach(i => dict.Add(i, Guid.NewGuid()));
                    foreach (var account in CoreSettings.AccountList)
                    {
                        account.Rulesflow.Activities.ForEach(i => dict.Add(i.Id, Guid.NewGuid()));
                    }
                    // Replace is an exact, case-sensitive text match against Guid.ToString()
                    // output. For example, with a map a→b, every "a" string in the XML becomes
                    // "b", but the same id written in another format or case is left as it is.
                    string xmlString = _baseSettings.SaveToXml("");
                    foreach (var kvPair in dict)
                    {
                        xmlString = xmlString.Replace(kvPair.Key.ToString(), kvPair.Value.ToString());
                    }
                    // Overwrites the configuration file in UTF-8 and then reloads the settings
                    // from it, so the in-memory objects carry the new ids before the application
                    // shuts down.
                    File.WriteAllText(_configFile, xmlString, System.Text.Encoding.UTF8);
                    _baseSettings.LoadFromXml(_configFile, false, true);
                    MessageHandler.SendPopupMessage("Component Id regeneration", "All component Ids were successfully regenerated. Designer will now be closed and must be restarted.");
                    // Closes each open window and then shuts the application down, because the
                    // designer must be restarted after the ids change.
                    foreach (Window window in Application.Current.Windows)
                    {
                        window.Close();
                    }
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    MessageHandler.SendPopupMessage("Error regenerating component Ids", ex.Message);
                }
            }
        }

        /// <summary>
        /// Only items in WorkflowProfiles that are Workflow instances and that
        /// WorkflowHelper.IsConvertibleToDt accepts are converted. The loop runs over a ToList
        /// copy, so changes ConvertFlowToDt makes to the collection do not disturb it.
        /// </summary>
        private void ConvertAllWorkflowsToDt()
        {
            if (MessageHandler.SendConfirm("Workflow conversion", "Are you sure you want to convert all eligible workflows to their DT Redaction flow? Existing profiles will not be created or modified."))
            {
                var workflows = ProfilesCollection.WorkflowProfiles.OfType<Workflow>().ToList();
                foreach (var workflow in workflows.Where(WorkflowHelper.IsConvertibleToDt))
                {
                    WorkflowHelper.ConvertFlowToDt(workflow);
                }
            }
        }

        /// <summary>
        /// First removes accounts with fewer than two rulesflow activities. It then repeats passes
        /// that serialize the settings and count case-insensitive occurrences of each candidate id.
        /// Candidates are the ids of non-default profiles, locators, rules, formatters and
        /// databases. An id found fewer than two times is removed from every collection. Example:
        /// rule R is referenced only by locator L, and L appears once. Pass one removes L, pass two
        /// sees R's count fall to one and removes it, and pass three finds nothing and stops.
        /// </summary>
        private void CleanupAllUnused()
        {
            if (MessageHandler.SendConfirm("Global cleanup", "Are you remove all unused components and empty accounts?"))
            {
                try
                {
                    CoreSettings.AccountList.RemoveAll(p => p.Rulesflow.Activities.Count < 2);
                    // Seeded with one placeholder entry only so the while condition holds on the
                    // first check. Each pass clears the list before collecting ids.
                    List<Guid> deleteList = new List<Guid>() { default(Guid) };
                    while (deleteList.Any())
                    {
                        List<Guid> guidList = new List<Guid>();
                        deleteList.Clear();
                        guidList.AddRange(ProfilesCollection.AllProfiles.Where(q => !q.IsDefault).Select(p => p.Id));
                        guidList.AddRange(LocatorsCollection.AllItems.Select(p => p.Id));
                        guidList.AddRange(ValidationRulesCollection.AllItems.Select(p => p.Id));
                        guidList.AddRange(FieldFormattersCollection.AllItems.Select(p => p.Id));
                        guidList.AddRange(DatabasesCollection.AllItems.Select(p => p.Id));
                        string cfgcontent = _baseSettings.SaveToXml("");
                        foreach (Guid g in guidList)
                        {
                            // Regex.Escape keeps the id's hyphens literal, and the count of
                            // matches is what decides whether the id is kept.
                            if (Regex.Matches(cfgcontent, Regex.Escape(g.ToString()), RegexOptions.IgnoreCase).Count < 2)
                            {
                                deleteList.Add(g);
                            }
                        }
                        // RemoveItem is called on every collection for each id, because the id
                        // list mixes ids from all of them.
                        foreach (Guid g in deleteList)
                        {
                            ProfilesCollection.RemoveItem(g);
                            LocatorsCollection.RemoveItem(g);
                            ValidationRulesCollection.RemoveItem(g);
                            FieldFormattersCollection.RemoveItem(g);
                            DatabasesCollection.RemoveItem(g);
                        }
                    }
                    MessageHandler.SendPopupMessage("Global cleanup", "All unused components were succesfully removed");
                }
                catch (Exception ex)
                {
                    MessageHandler.SendPopupMessage("Error regenerating component Ids", ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the same browse pattern as BrowseTempFolder, for the Abbyy engine folder.
        /// </summary>
        private void BrowseAbbyyFolder()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(AbbyyFolder) && Directory.Exists(AbbyyFolder))
            {
                browser.InitialDirectory = AbbyyFolder;
            }
            if (browser.FolderBrowserDialog())
            {
                AbbyyFolder = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// Assigning through the property means choosing a different folder also clears the
        /// designer key and unloads the engine.
        /// </summary>
        private void BrowseAbbyyFolderDesigner()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(AbbyyFolderDesigner) && Directory.Exists(AbbyyFolderDesigner))
            {
                browser.InitialDirectory = AbbyyFolderDesigner;
            }
            if (browser.FolderBrowserDialog())
            {
                AbbyyFolderDesigner = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// Reading AbbyyLicenseKeyList first forces the list to be built, so _abbyyLicenseKeyList
        /// is non-null on the next line. If GetLicenseKeys throws, the list keeps only
        /// "&lt;Default&gt;" and an error popup is shown.
        /// </summary>
        private void RefreshAbbyyLicenseList()
        {
            try
            {
                AbbyyLicenseKeyList.Clear();
                _abbyyLicenseKeyList.Add("<Default>");
                AbbyyLicenseKeyList.AddRange(AbbyyEngine.GetLicenseKeys());
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError("Error loading ABBYY designer licenses", ex.Message);
            }
        }

        /// <summary>
        /// Same steps as RefreshAbbyyLicenseList, but for the designer list. Both lists are filled
        /// from the same AbbyyEngine.GetLicenseKeys call.
        /// </summary>
        private void RefreshAbbyyLicenseListDesigner()
        {
            try
            {
                AbbyyLicenseDesignerKeyList.Clear();
                AbbyyLicenseDesignerKeyList.Add("<Default>");
                AbbyyLicenseDesignerKeyList.AddRange(AbbyyEngine.GetLicenseKeys());
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError("Error loading ABBYY designer licenses", ex.Message);
            }
        }

        /// <summary>
        /// Opens a file dialog filtered to .ActivationToken files, starting in the folder of the
        /// current path when that folder exists. Path.GetDirectoryName returns null for a root
        /// path, and Directory.Exists returns false for null, so such a path simply gets no initial
        /// folder.
        /// </summary>
        private void BrowseAbbyyLicensePath()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(AbbyyLicensePath) && Directory.Exists(Path.GetDirectoryName(AbbyyLicensePath)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(AbbyyLicensePath);
            }
            browser.DefaultExtension = ".ActivationToken";
            browser.DefaultFilter = "ABBYY License Activation Token (.ActivationToken)|*.ActivationToken";
            if (!string.IsNullOrWhiteSpace(AbbyyLicensePath) && Directory.Exists(Path.GetDirectoryName(AbbyyLicensePath)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(AbbyyLicensePath);
            }
            if (browser.OpenFileDialog())
            {
                AbbyyLicensePath = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// Uses the same dialog pattern for .omf files. Setting MigrationFile afterwards makes the
        /// Apply command check the new path again.
        /// </summary>
        private void BrowseMigrationFile()
        {
            var browser = new BrowseHandler();
            if (!string.IsNullOrWhiteSpace(MigrationFile) && Directory.Exists(Path.GetDirectoryName(MigrationFile)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(MigrationFile);
            }
            browser.DefaultExtension = ".omf";
            browser.DefaultFilter = "Brateria Migration File (.omf)|*.omf";
            if (!string.IsNullOrWhiteSpace(MigrationFile) && Directory.Exists(Path.GetDirectoryName(MigrationFile)))
            {
                browser.InitialDirectory = Path.GetDirectoryName(MigrationFile);
            }
            if (browser.OpenFileDialog())
            {
                MigrationFile = browser.SelectedLocation;
            }
        }

        /// <summary>
        /// After the settings apply the file, only WorkingFolder and OutgoingMailErrorTo are
        /// re-notified, and each database view model refreshes its own view. Other properties show
        /// new values only when they are read again. Any exception is shown in an error popup with
        /// its message.
        /// </summary>
        private void ApplyMigrationFile()
        {
            try
            {
                BaseSettings.ApplyMigrationFile(_migrationFile);
                OnPropertyChanged("WorkingFolder");
                OnPropertyChanged("OutgoingMailErrorTo");
                foreach (var vm in DbTypeViewModels)
                {
                    vm.UpdateView();
                }
                MessageHandler.SendPopupMessage(Resources.Message_MigrationFile_Title, Resources.Message_MigrationApplied);
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError(Resources.Message_Error_MigratingFile, ex.Message);
            }
        }

        /// <summary>
        /// The Progress&lt;T&gt; callback for PurgeNow. It mirrors each report into the busy
        /// indicator text and routes error-type reports to SendError and all others to SendMessage.
        /// </summary>
        private void SendMessage(ProgressMessage message)
        {
            BusyContent = message.Text;
            switch (message.Type)
            {
                case ProgressTypes.Error:
                    MessageHandler.SendError(message.Text);
                    break;
                default:
                    MessageHandler.SendMessage(message.Text);
                    break;
            }
        }

        public void UpdateDataGrid()
        {
        }

        /// <summary>
        /// Clears the children before adding, so repeated loads rebuild the single accounts node
        /// instead of adding duplicates.
        /// </summary>
        public override void LoadChildren()
        {
            Children.Clear();
            Children.Add(new BaseAccountsViewModel(BaseSettings, this));
        }
    }
}
