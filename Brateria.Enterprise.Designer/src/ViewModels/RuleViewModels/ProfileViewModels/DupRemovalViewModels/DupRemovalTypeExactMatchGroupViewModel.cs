/*
 * Tree-node view model for the exact-match group removal type. It gives bindings typed access to
 * the settings and lets them edit the group name.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{

  public class DupRemovalTypeExactMatchGroupViewModel : DupRemovalTypeViewModelBase
  {
    public DupRemovalTypeExactMatchGroupViewModel(DupRemovalTypeExactMatchGroup settings, TreeViewItemViewModel parent)
      : base(settings, parent)
    {
    }

    public DupRemovalTypeExactMatchGroup Settings
    {
      get { return (DupRemovalTypeExactMatchGroup) base.Settings; }
    }

    public string GroupName
    {
      get { return Settings.GroupName; }
      set
      {
        // The setter writes and notifies only when the name differs, so binding the same value
        // again raises no event.
        if (Settings.GroupName != value)
        {
          Settings.GroupName = value;
          OnPropertyChanged("GroupName");
        }
      }
    }
  }
}
