/*
 * Code-behind for a WPF settings view that loads its XAML content and sends right-button presses
 * on text boxes to a shared handler.
 */
using System.Windows;
using System.Windows.Controls;

using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for AlfrescoSettingsView.xaml
/// </summary>
public partial class AlfrescoSettingsView : UserControl
{
    public AlfrescoSettingsView()
    {
        InitializeComponent();
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DataContext is read when the click happens, so the handler gets the view model in place
        // at that moment, not the one present at construction.
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
