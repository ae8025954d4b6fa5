/*
 * Exposes an agent authentication profile's type and host name for editing. Each property reads
 * and writes the AuthenticationSettings behind SelectedProfile and raises its own change
 * notification.
 */
using Brateria.Enterprise.Activities.Agent.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AgentViewModels
{
    public class AgentAuthenticationViewModel : BaseAuthenticationViewModel
    {
        public AgentAuthenticationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        { }

        public AuthenticationSettings Settings
        {
            // Casts on every read, so SelectedProfile must hold an AuthenticationSettings or this
            // getter throws InvalidCastException.
            get { return (AuthenticationSettings)this.SelectedProfile; }
            set
            {
                // Only "Settings" is announced here; controls bound to AuthenticationType or
                // HostName are refreshed only by their own notifications.
                this.SelectedProfile = value;
                this.OnPropertyChanged("Settings");
            }
        }

        public AuthenticationTypes AuthenticationType
        {
            get
            {
                return this.Settings.AuthenticationType;
            }
            set
            {
                this.Settings.AuthenticationType = value;
                this.OnPropertyChanged("AuthenticationType");
            }
        }

        public string HostName
        {
            get
            {
                return this.Settings.HostName;
            }
            set
            {
                this.Settings.HostName = value;
                this.OnPropertyChanged("HostName");
            }
        }
    }
}
