/*
 * Routes the filter view's mouse-wheel, text-editor loading, grid context-menu and text-box
 * right-click events to shared CommonEventHandler methods. The view's DataContext goes along with
 * each call. Editors are hooked up against the "SelectedItemValue" property name.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorFilterView.xaml
    /// </summary>
    public partial class LocatorFilterView : UserControl
    {
        public LocatorFilterView()
        {
            InitializeComponent();
        }

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }

        private void TextEditorStyleFieldValue_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            CommonEventHandler.TextEditorStyleFieldValue_Loaded(sender, DataContext, "SelectedItemValue");
        }

        private void GridContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // The grid passed on is the element the context menu is attached to, cast with as. A
            // non-grid element therefore arrives as null.
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as Telerik.Windows.Controls.RadContextMenu).UIElement as Telerik.Windows.Controls.RadGridView, (sender as Telerik.Windows.Controls.RadContextMenu), e);
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
