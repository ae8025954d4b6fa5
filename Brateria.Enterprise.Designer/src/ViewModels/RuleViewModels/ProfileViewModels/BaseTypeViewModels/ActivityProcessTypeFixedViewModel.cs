/*
 * Tree node for a fixed process type. The constructor ignores the passed type and stores no
 * settings, so the node carries only its parent link.
 */
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels
{
    public class ActivityProcessTypeFixedViewModel : TreeViewItemViewModel
    {
        #region Constructor

        public ActivityProcessTypeFixedViewModel(TreeViewItemViewModel parent, ActivityProcessType type) : base(parent, false, "")
        {
        }

        #endregion Constructor
    }
}
