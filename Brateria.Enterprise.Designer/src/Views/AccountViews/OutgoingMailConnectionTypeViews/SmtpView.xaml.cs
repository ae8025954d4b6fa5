/*
 * Code-behind for a WPF user control that copies its PasswordBox text into the view model's
 * Password on each change, since that property cannot be bound.
 */
using Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.OutgoingMailConnectionViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.AccountViews.OutgoingMailConnectionTypeViews
{
    /// <summary>
    /// Interaction logic for SmtpView.xaml
    /// </summary>
    public partial class SmtpView : UserControl
    {
        public SmtpView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exits when there is no DataContext; otherwise the DataContext must be an
        /// OutgoingMailConnectionTypeViewModel, or the cast throws.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
            {
                return;
            }

            ((OutgoingMailConnectionTypeViewModel)DataContext).Password = ((PasswordBox)sender).Password;
        }
    }
}
