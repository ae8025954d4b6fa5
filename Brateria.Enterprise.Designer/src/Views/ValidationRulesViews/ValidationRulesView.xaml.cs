/*
 * Code-behind for a grid of validation rules. When the grid's context menu opens, the clicked cell
 * is first made selected and current, then the shared handler runs with the DataContext, grid and
 * menu. The grid's own delete requests are always cancelled, and a text editor's load is reported
 * to the shared handler with the property name SelectedItemValue.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls.GridView;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ValidationRulesViews
{
    /// <summary>
    /// Interaction logic for ValidationRulesView.xaml
    /// </summary>
    public partial class ValidationRulesView : UserControl
    {
        public ValidationRulesView()
        {
            InitializeComponent();
        }

        #region EventHandlers

        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // Any exception while finding or selecting the clicked cell is swallowed, so the
            // shared handler below still runs.
            try
            {
                RadContextMenu radContextMenu = (RadContextMenu)sender;
                GridViewCell gridViewCell = radContextMenu.GetClickedElement<GridViewCell>();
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
            // Cancels every delete request the grid raises, so the grid itself never removes a
            // row.
            e.Cancel = true;
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }

        #endregion

    }
}
