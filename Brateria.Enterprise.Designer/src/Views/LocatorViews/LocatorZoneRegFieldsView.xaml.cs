using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews;

/// <summary>
/// Interactielogica voor LocatorZoneRegFieldsView.xaml
/// </summary>
public partial class LocatorZoneRegFieldsView
{
    public LocatorZoneRegFieldsView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Wheel events go to the shared handler used by the other locator and formatter views.
    /// </summary>
    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, e);
    }

    //In stead of binding only the text (from the window we don't have the result item), we pass all datacontext and field to the textbox
    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }

    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
    }

    /// <summary>
    /// Right-clicks on a text box go to the shared handler along with this view's DataContext.
    /// </summary>
    private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
