/*
 * Edits an agent settings profile: Prompt and AgentGuid pass straight through to the AgentSettings
 * behind SelectedProfile, and each raises its own notification. The constructor also builds a
 * selector for the agent's authentication profile. It feeds that selector the shared list of agent
 * authentication profiles, the current AuthenticationSettings value and the
 * AgentAuthenticationViewModel type, with this view model as its parent. ComposeContextMenu sets
 * the menu flags from the profile's runtime type.
 */
using Brateria.Enterprise.Activities.Agent.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.AgentViewModels
{
    public class AgentViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so bindings to AuthenticationVM
        /// always see the same selector.
        /// </summary>
        private readonly ProfileStringSelectViewModel _authenticationVM;

        public AgentViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            // this.Settings casts SelectedProfile, so the profile given to the constructor must be
            // an AgentSettings for this line to succeed.
            _authenticationVM = new ProfileStringSelectViewModel("Authentication Settings", ProfilesCollection.AgentAuthenticationProfiles, this.Settings.AuthenticationSettings, typeof(AgentAuthenticationViewModel), this.Settings, this);

        }

        public ProfileStringSelectViewModel AuthenticationVM
        {
            get
            {
                return _authenticationVM;
            }
        }

        public AgentSettings Settings
        {
            get
            {
                return (AgentSettings)this.SelectedProfile;
            }
            set
            {
                this.SelectedProfile = value;
                this.OnPropertyChanged("Settings");
            }
        }

        public string Prompt
        {
            get
            {
                return this.Settings.Prompt;
            }
            set
            {
                this.Settings.Prompt = value;
                this.OnPropertyChanged("Prompt");
            }
        }

        public Guid AgentGuid
        {
            get
            {
                return this.Settings.AgentGuid;
            }
            set
            {
                this.Settings.AgentGuid = value;
                this.OnPropertyChanged("AgentGuid");
            }
        }

        /// <summary>
        /// The first flag is true only when the profile's exact runtime type is one of the three
        /// email notification error settings types. Because the test uses GetType equality,
        /// subclasses of those types do not count. The other three flags are always false.
        /// </summary>
        public override void ComposeContextMenu()
        {
            if (Parent != null)
                ComposeContextMenuFields(
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOther) ||
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOriginator) ||
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorForward),
                    false,
                    false,
                    false
                    );
            else
                ComposeContextMenuFields(
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOther) ||
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorOriginator) ||
                    SelectedProfile.GetType() == typeof(EmailNotificationSettingsErrorForward),
                    false,
                    false,
                    false
                    );
        }
    }
}
