/*
 * Code-behind for a Telerik RadTreeView of pattern view models, which sets up drag-and-drop rules
 * and tree item behaviour. The constructor hooks the drag handlers to xTreeView, so it must run
 * after InitializeComponent has created that control. Dragging is blocked at its start for
 * patterns that cannot be removed. While dragging, the drop target is checked against the parent's
 * or the target's CanDropPattern, and the user sees a message when the drop is refused. Deeper
 * tree levels load on demand, and both that loading and the context menu are handled by
 * CommonEventHandler.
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
using TreeView = Telerik.Windows.Controls.RadTreeView;

namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    public partial class RulePatternsView
    {
        public RulePatternsView()
        {
            InitializeComponent();

            // Passing true registers the handlers for handled events too, so they still run after
            // the tree's own drag-drop logic marks an event handled.
            DragDropManager.AddDragInitializeHandler(xTreeView, OnDragInitialize, true);
            DragDropManager.AddDragOverHandler(xTreeView, OnDragOverTree, true);
            DragDropManager.AddDropHandler(xTreeView, OnProjectTreeDrop, true);
        }

        private void OnDragInitialize(object? sender, DragInitializeEventArgs e)
        {
            // Only drags that carry the tree's own drag-drop payload are checked here; anything
            // else is left to proceed.
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions dragDropOptions)
            {
                return;
            }

            // A pattern that reports it cannot be removed is never allowed to start a drag.
            if (!(dragDropOptions.DragSourceItem.Item as BasePatternTreeViewModel)!.CanRemovePattern)
            {
                e.Cancel = true;
            }
        }


        private void OnProjectTreeDrop(object? sender, DragEventArgs e)
        {
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions dragDropOptions)
            {
                return;
            }

            // Only the first dragged item is checked.
            if (dragDropOptions.DraggedItems.FirstOrDefault() is not BasePatternTreeViewModel)
            {
                return;
            }

            // The drop target must be an item container that has a data context.
            if (dragDropOptions.DropTargetItem is not { DataContext: not null })
            {
                return;
            }
        }

        private void OnDragOverTree(object? sender, DragEventArgs e)
        {
            TreeViewDragDropOptions? dragDropOptions = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            // When the pointer is over empty space or the payload is missing, the drop is refused
            // and, where possible, the refusal text is shown.
            if (dragDropOptions == null || dragDropOptions.DropTargetItem == null)
            {
                if (dragDropOptions != null)
                {
                    dragDropOptions.DropAction = DropAction.None;
                    if (dragDropOptions.DragVisual is TreeViewDragVisual treeViewDragVisual)
                    {
                        treeViewDragVisual.IsDropPossible = false;
                        treeViewDragVisual.DropActionText = " Item cannot be dropped here";
                    }
                }
                return;
            }

            TreeViewDragVisual? dragVisual = dragDropOptions.DragVisual as TreeViewDragVisual;
            // The drop is refused by default, so every early return below leaves the drop
            // impossible; only the end of the method enables it.
            dragDropOptions.DropAction = DropAction.None;
            dragVisual!.IsDropPossible = false;

            // Source Item(s)

            BasePatternTreeViewModel? sourceItem = dragDropOptions.DraggedItems.First() as BasePatternTreeViewModel;

            if (sourceItem == null || dragVisual == null)
            {
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = " Item cannot be dropped here";
                }
                return;
            }

            // Target Item

            if (dragDropOptions.DropTargetItem.Item is not BasePatternTreeViewModel targetItem)
            {
                dragVisual.DropActionText = " Item cannot be dropped here";
                return;
            }

            // Before and After drops would make the pattern a sibling of the target, so they are
            // checked against the target's parent.
            BasePatternTreeViewModel? targetParentItem = targetItem.Parent as BasePatternTreeViewModel;

            // Before and After are checked against the parent, and Inside against the target
            // itself. UponItem and any other position skip all checks and are allowed.
            switch (dragDropOptions.DropPosition)
            {
                case DropPosition.Before:
                case DropPosition.After:
                    // Dropping an item beside itself would change nothing.
                    if (targetItem == sourceItem)
                    {
                        dragVisual.DropActionText = " Item is already in this location";
                        return;
                    }

                    if (targetParentItem == null)
                    {
                        dragVisual.DropActionText = " Item cannot be dropped here";
                        return;
                    }

                    // A null result means the drop is allowed, and any other value is shown as the
                    // reason. For example, a result of "Not allowed" becomes the text " Not
                    // allowed" and the drop stays None.
                    var result = targetParentItem.CanDropPattern(sourceItem.Pattern);
                    if (result != null)
                    {
                        dragVisual.DropActionText = $" {result}";
                        return;
                    }
                    break;
                case DropPosition.Inside:
                    result = targetItem.CanDropPattern(sourceItem.Pattern);
                    if (result != null)
                    {
                        dragVisual.DropActionText = $" {result}";
                        return;
                    }
                    break;
                case DropPosition.UponItem:
                default:
                    break;
            }

            // The drop is marked as a copy rather than a move.
            dragDropOptions.DropAction = DropAction.Copy;

            dragVisual.IsDropPossible = true;
            // Refreshes the drag visual so the new drop state is shown.
            dragDropOptions.UpdateDragVisual();
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            CommonEventHandler.TreeContextMenu_Opened(DataContext, xTreeView, radContextMenu);
        }


        private void TreeView_ItemPrepared(object? sender, RadTreeViewItemPreparedEventArgs e)
        {
            // The flag is reset on every preparation so it depends only on the item's current
            // data.
            e.PreparedItem.IsLoadOnDemandEnabled = false;

            // Items at levels 0 and 1 never load on demand.
            if (e.PreparedItem.Level < 2)
            {
                return;
            }

            // Deeper items are expandable on demand only if their TreeViewItemViewModel already
            // has children.
            if ((e.PreparedItem.DataContext as TreeViewItemViewModel)!.Children.Count > 0)
            {
                e.PreparedItem.IsLoadOnDemandEnabled = true;
            }
        }

        private void TreeView_LoadOnDemand(object? sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.TreeView_LoadOnDemand(sender, e);
        }

        private void HandlePreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// Clears the selection so that an item from the previous data context does not stay
        /// selected.
        /// </summary>
        private void xTreeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as TreeView)!.SelectedItem = null;
        }
    }
}
