/*
 * Exposes Exchange outgoing-mail settings to the view and writes every change straight into the
 * shared Settings object from the base class. On top of that it derives Visibility values that
 * show or hide fields. These depend on the chosen protocol (EWS or MsGraph), the auth type and the
 * Windows-authentication flag. The visibility properties are computed and have no setters, so
 * every setter that changes one of their inputs calls OnAuthenticationLayoutChanged to make the
 * view re-read all of them. The protocol, auth-type and client fields persist in Settings when the
 * user switches protocol, so returning to an earlier protocol restores its earlier choices.
 */
using System.Collections.Generic;
using System.Windows;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel
{
    public class ExchangeOutViewModel : OutgoingMailConnectionTypeViewModel
    {
        public ExchangeOutViewModel(SettingsProfile profile, OutgoingMailTypes connectionType) : base(profile, connectionType) { }

        #region Properties
        /// <summary>
        /// Proxy, port and domain setters write through and raise a change notice on every set,
        /// even when the value is unchanged.
        /// </summary>
        public string ProxyHostName
        {
            get { return Settings.ProxyHostName; }
            set
            {
                Settings.ProxyHostName = value;
                OnPropertyChanged(nameof(ProxyHostName));
            }
        }

        public int ProxyPort
        {
            get { return Settings.ProxyPort; }
            set
            {
                Settings.ProxyPort = value;
                OnPropertyChanged(nameof(ProxyPort));
            }
        }

        public string Domain
        {
            get { return Settings.Domain; }
            set
            {
                Settings.Domain = value;
                OnPropertyChanged(nameof(Domain));
            }
        }

        /// <summary>
        /// Refreshes the layout because IsUserVisible depends on this flag: with EWS and Basic
        /// auth, turning it on hides the user field.
        /// </summary>
        public bool IsWindowsAuthentication
        {
            get { return Settings.IsWindowsAuthentication; }
            set
            {
                if (value == Settings.IsWindowsAuthentication)
                {
                    return;
                }

                Settings.IsWindowsAuthentication = value;
                OnAuthenticationLayoutChanged();
                OnPropertyChanged(nameof(IsWindowsAuthentication));
            }
        }

        /// <summary>
        /// Switching protocol flips nearly every visibility value, so the layout notices follow the
        /// write; the equality guard skips both the write and the notices when nothing changes.
        /// </summary>
        public ExchangeMailProtocols ExchangeMailProtocol
        {
            get { return Settings.ExchangeMailProtocol; }
            set
            {
                if (value == Settings.ExchangeMailProtocol)
                {
                    return;
                }

                Settings.ExchangeMailProtocol = value;
                OnAuthenticationLayoutChanged();
                OnPropertyChanged(nameof(ExchangeMailProtocol));
            }
        }

        /// <summary>
        /// Unlike its neighbours, this setter has no equality guard, so reselecting the same auth
        /// type still raises all the layout notices.
        /// </summary>
        public ExchangeAuthTypes ExchangeAuthType
        {
            get { return Settings.ExchangeAuthType; }
            set
            {
                Settings.ExchangeAuthType = value;
                OnAuthenticationLayoutChanged();
                OnPropertyChanged(nameof(ExchangeAuthType));
            }
        }

        public MsGraphAuthTypes MsGraphAuthType
        {
            get { return Settings.MsGraphAuthType; }
            set
            {
                if (value == Settings.MsGraphAuthType)
                {
                    return;
                }
                Settings.MsGraphAuthType = value;
                OnAuthenticationLayoutChanged();
                OnPropertyChanged(nameof(MsGraphAuthType));
            }
        }

        /// <summary>
        /// Each get asks EnumHelper again for a fresh sequence of string pairs for the enum; being
        /// static, these lists do not depend on Settings.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ExchangeMailProtocolsList { get { return EnumHelper.GetAllValuesAndDescriptions<ExchangeMailProtocols>(); } }
        public static IEnumerable<KeyValuePair<string, string>> ExchangeAuthTypesList { get { return EnumHelper.GetAllValuesAndDescriptions<ExchangeAuthTypes>(); } }
        public static IEnumerable<KeyValuePair<string, string>> MsGraphAuthTypesList { get { return EnumHelper.GetAllValuesAndDescriptions<MsGraphAuthTypes>(); } }

        public string ClientId
        {
            get { return Settings.ClientId; }
            set
            {
                if (value == Settings.ClientId)
                {
                    return;
                }
                Settings.ClientId = value;
                OnPropertyChanged(nameof(ClientId));
            }
        }

        /// <summary>
        /// Write-only: the secret is stored in Settings, but the view can never read it back and no
        /// change notice is raised.
        /// </summary>
        public string ClientSecret
        {
            set { Settings.ClientSecret = value; }
        }

        public string TenantId
        {
            get { return Settings.TenantId; }
            set
            {
                if (value == Settings.TenantId)
                {
                    return;
                }
                Settings.TenantId = value;
                OnPropertyChanged(nameof(TenantId));
            }
        }
        // UI Visibility Properties (avoid enum-to-bool bindings)
        public Visibility IsEwsProtocol => Settings.ExchangeMailProtocol == ExchangeMailProtocols.Ews ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsMsGraphProtocol => Settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// True only for EWS with Basic auth; under MsGraph it stays collapsed whatever
        /// ExchangeAuthType still holds from an earlier EWS choice.
        /// </summary>
        public Visibility IsBasicAuth => Settings.ExchangeMailProtocol == ExchangeMailProtocols.Ews && Settings.ExchangeAuthType == ExchangeAuthTypes.Basic ? Visibility.Visible : Visibility.Collapsed;

        // Direct Visibility properties
        public Visibility IsUserVisible => (IsEwsUserVisible() || IsMsGraphUserVisible()) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// MsGraph always shows the tenant; EWS shows it only for ClientCreds or Ropc, via
        /// IsEwsTenantVisible.
        /// </summary>
        public Visibility IsTenantVisible => (IsEwsTenantVisible() || Settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Reuses IsEwsTenantVisible, so on EWS the secret and tenant fields appear together; on
        /// MsGraph only ClientCredentials shows it. Example: EWS with Ropc shows user, tenant and
        /// secret, while MsGraph with Ropc shows user and tenant but no secret.
        /// </summary>
        public Visibility IsClientSecretVisible => (IsEwsTenantVisible() || IsMsGraphClientSecretVisible()) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsGraphDeviceCodeVisible => (Settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph && Settings.MsGraphAuthType == MsGraphAuthTypes.DeviceCode) ? Visibility.Visible : Visibility.Collapsed;

        #endregion // Properties

        #region Methods

        /// <summary>
        /// The user field shows for EWS with Ropc, or for EWS with Basic when Windows
        /// authentication is off; it reads the IsWindowsAuthentication property, which returns the
        /// Settings value.
        /// </summary>
        private bool IsEwsUserVisible()
        {
            return (Settings.ExchangeMailProtocol == ExchangeMailProtocols.Ews
                && (Settings.ExchangeAuthType == ExchangeAuthTypes.Ropc
                    || (Settings.ExchangeAuthType == ExchangeAuthTypes.Basic
                        && !IsWindowsAuthentication)));
        }

        private bool IsMsGraphUserVisible()
        {
            return (Settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph
                && Settings.MsGraphAuthType == MsGraphAuthTypes.Ropc);
        }

        /// <summary>
        /// True only for EWS with ClientCreds or Ropc; every other auth type reaches the default
        /// and returns false, as does any non-EWS protocol.
        /// </summary>
        private bool IsEwsTenantVisible()
        {
            var isGraph = Settings.ExchangeMailProtocol == ExchangeMailProtocols.Ews;
            if (isGraph)
            {
                switch (Settings.ExchangeAuthType)
                {
                    case ExchangeAuthTypes.ClientCreds:
                    case ExchangeAuthTypes.Ropc:
                        return true;
                    default:
                        break;
                }
            }
            return false;
        }

        private bool IsMsGraphClientSecretVisible()
        {
            return (Settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph
                    && Settings.MsGraphAuthType == MsGraphAuthTypes.ClientCredentials);
        }

        /// <summary>
        /// All seven Visibility properties are computed with no backing field, so the view re-reads
        /// them only when these notices fire; a new visibility property must be added here, or its
        /// field will not update.
        /// </summary>
        private void OnAuthenticationLayoutChanged()
        {
            OnPropertyChanged(nameof(IsEwsProtocol));
            OnPropertyChanged(nameof(IsMsGraphProtocol));
            OnPropertyChanged(nameof(IsBasicAuth));
            OnPropertyChanged(nameof(IsTenantVisible));
            OnPropertyChanged(nameof(IsUserVisible));
            OnPropertyChanged(nameof(IsClientSecretVisible));
            OnPropertyChanged(nameof(IsGraphDeviceCodeVisible));
        }
        #endregion // Methods
    }
}
