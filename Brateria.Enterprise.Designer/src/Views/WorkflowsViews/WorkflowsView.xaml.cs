/*
 * Code-behind for a grid of workflows. As the grid's context menu opens, the clicked cell becomes
 * selected and current before the shared handler runs with the DataContext, grid and menu, so the
 * menu opens for that row. Delete requests from the grid are always cancelled, and a text editor's
 * load is passed to the shared handler with the property name SelectedItemValue.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.WorkflowsViews
{
    /// <summary>
    /// Interaction logic for WorkflowsView.xaml
    /// </summary>
    public partial class WorkflowsView : UserControl
    {
        public WorkflowsView()
        {
            InitializeComponent();
        }

        #region EventHandlers

        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // Exceptions from finding or selecting the clicked cell are swallowed so the shared
            // handler call below is always reached.
            try
            {
                RadContextMenu radContextMenu = (RadContextMenu)sender;
                Telerik.Windows.Controls.GridView.GridViewCell gridViewCell = radContextMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();
                // Null when the menu was not opened over a cell; selection is then left as it was.
                if (gridViewCell != null)
                {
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
            // Prevent delete.
            e.Cancel = true;
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            // The string names the view model property the shared handler is given for this
            // editor.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }
        #endregion
    }
}
