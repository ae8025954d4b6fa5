/*
 * Binds the connection fields of an ExportSettings profile. Each setter writes straight to the
 * profile and raises its change notification. The password is the exception: it can be set but
 * never read back.
 */
using Brateria.Enterprise.Activities.ElasticFeeder.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ElasticFeederViewModels
{
  public class ElasticFeederViewModel : SettingsProfileViewModel
  {

    public ElasticFeederViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
      : base(selectedProfile, parent)
    {
    }

    public ExportSettings Settings
    {
      get { return (ExportSettings) SelectedProfile; }
      set
      {
        SelectedProfile = value;
        OnPropertyChanged("Settings");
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

    public string UserName
    {
      get { return Settings.UserName; }
      set
      {
        Settings.UserName = value;
        OnPropertyChanged("UserName");
      }
    }

    public string IndexName
    {
      get { return Settings.IndexName; }
      set
      {
        Settings.IndexName = value;
        OnPropertyChanged("IndexName");
      }
    }

    public string CertificateFingerprint
    {
      get { return Settings.CertificateFingerprint; }
      set
      {
        Settings.CertificateFingerprint = value;
        OnPropertyChanged("CertificateFingerprint");
      }
    }

    public string Password
    {
      set
      {
        // No change notification is raised and there is no getter, so the stored password is never
        // pushed back to a view.
        Settings.Password = value;
      }
    }

    public override void ComposeContextMenu()
    {
      // All four context-menu flags are passed false for this profile type.
      ComposeContextMenuFields(false, false, false, false);
    }
  }
}
