/*
 * Code-behind for the PostgreSQL settings view that copies the PasswordBox value into its view
 * model. WPF's PasswordBox.Password is not a dependency property and cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews
{
    /// <summary>
    /// Interaction logic for DbTypePostgreSqlView.xaml
    /// </summary>
    public partial class DbTypePostgreSqlView : UserControl
    {
        public DbTypePostgreSqlView()
        {
            InitializeComponent();
        }
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            DbTypePostgreSqlViewModel viewModel = DataContext as DbTypePostgreSqlViewModel;
            if (viewModel == null)
            {
                return;
            }
            PasswordBox pwBox = (PasswordBox)sender;
            // Changes raised while the box lacks keyboard focus, such as values set from code, are
            // not written back to the view model.
            if (!pwBox.IsKeyboardFocusWithin)
            {
                return;
            }
            viewModel.Password = pwBox.Password;
        }
    }
}
