using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews;

/// <summary>
/// Interaction logic for LocatorAnchorsView.xaml
/// </summary>
public partial class LocatorAnchorsView : UserControl
{
    public LocatorAnchorsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shared handlers in CommonEventHandler keep these views behaving the same as the other
    /// locator views.
    /// </summary>
    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        // "SelectedItemValue" is a property name passed as a string. It must match the view model
        // property, because renames are not caught at compile time.
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    /// <summary>
    /// Handles the Opening event of the grid context menu.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RadRoutedEventArgs"/> instance containing the event data.</param>
    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.GridContextMenu_Opening(DataContext, ((RadContextMenu)sender).UIElement as RadGridView, sender as RadContextMenu, e);
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
