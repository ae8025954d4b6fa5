/*
 * Tree-node view model for the local exact-match removal type. It adds nothing to the base except
 * a Settings property that returns the base settings cast to DupRemovalTypeExactMatch.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{
  public class DupRemovalTypeExactMatchViewModel : DupRemovalTypeViewModelBase
  {
    public DupRemovalTypeExactMatchViewModel(DupRemovalTypeExactMatch settings, TreeViewItemViewModel parent)
      : base(settings, parent)
    {
    }

    public new DupRemovalTypeExactMatch Settings
    {
      get { return (DupRemovalTypeExactMatch) base.Settings; }
    }
  }
}
