/*
 * Code-behind for a WPF user control with no logic; its constructor only calls InitializeComponent
 * to build the controls declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.DossierManagerExportSettingsViews;

/// <summary>
/// Interaction logic for ExportTypeSettingsCreateChildDocumentsView.xaml
/// </summary>
public partial class ExportTypeSettingsCreateChildDocumentsView : UserControl
{
    public ExportTypeSettingsCreateChildDocumentsView()
    {
        InitializeComponent();
    }
}
