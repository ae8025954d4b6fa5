/*
 * A tree view header node that adds nothing and passes the parent, lazy-load flag and name to
 * TreeViewItemViewModel.
 */
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class TreeViewHeaderViewModel : TreeViewItemViewModel
    {
        public TreeViewHeaderViewModel(bool bLazyLoadChildren, string name, TreeViewItemViewModel? parent) 
            : base(parent, bLazyLoadChildren, name)
        {
            
        }
    }
}
