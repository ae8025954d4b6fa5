/*
 * Code-behind for a WPF user control that does nothing beyond loading its XAML-declared content in
 * the constructor.
 */
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.DossierManagerExportSettingsViews;

/// <summary>
/// Interaction logic for DossierManagerSettingsView.xaml
/// </summary>
public partial class DossierManagerSettingsView : UserControl
{
    public DossierManagerSettingsView()
    {
        InitializeComponent();
    }
}
