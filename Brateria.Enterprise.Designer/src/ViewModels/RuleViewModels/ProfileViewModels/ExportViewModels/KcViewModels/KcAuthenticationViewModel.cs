/*
 * Exposes the authentication settings of the selected profile to the view by casting the profile
 * to AuthenticationSettings and writing each change straight into it.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.ExportKc.Settings;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.KcViewModels
{
	public class KcAuthenticationViewModel : BaseAuthenticationViewModel
	{
		public KcAuthenticationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
		{
		}

		public AuthenticationSettings Settings
		{
			get { return (AuthenticationSettings)SelectedProfile; }
			set { SelectedProfile = value; OnPropertyChanged(nameof(Settings)); }
		}


		public AuthenticationTypes AuthenticationType
		{
			get { return Settings.AuthenticationType; }
			// IsUsernameEnabled is derived from the type, so it is notified here as well; it is
			// true for every type except Windows.
			set { Settings.AuthenticationType = value; OnPropertyChanged(nameof(AuthenticationType)); OnPropertyChanged(nameof(IsUsernameEnabled)); }
		}

		public bool IsUsernameEnabled
		{
			get { return Settings.AuthenticationType != AuthenticationTypes.Windows; }
		}


	}
}
