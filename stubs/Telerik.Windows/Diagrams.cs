// Stand-in for Telerik UI for WPF: RadDiagram over a Canvas. Its shapes and connections come from Items or from a
// GraphSource of node and link view models; a shape is moved by dragging it, a connection is drawn by dragging from
// one shape to another with Shift held, Delete removes the selected item, Ctrl+wheel zooms.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

namespace Telerik.Windows.Diagrams.Core
{
    public enum CapType
    {
        None,
        Arrow1,
        Arrow1Filled,
    }

    public enum ManipulationStatus
    {
        Attaching,
        Detaching,
        Moving,
        Moved,
    }

    public enum ManipulationPointType
    {
        Source,
        Target,
    }

    public enum LayoutType
    {
        Tree,
    }

    public enum TreeLayoutType
    {
        TreeDown,
        TreeRight,
    }

    public interface IDiagramItem
    {
        object Content { get; set; }
    }

    public interface IShape : IDiagramItem
    {
        Point Position { get; set; }

        IEnumerable<IConnection> OutgoingLinks { get; }

        IEnumerable<IConnection> IncomingLinks { get; }
    }

    public interface IConnection : IDiagramItem
    {
        IShape Source { get; set; }

        IShape Target { get; set; }

        string SourceConnectorPosition { get; set; }
    }

    public interface ILink
    {
        object Source { get; }

        object Target { get; }
    }

    public interface ILink<TNode> : ILink
    {
        new TNode Source { get; set; }

        new TNode Target { get; set; }
    }

    /// <summary>What is kept of a diagram item when it is copied or dragged from the toolbox; a missing key reads null.</summary>
    public class SerializationInfo
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get => this.values.TryGetValue(key, out var value) ? value : null;
            set => this.values[key] = value;
        }
    }

    public class SerializationEventArgs<T> : EventArgs
    {
        public SerializationEventArgs(T entity, SerializationInfo info)
        {
            this.Entity = entity;
            this.SerializationInfo = info;
        }

        public T Entity { get; }

        public SerializationInfo SerializationInfo { get; }
    }

    /// <summary>Raises ItemSerializing for each item that is serialized (a toolbox item being dragged).</summary>
    public class SerializationService
    {
        public static SerializationService Default { get; } = new SerializationService();

        public event EventHandler<SerializationEventArgs<IDiagramItem>> ItemSerializing;

        internal SerializationInfo Serialize(IDiagramItem item)
        {
            var info = new SerializationInfo();
            this.ItemSerializing?.Invoke(this, new SerializationEventArgs<IDiagramItem>(item, info));
            return info;
        }
    }

    public class TreeLayoutSettings
    {
        public TreeLayoutType TreeLayoutType { get; set; }

        public double VerticalDistance { get; set; } = 50;

        public double HorizontalDistance { get; set; } = 50;

        public double UnderneathVerticalSeparation { get; set; }

        public double UnderneathHorizontalOffset { get; set; }

        public double UnderneathVerticalTopOffset { get; set; }
    }

    public static class DiagramExtensions
    {
        public static Rect InflateRect(this Rect rect, double size)
        {
            rect.Inflate(size, size);
            return rect;
        }

        public static Point Center(this Rect rect) => new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));
    }
}

namespace Telerik.Windows.Controls.Diagrams
{
    public enum CommonShapeType
    {
        RectangleShape,
        RoundedRectangleShape,
        EllipseShape,
    }

    public static class ShapeFactory
    {
        public static Geometry GetShapeGeometry(CommonShapeType type) => type switch
        {
            CommonShapeType.EllipseShape => new EllipseGeometry(new Rect(0, 0, 100, 100)),
            CommonShapeType.RoundedRectangleShape => new RectangleGeometry(new Rect(0, 0, 100, 100), 10, 10),
            _ => new RectangleGeometry(new Rect(0, 0, 100, 100)),
        };
    }

    public class ManipulationPoint
    {
        public ManipulationPointType Type { get; set; }
    }

    public class ManipulationRoutedEventArgs : RadRoutedEventArgs
    {
        public IShape Shape { get; set; }

        public IConnection Connection { get; set; }

        public ManipulationStatus ManipulationStatus { get; set; }

        public ManipulationPoint ManipulationPoint { get; set; }
    }

    public class ShapeRoutedEventArgs : RadRoutedEventArgs
    {
        public IShape Shape { get; set; }
    }

