/*
 * Copies the PasswordBox text into the BaseAuthenticationViewModel's Password on every change,
 * since PasswordBox.Password cannot be bound in XAML. Nothing is copied while DataContext is null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AuthenticationViews
{
    public partial class AlfrescoAuthView : UserControl
    {
        public AlfrescoAuthView()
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
