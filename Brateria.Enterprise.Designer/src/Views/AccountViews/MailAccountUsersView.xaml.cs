/*
 * Code-behind for a WPF user control that copies the text of two PasswordBoxes into the password
 * and client secret of the MailAccountUsersViewModel, because PasswordBox.Password cannot be
 * bound, and that clears its grid bindings on unload.
 */
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Brateria.Enterprise.Designer.Views.AccountViews
{
    /// <summary>
    /// Interaction logic for MailAccountUsersView.xaml
    /// </summary>
    public partial class MailAccountUsersView : UserControl
    {
        public MailAccountUsersView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null DataContext is skipped, but a non-null one must be a MailAccountUsersViewModel
        /// and the sender a PasswordBox, otherwise the direct casts throw InvalidCastException.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
            {
                return;
            }

            ((MailAccountUsersViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// Follows the same rules as the password handler, but writes to ClientSecret.
        /// </summary>
        private void ClientSecret_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
            {
                return;
            }

            ((MailAccountUsersViewModel)DataContext).ClientSecret = ((PasswordBox)sender).Password;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBindings();
        }

        /// <summary>
        /// Called only when the control unloads; this clears the grid's bindings and current cell,
        /// then the control's own bindings.
        /// </summary>
        private void ClearBindings()
        {
            BindingOperations.ClearAllBindings(radGridView);
            radGridView.CurrentCellInfo = null;
            BindingOperations.ClearAllBindings(this);
        }
    }
}
