/*
 * Code-behind for a conversion settings control whose only logic copies each PasswordBox change
 * into the Password property of its TypeSettingsViewModel DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for JpegSettingsView.xaml
    /// </summary>
    public partial class JpegSettingsView : UserControl
    {
        #region Constructors

        public JpegSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // No copy happens until a DataContext exists, and one of any type other than
            // TypeSettingsViewModel makes the cast throw.
            if (DataContext != null)
            {
                ((ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats.TypeSettingsViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }

        #endregion
    }
}
