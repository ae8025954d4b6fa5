/*
 * Backs the logging settings node of the designer tree. Most properties read and write
 * CoreSettings.LoggingSettings directly, so edits go straight into the settings object. It also
 * builds one LoggingServerViewModel per installed Windows service named "BrateriaProcessService"
 * followed by more text, and passes LogFolder changes on to each of them. Commands refresh that
 * list, browse for the two log folders and open the structure log dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.StructureLogViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Application = System.Windows.Application;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

public class LoggingViewModel : TreeViewHeaderViewModel
{
    #region Fields

    private readonly CoreSettings _settings;
    private int _logListViewTabIndex;
    private RadObservableCollection<LoggingServerViewModel> _loggingServers;
    private DelegateCommand _refreshLogCommand;
    private DelegateCommand _browseLogCommand;
    private DelegateCommand _browseStructureLogCommand;
    private DelegateCommand _showStructureLogCommand;

    #endregion

    #region Constructors

    public LoggingViewModel(CoreSettings settings, TreeViewItemViewModel parent) : base(true, Resources.LoggingView_Title, parent)
    {
        _settings = settings;
        // A WPF pack URI pointing to an image resource in the designer assembly.
        Icon = "/Brateria.Enterprise.Designer;component/Images/a.logging.png";
        LoadChildren();
    }

    #endregion

    #region Public properties

    public bool Enabled
    {
        get => _settings.LoggingSettings.Enabled;
        set => _settings.LoggingSettings.Enabled = value;
    }
    public bool StructureLogEnabled
    {
        get => _settings.LoggingSettings.StructureLogEnabled;
        set => _settings.LoggingSettings.StructureLogEnabled = value;
    }
    /// <summary>
    /// Choosing Obsolete forces all three store-info flags to true. Both visibility properties are
    /// then re-notified, because they depend on ProgressType.
    /// </summary>
    public ProgressTypes ProgressType
    {
        get => _settings.LoggingSettings.ProgressType;
        set
        {
            _settings.LoggingSettings.ProgressType = value;
            if (value == ProgressTypes.Obsolete)
            {
                IsStoreInfoAttachments = true;
                IsStoreInfoFrom = true;
                IsStoreInfoSubject = true;
            }
            OnPropertyChanged("IsStoreInfoFromVisibility");
            OnPropertyChanged("IsStoreInfoAttachmentsVisibility");
        }
    }
    /// <summary>
    /// Offers only the Obsolete and Normal entries, matched by comparing each entry's Value with
    /// the enum names.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> ProgressTypesList => EnumHelper.GetAllValuesAndDescriptions<ProgressTypes>().Where(p => p.Value.Equals(ProgressTypes.Obsolete.ToString()) || p.Value.Equals(ProgressTypes.Normal.ToString()));
    public LoggingSettings.LogRemovalTypes LogRemovalType
    {
        get => _settings.LoggingSettings.LogRemovalType;
        set => _settings.LoggingSettings.LogRemovalType = value;
    }
    public static IEnumerable<KeyValuePair<string, string>> LogRemovalTypesList => EnumHelper.GetAllValuesAndDescriptions<LoggingSettings.LogRemovalTypes>();
    /// <summary>
    /// A non-blank value equal to the current folder is ignored; a blank value always goes through.
    /// Each server is updated before the setting is stored.
    /// </summary>
    public string LogFolder
    {
        get => _settings.LoggingSettings.LogFolder;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && _settings.LoggingSettings.LogFolder.Equals(value))
                return;
            // Each server's LogFolder setter creates that server's month folder and works out its
            // file path again.
            foreach (var loggingServer in _loggingServers)
                loggingServer.LogFolder = value;
            _settings.LoggingSettings.LogFolder = value;
            OnPropertyChanged("LogFolder");
        }
    }
    public string StructureLogFolder
    {
        get => _settings.LoggingSettings.StructureLogFolder;
        set
        {
            _settings.LoggingSettings.StructureLogFolder = value; 
            OnPropertyChanged("StructureLogFolder");
            // The command's can-execute check depends on the folder existing, so it is
            // re-evaluated after every change.
            ShowStructureLogCommand.InvalidateCanExecute();
        }
    }
    public bool IsStoreInfoFrom { get => _settings.LoggingSettings.IsStoreInfoFrom; set { _settings.LoggingSettings.IsStoreInfoFrom = value; OnPropertyChanged("IsStoreInfoFrom"); } }
    public bool IsStoreInfoSubject { get => _settings.LoggingSettings.IsStoreInfoSubject; set { _settings.LoggingSettings.IsStoreInfoSubject = value; OnPropertyChanged("IsStoreInfoSubject"); } }
    public bool IsStoreInfoAttachments { get => _settings.LoggingSettings.IsStoreInfoAttachments; set { _settings.LoggingSettings.IsStoreInfoAttachments = value; OnPropertyChanged("IsStoreInfoAttachments"); } }

    /// <summary>
    /// The From option is shown only when the loaded plugin is MailImport and the progress type is
    /// Normal. Attachments only needs Normal.
    /// </summary>
    public Visibility IsStoreInfoFromVisibility => Global.LoadedPlugin == Applications.MailImport && ProgressType == ProgressTypes.Normal ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IsStoreInfoAttachmentsVisibility => ProgressType == ProgressTypes.Normal ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Every read of this property has side effects: each existing server's log list is turned off
    /// and its handlers and timer are released. The list is filled from the installed services only
    /// when it is empty, and the getter's call keeps RefreshLogs from raising a change notice.
    /// </summary>
    public RadObservableCollection<LoggingServerViewModel> LoggingServers
    {
        get
        {
            if (_loggingServers == null)
                _loggingServers = new RadObservableCollection<LoggingServerViewModel>();
            foreach (var loggingServer in _loggingServers)
            {
                loggingServer.EnableLogList = false;
                loggingServer.UnsubscribeEvents();
            }

            if (!_loggingServers.Any())
                RefreshLogs();

            return _loggingServers;
        }
    }
    public int LogListViewTabIndex
    {
        get => _logListViewTabIndex;
        set
        {
            _logListViewTabIndex = value;
            OnPropertyChanged("LogListViewTabIndex");
        }
    }
    /// <summary>
    /// Passes false so a manual refresh raises the LoggingServers change notice. The next read of
    /// LoggingServers then resets the new entries' polling.
    /// </summary>
    public DelegateCommand RefreshLogCommand => _refreshLogCommand ?? (_refreshLogCommand = new DelegateCommand(p => RefreshLogs(false), p => true));
    public DelegateCommand BrowseLogCommand => _browseLogCommand ?? (_browseLogCommand = new DelegateCommand(p => BrowseLog(), p => true));
    public DelegateCommand BrowseStructureLogCommand => _browseStructureLogCommand ?? (_browseStructureLogCommand = new DelegateCommand(p => BrowseStructureLog(), p => true));
    /// <summary>
    /// Enabled only while the structure log folder exists on disk.
    /// </summary>
    public DelegateCommand ShowStructureLogCommand => _showStructureLogCommand ?? (_showStructureLogCommand = new DelegateCommand(p => ShowStructureLog(), p => Directory.Exists(StructureLogFolder)));

    #endregion
  
    #region Private methods

    private void ShowStructureLog()
    {
        if (Directory.Exists(StructureLogFolder))
        {
            var viewModel = new StructureLogDialogViewModel(StructureLogFolder);
            // The dialog is owned by the first window in the application's window list and is
            // shown modeless.
            var window = new StructureLogDialog(viewModel) { Owner = (System.Windows.Controls.ContentControl)Application.Current.Windows[0] };
            window.Show();
        }
    }
    /// <summary>
    /// Matching services must be longer than the prefix, so "BrateriaProcessService" itself is
    /// skipped. Every "Service" is removed from the name, so "BrateriaProcessService_2" becomes
    /// "BrateriaProcess_2", which gives file postfix "2" and header "[2]".
    /// </summary>
    private void RefreshLogs(bool noPropertyChange = true)
    {
        _loggingServers.Clear();

        var processNamePrefix = "BrateriaProcessService";
        var services = ServiceController.GetServices();
        foreach (var s in services)
            if (s.ServiceName.StartsWith(processNamePrefix) && s.ServiceName.Length != processNamePrefix.Length)
                _loggingServers.Add(new LoggingServerViewModel(LogFolder, LicenseSettings.ServerName, s.ServiceName.Replace("Service", "")));

        if (!noPropertyChange)
            OnPropertyChanged("LoggingServers");
    }
    /// <summary>
    /// The dialog starts in the current folder only if it exists. The choice is assigned through
    /// LogFolder so every server picks it up.
    /// </summary>
    private void BrowseLog()
    {
        var browseHandler = new BrowseHandler();
        if (!string.IsNullOrWhiteSpace(LogFolder) && Directory.Exists(LogFolder))
            browseHandler.InitialDirectory = LogFolder;
        if (browseHandler.FolderBrowserDialog())
            LogFolder = browseHandler.SelectedLocation;
    }
    /// <summary>
    /// The choice is assigned through StructureLogFolder so ShowStructureLogCommand rechecks
    /// whether it can run.
    /// </summary>
    private void BrowseStructureLog()
    {
        var browseHandler = new BrowseHandler();
        if (!string.IsNullOrWhiteSpace(StructureLogFolder) && Directory.Exists(StructureLogFolder))
            browseHandler.InitialDirectory = StructureLogFolder;
        if (browseHandler.FolderBrowserDialog())
            StructureLogFolder = browseHandler.SelectedLocation;
    }

    #endregion
}
