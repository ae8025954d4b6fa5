// Stand-in for Telerik UI for WPF: DragDropManager over WPF drag and drop, and the drag and drop of RadTreeView items
// (the tree moves a dropped item between the items lists unless a handler sets DropAction to None).
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace Telerik.Windows.DragDrop
{
    public class DragEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }

        public DragDropEffects Effects { get; set; }
    }

    public class DragInitializeEventArgs : RadRoutedEventArgs
    {
        public object Data { get; set; }

        public object DragVisual { get; set; }

        public DragDropEffects AllowedEffects { get; set; } = DragDropEffects.All;

        public bool Cancel { get; set; }
    }

    /// <summary>Reads what a drag carries.</summary>
    public static class DragDropPayloadManager
    {
        public static object GetDataFromObject(object draggedData, string format) => draggedData switch
        {
            IDataObject data => data.GetDataPresent(format) ? data.GetData(format) : null,
            IDictionary dictionary => dictionary.Contains(format) ? dictionary[format] : null,
            _ => null,
        };
    }

    /// <summary>Handlers of the drags over, the drops on and the drags started from an element.</summary>
    public static class DragDropManager
    {
        public static void AddDragInitializeHandler(DependencyObject element, EventHandler<DragInitializeEventArgs> handler, bool handledEventsToo = false)
        {
            // Only a RadTreeView gets the handler here, and only for drags of its own items,
            // whereas the library's manager starts drags from any element that allows dragging and
            // calls the handler for them too.
            if (element is RadTreeView tree)
            {
                tree.DragInitialize += handler;
            }
        }

        public static void AddDragOverHandler(DependencyObject element, EventHandler<DragEventArgs> handler, bool handledEventsToo = false)
        {
            Hook(element, handler, UIElement.DragOverEvent, UIElement.DragEnterEvent);
        }

        public static void AddDropHandler(DependencyObject element, EventHandler<DragEventArgs> handler, bool handledEventsToo = false)
        {
            Hook(element, handler, UIElement.DropEvent);
        }

        /// <summary>
        /// handledEventsToo is ignored: the relay is always added with handledEventsToo set to
        /// true, so it runs even for drag events already handled, where the library does that only
        /// when the argument is true.
        /// </summary>
        private static void Hook(DependencyObject element, EventHandler<DragEventArgs> handler, params RoutedEvent[] events)
        {
            if (element is not UIElement target)
            {
                return;
            }

            target.AllowDrop = true;
            System.Windows.DragEventHandler relay = (s, e) =>
            {
                var args = new DragEventArgs { Data = e.Data, Effects = e.Effects, RoutedEvent = e.RoutedEvent, Source = e.Source };
                handler(s, args);
                if (TreeViewDragDropOptions.From(e.Data) is TreeViewDragDropOptions options && options.DropAction == DropAction.None)
                {
                    e.Effects = DragDropEffects.None;
                }
                else
                {
                    e.Effects = args.Effects;
                }

                e.Handled |= args.Handled;
            };
            foreach (var routedEvent in events)
            {
                target.AddHandler(routedEvent, relay, true);
            }
        }
    }
}

namespace Telerik.Windows.Controls
{
    public enum DropPosition
    {
        Before,
        After,
        Inside,
        UponItem,
        BeforeOrAfter,
    }

    public partial class RadTreeView
    {
        private Point? dragStart;

        /// <summary>Off by default, as in the library: a tree's items are dragged only where it is set.</summary>
        public bool IsDragDropEnabled { get; set; }

        internal event EventHandler<DragInitializeEventArgs> DragInitialize;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            this.dragStart = e.GetPosition(this);
        }

        // A drag of an item carries TreeViewDragDropOptions under TreeViewDragDropOptions.Key.
        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (!this.IsDragDropEnabled || e.LeftButton != MouseButtonState.Pressed || this.dragStart is not Point start
                || (e.GetPosition(this) - start).Length < SystemParameters.MinimumVerticalDragDistance
                || ItemOf(e.OriginalSource as DependencyObject) is not RadTreeViewItem source)
            {
                return;
            }

