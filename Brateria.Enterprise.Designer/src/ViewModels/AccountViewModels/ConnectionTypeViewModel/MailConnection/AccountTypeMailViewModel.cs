using System.Collections.Generic;
using System.Windows;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    /// <summary>
    /// The account type mail view model.
    /// </summary>
    public abstract class AccountTypeMailViewModel : AccountTypeBaseViewModel
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountTypeMailViewModel"/> class.
        /// </summary>
        /// <param name="account">
        /// The account.
        /// </param>
        /// <param name="accountType">
        /// The account type.
        /// </param>
        public AccountTypeMailViewModel(BaseAccountSettings account, AccountTypes accountType) : base(account, accountType)
        {
            // The child view models must exist before any setter runs. The protocol and auth
            // setters reach AccountUsersVM through RefreshMailUserVisibility.
            AccountUsersVM = new MailAccountUsersViewModel(account);
            AccountFoldersVM = new MailAccountFoldersViewModel(account, account.MailFolders, true);
            AccountFolderAliasesVM = new MailAccountFolderAliasesViewModel(account);
        }

        #endregion

        public MailAccountUsersViewModel AccountUsersVM { get; set; }

        public MailAccountFolderAliasesViewModel AccountFolderAliasesVM { get; set; }

        public MailAccountFoldersViewModel AccountFoldersVM { get; set; }

        #region Public Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        public override string Name => this.AccountType.ToString();

        /// <summary>
        /// Gets or sets the host name.
        /// </summary>
        public string HostName
        {
            get => this.Account.HostName;

            set
            {
                this.Account.HostName = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets username.
        /// </summary>
        public string UserName
        {
            // Maps to the first mail account user only. The account must hold at least one user,
            // because indexing an empty collection throws.
            get => this.Account.MailAccountUsers[0].UserName;

            set
            {
                this.Account.MailAccountUsers[0].UserName = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain
        {
            get => this.Account.Domain;

            set
            {
                this.Account.Domain = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public int Port
        {
            get => this.Account.Port;

            set
            {
                this.Account.Port = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the proxy.
        /// </summary>
        public string Proxy
        {
            get => this.Account.Proxy;

            set
            {
                this.Account.Proxy = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the exchange protocol.
        /// </summary>
        public ExchangeMailProtocols ExchangeMailProtocol
        {
            get => this.Account.ExchangeMailProtocol;

            set
            {
                this.Account.ExchangeMailProtocol = value;
                // The account value is stored before refreshing, because the visibility getters
                // read ExchangeMailProtocol back from the account.
                this.RefreshProtocolProperties();
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a list of exchange mail protocols.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ExchangeMailProtocolsList => EnumHelper.GetAllValuesAndDescriptions<ExchangeMailProtocols>();

        /// <summary>
        /// Gets ews visibility.
        /// </summary>
        public Visibility EwsVisibility
        {
            get
            {
                switch (this.ExchangeMailProtocol)
                {
                    case ExchangeMailProtocols.Ews:
                        return Visibility.Visible;
                    default:
                        return Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Gets ms graph visibility.
        /// </summary>
        public Visibility MsGraphVisibility
        {
            get
            {
                switch (this.ExchangeMailProtocol)
                {
                    case ExchangeMailProtocols.MsGraph:
                        return Visibility.Visible;
                    default:
                        return Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Gets ms graph device_code visibility.
        /// </summary>
        public Visibility MsGraphDeviceCodeVisibility
        {
            get
            {
                // This depends on both protocol and auth type. That is why a protocol change also
                // calls RefreshMsGraphAuthProperties.
                if (this.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph
                    && this.MsGraphAuthType == MsGraphAuthTypes.DeviceCode)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets the ms graph auth type.
        /// </summary>
        public MsGraphAuthTypes MsGraphAuthType
        {
            get => this.Account.MsGraphAuthType;

            set
            {
                this.Account.MsGraphAuthType = value;
                // A new auth type changes device-code visibility and which user fields are shown,
                // so both are refreshed.
                this.RefreshMsGraphAuthProperties();
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a list of microsoft graph auth types.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> MsGraphAuthTypesList => EnumHelper.GetAllValuesAndDescriptions<MsGraphAuthTypes>();

        /// <summary>
        /// Gets or sets the ms graph tenant id.
        /// </summary>
        public string MsGraphTenantId
        {
            get => this.Account.MsGraphTenantId;

            set
            {
                this.Account.MsGraphTenantId = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the ms graph client id.
        /// </summary>
        public string MsGraphClientId
        {
            get => this.Account.MsGraphClientId;

            set
            {
                this.Account.MsGraphClientId = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the ms graph client secret.
        /// </summary>
        public string MsGraphClientSecret
        {
            get => this.Account.MsGraphClientSecret;

            set
            {
                this.Account.MsGraphClientSecret = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether import unread only is enabled.
        /// </summary>
        public bool ImportUnreadOnly
        {
            get => this.Account.ImportUnreadOnly;

            set
            {
                this.Account.ImportUnreadOnly = value;
                base.OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether import recursive is enabled.
        /// </summary>
        public bool ImportRecursive
        {
            get => this.Account.ImportRecursive;

            set
            {
                this.Account.ImportRecursive = value;
                base.OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether remove empty parent folder is set.
        /// </summary>
        public bool IsRemoveEmptyParentFolder
        {
            get => this.Account.RemoveEmptyParentFolder;

            set
            {
                this.Account.RemoveEmptyParentFolder = value;
                base.OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether ignore previously processed is enabled.
        /// </summary>
        public bool IgnorePreviouslyProcessed
        {
            get => this.Account.IgnorePreviouslyProcessed;

            set
            {
                this.Account.IgnorePreviouslyProcessed = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the attachment type.
        /// </summary>
        public MailAttachmentTypes AttachmentType
        {
            get => this.Account.AttachmentType;

            set
            {
                this.Account.AttachmentType = value;
                base.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets a list of available attachment types.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AttachmentTypesList => EnumHelper.GetAllValuesAndDescriptions<MailAttachmentTypes>();

        /// <summary>
        /// Gets or sets the exchange authentication type.
        /// </summary>
        public ExchangeAuthTypes ExchangeAuthType
        {
            get => this.Account.ExchangeAuthType;

            set
            {
                this.Account.ExchangeAuthType = value;
                // The user-related visibility flags live on AccountUsersVM, so that view model is
                // notified rather than this one.
                this.RefreshMailUserVisibility();
                base.OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Gets a list of exchange authentication types.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ExchangeAuthTypesList => EnumHelper.GetAllValuesAndDescriptions<ExchangeAuthTypes>();

        #endregion
        
        #region Private methods

        /// <summary>
        /// Refresh communication protcol properties.
        /// </summary>
        private void RefreshProtocolProperties()
        {
            // A protocol change can toggle the EWS and Graph sections, the device-code section and
            // the user fields. All of them are re-raised here.
            OnPropertyChanged(nameof(this.EwsVisibility));
            OnPropertyChanged(nameof(this.MsGraphVisibility));
            this.RefreshMsGraphAuthProperties();
            this.RefreshMailUserVisibility();
        }

        /// <summary>
        /// Refresh microsoft graph auth properties.
        /// </summary>
        private void RefreshMsGraphAuthProperties()
        {
            OnPropertyChanged(nameof(this.MsGraphDeviceCodeVisibility));
            this.RefreshMailUserVisibility();
        }

        /// <summary>
        /// Raises the notifications on the child view model, whose bindings show or hide the user,
        /// tenant and basic-auth fields.
        /// </summary>
        private void RefreshMailUserVisibility()
        {
            //Refresh visible MailUser settings (UI refresh)
            this.AccountUsersVM.OnPropertyChanged(nameof(MailAccountUsersViewModel.IsBasicAuth));
            this.AccountUsersVM.OnPropertyChanged(nameof(MailAccountUsersViewModel.IsTenantVisible));
            this.AccountUsersVM.OnPropertyChanged(nameof(MailAccountUsersViewModel.IsUserVisible));
        }

        #endregion
        #region Public methods

        internal void UpdateMailFolders(List<MailFolder> folders)
        {
            // The account's folder list is replaced first, then the folders view model re-reads
            // it. Swapping these two steps would show the old folders.
            this.Account.AllMailFolders = this.MailFoldersToString(folders);
            this.AccountFoldersVM.RefreshFolders();
        }

        public List<string> MailFoldersToString(List<MailFolder> mailFolders)
        {
            List<string> folderNames = new List<string>();

            // A null folder list gives an empty result rather than an exception, which clears
            // AllMailFolders in UpdateMailFolders.
            if (mailFolders != null)
            {
                foreach (MailFolder folder in mailFolders)
                {
                    // A single folder can contribute several names. AddRange flattens them into
                    // one list in enumeration order.
                    folderNames.AddRange(folder.FullPathString(""));
                }
            }

            return folderNames;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Dispose of used resources.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // After this point AccountUsersVM is null, so any later protocol or auth change would
            // fail in RefreshMailUserVisibility.
            base.Dispose(true);

            this.AccountFoldersVM?.Dispose();
            // The references are cleared after disposal, so a second Dispose call skips the
            // children through the null-conditional calls.
            this.AccountFoldersVM = null;

            this.AccountUsersVM?.Dispose();
            this.AccountUsersVM = null;
        }
        #endregion
    }
}
