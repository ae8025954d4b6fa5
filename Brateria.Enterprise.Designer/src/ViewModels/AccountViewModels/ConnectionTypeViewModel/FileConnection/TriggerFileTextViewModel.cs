/*
 * A file-import node that adds nothing of its own; it exposes its base class's shared account
 * settings unchanged.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    public class TriggerFileTextViewModel : FileImportTypeViewModel
    {
        public TriggerFileTextViewModel(BaseAccountSettings account, TreeViewItemViewModel parent) : base(account, parent)
        {
        }

    }
}
