using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorZoneFieldsView.xaml
    /// </summary>
    public partial class LocatorZoneFieldsView : UserControl
    {
        /// <summary>
        /// Constructor that initializes the component.
        /// </summary>
        public LocatorZoneFieldsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Triggers when the user scrolls with the mouse wheel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel handling is shared with the other locator views.
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Change the text editor to a texteditor with text binding
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextEditorStyleFieldValue_Loaded(object sender, RoutedEventArgs e)
        {
            // The property is named as a string and must match the view model property.
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, this.DataContext, "SelectedItemValue");
        }
        /// <summary>
        /// If the context menu of the grid will open
        /// Checks if the new row is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GridContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // The menu's UIElement is the grid it is attached to; the shared handler gets it along
            // with the data context and the menu.
            CommonEventHandler.GridContextMenu_Opening(this.DataContext, (sender as RadContextMenu).UIElement as RadGridView, sender as RadContextMenu, e);
        }

        /// <summary>
        /// If the user right clicks on a text editor style an empty textbox will set into the data context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The data context is passed so the shared handler can write into it.
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, this.DataContext);
        }
    }
}
