/*
 * Tree-node view model for the exact-match text group removal type. Like the group view model, it
 * exposes the typed settings and an editable group name, raising a change notification only when
 * the name really changes.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{

    public class DupRemovalTypeExactMatchTextGroupViewModel : DupRemovalTypeViewModelBase
    {
        public DupRemovalTypeExactMatchTextGroupViewModel(DupRemovalTypeExactMatchTextGroup settings, TreeViewItemViewModel parent)
          : base(settings, parent)
        {
        }

        public DupRemovalTypeExactMatchTextGroup Settings
        {
            // This is a hard cast, so it throws if the public base Settings is later replaced with
            // another removal type.
            get { return (DupRemovalTypeExactMatchTextGroup)base.Settings; }
        }

        public string GroupName
        {
            get { return Settings.GroupName; }
            set
            {
                if (Settings.GroupName != value)
                {
                    Settings.GroupName = value;
                    OnPropertyChanged("GroupName");
                }
            }
        }
    }
}
