/*
 * Forwards the exclude-patterns view's wheel, editor-load, context-menu and right-click events to
 * shared CommonEventHandler routines. Each call passes the view's DataContext so the shared code
 * can reach the view model. Text editors are tied to the "SelectedItemValue" property name.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.LocatorViews
{
    /// <summary>
    /// Interaction logic for LocatorExcludePatternsView.xaml
    /// </summary>
    public partial class LocatorExcludePatternsView : UserControl
    {
        public LocatorExcludePatternsView()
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
            // The menu's UIElement is the element it is attached to. The as-cast gives null if
            // that element is not a RadGridView, and the menu and its event arguments are passed
            // along as well.
            CommonEventHandler.GridContextMenu_Opening(DataContext, (sender as Telerik.Windows.Controls.RadContextMenu).UIElement as Telerik.Windows.Controls.RadGridView, (sender as Telerik.Windows.Controls.RadContextMenu), e);
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CommonEventHandler.TextBox_PreviewMouseRightButtonDown(sender, DataContext);
        }
    }
}
