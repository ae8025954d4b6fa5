/*
 * Abstract base view model for an outgoing-mail connection page. It keeps the settings profile and
 * connection type given to its constructor and exposes the shared host, sender, user, password and
 * port fields by reading and writing the profile through the Settings cast. Subclasses add
 * protocol-specific fields on the same Settings object.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Activities.MailNotification.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel
{
    public abstract class OutgoingMailConnectionTypeViewModel : ViewModelBase, IPageViewModel
    {
        private SettingsProfile _selectedProfile;

        #region Constructors
        public OutgoingMailConnectionTypeViewModel(SettingsProfile profile, OutgoingMailTypes connectionType)
        {
            _selectedProfile = profile;
            _connectionType = connectionType;
        }
        #endregion // Constructors

        #region Properties
        public string Name
        {
            get { return ConnectionType.ToString(); }
        }

        private readonly OutgoingMailTypes _connectionType;
        public OutgoingMailTypes ConnectionType
        {
            get { return _connectionType; }
        }

        public OutgoingMailSettings Settings
        {
            // The profile is stored as SettingsProfile and cast on every get, so a profile that is
            // not OutgoingMailSettings throws InvalidCastException here and in every property that
            // reads Settings.
            get { return (OutgoingMailSettings)_selectedProfile; }
            set
            {
                _selectedProfile = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public string HostName
        {
            get { return Settings.HostName; }
            set
            {
                // Input is trimmed before it is stored; null passes through as null because of the
                // null-conditional.
                Settings.HostName = value?.Trim();
                OnPropertyChanged(nameof(HostName));
            }
        }

        public string From
        {
            get { return Settings.From; }
            set
            {
                Settings.From = value?.Trim();
                OnPropertyChanged(nameof(From));
            }
        }

        public string UserName
        {
            get { return Settings.UserName; }
            set
            {
                Settings.UserName = value?.Trim();
                OnPropertyChanged(nameof(UserName));
            }
        }

        public string Password
        {
            // Write-only and, unlike UserName, not trimmed; no change notice is raised.
            set { Settings.PassWord = value; }
        }

        public int Port
        {
            get { return Settings.Port; }
            set
            {
                Settings.Port = value;
                OnPropertyChanged(nameof(Port));
            }
        }
        #endregion // Properties
    }
}
