/*
 * Code-behind for a WPF user control that loads its XAML layout and copies a PasswordBox's text
 * into the view model's MsGraphClientSecret on every change, because PasswordBox.Password is not a
 * dependency property and cannot be data-bound.
 */
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.AccountTypeViews
{
    /// <summary>
    /// Interaction logic for AccountTypeExchangeView.xaml
    /// </summary>
    public partial class AccountTypeExchangeView : UserControl
    {
        public AccountTypeExchangeView()
        {
            InitializeComponent();
        }

        private void MsGraphClientSecret_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // If the DataContext is not an AccountTypeMailViewModel or the sender is not a
            // PasswordBox, the change is quietly ignored.
            var viewModel = this.DataContext as AccountTypeMailViewModel;
            if (viewModel is not null)
            {
                var passwordBox = sender as PasswordBox;
                if (passwordBox is not null)
                    viewModel.MsGraphClientSecret = passwordBox.Password;
            }
        }
    }
}
