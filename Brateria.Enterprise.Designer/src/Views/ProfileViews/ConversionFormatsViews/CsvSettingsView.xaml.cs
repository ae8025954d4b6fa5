/*
 * Code-behind for a conversion settings control that pushes each change of its PasswordBox into
 * the Password property of the TypeSettingsViewModel held as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for CsvSettingsView.xaml
    /// </summary>
    public partial class CsvSettingsView : UserControl
    {
        #region Constructors

        public CsvSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Skipped while no view model is attached; a DataContext that is not a
            // TypeSettingsViewModel makes the cast throw.
            if (DataContext != null)
            {
                ((ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats.TypeSettingsViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }

        #endregion
    }
}
