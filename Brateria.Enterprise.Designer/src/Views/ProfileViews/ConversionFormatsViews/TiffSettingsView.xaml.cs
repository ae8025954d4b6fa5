/*
 * Code-behind for a conversion settings control that keeps the Password property of its
 * TypeSettingsViewModel DataContext in step with what is typed into its PasswordBox.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for TiffSettingsView.xaml
    /// </summary>
    public partial class TiffSettingsView : UserControl
    {
        #region Constructors

        public TiffSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Changes are dropped while no view model is attached, and a DataContext of any type
            // other than TypeSettingsViewModel makes the cast throw.
            if (DataContext != null)
            {
                ((ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats.TypeSettingsViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }

        #endregion
    }
}
