/*
 * Abstract tree-node view model that holds an IExportTypeSettings object for the derived
 * export-type editors. Replacing the object through BaseSettings raises a change notification, so
 * bound views re-read it.
 */
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels
{
  public abstract class BaseExportTypeSettingsViewModel : TreeViewItemViewModel
  {
    private IExportTypeSettings _settings;

    public BaseExportTypeSettingsViewModel(IExportTypeSettings settings, TreeViewItemViewModel parent)
      : base(parent, false)
    {
      _settings = settings;
    }

    public IExportTypeSettings BaseSettings
    {
      get { return _settings; }
      set
      {
        _settings = value;
        OnPropertyChanged("BaseSettings");
      }
    }
  }
}
