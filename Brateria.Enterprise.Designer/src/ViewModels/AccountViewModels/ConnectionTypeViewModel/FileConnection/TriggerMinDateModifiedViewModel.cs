using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    /// <summary>
    /// Casts the account trigger to TriggerDateModified, so it must be of that type. Its node is
    /// named after TriggerTypes.MinTimeModified.
    /// </summary>
    public class TriggerMinDateModifiedViewModel : FileImportTypeViewModel
    {
        public TriggerMinDateModifiedViewModel(BaseAccountSettings account, TreeViewItemViewModel parent)
            : base(account, parent)
        {
            importType = TriggerTypes.MinTimeModified;
        }
        public TriggerDateModified TriggerContent => (TriggerDateModified)Account.Trigger;
        /// <summary>
        /// Stored as given, with no range check. For example, 300 stands for five minutes.
        /// </summary>
        public int MinSecondsLastModified
        {
            get => TriggerContent.MinSecondsLastModified;
            set
            {
                TriggerContent.MinSecondsLastModified = value;
                OnPropertyChanged("MinSecondsLastModified");
            }
        }

    }
}
