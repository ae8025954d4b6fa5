/*
 * Code-behind for a XAML resource dictionary of tree view templates, holding the handlers its
 * templates name. When a tree view loads, it registers drag-and-drop handlers on it. A drag may
 * start only for a pattern node that can be removed. While dragging, each drop target is checked
 * against the target's parent pattern, and the drag visual's text and drop action are set from the
 * result. Context menu, load-on-demand and mouse-wheel events go to CommonEventHandler. The
 * item-prepared handler turns load-on-demand on only for deeper items that have children.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Brateria.Enterprise.Designer.Styles;

public partial class ActivityProcessTypeTemplates : ResourceDictionary
{
    public ActivityProcessTypeTemplates()
    {
        // Loads the XAML dictionary, which connects the event handlers named in its templates to
        // the methods below.
        this.InitializeComponent();
    }

    #region Tree View Events
    /// <summary>
    /// Cancels the drag unless the dragged item is a BasePatternTreeViewModel whose
    /// CanRemovePattern is true. Items that are not patterns, and null items, are cancelled too.
    /// </summary>
    private void OnDragInitialize(object sender, DragInitializeEventArgs e)
    {
        var dataObject = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
        // Without a tree view payload the drag is left alone, not cancelled.
        if (dataObject == null) return;

        var dragPattern = dataObject.DragSourceItem.Item as BasePatternTreeViewModel;
        if (!(dragPattern?.CanRemovePattern ?? false))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Reads the payload, the first dragged item as a pattern, the target container and its data
    /// context, returning as soon as any of them is missing.
    /// </summary>
    private void OnProjectTreeDrop(object sender, DragEventArgs e)
    {
        var dataObject = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
        if (dataObject == null)
            return;

        if (!(dataObject.DraggedItems.FirstOrDefault() is BasePatternTreeViewModel dragPattern))
            return;

        var entity = dataObject.DropTargetItem;
        if (entity == null) return;
        // get the data context for the element
        var dropPattern = entity.DataContext;
        if (dropPattern == null) return;
    }

    /// <summary>
    /// Runs repeatedly while the pointer moves over the tree. The drop starts out refused, and only
    /// a target that passes every check reaches the final lines that allow a Copy.
    /// </summary>
    private void OnDragOverTree(object sender, DragEventArgs e)
    {
        var draggedData = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

        // No target item means the pointer is over empty tree space or outside any node.
        if (draggedData?.DropTargetItem == null)
        {
            if (draggedData != null)
            {
                draggedData.DropAction = DropAction.Cancel;
                if (draggedData.DragVisual is TreeViewDragVisual dragVisual)
                {
                    dragVisual.IsDropPossible = false;
                    dragVisual.DropActionText = " Item cannot be dropped here";
                }
            }

            return;
        }

        var dragVisual1 = draggedData.DragVisual as TreeViewDragVisual;
        // Resetting to Cancel before the checks means every early return below leaves the drop
        // refused.
        draggedData.DropAction = DropAction.Cancel;
        dragVisual1.IsDropPossible = false;

        // Only the first dragged item is checked, even when several are dragged.
        var dragPattern = draggedData.DraggedItems.First() as BasePatternTreeViewModel;
        if (dragPattern == null || dragVisual1 == null)
        {
            if (dragVisual1 != null)
                dragVisual1.DropActionText = " Item cannot be dropped here";
            return;
        }

        // The target must be a pattern whose Parent is also a pattern, because every position is
        // validated through that parent. A top-level node with no pattern parent can never be a
        // drop target.
        if (draggedData.DropTargetItem.Item is not BasePatternTreeViewModel dropPattern || dropPattern.Parent is not BasePatternTreeViewModel parent)
        {
            dragVisual1.DropActionText = " Item cannot be dropped here";
            return;
        }

        switch (draggedData.DropPosition)
        {
            case DropPosition.After:
            case DropPosition.Inside:
                // Dropping a node after or inside itself is refused with its own message.
                if (ReferenceEquals(dropPattern, dragPattern))
                {
                    dragVisual1.DropActionText = " Item is already in this location";
                    return;
                }
                {
                    // CanDropPattern returns null when the drop is allowed. Otherwise it returns a
                    // message, which is shown with a leading space. Inside is checked against the
                    // target's parent, not the target itself.
                    var result = parent.CanDropPattern(dragPattern.Pattern);
                    if (result != null)
                    {
                        dragVisual1.DropActionText = " " + result;
                        return;
                    }
                }

                break;
            case DropPosition.Before:
                {
                    // Before is validated against the target's parent, which receives the sibling.
                    var result = parent.CanDropPattern(dragPattern.Pattern);
                    if (result != null)
                    {
                        dragVisual1.DropActionText = " " + result;
                        return;
                    }
                }
                break;
            // Any other drop position returns while still refused.
            default: return;
        }

        // Only reached when all checks passed. UpdateDragVisual refreshes the visual so the new
        // state shows at once.
        draggedData.DropAction = DropAction.Copy;
        dragVisual1.IsDropPossible = true;
        draggedData.UpdateDragVisual();
    }
    #endregion


    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The context menu's UIElement is cast with "as", so a menu opened on something that is
        // not a RadTreeView passes null for the tree view.
        CommonEventHandler.TreeContextMenu_Opened(((RadContextMenu)sender).DataContext, ((RadContextMenu)sender).UIElement as RadTreeView, (RadContextMenu)sender);
    }

    private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
    {
        // Cleared first, so each preparation decides afresh. Example: a level-1 item with children
        // stays off, and a level-2 item with 3 children is turned on.
        e.PreparedItem.IsLoadOnDemandEnabled = false;
        // The direct cast requires every prepared item's DataContext to be a
        // TreeViewItemViewModel.
        if (e.PreparedItem.Level >= 2 && ((TreeViewItemViewModel)((RadTreeViewItem)e.PreparedItem).DataContext).Children.Count > 0)
        {
            e.PreparedItem.IsLoadOnDemandEnabled = true;
        }
    }

    private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
    {
        CommonEventHandler.TreeView_LoadOnDemand(sender, e);
    }

    private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs mouseWheelEventArgs)
    {
        CommonEventHandler.HandlePreviewMouseWheel(sender, mouseWheelEventArgs);
    }

    private void xTreeView_Loaded(object sender, RoutedEventArgs e)
    {
        // The last argument true subscribes for handled events too, so these handlers still run
        // after the tree view's own drag-drop logic marks the events handled.
        DragDropManager.AddDragInitializeHandler((sender as RadTreeView), this.OnDragInitialize, true);
        DragDropManager.AddDragOverHandler((sender as RadTreeView), this.OnDragOverTree, true);
        DragDropManager.AddDropHandler((sender as RadTreeView), this.OnProjectTreeDrop, true);
    }
}
