/*
 * Handles grid interaction for a list of projects. When the context menu opens, it selects the
 * right-clicked cell and then lets a shared handler set up the menu against the grid. The grid's
 * own delete requests are always cancelled. A text editor inside the grid is hooked to the data
 * context through a named property when it loads.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProjectsViews;
/// <summary>
/// Interaction logic for ProjectsView.xaml
/// </summary>
public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
    }

    private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
    {
        // Any exception while locating or selecting the cell is swallowed, so the shared handler
        // below still runs.
        try
        {
            var ctxMenu = (RadContextMenu)sender;

            var gridViewCell = ctxMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();

            if (gridViewCell is not null)
            {
                // Making the clicked cell selected and current means the menu works on that row,
                // not on an earlier selection.
                gridViewCell.IsSelected = true;
                gridViewCell.IsCurrent = true;
            }
        }
        catch (Exception)
        {
        }
        CommonEventHandler.GridContextMenu_Opening(DataContext, radGridView, GridContextMenu, e);
    }

    private void radGridView_Deleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e)
    {
        // Every delete request raised by the grid is cancelled here.
        e.Cancel = true;
    }

    private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
    {
        // The shared handler receives the property name "SelectedItemValue" together with the
        // editor and the view's data context.
        CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedItemValue");
    }
}
