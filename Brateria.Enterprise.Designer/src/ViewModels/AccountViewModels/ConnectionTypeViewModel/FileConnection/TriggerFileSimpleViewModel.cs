using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    /// <summary>
    /// A file import with no settings beyond the shared ones. Its node is named after
    /// TriggerTypes.TriggerSimple.
    /// </summary>
    public class TriggerFileSimpleViewModel : FileImportTypeViewModel
    {
        public TriggerFileSimpleViewModel(BaseAccountSettings account, TreeViewItemViewModel parent) : base(account, parent)
        {
            importType = TriggerTypes.TriggerSimple;
        }
    }
}
