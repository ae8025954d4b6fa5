/*
 * Code-behind for a document settings view that builds its XAML content and passes right-button
 * presses on text boxes, with the view's current DataContext, to a shared handler.
 */
using System.Windows;
using System.Windows.Controls;

using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for BaseDocumentSettingsView.xaml
/// </summary>
public partial class BaseDocumentSettingsView : UserControl
{
    public BaseDocumentSettingsView()
    {
        InitializeComponent();
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }

    /// <summary>
    /// This handler and the double-click handler below leave e.Handled unset, so the events keep
    /// routing with their default handling.
    /// </summary>
    private void TreeView_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
    }

    private void OnItemMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
    }
}
