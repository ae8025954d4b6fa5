/*
 * Code-behind for a database settings control that passes two things to its DbTypeOracleViewModel:
 * which authentication radio button was clicked, and the typed password, which a PasswordBox
 * cannot bind.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews
{
    /// <summary>
    /// Interaction logic for DbTypeOracleView.xaml
    /// </summary>
    public partial class DbTypeOracleView : UserControl
    {
        public DbTypeOracleView()
        {
            InitializeComponent();
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // The choice depends on the control name: rdoAuth turns integrated security off,
            // rdoIntSec turns it on, and any other sender changes nothing.
            if (rb.Name == "rdoAuth")
            {
                (this.DataContext as DbTypeOracleViewModel).SetIntegratedSecurity(false);
            }
            if (rb.Name == "rdoIntSec")
            {
                (this.DataContext as DbTypeOracleViewModel).SetIntegratedSecurity(true);
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
                (this.DataContext as DbTypeOracleViewModel).Password = ((PasswordBox)sender).Password;
        }
    }
}
