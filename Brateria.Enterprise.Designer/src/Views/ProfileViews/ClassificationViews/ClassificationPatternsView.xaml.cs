/*
 * Code-behind for a Telerik RadTreeView of classification patterns, wiring drag-and-drop, the
 * context menu and load-on-demand. During a drag, the drag-over handler decides whether the
 * dragged ClassificationPatternTreeViewModel may land at the target position by asking the
 * receiving pattern node's CanDropPattern, then sets the drop action and the drag visual's text to
 * match. Right-click menus come either from the clicked node's view model or from the
 * ClassificationPatternsViewModel in the DataContext. Nodes at tree level 2 or deeper load their
 * children on demand through a shared CommonEventHandler routine.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Brateria.Enterprise.Designer.Views.ProfileViews.ClassificationViews
{
    /// <summary>
    /// Interaction logic for ClassificationPatternsView.xaml
    /// </summary>
    public partial class ClassificationPatternsView : UserControl
    {
        #region Constructors

        public ClassificationPatternsView()
        {
            InitializeComponent();

            // The final true is handledEventsToo, so these handlers still run after the tree's own
            // drag-drop logic has marked an event handled.
            DragDropManager.AddDragInitializeHandler(xTreeView, OnDragInitialize, true);
            DragDropManager.AddDragOverHandler(xTreeView, OnDragOverTree, true);
            DragDropManager.AddDropHandler(xTreeView, OnProjectTreeDrop, true);
        }
        #endregion

        #region Event handler

        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {

        }

        private void OnProjectTreeDrop(object sender, DragEventArgs e)
        {
            // Each check below returns early when the payload is not a tree drag, the first
            // dragged item is not a pattern node, or the target item or its data is missing.
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions options)
            {
                return;
            }
            ClassificationPatternTreeViewModel draggedItem = options.DraggedItems.FirstOrDefault() as ClassificationPatternTreeViewModel;
            if (draggedItem == null)
            {
                return;
            }
            RadTreeViewItem dropTargetItem = options.DropTargetItem;
            if (dropTargetItem == null)
            {
                return;
            }

            object value = dropTargetItem.DataContext;
            if (value == null)
            {
                return;
            }
        }

        private void OnDragOverTree(object sender, DragEventArgs e)
        {
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options)
            {
                if (options.DropTargetItem != null)
                {
                    TreeViewDragVisual visual = options.DragVisual as TreeViewDragVisual;

                    // The drop starts out refused; only a path that passes every check below
                    // reaches the lines that set Move and IsDropPossible to true.
                    options.DropAction = DropAction.None;
                    visual.IsDropPossible = false;

                    ClassificationPatternTreeViewModel draggedItem = options.DraggedItems.First() as ClassificationPatternTreeViewModel;
                    if ((draggedItem == null) || (visual == null))
                    {
                        if (visual != null)
                        {
                            visual.DropActionText = " Item cannot be dropped here";
                        }

                        return;
                    }

                    // The target must itself be a pattern node; any other item under the cursor is
                    // refused with the generic message.
                    ClassificationPatternTreeViewModel targetItem = options.DropTargetItem.Item as ClassificationPatternTreeViewModel;
                    if (targetItem == null)
                    {
                        visual.DropActionText = " Item cannot be dropped here";

                        return;
                    }

                    // The node that would receive the pattern depends on position: for Before,
                    // After or BeforeOrAfter it is the target's parent, for Inside it is the
                    // target itself.
                    switch (options.DropPosition)
                    {
                        case DropPosition.BeforeOrAfter:
                        case DropPosition.Before:
                        case DropPosition.After:
                            // Dropping a node beside itself would leave the tree unchanged, so it
                            // gets its own message.
                            if (targetItem == draggedItem)
                            {
                                visual.DropActionText = " Item is already in this location";

                                return;
                            }

                            // A target whose parent is not a pattern node leaves no receiving node
                            // to ask, so the drop is refused.
                            if (targetItem.Parent is not ClassificationPatternTreeViewModel targetParentItem)
                            {
                                visual.DropActionText = " Item cannot be dropped here";

                                return;
                            }

                            // CanDropPattern returns null when the pattern may be added and
                            // otherwise a reason, which the drag visual shows after a leading
                            // space.
                            string result = targetParentItem.CanDropPattern(draggedItem.Pattern);
                            if (result != null)
                            {
                                visual.DropActionText = " " + result;

                                return;
                            }
                            break;

                        case DropPosition.Inside:
                            result = targetItem.CanDropPattern(draggedItem.Pattern);
                            if (result != null)
                            {
                                visual.DropActionText = " " + result;

                                return;
                            }
                            break;

                        // Any other position skips the checks and falls through to allow the move.
                        default:
                            break;
                    }

                    // Reached only after every check has passed; UpdateDragVisual refreshes the
                    // visual so the accepted state shows.
                    options.DropAction = DropAction.Move;
                    visual.IsDropPossible = true;
                    options.UpdateDragVisual();
                }
            }
        }
        /// <summary>
        /// A click on a tree node shows that node's own menu items, while a click on empty space
        /// shows the items of the view model for the whole tree.
        /// </summary>
        private void radContextMenu_ContextMenuOpening(object sender, RadRoutedEventArgs e)
        {
            ClassificationPatternsViewModel classificationMenuViewModel = DataContext as ClassificationPatternsViewModel;
            RadContextMenu menu = sender as RadContextMenu;
            RadTreeViewItem clickedItem = menu.GetClickedElement<RadTreeViewItem>();
            if (clickedItem != null)
            {
                // The clicked node is selected in both the tree and the view model before its menu
                // is built, so menu commands act on that node.
                xTreeView.SelectedItem = clickedItem.DataContext;
                classificationMenuViewModel.SelectedPattern = clickedItem.DataContext as ClassificationPatternTreeViewModel;
                // Items are composed just before assignment so they reflect the node that was
                // clicked.
                classificationMenuViewModel.SelectedPattern.ComposeContextMenuTree();
                menu.ItemsSource = classificationMenuViewModel.SelectedPattern.ContextMenuItems;
            }
            else
            {
                classificationMenuViewModel.ComposeContextMenuTree();
                menu.ItemsSource = classificationMenuViewModel.ContextMenuItems;
            }
        }

        private void TreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            // Cleared first, so only nodes at level 2 or deeper whose view model already has
            // children get load-on-demand; for example a level-1 node with three children stays
            // off, while a level-2 node with one child is turned on.
            e.PreparedItem.IsLoadOnDemandEnabled = false;

            if (e.PreparedItem.Level >= 2)
            {
                if ((e.PreparedItem.DataContext as TreeViewItemViewModel).Children.Count > 0)
                {
                    e.PreparedItem.IsLoadOnDemandEnabled = true;
                }
            }
        }

        /// <summary>
        /// Fetching children for a node marked for load-on-demand is left to
        /// CommonEventHandler.TreeView_LoadOnDemand.
        /// </summary>
        private void TreeView_LoadOnDemand(object sender, RadRoutedEventArgs e)
        {
            CommonEventHandler.TreeView_LoadOnDemand(sender, e);
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// Clears the selection whenever a new data context arrives, so no node from the previous
        /// data stays selected.
        /// </summary>
        private void xTreeView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            (sender as RadTreeView).SelectedItem = null;
        }

        #endregion
    }
}
