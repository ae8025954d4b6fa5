/*
 * Code-behind for the Elastic feeder settings form that copies the password box value into
 * ElasticFeederViewModel. It also routes right-clicks on text boxes to the shared handler.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ElasticFeederViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ElasticFeederSettingsView.xaml
    /// </summary>
    public partial class ElasticFeederSettingsView : UserControl
    {
        public ElasticFeederSettingsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// WPF's PasswordBox.Password is not a dependency property and cannot be data-bound, so
        /// each change is copied to the view model here. Before a DataContext is set, changes are
        /// ignored.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                ((ElasticFeederViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
