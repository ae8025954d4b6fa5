/*
 * Code-behind for a Telerik-grid field-mapping view that only forwards events: the grid context
 * menu opening, a field-value editor's Loaded event and text box right-clicks go to shared
 * handlers with the current DataContext. The grid's Deleting event is not handled here, so
 * deletions are not cancelled in code.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ExportViews;

/// <summary>
/// Interaction logic for GeneralFieldMappingsView.xaml
/// </summary>
public partial class GeneralFieldMappingsView : UserControl
{
    public GeneralFieldMappingsView()
    {
        InitializeComponent();
    }

    #region EventHandlers GridContextMenu

    private void gridContextMenu_Opening(object? sender, RadRoutedEventArgs e)
    {
        // When the sender is not a RadContextMenu, the as cast gives null and that null is passed
        // on unchanged.
        CommonEventHandler.FieldGridContextMenu_Opening(DataContext, radGridView, sender as RadContextMenu, e);
    }

    #endregion

    private void TextEditorStyleFieldValue_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedFieldValue");
    }
    private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
    }
}