    public class DiagramZoomEventArgs : RadRoutedEventArgs
    {
        public double TargetZoom { get; set; }
    }

    public class DiagramItemsChangedEventArgs : EventArgs
    {
        public NotifyCollectionChangedAction Action { get; set; }

        public IList NewItems { get; set; }

        public IList OldItems { get; set; }
    }

    public static class DiagramConstants
    {
        public static double MinimumZoom { get; set; } = 0.5;

        internal static double MaximumZoom { get; } = 5;
    }

}

namespace Telerik.Windows.Controls
{
    /// <summary>A shape: its content at Position on the diagram's canvas.</summary>
    public class RadDiagramShape : ContentControl, IShape
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Point), typeof(RadDiagramShape), new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) =>
            {
                var shape = (RadDiagramShape)d;
                Canvas.SetLeft(shape, shape.Position.X);
                Canvas.SetTop(shape, shape.Position.Y);
                shape.Moved?.Invoke(shape, EventArgs.Empty);
            }));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(RadDiagramShape), new PropertyMetadata(false));

        static RadDiagramShape()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(RadDiagramShape), new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadDiagramShape)) { VisualTree = border }));
            BorderBrushProperty.OverrideMetadata(typeof(RadDiagramShape), new FrameworkPropertyMetadata(Brushes.Gray));
            BackgroundProperty.OverrideMetadata(typeof(RadDiagramShape), new FrameworkPropertyMetadata(Brushes.White));
        }

        internal event EventHandler Moved;

        internal RadDiagram Diagram { get; set; }

        public Point Position
        {
            get => (Point)this.GetValue(PositionProperty);
            set => this.SetValue(PositionProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)this.GetValue(IsSelectedProperty);
            set => this.SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Geometry is only stored here. The template always draws a bordered box with rounded
        /// corners around the content, whatever Geometry holds, whereas the library's shape draws
        /// its outline from this geometry.
        /// </summary>
        public Geometry Geometry { get; set; }

        public IEnumerable<IConnection> OutgoingLinks => this.Diagram?.Connections.Where(c => c.Source == this) ?? Enumerable.Empty<IConnection>();

        public IEnumerable<IConnection> IncomingLinks => this.Diagram?.Connections.Where(c => c.Target == this) ?? Enumerable.Empty<IConnection>();

        internal Rect Bounds => new Rect(this.Position, new Size(
            double.IsNaN(this.Width) ? this.ActualWidth : this.Width, double.IsNaN(this.Height) ? this.ActualHeight : this.Height));
    }

    /// <summary>A connection drawn from the edge of its source shape to the edge of its target, with its content as label.</summary>
    public class RadDiagramConnection : ContentControl, IConnection
    {
        private IShape source;
        private IShape target;

        static RadDiagramConnection()
        {
            // The connection draws itself (OnRender); its content is only the label.
            TemplateProperty.OverrideMetadata(typeof(RadDiagramConnection), new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadDiagramConnection))));
        }

        public IShape Source
        {
            get => this.source;
            set => this.Attach(ref this.source, value);
        }

        public IShape Target
        {
            get => this.target;
            set => this.Attach(ref this.target, value);
        }

        /// <summary>
        /// SourceConnectorPosition and TargetConnectorPosition are stored but never read. OnRender
        /// always joins the two shapes where the line between their centres crosses their bounds,
        /// whereas the library attaches each end to the named connector of its shape.
        /// </summary>
        public string SourceConnectorPosition { get; set; }

        public string TargetConnectorPosition { get; set; }

        public CapType SourceCapType { get; set; }

        public CapType TargetCapType { get; set; } = CapType.Arrow1Filled;

        public bool IsSelected { get; set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (this.source is not RadDiagramShape from || this.target is not RadDiagramShape to)
            {
                return;
            }

            var pen = new Pen(this.IsSelected ? Brushes.DodgerBlue : Brushes.DimGray, this.IsSelected ? 2 : 1);
            var start = Edge(from.Bounds, to.Bounds.Center());
            var end = Edge(to.Bounds, from.Bounds.Center());
            drawingContext.DrawLine(pen, start, end);
            this.DrawCap(drawingContext, pen, end, start, this.TargetCapType);
            this.DrawCap(drawingContext, pen, start, end, this.SourceCapType);
            if (this.Content?.ToString() is string label && label.Length > 0)
            {
                var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, 1);
                drawingContext.DrawText(text, new Point(((start.X + end.X) / 2) + 4, ((start.Y + end.Y) / 2) - text.Height));
            }
        }

        // The point where the line from the centre of bounds towards other leaves bounds.
        private static Point Edge(Rect bounds, Point other)
        {
            var center = bounds.Center();
            double dx = other.X - center.X, dy = other.Y - center.Y;
            if (dx == 0 && dy == 0)
            {
                return center;
            }

            double scale = Math.Min(dx == 0 ? double.MaxValue : bounds.Width / 2 / Math.Abs(dx), dy == 0 ? double.MaxValue : bounds.Height / 2 / Math.Abs(dy));
            return new Point(center.X + (dx * scale), center.Y + (dy * scale));
        }

        private void DrawCap(DrawingContext drawingContext, Pen pen, Point tip, Point from, CapType cap)
        {
            if (cap == CapType.None)
            {
                return;
            }

            var direction = tip - from;
            if (direction.Length == 0)
            {
                return;
            }

            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            var back = tip - (direction * 10);
            var arrow = new StreamGeometry();
            using (var context = arrow.Open())
            {
                context.BeginFigure(back + (normal * 5), cap == CapType.Arrow1Filled, cap == CapType.Arrow1Filled);
                context.LineTo(tip, true, false);
                context.LineTo(back - (normal * 5), true, false);
            }

            drawingContext.DrawGeometry(cap == CapType.Arrow1Filled ? pen.Brush : null, pen, arrow);
        }

        private void Attach(ref IShape end, IShape value)
        {
            if (end is RadDiagramShape old)
            {
                old.Moved -= this.Redraw;
                old.SizeChanged -= this.Redraw;
            }

            end = value;
            if (value is RadDiagramShape shape)
            {
                shape.Moved += this.Redraw;
                shape.SizeChanged += this.Redraw;
            }

            this.InvalidateVisual();
        }

        private void Redraw(object sender, EventArgs e) => this.InvalidateVisual();
    }

    /// <summary>
    /// The diagram. Items holds its shapes and connections; with a GraphSource they are made from its nodes and
    /// links, and changes in the graph source raise ItemsChanged with the node and link view models.
    /// </summary>
    public class RadDiagram : ItemsControl
    {
        public static readonly DependencyProperty GraphSourceProperty = DependencyProperty.Register(
            nameof(GraphSource), typeof(object), typeof(RadDiagram), new PropertyMetadata(null, (d, e) => ((RadDiagram)d).OnGraphSourceChanged(e.OldValue, e.NewValue)));

        private readonly ScaleTransform zoom = new ScaleTransform();
        private readonly TranslateTransform pan = new TranslateTransform();
        private readonly Dictionary<object, FrameworkElement> views = new Dictionary<object, FrameworkElement>();
        private object selectedItem;
        private RadDiagramShape dragShape;
        private Point dragStart;
        private Point dragOrigin;
        private bool connecting;

        public RadDiagram()
        {
            var canvas = new FrameworkElementFactory(typeof(Canvas));
            canvas.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            canvas.SetValue(RenderTransformProperty, new TransformGroup { Children = { this.zoom, this.pan } });
            this.ItemsPanel = new ItemsPanelTemplate(canvas);
            this.ClipToBounds = true;
            this.Focusable = true;
            this.AllowDrop = true;
            this.Background = Brushes.Transparent;
        }

        public event EventHandler<DiagramItemsChangedEventArgs> ItemsChanged;

        public event EventHandler<ShapeRoutedEventArgs> ShapeDoubleClicked;

        public event EventHandler<ManipulationRoutedEventArgs> ConnectionManipulationStarted;

        public event EventHandler<ManipulationRoutedEventArgs> ConnectionManipulationCompleted;

        public event EventHandler<DiagramZoomEventArgs> PreviewZoom;

        public event SelectionChangedEventHandler SelectionChanged;

        public object GraphSource
        {
            get => this.GetValue(GraphSourceProperty);
            set => this.SetValue(GraphSourceProperty, value);
        }

        public object SelectedItem
        {
            get => this.selectedItem;
            set
            {
                var old = this.selectedItem;
                if (Equals(old, value))
                {
                    return;
                }

                this.Select(old, false);
                this.selectedItem = value;
                this.Select(value, true);
                this.SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                    old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
            }
        }

        /// <summary>Picks the style of the shape made for each node of the graph source.</summary>
        public StyleSelector ShapeStyleSelector { get; set; }

        private double Zoom
        {
            get => this.zoom.ScaleX;
            set => this.zoom.ScaleX = this.zoom.ScaleY = Math.Max(DiagramConstants.MinimumZoom, Math.Min(DiagramConstants.MaximumZoom, value));
        }

        internal IEnumerable<RadDiagramConnection> Connections => this.Items.OfType<RadDiagramConnection>();

        private IEnumerable<RadDiagramShape> Shapes => this.Items.OfType<RadDiagramShape>();

        /// <summary>Removes every shape and connection, and the nodes and links of the graph source.</summary>
        public void Clear()
        {
            if (this.GraphSource is IDiagramGraphSource source)
            {
                source.Clear();
            }

            this.Items.Clear();
            this.views.Clear();
        }

        public Rect CalculateEnclosingBounds()
        {
            var shapes = this.Shapes.ToList();
            if (shapes.Count == 0)
            {
                return Rect.Empty;
            }

            var bounds = shapes[0].Bounds;
            shapes.ForEach(s => bounds.Union(s.Bounds));
            return bounds;
        }

        /// <summary>
        /// The bounds of the shapes. The connections (includeConnections) lie between the shapes and the shapes are not
        /// rotated here (useRotation), so neither adds to them.
        /// </summary>
        public Rect CalculateEnclosingBounds(bool includeConnections, bool useRotation) => this.CalculateEnclosingBounds();

        /// <summary>Pans the view by the offsets.</summary>
        public void Scroll(double horizontalOffset, double verticalOffset)
        {
            this.pan.X += horizontalOffset;
            this.pan.Y += verticalOffset;
        }

        /// <summary>Zooms and pans so that all shapes fit in the view, inside the margin.</summary>
        public void AutoFit(Thickness padding, bool useAnimation = false)
        {
            // useAnimation is never read in this stub, so the new zoom and pan are applied at
            // once; the library animates the change when it is true.
            this.Dispatcher.InvokeAsync(() =>
            {
                var bounds = this.CalculateEnclosingBounds();
                double width = this.ActualWidth - padding.Left - padding.Right, height = this.ActualHeight - padding.Top - padding.Bottom;
                if (bounds.IsEmpty || width <= 0 || height <= 0)
                {
                    return;
                }

                this.Zoom = Math.Min(1, Math.Min(width / Math.Max(bounds.Width, 1), height / Math.Max(bounds.Height, 1)));
                this.pan.X = padding.Left - (bounds.X * this.Zoom);
                this.pan.Y = padding.Top - (bounds.Y * this.Zoom);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Places the shapes in levels from the shapes that nothing connects to, down or to the right.</summary>
        public void LayoutAsync(LayoutType type, TreeLayoutSettings settings)
        {
            // The type argument is not read. Of the settings, only TreeLayoutType,
            // HorizontalDistance and VerticalDistance are used. Each shape goes into a grid cell
            // by its breadth-first distance from the unconnected roots, and every cell is as large
            // as the largest shape. This is a simpler placement than the library's tree layout.
            this.Dispatcher.InvokeAsync(() =>
            {
                var shapes = this.Shapes.ToList();
                var level = new Dictionary<RadDiagramShape, int>();
                var queue = new Queue<RadDiagramShape>(shapes.Where(s => !s.IncomingLinks.Any()).DefaultIfEmpty(shapes.FirstOrDefault()).Where(s => s != null));
                foreach (var root in queue)
                {
                    level[root] = 0;
                }

                while (queue.Count > 0)
                {
                    var shape = queue.Dequeue();
                    foreach (var next in shape.OutgoingLinks.Select(c => c.Target).OfType<RadDiagramShape>().Where(s => !level.ContainsKey(s)))
                    {
                        level[next] = level[shape] + 1;
                        queue.Enqueue(next);
                    }
                }

                shapes.Where(s => !level.ContainsKey(s)).ToList().ForEach(s => level[s] = 0);
                bool right = settings.TreeLayoutType == TreeLayoutType.TreeRight;
                double across = shapes.Select(s => right ? s.Bounds.Height : s.Bounds.Width).DefaultIfEmpty(0).Max() + settings.HorizontalDistance;
                double along = shapes.Select(s => right ? s.Bounds.Width : s.Bounds.Height).DefaultIfEmpty(0).Max() + settings.VerticalDistance;
                foreach (var row in shapes.GroupBy(s => level[s]))
                {
                    int index = 0;
                    foreach (var shape in row)
                    {
                        double a = index++ * across, b = row.Key * along;
                        shape.Position = right ? new Point(b, a) : new Point(a, b);
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            foreach (var shape in e.NewItems?.OfType<RadDiagramShape>() ?? [])
            {
                shape.Diagram = this;
                Canvas.SetLeft(shape, shape.Position.X);
                Canvas.SetTop(shape, shape.Position.Y);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            this.Focus();
            var hit = this.ItemAt(e.OriginalSource as DependencyObject);
            this.SelectedItem = hit;
            if (hit is RadDiagramShape shape)
            {
                if (e.ClickCount == 2)
                {
                    this.ShapeDoubleClicked?.Invoke(this, new ShapeRoutedEventArgs { Shape = shape });
                    return;
                }

                this.connecting = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                if (this.connecting && this.Manipulate(this.ConnectionManipulationStarted, shape, null, ManipulationPointType.Source))
                {
                    return;
                }

                this.dragShape = shape;
                this.dragStart = e.GetPosition(this);
                this.dragOrigin = shape.Position;
                this.CaptureMouse();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this.dragShape != null && !this.connecting)
            {
                var offset = (e.GetPosition(this) - this.dragStart) / this.Zoom;
                this.dragShape.Position = this.dragOrigin + offset;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var from = this.dragShape;
            this.dragShape = null;
            this.ReleaseMouseCapture();
            if (this.connecting && from != null && this.ShapeAt(e.GetPosition(this)) is RadDiagramShape to)
            {
                this.Connect(from, to);
            }

            this.connecting = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Delete && this.SelectedItem != null)
            {
                this.Remove(this.SelectedItem);
                this.SelectedItem = null;
                e.Handled = true;
            }
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                var target = this.Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1);
                var args = new DiagramZoomEventArgs { TargetZoom = target };
                this.PreviewZoom?.Invoke(this, args);
                if (!args.Handled)
                {
                    this.Zoom = target;
                }

                e.Handled = true;
            }
        }

        // A toolbox item dropped on the diagram becomes a node of the graph source, at the drop point.
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            if (e.Data.GetData(typeof(SerializationInfo)) is SerializationInfo info && this.GraphSource is ISerializableGraphSource source)
            {
                var node = source.DeserializeNode(new RadDiagramShape(), info);
                source.AddNode(node);
                if (this.views.TryGetValue(node, out var view) && view is RadDiagramShape shape)
                {
                    var point = e.GetPosition(this);
                    shape.Position = new Point((point.X - this.pan.X) / this.Zoom, (point.Y - this.pan.Y) / this.Zoom);
                }
            }
        }

        private bool Manipulate(EventHandler<ManipulationRoutedEventArgs> handler, IShape shape, IConnection connection, ManipulationPointType point)
        {
            var args = new ManipulationRoutedEventArgs
            {
                Shape = shape,
                Connection = connection,
                ManipulationStatus = ManipulationStatus.Attaching,
                ManipulationPoint = new ManipulationPoint { Type = point },
            };
            handler?.Invoke(this, args);
            return args.Handled;
        }

        // A new connection from one shape to another: a link of the graph source, or a connection of Items.
        private void Connect(RadDiagramShape from, RadDiagramShape to)
        {
            var source = this.GraphSource as IDiagramGraphSource;
            var link = source?.CreateLink(from.Content, to.Content);
            var connection = new RadDiagramConnection { Content = link, Source = from, Target = to, SourceConnectorPosition = "Auto" };
            if (this.Manipulate(this.ConnectionManipulationCompleted, to, connection, ManipulationPointType.Target))
            {
                return;
            }

            if (source != null)
            {
                source.AddLink(link);
            }
            else
            {
                this.Items.Add(connection);
            }
        }

        private void Remove(object item)
        {
            var source = this.GraphSource as IDiagramGraphSource;
            var view = item as FrameworkElement;
            object model = view is RadDiagramShape or RadDiagramConnection ? ((ContentControl)view).Content : item;
            if (source != null && model is ILink)
            {
                source.RemoveLink(model);
            }
            else if (source != null && model != null && view is RadDiagramShape)
            {
                // Links keep the end that is not removed, as the library's do, so that ItemsChanged handlers see them.
                foreach (var touching in source.Links.Cast<object>().ToList())
                {
                    source.Detach(touching, model);
                }

                source.RemoveItem(model);
            }
            else
            {
                this.Items.Remove(item);
            }
        }

        private void Select(object item, bool selected)
        {
            if (item is RadDiagramShape shape)
            {
                shape.IsSelected = selected;
                shape.BorderBrush = selected ? Brushes.DodgerBlue : Brushes.Gray;
            }
            else if (item is RadDiagramConnection connection)
            {
                connection.IsSelected = selected;
                connection.InvalidateVisual();
            }
        }

        private object ItemAt(DependencyObject element)
        {
            while (element != null && element != this)
            {
                if (element is RadDiagramShape or RadDiagramConnection)
                {
                    return element;
                }

                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }

            return null;
        }

        private RadDiagramShape ShapeAt(Point point) => this.ItemAt(this.InputHitTest(point) as DependencyObject) as RadDiagramShape;

        private void OnGraphSourceChanged(object oldSource, object newSource)
        {
            if (oldSource is IDiagramGraphSource old)
            {
                old.NodesChanged -= this.OnNodesChanged;
                old.LinksChanged -= this.OnLinksChanged;
            }

            this.Items.Clear();
            this.views.Clear();
            if (newSource is IDiagramGraphSource source)
            {
                source.NodesChanged += this.OnNodesChanged;
                source.LinksChanged += this.OnLinksChanged;
                source.Nodes.Cast<object>().ToList().ForEach(this.AddNodeView);
                source.Links.OfType<ILink>().ToList().ForEach(this.AddLinkView);
            }
        }

        private void OnNodesChanged(object sender, NotifyCollectionChangedEventArgs e) => this.OnGraphChanged(e, this.AddNodeView);

        private void OnLinksChanged(object sender, NotifyCollectionChangedEventArgs e) => this.OnGraphChanged(e, item => this.AddLinkView((ILink)item));

        private void OnGraphChanged(NotifyCollectionChangedEventArgs e, Action<object> add)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var source = (IDiagramGraphSource)this.GraphSource;
                foreach (var gone in this.views.Keys.Where(k => !source.Nodes.Cast<object>().Contains(k) && !source.Links.Cast<object>().Contains(k)).ToList())
                {
                    this.Items.Remove(this.views[gone]);
                    this.views.Remove(gone);
                }
            }

            foreach (var item in e.OldItems ?? new object[0])
            {
                if (this.views.Remove(item, out var view))
                {
                    this.Items.Remove(view);
                }
            }

            foreach (var item in e.NewItems ?? new object[0])
            {
                add(item);
            }

            this.ItemsChanged?.Invoke(this, new DiagramItemsChangedEventArgs { Action = e.Action, NewItems = e.NewItems, OldItems = e.OldItems });
        }

        private void AddNodeView(object node)
        {
            var shape = new RadDiagramShape { Content = node, DataContext = node };
            shape.Style = this.ShapeStyleSelector?.SelectStyle(node, shape);
            shape.SetBinding(RadDiagramShape.PositionProperty, new Binding("Position") { Source = node, Mode = BindingMode.TwoWay });
            this.views[node] = shape;
            this.Items.Add(shape);
        }

        private void AddLinkView(ILink link)
        {
            var connection = new RadDiagramConnection
            {
                Content = link,
                Source = link.Source != null && this.views.TryGetValue(link.Source, out var from) ? (IShape)from : null,
                Target = link.Target != null && this.views.TryGetValue(link.Target, out var to) ? (IShape)to : null,
                TargetCapType = link is Telerik.Windows.Controls.Diagrams.Extensions.ViewModels.IGraphLink graphLink ? graphLink.TargetCapType : CapType.Arrow1Filled,
            };
            this.views[link] = connection;
            this.Items.Add(connection);
        }
    }

    /// <summary>A palette of items to drag onto a diagram; an item dragged out is serialized with SerializationService.Default.</summary>
    public class RadDiagramToolbox : ItemsControl
    {
        private Point? pressed;
        private object pressedItem;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            this.pressed = e.GetPosition(this);
            this.pressedItem = (e.OriginalSource as FrameworkElement)?.DataContext;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (this.pressed is Point start && e.LeftButton == MouseButtonState.Pressed && this.pressedItem != null && this.pressedItem != this.DataContext
                && (e.GetPosition(this) - start).Length > SystemParameters.MinimumHorizontalDragDistance)
            {
                this.pressed = null;
                var shape = new RadDiagramShape { DataContext = this.pressedItem, Content = this.pressedItem };
                var info = SerializationService.Default.Serialize(shape);
                System.Windows.DragDrop.DoDragDrop(this, new DataObject(typeof(SerializationInfo), info), DragDropEffects.Copy);
            }
        }
    }
}
