using Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountPropertiesViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.AccountsViewModels;

/// <summary>Raised when an account's properties are opened from the accounts list.</summary>
public delegate void AccountPropertiesClickedHandler(AccountPropertiesViewModel item, object o);
