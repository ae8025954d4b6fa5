/*
 * Code-behind for the field formatters grid. Before the shared context-menu handler runs, the cell
 * under the pointer is made selected and current. Deletions started by the grid itself are
 * cancelled, and styled value editors are wired to the view model's SelectedItemValue when they
 * load.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Brateria.Enterprise.Designer.Views.FieldFormatterViews;

/// <summary>
/// Interactielogica voor FieldFormattersView.xaml
/// </summary>
public partial class FieldFormattersView : UserControl
{
    public FieldFormattersView()
    {
        InitializeComponent();
    }

    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        // A failed lookup of the clicked cell is ignored, so the shared handler below still runs.
        try
        {
            var cm = (RadContextMenu)sender;
            var cell = cm.GetClickedElement<GridViewCell>();
            if (cell != null)
            {
                cell.IsSelected = true;
                cell.IsCurrent = true;
            }
        }
        catch (Exception)
        {
        }
        CommonEventHandler.GridContextMenu_Opening(DataContext, radGridView, GridContextMenu, e);
    }

    private void radGridView_Deleting(object sender, GridViewDeletingEventArgs e)
    {
        e.Cancel = true;
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
    }
}
