/*
 * Keeps the view model's Password in step with the PasswordBox by copying it on each
 * PasswordChanged event. DataContext must be a BaseAuthenticationViewModel and is skipped when
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AuthenticationViews
{
    public partial class DossierManagerAuthenticationView : UserControl
    {
        public DossierManagerAuthenticationView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not null)
                ((ViewModels.RuleViewModels.ProfileViewModels.BaseAuthenticationViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }
    }
}
