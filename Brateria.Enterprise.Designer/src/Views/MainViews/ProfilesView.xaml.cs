/*
 * Code-behind for a Telerik grid. A right-click selects the cell under the pointer before the
 * shared context-menu handler runs. Row deletion through the grid is always cancelled, and editors
 * get setup from a shared handler keyed on SelectedItemValue.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    public partial class ProfilesView : UserControl
    {
        #region constructors
        public ProfilesView()
        {
            InitializeComponent();
        }
        #endregion

        #region event methods
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // Any exception while finding the clicked cell is swallowed so the shared opening
            // handler still runs. A found cell becomes selected and current, so the menu acts on
            // the right-clicked cell.
            try
            {
                var clickedElement = ((Telerik.Windows.Controls.RadContextMenu)sender).GetClickedElement<Telerik.Windows.Controls.GridView.GridViewCell>();
                if (clickedElement != null)
                {
                    clickedElement.IsSelected = true;
                    clickedElement.IsCurrent = true;
                }
            }
            catch (System.Exception)
            { }

            CommonEventHandler.GridContextMenu_Opening(DataContext, radGridView, GridContextMenu, e);
        }
        private void radGridView_Deleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e)
        {
            // Cancelling every delete stops the grid's own delete command from removing rows.
            e.Cancel = true;
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }
        #endregion
    }

}
