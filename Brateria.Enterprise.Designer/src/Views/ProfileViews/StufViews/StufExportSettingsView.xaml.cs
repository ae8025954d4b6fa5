/*
 * Code-behind for the export settings control that copies the password box's text into the
 * StufExportViewModel as the user types.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.StufViews
{
    public partial class StufExportSettingsView : UserControl
    {
        public StufExportSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so each change is copied by hand; with no
        /// DataContext yet, the change is dropped.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                ((StufExportViewModel)DataContext).ClientCertificatePassword = ((PasswordBox)sender).Password;
            }
        }
    }
}
