// Stand-in for Telerik UI for WPF: RadDocking as a grid with the document host in the middle and the split containers
// docked left and right (with splitters), pane groups as tab controls and panes as tabs that can be hidden (a middle
// click on a tab closes its pane); a layout shows or hides the panes by their SerializationTag.
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedRight,
    }

    public class StateChangeEventArgs : RadRoutedEventArgs
    {
        public IEnumerable<RadPane> Panes { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadDocking : Grid
    {
        public static readonly DependencyProperty SerializationTagProperty = DependencyProperty.RegisterAttached(
            "SerializationTag", typeof(string), typeof(RadDocking), new PropertyMetadata(null));

        private FrameworkElement documentHost;

        public RadDocking()
        {
            foreach (var width in new[] { new GridLength(250), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(250) })
            {
                this.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }

            foreach (var column in new[] { 1, 3 })
            {
                var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
                SetColumn(splitter, column);
                this.Children.Add(splitter);
            }
        }

        public event EventHandler<StateChangeEventArgs> Close;

        public FrameworkElement DocumentHost
        {
            get => this.documentHost;
            set
            {
                this.Children.Remove(this.documentHost);
                this.documentHost = value;
                SetColumn(value, 2);
                this.Children.Add(value);
            }
        }

        internal void OnClose(RadPane pane) => this.Close?.Invoke(this, new StateChangeEventArgs { Panes = new[] { pane } });

        /// <summary>Shows or hides each pane that a layout names (its RadPane elements, with SerializationTag and IsHidden).</summary>
        public void LoadLayout(System.IO.Stream source)
        {
            var panes = Panes(this).Where(p => GetSerializationTag(p) != null).ToDictionary(GetSerializationTag);
            foreach (var element in System.Xml.Linq.XDocument.Load(source).Descendants("RadPane"))
            {
                if (panes.TryGetValue((string)element.Attribute("SerializationTag") ?? string.Empty, out var pane))
                {
                    pane.IsHidden = (bool?)element.Attribute("IsHidden") ?? false;
                }
            }
        }

        private static IEnumerable<RadPane> Panes(DependencyObject parent) =>
            LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>().SelectMany(c => c is RadPane pane ? new[] { pane } : Panes(c));

        public static string GetSerializationTag(DependencyObject element) => (string)element.GetValue(SerializationTagProperty);

        public static void SetSerializationTag(DependencyObject element, string value) => element.SetValue(SerializationTagProperty, value);

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            if (visualAdded is RadSplitContainer container)
            {
                SetColumn(container, container.InitialPosition == DockState.DockedRight ? 4 : 0);
            }
        }
    }

    public class RadSplitContainer : ItemsControl
    {
        public DockState InitialPosition { get; set; }
    }

    public class RadPaneGroup : TabControl
    {
    }

    /// <summary>A tab of a pane group; a pane that is hidden or closed is collapsed.</summary>
    public class RadPane : TabItem
    {
        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
            nameof(IsHidden), typeof(bool), typeof(RadPane), new PropertyMetadata(false, (d, e) =>
                ((RadPane)d).Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible));

        public event EventHandler<RadRoutedEventArgs> Activated;

        public bool IsHidden
        {
            get => (bool)this.GetValue(IsHiddenProperty);
            set => this.SetValue(IsHiddenProperty, value);
        }

        public bool IsActive
        {
            get => this.IsSelected;
            set => this.IsSelected = value;
        }

        public bool CanUserClose { get; set; } = true;

        public DataTemplate TitleTemplate
        {
            get => this.HeaderTemplate;
            set => this.HeaderTemplate = value;
        }

        // A middle click on the tab closes (hides) a pane that the user may close.
        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle && this.CanUserClose)
            {
                this.IsHidden = true;
                DependencyObject parent = this;
                while (parent != null && parent is not RadDocking)
                {
                    parent = LogicalTreeHelper.GetParent(parent);
                }

                (parent as RadDocking)?.OnClose(this);
            }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            this.Activated?.Invoke(this, new RadRoutedEventArgs());
        }
    }
}
