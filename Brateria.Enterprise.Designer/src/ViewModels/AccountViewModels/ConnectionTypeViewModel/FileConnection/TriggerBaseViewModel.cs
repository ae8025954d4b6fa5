/*
 * Adds the trigger's file path and destination path to the shared file-import node. Both read and
 * write the account's Trigger object directly, so Account.Trigger must be set before either is
 * bound, and each set raises a change notification.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    public class TriggerBaseViewModel : FileImportTypeViewModel
    {
        public TriggerBaseViewModel(BaseAccountSettings account, TriggerTypes accountType, TreeViewItemViewModel parent)
            : base(account, parent)
        {
        }

        public string FilePath
        {
            get => Account.Trigger.FilePath;
            set { Account.Trigger.FilePath = value; OnPropertyChanged("FilePath"); }
        }

        public string DestPath
        {
            get => Account.Trigger.DestPath;
            set { Account.Trigger.DestPath = value; OnPropertyChanged("DestPath"); }
        }

    }
}
