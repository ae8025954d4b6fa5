/*
 * Code-behind for the locators grid view. It forwards context-menu opening and editor-load events
 * to CommonEventHandler and cancels deletes raised by the grid.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorsView.xaml
    /// </summary>
    public partial class LocatorsView : UserControl
    {
        public LocatorsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Before the shared handler runs, the right-clicked cell is made selected and current, so
        /// menu commands act on the row under the pointer rather than the earlier selection. Any
        /// exception in that step is swallowed, and the shared handler runs either way.
        /// </summary>
        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            try
            {
                Telerik.Windows.Controls.RadContextMenu contextMenu = (Telerik.Windows.Controls.RadContextMenu)sender;
                Telerik.Windows.Controls.GridView.GridViewCell cell = contextMenu.GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();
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

        /// <summary>
        /// Every Deleting event that reaches this handler is cancelled, so the grid's own delete
        /// action does not remove rows.
        /// </summary>
        private void radGridView_Deleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e)
        {
            (e as Telerik.Windows.Controls.CancelRoutedEventArgs).Cancel = true;
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }
    }
}
