/*
 * Exposes a profile's credentials for binding by casting SelectedProfile to
 * IAuthenticationSettings on each access. The user name raises a change notification; the password
 * can only be set, never read back.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class BaseAuthenticationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
	: SettingsProfileViewModel(selectedProfile, parent)
{
	public IAuthenticationSettings ISettings => (IAuthenticationSettings)SelectedProfile;

	public string UserName
	{
		get { return ISettings.UserName; }
		set
		{
			ISettings.UserName = value;
			OnPropertyChanged("UserName");
		}
	}

	public string Password
	{
		set { ISettings.PassWord = value; }
	}
}
