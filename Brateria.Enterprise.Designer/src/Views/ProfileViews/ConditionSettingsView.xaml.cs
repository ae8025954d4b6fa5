/*
 * Code-behind for a condition settings tree that passes context menu, load-on-demand and mouse
 * wheel events to the shared CommonEventHandler and to the FlowConditionSettingsViewModel in
 * DataContext. Each prepared tree item gets load on demand only when it sits deep enough and has
 * children. When the menu opens, the view model rebuilds its items before the menu reads them.
 */
using Brateria.Enterprise.Common.UI.Gui;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.Views.ProfileViews
{
    /// <summary>
    /// Interaction logic for ConditionSettingsView.xaml
    /// </summary>
    public partial class ConditionSettingsView : UserControl
    {
        #region Constructor

        public ConditionSettingsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TreeContextMenu_Opened(DataContext, ((sender as RadContextMenu).UIElement as RadTreeView), sender as RadContextMenu);
        }

        void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            // Starts from false so the flag is decided again on every preparation and is never
            // carried over from an earlier pass.
            e.PreparedItem.IsLoadOnDemandEnabled = false;
            // Example: an item at level 1 with three children stays false, one at level 2 with
            // three children becomes true, and one at level 3 with zero children stays false.
            if (e.PreparedItem.Level >= 2
              && (e.PreparedItem.DataContext as TreeViewItemViewModel).Children.Count > 0)
            {
                e.PreparedItem.IsLoadOnDemandEnabled = true;
            }
        }

        void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.TreeView_LoadOnDemand(sender, e);
        }

        #endregion

        private void HandlePreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            CommonEventHandler.HandlePreviewMouseWheel(sender, e);
        }
        private void radContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var viewModel = DataContext as Designer.ViewModels.RuleViewModels.ProfileViewModels.FlowConditionsViewModels.FlowConditionSettingsViewModel;
            // ComposeContextMenu must run first so that ContextMenuItems, read on the next line,
            // matches the current view model state.
            viewModel.ComposeContextMenu();
            (e.Source as RadContextMenu).ItemsSource = viewModel.ContextMenuItems;
        }
    }
}
