/*
 * Code-behind for a configuration control. Its only logic copies the password box text into the
 * view model, because a PasswordBox's Password property cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;

namespace Brateria.Enterprise.Designer.Views.MainViews.ConfigurationViews
{
    /// <summary>
    /// Interaction logic for ConfigurationView.xaml
    /// </summary>
    public partial class ConfigurationView : UserControl
    {
        public ConfigurationView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Password events that arrive before a DataContext is set are dropped.
            if (this.DataContext != null)
                (this.DataContext as BaseConfigurationViewModel).AbbyyLicensePassword = ((PasswordBox)sender).Password;
        }
    }
}
