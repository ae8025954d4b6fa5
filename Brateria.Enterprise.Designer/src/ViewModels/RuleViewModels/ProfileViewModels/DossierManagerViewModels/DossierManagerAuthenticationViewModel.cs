/*
 * Exposes the authentication type and host name of the selected profile to bindings. Each property
 * reads and writes straight on the profile cast to AuthenticationSettings, and each write raises
 * that property's change notification.
 */
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels
{
  public class DossierManagerAuthenticationViewModel : BaseAuthenticationViewModel
  {
    public DossierManagerAuthenticationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
      : base(selectedProfile, parent)
    {
    }

    public new AuthenticationSettings Settings
    {
      // The cast throws if the selected profile is not AuthenticationSettings, so every property
      // below needs such a profile.
      get { return (AuthenticationSettings) SelectedProfile; }
      set
      {
        SelectedProfile = value;
        OnPropertyChanged("Settings");
      }
    }

    public AuthenticationTypes AuthenticationType
    {
      get { return Settings.AuthenticationType; }
      set
      {
        Settings.AuthenticationType = value;
        OnPropertyChanged("AuthenticationType");
      }
    }

    public string HostName
    {
      get { return Settings.HostName; }
      set
      {
        Settings.HostName = value;
        OnPropertyChanged("HostName");
      }
    }
  }
}
