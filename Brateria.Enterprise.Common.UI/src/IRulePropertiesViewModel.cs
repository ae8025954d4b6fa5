/*
 * Declares a rule properties view model that exposes its rule settings and an observable
 * collection of child tree items.
 */
using Brateria.Enterprise.Common.Interfaces;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IRulePropertiesViewModel
    {
        IRuleSettings IBaseRule { get; set; }

        RadObservableCollection<TreeViewItemViewModel> Children { get; }
    }
}
