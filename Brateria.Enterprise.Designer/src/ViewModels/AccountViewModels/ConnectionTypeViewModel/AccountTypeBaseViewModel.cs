/*
 * Abstract base for account-type page view models: it keeps the account settings and account type
 * that the constructor receives, and both stay settable afterwards.
 */
using System.Diagnostics.CodeAnalysis;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Interfaces;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel
{
    public abstract class AccountTypeBaseViewModel : TreeViewItemViewModel, IPageViewModel
    {
        public AccountTypeBaseViewModel(BaseAccountSettings account, AccountTypes accountType) : base(null, false)
        {
            Account = account;
            AccountType = accountType;
        }

        protected AccountTypes AccountType { get; set; }
        public BaseAccountSettings Account { get; set; }
    }
}
