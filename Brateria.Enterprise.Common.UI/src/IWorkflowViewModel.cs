/*
 * Declares a workflow view model that exposes its workflow and an observable collection of child
 * tree items.
 */
using Brateria.Enterprise.Common.Interfaces;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface IWorkflowViewModel
    {
        IWorkflow IWorkflow { get; set; }

        RadObservableCollection<TreeViewItemViewModel> Children { get; }
    }
}
