/*
 * Code-behind for a conversion settings control that forwards every PasswordBox change to the
 * Password property of the TypeSettingsViewModel bound as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ConversionFormatsViews
{
    /// <summary>
    /// Interaction logic for PdfSettingsView.xaml
    /// </summary>
    public partial class PdfSettingsView : UserControl
    {
        #region Constructors

        public PdfSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handler

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Does nothing while the DataContext is null; any DataContext that is not a
            // TypeSettingsViewModel makes the cast throw.
            if (DataContext != null)
            {
                ((ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats.TypeSettingsViewModel)DataContext).Password = ((PasswordBox)sender).Password;
            }
        }

        #endregion
    }
}
