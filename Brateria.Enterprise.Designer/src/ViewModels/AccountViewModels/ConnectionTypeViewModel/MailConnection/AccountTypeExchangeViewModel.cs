using System.Windows;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection
{
    /// <summary>
    /// The account type exchange view model.
    /// </summary>
    public class AccountTypeExchangeViewModel : AccountTypeMailViewModel
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountTypeExchangeViewModel"/> class.
        /// </summary>
        /// <param name="account">
        /// The account.
        /// </param>
        /// <param name="accountType">
        /// The account type.
        /// </param>
        public AccountTypeExchangeViewModel(BaseAccountSettings account, AccountTypes accountType)
            : base(account, accountType)
        {
        }

        #endregion
    }
}
