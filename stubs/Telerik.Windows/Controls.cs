// Stand-in for Telerik UI for WPF: buttons, lists, the context menu and the tree view, on their WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadProgressBar : ProgressBar
    {
    }

    public class RadComboBox : ComboBox
    {
    }

    public class RadListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();
    }

    public class RadListBoxItem : ListBoxItem
    {
    }

    /// <summary>
    /// A context menu set on an element with the attached RadContextMenu.ContextMenu. Opening runs before it opens (a
    /// handled Opening keeps it closed), and GetClickedElement finds the element of a type under the click.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static new readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        private DependencyObject clickedElement;

        /// <summary>The element the menu is set on.</summary>
        public UIElement UIElement { get; private set; }

        public event EventHandler<RadRoutedEventArgs> Opening;

        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

        /// <summary>The clicked element, or its nearest ancestor, of type T; null if there is none.</summary>
        public T GetClickedElement<T>()
            where T : DependencyObject
        {
            var element = this.clickedElement;
            while (element != null && element is not T)
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return element as T;
        }

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement owner && e.NewValue is RadContextMenu menu)
            {
                owner.ContextMenu = menu;
                menu.UIElement = owner;
                owner.ContextMenuOpening += (s, args) =>
                {
                    menu.clickedElement = args.OriginalSource as DependencyObject;
                    var opening = new RadRoutedEventArgs(ContextMenuOpeningEvent, menu);
                    menu.Opening?.Invoke(menu, opening);
                    args.Handled = opening.Handled;
                };
            }
        }
    }

    public class RadTreeViewItemPreparedEventArgs : RadRoutedEventArgs
    {
        public RadTreeViewItem PreparedItem { get; set; }
    }

    /// <summary>
    /// A tree view whose SelectedItem can be set, with SelectionChanged (and PreviewSelectionChanged, which can undo
    /// the change by setting Handled), ItemPrepared for each item container and LoadOnDemand from its items.
    /// </summary>
    public partial class RadTreeView : System.Windows.Controls.TreeView
    {
        private bool reverting;

        public event SelectionChangedEventHandler SelectionChanged;

        public event SelectionChangedEventHandler PreviewSelectionChanged;

        public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared;

        public event EventHandler<RadRoutedEventArgs> LoadOnDemand
        {
            add => this.AddHandler(RadTreeViewItem.LoadOnDemandEvent, value);
            remove => this.RemoveHandler(RadTreeViewItem.LoadOnDemandEvent, value);
        }

        /// <summary>
        /// A plain property in this stub, so it can't be bound or set from a style, unlike Telerik,
        /// where it is a dependency property. Its value reaches an item only when that item's
        /// container is prepared, so changing it afterwards leaves existing items as they were.
        /// </summary>
        public bool IsLoadOnDemandEnabled { get; set; }

        /// <summary>As in the library, SelectedItem can be bound (two way by default).</summary>
        public static readonly new DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(RadTreeView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadTreeView)d).Select(e.NewValue)));

        public new object SelectedItem
        {
            get => this.GetValue(SelectedItemProperty);
            set => this.SetValue(SelectedItemProperty, value);
        }

        private void Select(object value)
        {
            if (Equals(value, base.SelectedItem))
            {
                return;
            }

            if (value == null)
            {
                if (this.ContainerFor(this, base.SelectedItem) is TreeViewItem selected)
                {
                    selected.IsSelected = false;
                }
            }
            else if (this.ContainerFor(this, value) is TreeViewItem container)
            {
                container.IsSelected = true;
            }
        }

        public RadTreeViewItem ContainerFromItemRecursive(object item) => this.ContainerFor(this, item) as RadTreeViewItem;

        public void ExpandAll()
        {
            foreach (var item in this.Items)
            {
                (this.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem)?.ExpandSubtree();
            }
        }

        /// <summary>Expands the items along a path of their TextSearch.TextPath values, separated by \, and selects the last.</summary>
        public void BringPathIntoView(string path)
        {
            if (this.GetItemByPath(path) is RadTreeViewItem container)
            {
                container.IsSelected = true;
                container.BringIntoView();
            }
        }

        /// <summary>The item at the end of a path as BringPathIntoView takes it (the items along it expanded), or null.</summary>
        public RadTreeViewItem GetItemByPath(string path)
        {
            ItemsControl level = this;
            RadTreeViewItem container = null;
            // The separator is fixed to a backslash here, while Telerik takes it from the tree's
            // PathSeparator, which defaults to a backslash. Each part is matched against the
            // containers generated so far, which is why each level calls UpdateLayout first.
            foreach (var part in (path ?? string.Empty).Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                level.UpdateLayout();
                container = level.Items.Cast<object>().Select(i => level.ItemContainerGenerator.ContainerFromItem(i) as RadTreeViewItem)
                    .FirstOrDefault(c => c != null && string.Equals(c.Text, part, StringComparison.OrdinalIgnoreCase));
                if (container == null)
                {
                    return null;
                }

                container.IsExpanded = true;
                level = container;
            }

            return container;
        }

        internal void OnItemPrepared(RadTreeViewItem item)
        {
            item.IsLoadOnDemandEnabled |= this.IsLoadOnDemandEnabled;
            this.ItemPrepared?.Invoke(this, new RadTreeViewItemPreparedEventArgs { PreparedItem = item });
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            this.OnItemPrepared((RadTreeViewItem)element);
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            this.SetCurrentValue(SelectedItemProperty, e.NewValue);
            if (this.reverting)
            {
                return;
            }

            var removed = e.OldValue == null ? new object[0] : new[] { e.OldValue };
            var added = e.NewValue == null ? new object[0] : new[] { e.NewValue };
            var preview = new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added);
            // Telerik raises PreviewSelectionChanged before the selection changes. This stub
            // raises it only after WPF has already selected the new item. A handled preview then
            // selects the old item again, and reverting suppresses the second round of events that
            // this causes.
            this.PreviewSelectionChanged?.Invoke(this, preview);
            if (preview.Handled)
            {
                this.reverting = true;
                this.SelectedItem = e.OldValue;
                this.reverting = false;
                return;
            }

            this.SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
        }

        // The container of item among the generated containers below parent.
        private DependencyObject ContainerFor(ItemsControl parent, object item)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is DependencyObject container)
            {
                return container;
            }

            foreach (var child in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is ItemsControl childControl
                    && this.ContainerFor(childControl, item) is DependencyObject found)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent(
            "LoadOnDemand", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeViewItem));

        private bool loaded;

        /// <summary>
        /// A plain property here, unlike Telerik, where it is a dependency property. OnItemPrepared
        /// turns it on for every prepared item while the tree's flag is set, but never turns it
        /// off.
        /// </summary>
        public bool IsLoadOnDemandEnabled { get; set; }

        /// <summary>The data item of this container.</summary>
        public object Item
        {
            get
            {
                var item = ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this);
                return item == null || item == DependencyProperty.UnsetValue ? this.DataContext : item;
            }
        }

        /// <summary>0 for the items of the tree, 1 for theirs, and so on.</summary>
        public int Level
        {
            get
            {
                int level = 0;
                for (var parent = ItemsControlFromItemContainer(this); parent is TreeViewItem; parent = ItemsControlFromItemContainer(parent))
                {
                    level++;
                }

                return level;
            }
        }

        /// <summary>The texts of this item and its parents, from the top, separated by \.</summary>
        public string FullPath
        {
            get
            {
                var parts = new List<string> { this.Text };
                for (var parent = ItemsControlFromItemContainer(this) as RadTreeViewItem; parent != null; parent = ItemsControlFromItemContainer(parent) as RadTreeViewItem)
                {
                    parts.Insert(0, parent.Text);
                }

                // The separator is fixed to a backslash here too, whatever separator Telerik's
                // tree is set to use.
                return string.Join("\\", parts);
            }
        }

        // The item's TextSearch.TextPath value, else its text.
        internal string Text
        {
            get
            {
                var path = this.ParentTreeView is RadTreeView tree ? System.Windows.Controls.TextSearch.GetTextPath(tree) : null;
                var item = this.Item;
                return (path != null && item != null ? System.ComponentModel.TypeDescriptor.GetProperties(item)[path]?.GetValue(item) : item)?.ToString();
            }
        }

        internal RadTreeView ParentTreeView
        {
            get
            {
                ItemsControl parent = ItemsControlFromItemContainer(this);
                while (parent is TreeViewItem)
                {
                    parent = ItemsControlFromItemContainer(parent);
                }

                return parent as RadTreeView;
            }
        }

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            this.ParentTreeView?.OnItemPrepared((RadTreeViewItem)element);
        }

        // The first expansion of an item that loads on demand raises LoadOnDemand.
        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            // loaded makes this stub raise LoadOnDemand at most once per container, on its first
            // expansion. Nothing here checks whether the item already has children.
            if (this.IsLoadOnDemandEnabled && !this.loaded)
            {
                this.loaded = true;
                this.RaiseEvent(new RadRoutedEventArgs(LoadOnDemandEvent, this));
            }
        }
    }

    /// <summary>The attached TextPath: the property of the items that keyboard search matches.</summary>
    public static class TextSearch
    {
        public static readonly DependencyProperty TextPathProperty = DependencyProperty.RegisterAttached(
            "TextPath", typeof(string), typeof(TextSearch), new PropertyMetadata(null, (d, e) =>
            {
                if (d is ItemsControl items)
                {
                    System.Windows.Controls.TextSearch.SetTextPath(items, (string)e.NewValue);
                }
            }));

        public static string GetTextPath(DependencyObject element) => (string)element.GetValue(TextPathProperty);

        public static void SetTextPath(DependencyObject element, string value) => element.SetValue(TextPathProperty, value);
    }
}
