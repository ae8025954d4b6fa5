/*
 * Code-behind for a WPF user control that loads its XAML content and sends right-button presses on
 * text boxes to a shared handler, together with the view's DataContext.
 */
using System.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.DossierManagerExportSettingsViews;

/// <summary>
/// Interaction logic for ExportTypeSettingsCreateDossierView.xaml
/// </summary>
public partial class ExportTypeSettingsCreateDossierView : UserControl
{
    public ExportTypeSettingsCreateDossierView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs in the tunnelling preview phase, before the text box itself reacts to the right button.
    /// </summary>
    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
