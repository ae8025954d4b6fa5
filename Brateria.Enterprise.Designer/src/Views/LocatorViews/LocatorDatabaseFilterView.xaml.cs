/*
 * Code-behind for the database filter locator view that only passes its events to
 * CommonEventHandler, together with the view's DataContext where the handler needs it.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Microsoft.Extensions.Configuration;


namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorDatabaseFilterView.xaml
    /// </summary>
    public partial class LocatorDatabaseFilterView : UserControl
    {
        public LocatorDatabaseFilterView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forwards wheel events to the shared handler unchanged.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }        
        /// <summary>
        /// The property name "SelectedItemValue" tells the shared handler which DataContext
        /// property the loaded text editor works with.
        /// </summary>
        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }

        /// <summary>
        /// Passes the grid that the context menu is attached to, found through the menu's
        /// UIElement, along with the menu itself.
        /// </summary>
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as RadContextMenu)!.UIElement as RadGridView, sender as RadContextMenu, e);
        }

        /// <summary>
        /// Gives the shared handler the sender and DataContext so a right-click on a text box is
        /// handled the same way as in other views.
        /// </summary>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
