/*
 * Code-behind for a WPF user control whose one handler copies each change in its PasswordBox into
 * the Password property of the BaseAuthenticationViewModel that is its DataContext, because
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.AuthenticationViews
{
    /// <summary>
    /// Interaction logic for AgentAuthenticationView.xaml
    /// </summary>
    public partial class AgentAuthenticationView : UserControl
    {
        #region Constructors

        public AgentAuthenticationView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Nothing is copied while no view model is attached; a DataContext of any other type
            // makes the cast throw.
            if (DataContext != null)
            {
                ((ViewModels.RuleViewModels.ProfileViewModels.BaseAuthenticationViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }

        #endregion
    }
}
