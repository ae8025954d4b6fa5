/*
 * Code-behind that loads its XAML layout and pushes each password box edit into the view model's
 * ApiKey, because PasswordBox.Password is not a bindable property.
 */
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SoevViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for SoevSettingsView.xaml
    /// </summary>
    public partial class SoevSettingsView : UserControl
    {
        public SoevSettingsView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Edits made before a data context is assigned are dropped.
            if (DataContext != null)
            {
                ((SoevViewModel)DataContext).ApiKey = ((PasswordBox)sender).Password;
            }
        }
    }
}
