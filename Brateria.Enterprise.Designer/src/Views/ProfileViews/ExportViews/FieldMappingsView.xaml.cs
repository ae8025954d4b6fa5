/*
 * Code-behind for a field-mapping view built on a Telerik RadGridView. It cancels every Deleting
 * event the grid raises, and hands context-menu opening, field-value editor loading and text box
 * right-clicks to shared handlers along with the current DataContext.
 */
using System.Windows.Controls;

using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for FieldMappingsView.xaml
/// </summary>
public partial class FieldMappingsView : UserControl
{
    public FieldMappingsView()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent, because radGridView is only assigned once the XAML
        // has been loaded.
        radGridView.Deleting += radGridView_Deleting;
    }

    #region EventHandlers RadGridView

    private void radGridView_Deleting(object? sender, GridViewDeletingEventArgs e)
    {
        // Cancelling here stops the grid's built-in deletion, such as the Delete key, from
        // removing rows.
        e.Cancel = true;
    }

    #endregion

    #region EventHandlers GridContextMenu

    private void GridContextMenu_Opening(object? sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.FieldGridContextMenu_Opening(DataContext, radGridView, sender as RadContextMenu, e);
    }

    #endregion

    private void TextEditorStyleFieldValue_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // SelectedFieldValue is passed as a plain string, so the compiler does not check it
        // against any property name.
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldValue");
    }

    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