            this.dragStart = null;
            var options = new TreeViewDragDropOptions { DragSourceItem = source, DraggedItems = new[] { source.Item }, DragVisual = new TreeViewDragVisual(), DropAction = DropAction.Move };
            var data = new DataObject(TreeViewDragDropOptions.Key, options);
            // The drag visual reaches the handlers but is never drawn, unlike the library, which
            // shows it under the pointer while the drag lasts.
            var initialize = new DragInitializeEventArgs { Data = data, DragVisual = options.DragVisual };
            this.DragInitialize?.Invoke(this, initialize);
            if (!initialize.Cancel)
            {
                System.Windows.DragDrop.DoDragDrop(this, data, initialize.AllowedEffects);
            }
        }

        // Before any handler: the item under the pointer and where on it the drop would go.
        protected override void OnPreviewDragOver(System.Windows.DragEventArgs e)
        {
            base.OnPreviewDragOver(e);
            if (TreeViewDragDropOptions.From(e.Data) is TreeViewDragDropOptions options)
            {
                options.DropTargetItem = ItemOf(e.OriginalSource as DependencyObject);
                options.DropAction = DropAction.Move;
                if (options.DropTargetItem is RadTreeViewItem target)
                {
                    var y = e.GetPosition(target).Y;
                    var height = Math.Max(target.ActualHeight, 1);
                    options.DropPosition = y < height / 4 ? DropPosition.Before : y > height * 3 / 4 ? DropPosition.After : DropPosition.Inside;
                }
            }
        }

        // After the handlers: moves the dragged item into the list the drop position names.
        protected override void OnDrop(System.Windows.DragEventArgs e)
        {
            base.OnDrop(e);
            if (TreeViewDragDropOptions.From(e.Data) is not TreeViewDragDropOptions options || options.DropAction == DropAction.None
                || options.DropTargetItem is not RadTreeViewItem target || options.DragSourceItem is not RadTreeViewItem source || target == source)
            {
                return;
            }

            var item = source.Item;
            var from = ItemsControlFromItemContainer(source)?.ItemsSource as IList;
            IList to;
            int index;
            if (options.DropPosition == DropPosition.Inside || options.DropPosition == DropPosition.UponItem)
            {
                to = target.ItemsSource as IList;
                index = to?.Count ?? 0;
            }
            else
            {
                to = ItemsControlFromItemContainer(target)?.ItemsSource as IList;
                index = (to?.IndexOf(target.Item) ?? 0) + (options.DropPosition == DropPosition.After ? 1 : 0);
            }

            if (to == null || to.IsFixedSize || to.IsReadOnly)
            {
                return;
            }

            if (options.DropAction == DropAction.Move && from != null)
            {
                int old = from.IndexOf(item);
                from.Remove(item);
                if (from == to && old < index)
                {
                    index--;
                }
            }

            to.Insert(Math.Min(index, to.Count), item);
        }

        private static RadTreeViewItem ItemOf(DependencyObject element)
        {
            while (element != null && element is not RadTreeViewItem)
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return element as RadTreeViewItem;
        }
    }
}

namespace Telerik.Windows.Controls.TreeView
{
    public enum DropAction
    {
        None,
        Move,
        Copy,
        Cancel,
        IllegalTarget,
    }

    /// <summary>What a drag of tree view items carries.</summary>
    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";

        public RadTreeViewItem DragSourceItem { get; set; }

        public IEnumerable<object> DraggedItems { get; set; }

        public RadTreeViewItem DropTargetItem { get; set; }

        public DropPosition DropPosition { get; set; }

        public DropAction DropAction { get; set; }

        public object DragVisual { get; set; }

        /// <summary>Shows the drop action on the drag visual.</summary>
        public void UpdateDragVisual()
        {
            if (this.DragVisual is TreeViewDragVisual visual)
            {
                visual.IsDropPossible = this.DropAction != DropAction.None;
            }
        }

        internal static TreeViewDragDropOptions From(IDataObject data) =>
            data.GetDataPresent(Key) ? data.GetData(Key) as TreeViewDragDropOptions : null;
    }

    public class TreeViewDragVisual : ContentControl
    {
        public bool IsDropPossible { get; set; }

        public string DropActionText { get; set; }
    }
}
