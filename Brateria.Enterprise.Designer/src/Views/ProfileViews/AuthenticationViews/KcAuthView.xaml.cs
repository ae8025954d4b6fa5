/*
 * Each PasswordChanged event writes the PasswordBox text to the BaseAuthenticationViewModel's
 * Password, because WPF offers no binding for it. Changes made while DataContext is null are not
 * copied.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AuthenticationViews
{
    public partial class KcAuthView : UserControl
    {
        public KcAuthView()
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
