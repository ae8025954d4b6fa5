/*
 * Abstract base for the removal-type tree nodes. It stores the settings object handed in by the
 * parent, and the subclasses expose it through typed Settings properties.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{
    public abstract class DupRemovalTypeViewModelBase : TreeViewItemViewModel
    {
        protected DupRemovalTypeViewModelBase(DupRemovalTypeBase settings, TreeViewItemViewModel parent)
          : base(parent, false)
        {
            Settings = settings;
        }

        public DupRemovalTypeBase Settings { get; set; }
    }
}
