/*
 * Presents one account's settings as a node in the designer tree. Each edited property is written
 * straight to the BaseAccountSettings object, and change notifications are raised for the display
 * properties that depend on it. Changing the account type runs RefreshAccountType, which clears
 * the stored settings the new type does not use and swaps in the matching type-specific view
 * model. The node's only child is a rule-flow view model built in LoadChildren. Its context menu
 * removes the account through the parent accounts view model. A test-connection command opens a
 * modal dialog for Exchange, Pst and FileSystem accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using static Brateria.Enterprise.Common.FileSanitizer;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;
using Brateria.Enterprise.Designer.ViewModels.Dialogs.AccountConnectionTestViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;

public sealed class AccountPropertiesViewModel : TreeViewItemViewModel
{
    private AccountTypeBaseViewModel _accountTypeVm;
    private bool _includeRuleMatching;
    private bool _includeAllUsers ;
    private ProfileStringSelectViewModel _stufImportSettingsVm;
    private DelegateCommand _testConnectionCommand;

    /// <summary>
    /// ApiImportFieldsVm is built here and not in Initialize, so it stays bound to the account
    /// given to the constructor.
    /// </summary>
    public AccountPropertiesViewModel(BaseAccountSettings account, TreeViewItemViewModel parent,
        CoreSettings settings) : base(parent)
    {
        Icon = "/Brateria.Enterprise.Designer;component/Images/a.account.png";
        // Connection tests include rule matching by default, and IncludeAllUsers starts false.
        _includeRuleMatching = true;
        IsDraggable = true;
        ApiImportFieldsVm = new ApiImportFieldsViewModel(account, this);
        Initialize(account, parent, settings);
    }

    /// <summary>
    /// Can be called again to rebind this node. RefreshAccountType runs last because it reads
    /// BaseAccount and, for Cleanup, Settings. Note that it may clear data on the new account.
    /// </summary>
    public void Initialize(BaseAccountSettings account, TreeViewItemViewModel parent, CoreSettings settings)
    {
        Settings = settings;
        Parent = parent;
        BaseAccount = account;
        RefreshAccountType();
    }

    public string Description
    {
        get => BaseAccount.Description;
        set
        {
            BaseAccount.Description = value;
            OnPropertyChanged(nameof(Description));
        }
    }

    public CoreSettings Settings { get; set; }
    public BaseAccountSettings BaseAccount { get; set; }

    /// <summary>
    /// Names are compared ignoring case. A change of case only is ignored. A name that matches any
    /// account in CoreSettings.AccountList is refused with an error message, and the old name
    /// stays. Example: with an account named Inbox, renaming another account to INBOX is refused.
    /// </summary>
    public override string Name
    {
        get => BaseAccount.Name;
        set
        {
            if (BaseAccount.Name.Equals(value, StringComparison.OrdinalIgnoreCase)) return;

            if (!CoreSettings.AccountList.Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                BaseAccount.Name = value;
                OnPropertyChanged(nameof(Name));
            }
            else
            {
                MessageHandler.SendError("An account with this name already exists.");
            }
        }
    }

    public int MaxImportsPerPolling
    {
        get => BaseAccount.MaxImportsPerPolling;
        set
        {
            BaseAccount.MaxImportsPerPolling = value;
            OnPropertyChanged(nameof(MaxImportsPerPolling));
        }
    }

    public bool IsApiVisible
    {
        get => BaseAccount.IsApiVisible;
        set
        {
            BaseAccount.IsApiVisible = value;
            OnPropertyChanged(nameof(IsApiVisible));
            OnPropertyChanged(nameof(ApiSettingsVisibility));
        }
    }

    public DateTime MaxDateReceived
    {
        get => BaseAccount.MaxDateReceived;
        set
        {
            BaseAccount.MaxDateReceived = value;
            OnPropertyChanged(nameof(MaxDateReceived));
        }
    }

    /// <summary>
    /// A stored year above 2050 reads as no value, while a year such as 2030 reads back unchanged.
    /// Setting null is ignored, so the stored date cannot be cleared through this property.
    /// </summary>
    public DateTime? MaxDateReceivedTo
    {
        get => BaseAccount.MaxDateReceivedTo.Year <= 2050 ? BaseAccount.MaxDateReceivedTo : null;
        set
        {
            if (value == null) return;
            BaseAccount.MaxDateReceivedTo = (DateTime)value;
            OnPropertyChanged(nameof(MaxDateReceivedTo));
        }
    }

    /// <summary>
    /// TreeIconOpacity is derived from Enabled, so both are notified.
    /// </summary>
    public bool Enabled
    {
        get => BaseAccount.Enabled;
        set
        {
            BaseAccount.Enabled = value;
            OnPropertyChanged(nameof(Enabled));
            OnPropertyChanged(nameof(TreeIconOpacity));
        }
    }

    /// <summary>
    /// Disabled accounts are drawn at 40 percent opacity.
    /// </summary>
    public float TreeIconOpacity => BaseAccount.Enabled ? 1 : 0.4f;

    public static IEnumerable<KeyValuePair<string, string>> SanitationModesList =>
        EnumHelper.GetAllValuesAndDescriptions<SanitationModes>();

    public SanitationModes SanitationMode
    {
        get => BaseAccount.SanitationMode;
        set
        {
            BaseAccount.SanitationMode = value;
            OnPropertyChanged(nameof(SanitationMode));
        }
    }

    public static IEnumerable<KeyValuePair<string, string>> AccountTypesList =>
        EnumHelper.GetAllValuesAndDescriptions<AccountTypes>();

    /// <summary>
    /// The type is written to the account before RefreshAccountType runs, because that method
    /// switches on BaseAccount.AccountType.
    /// </summary>
    public AccountTypes AccountType
    {
        get => BaseAccount.AccountType;
        set
        {
            BaseAccount.AccountType = value;
            OnPropertyChanged(nameof(AccountType));
            RefreshAccountType();
        }
    }

    public AccountTypeBaseViewModel AccountTypeVm
    {
        get => _accountTypeVm;
        set
        {
            _accountTypeVm = value;
            OnPropertyChanged(nameof(AccountTypeVm));
        }
    }

    public ApiImportFieldsViewModel ApiImportFieldsVm { get; set; }

    /// <summary>
    /// Only Exchange accounts show the include-all-users option. RefreshAccountType raises the
    /// change for this property.
    /// </summary>
    public Visibility IncludeAllUsersVisibility => AccountType != AccountTypes.Exchange ? Visibility.Collapsed : Visibility.Visible;

    public bool IncludeRuleMatching
    {
        get => _includeRuleMatching;
        set
        {
            _includeRuleMatching = value;
            OnPropertyChanged(nameof(IncludeRuleMatching));
        }
    }

    public bool IncludeAllUsers
    {
        get => _includeAllUsers;
        set
        {
            _includeAllUsers = value;
            OnPropertyChanged(nameof(IncludeAllUsers));
        }
    }

    /// <summary>
    /// Hidden for ProcessFromSelector, Cleanup and Api. The types left visible are exactly those
    /// TestConnection handles.
    /// </summary>
    public Visibility TestConnectionVisibility =>
        BaseAccount.AccountType != AccountTypes.ProcessFromSelector && BaseAccount.AccountType != AccountTypes.Cleanup && BaseAccount.AccountType != AccountTypes.Api ? Visibility.Visible : Visibility.Collapsed;

    public ProfileStringSelectViewModel StufImportSettingsVm
    {
        get
        {
            // Created lazily, and only when stuf import profiles exist. Until then the getter
            // returns null and tries again on each later read.
            if (_stufImportSettingsVm == null && ProfilesCollection.StufImportSettingsProfiles != null && ProfilesCollection.StufImportSettingsProfiles.Count > 0)
            {
                _stufImportSettingsVm = new ProfileStringSelectViewModel("Stuf Import Settings",
                    ProfilesCollection.StufImportSettingsProfiles,
                    BaseAccount.StufImportSettings, typeof(StufImportViewModel), BaseAccount, this);
            }

            return _stufImportSettingsVm;
        }
        set
        {
            _stufImportSettingsVm = value;
            OnPropertyChanged("StufImportSettingsVm");
        }
    }

    public Visibility ApiSettingsVisibility => IsApiVisible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Created once on first access, and it can always execute.
    /// </summary>
    public DelegateCommand TestConnectionCommand => _testConnectionCommand ?? (_testConnectionCommand = new DelegateCommand(p => { TestConnection(); }, p => true));

    /// <summary>
    /// Clears the settings the current type does not use, then swaps in the matching type view
    /// model. Api keeps whatever AccountTypeVm it already had. Exchange clears nothing.
    /// FileSystem also clears MailFolders. Any other type throws.
    /// </summary>
    public void RefreshAccountType()
    {
        switch (BaseAccount.AccountType)
        {
            case AccountTypes.Cleanup:
                BaseAccount.HostName = null;
                BaseAccount.MailAccountUsers.Clear();
                BaseAccount.MailFolderAliases.Clear();
                BaseAccount.Domain = null;
                // Cleanup is the only type view model that also receives the core settings.
                AccountTypeVm = new AccountTypeCleanupViewModel(BaseAccount, BaseAccount.AccountType, Settings);
                break;
            case AccountTypes.Api:
                break;
            case AccountTypes.Exchange:
                AccountTypeVm = new AccountTypeExchangeViewModel(BaseAccount, BaseAccount.AccountType);
                break;
            case AccountTypes.FileSystem:
                BaseAccount.MailAccountUsers.Clear();
                BaseAccount.MailFolderAliases.Clear();
                BaseAccount.MailFolders.Clear();
                BaseAccount.Domain = null;
                AccountTypeVm = new AccountTypeFileSystemViewModel(BaseAccount, BaseAccount.AccountType);
                break;
            case AccountTypes.Pst:
                BaseAccount.MailAccountUsers.Clear();
                BaseAccount.MailFolderAliases.Clear();
                BaseAccount.Domain = null;
                AccountTypeVm = new AccountTypePstViewModel(BaseAccount, BaseAccount.AccountType);
                break;
            case AccountTypes.ProcessFromSelector:
                BaseAccount.HostName = null;
                BaseAccount.MailAccountUsers.Clear();
                BaseAccount.MailFolderAliases.Clear();
                BaseAccount.Domain = null;
                // This type has no type view model, so AccountTypeVm is null afterwards.
                AccountTypeVm = null;
                break;
            default:
                throw new Exception("Unhandled account type: " + BaseAccount.AccountType);
        }

        // Both visibilities depend on the account type, so they are refreshed after every handled
        // type.
        OnPropertyChanged(nameof(IncludeAllUsersVisibility));
        OnPropertyChanged(nameof(TestConnectionVisibility));
    }

    public override void LoadChildren()
    {
        // Notifications are suspended around the rebuild so bound views see a single update rather
        // than a clear followed by an add.
        Children.SuspendNotifications();
        Children.Clear();
        Children.Add(
            new RulesflowViewModel(BaseAccount, this));
        Children.ResumeNotifications();
    }

    private void TestConnection()
    {
        AccountConnectionTestViewModel testConnectionVm;
        AccountConnectionTestView testConnectionView;
        // Exchange and Pst pass IncludeAllUsers to the test, while FileSystem uses the call
        // without it. Any other type throws.
        switch (AccountType)
        {
            case AccountTypes.Exchange:
            case AccountTypes.Pst:
                testConnectionVm =
                    new AccountConnectionTestViewModel(AccountTypeVm,
                        Settings.FolderSettings.TempFolder, AccountType);
                testConnectionView = new AccountConnectionTestView(testConnectionVm);
                // The test call is made before the dialog is shown.
                testConnectionVm.TestConnection(BaseAccount, IncludeRuleMatching, IncludeAllUsers);
                break;
            case AccountTypes.FileSystem:
                testConnectionVm =
                    new AccountConnectionTestViewModel(AccountTypeVm,
                        Settings.FolderSettings.TempFolder, AccountType);
                testConnectionView = new AccountConnectionTestView(testConnectionVm);
                testConnectionVm.TestConnection(BaseAccount, IncludeRuleMatching);
                break;
            default:
                throw new Exception("Unhandled account type: " + AccountType);
        }

        // The dialog is owned by the first window in Application.Current.Windows. ShowDialog
        // blocks until the dialog is closed.
        testConnectionView.Owner =
            (Application.Current.Windows[0] as System.Windows.Controls.ContentControl);
        testConnectionView.ShowDialog();
    }

    public override void ComposeContextMenuTree()
    {
        ContextMenuItems.Clear();
        ContextMenuItems.Add(new ContextMenuItem("REMOVEACCOUNT", Resources.ContextMenu_Remove, RunContextCommand,
            true, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
    }

    /// <summary>
    /// Selects this account in the parent first, so RemoveAccount and CopyItem act on it. A parent
    /// that is not a BaseAccountsViewModel makes the null-forgiving access throw. Commands are
    /// matched after ToUpper, and unknown ones do nothing.
    /// </summary>
    protected override void RunContext(string param)
    {
        var parentVm = Parent as BaseAccountsViewModel;
        parentVm!.SelectedItem = this;
        switch (param.ToUpper())
        {
            case "REMOVEACCOUNT":
                parentVm.RemoveAccount();
                break;
            case "COPYACCOUNT":
                parentVm.CopyItem();
                break;
        }
    }

    /// <summary>
    /// Only an explicit dispose releases the type view model, after the base has been disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            base.Dispose(true);
            AccountTypeVm?.Dispose();
        }
    }
}
