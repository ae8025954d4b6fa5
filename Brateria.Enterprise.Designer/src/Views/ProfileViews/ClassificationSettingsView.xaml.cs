/*
 * Drives a classification tree and its context menu. When the menu opens, it finds the tree item
 * under the click and fills the menu from that item's view model. If there is no item, it fills
 * the menu from the view's classification view model. As each tree item is prepared, it chooses
 * whether that item loads on demand, and it passes load requests to a shared handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels;

namespace Brateria.Enterprise.Designer.Views.ProfileViews;
/// <summary>
/// Interaction logic for ClassificationSettingsView.xaml
/// </summary>
public partial class ClassificationSettingsView : UserControl
{
    public ClassificationSettingsView()
    {
        InitializeComponent();
    }

    private void radContextMenu_ContextMenuOpening(object sender, RadRoutedEventArgs e)
    {
        // Expects the data context to be a ClassificationViewModel; the branches below use it
        // without a null check.
        var viewModel = this.DataContext as ClassificationViewModel;
        var contextMenu = sender as RadContextMenu;
        var treeItem = contextMenu.GetClickedElement<RadTreeViewItem>();

        if (treeItem is not null)
        {
            // Selects the right-clicked node before the menu is built, so the tree selection and
            // the view model's selected document type match the node the menu acts on.
            xTreeView.SelectedItem = treeItem.DataContext;
            viewModel.SelectedDocumentTypeVm = treeItem.DataContext as ClassificationDocumentTypeTreeViewModel;
            // The menu items are rebuilt on every opening and then bound as the menu's source.
            viewModel.SelectedDocumentTypeVm.ComposeContextMenuTree();
            contextMenu.ItemsSource = viewModel.SelectedDocumentTypeVm.ContextMenuItems;
        }
        else
        {
            // A click outside any tree item falls back to the classification-wide menu.
            viewModel.ComposeContextMenuTree();
            contextMenu.ItemsSource = viewModel.ContextMenuItems;
        }
    }

    private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        // The flag is cleared on every preparation, so only items that pass the test below end up
        // loading on demand.
        e.PreparedItem.IsLoadOnDemandEnabled = false;
        // Only items at level 2 or deeper that already have children qualify. For example, a
        // level-1 node with three children stays without load on demand.
        if (e.PreparedItem.Level >= 2 && (e.PreparedItem.DataContext as TreeViewItemViewModel).Children.Count > 0)
        {
            e.PreparedItem.IsLoadOnDemandEnabled = true;
        }
    }

    private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.TreeView_LoadOnDemand(sender, e);
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
    }
}
