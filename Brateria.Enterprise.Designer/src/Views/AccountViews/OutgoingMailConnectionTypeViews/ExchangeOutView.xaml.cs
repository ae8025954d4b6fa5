/*
 * Code-behind for a WPF user control that pushes the contents of a password box and a
 * client-secret box into the DataContext on every change, because PasswordBox.Password cannot be
 * data-bound.
 */
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.OutgoingMailConnectionTypeViews
{
    /// <summary>
    /// Interaction logic for ExchangeOutView.xaml
    /// </summary>
    public partial class ExchangeOutView : UserControl
    {
        public ExchangeOutView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The password is written through OutgoingMailConnectionTypeViewModel, while the client
        /// secret is written through ExchangeOutViewModel, so a non-null DataContext has to pass
        /// both casts.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
            {
                return;
            }

            ((OutgoingMailConnectionTypeViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// A null DataContext is ignored; any other type than ExchangeOutViewModel, or a sender
        /// that is not a PasswordBox, makes the cast throw.
        /// </summary>
        private void ClientSecret_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
            {
                return;
            }

            ((ExchangeOutViewModel)DataContext).ClientSecret = ((PasswordBox)sender).Password;
        }
    }
}
