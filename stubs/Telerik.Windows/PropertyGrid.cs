// Stand-in for Telerik UI for WPF: RadPropertyGrid as a list of the item's properties, each with its editor (the
// definition's EditorTemplate, or a text box bound to the property), grouped when its "groupButton" is checked;
// RadBreadcrumb as a path box over hierarchical items; tab control, radio button and ChildrenOfType.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls.Data.PropertyGrid
{
    public class PropertyDefinition : DependencyObject
    {
        public string DisplayName { get; set; }

        public string GroupName { get; set; }

        public DataTemplate EditorTemplate { get; set; }

        /// <summary>
        /// Nothing in this stub reads IsExpanded, whereas Telerik's grid uses it to show a nested
        /// property's sub-properties expanded.
        /// </summary>
        public bool IsExpanded { get; set; }

        public Binding Binding { get; set; }
    }

    public class AutoGeneratingPropertyDefinitionEventArgs : EventArgs
    {
        public PropertyDefinition PropertyDefinition { get; set; }

        public bool Cancel { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadRadioButton : RadioButton
    {
    }

    public class RadTabControl : TabControl
    {
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>The elements of type T below element in the visual tree.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element)
            where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T found)
                {
                    yield return found;
                }

                foreach (var below in child.ChildrenOfType<T>())
                {
                    yield return below;
                }
            }
        }
    }

    public class RadPropertyGrid : ContentControl
    {
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
            nameof(Item), typeof(object), typeof(RadPropertyGrid), new PropertyMetadata(null, (d, e) => ((RadPropertyGrid)d).Generate()));

        private readonly RadRadioButton groupButton = new RadRadioButton { Name = "groupButton", Content = "Grouped", GroupName = "view" };
        private readonly ItemsControl rows = new ItemsControl();

        public RadPropertyGrid()
        {
            var sorted = new RadRadioButton { Content = "Alphabetical", GroupName = "view", IsChecked = true };
            this.groupButton.Checked += (s, e) => this.Group(true);
            sorted.Checked += (s, e) => this.Group(false);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Children = { this.groupButton, sorted } };
            var panel = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(new ScrollViewer { Content = this.rows });
            this.rows.GroupStyle.Add(new GroupStyle());
            this.Content = panel;
        }

        public event EventHandler<AutoGeneratingPropertyDefinitionEventArgs> AutoGeneratingPropertyDefinition;

        public object Item
        {
            get => this.GetValue(ItemProperty);
            set => this.SetValue(ItemProperty, value);
        }

        public RadObservableCollection<PropertyDefinition> PropertyDefinitions { get; } = new RadObservableCollection<PropertyDefinition>();

        // One definition per browsable public property of the item.
        private void Generate()
        {
            {
                this.PropertyDefinitions.Clear();
                foreach (PropertyDescriptor property in this.Item == null ? new PropertyDescriptorCollection(null) : TypeDescriptor.GetProperties(this.Item))
                {
                    if (!property.IsBrowsable)
                    {
                        continue;
                    }

                    var args = new AutoGeneratingPropertyDefinitionEventArgs
                    {
                        PropertyDefinition = new PropertyDefinition
                        {
                            DisplayName = property.DisplayName,
                            GroupName = property.Category,
                            Binding = new Binding(property.Name) { Mode = property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay },
                        },
                    };
                    this.AutoGeneratingPropertyDefinition?.Invoke(this, args);
                    if (!args.Cancel)
                    {
                        this.PropertyDefinitions.Add(args.PropertyDefinition);
                    }
                }
            }

            this.rows.ItemsSource = this.PropertyDefinitions.Select(this.Row).ToList();
            this.Group(this.groupButton.IsChecked == true);
        }

        private FrameworkElement Row(PropertyDefinition definition)
        {
            FrameworkElement editor = definition.EditorTemplate != null
                ? new ContentPresenter { ContentTemplate = definition.EditorTemplate, Content = this.Item }
                : new TextBox();
            if (editor is TextBox box && definition.Binding != null)
            {
                box.SetBinding(TextBox.TextProperty, definition.Binding);
            }

            editor.DataContext = this.Item;
            var row = new DockPanel { Tag = definition.GroupName ?? string.Empty, Margin = new Thickness(2) };
            var label = new TextBlock { Text = definition.DisplayName, Width = 150 };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(editor);
            return row;
        }

        private void Group(bool grouped)
        {
            var view = CollectionViewSource.GetDefaultView(this.rows.ItemsSource);
            if (view != null)
            {
                view.GroupDescriptions.Clear();
                if (grouped)
                {
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FrameworkElement.Tag)));
                }
            }
        }
    }

    /// <summary>
    /// The path of the current item among hierarchical items: each part is an item's TextModePath value, the children
    /// are under HierarchicalItemsSource. Setting Path (or typing it and pressing Enter) makes the item current.
    /// </summary>
    public class RadBreadcrumb : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(RadBreadcrumb), new PropertyMetadata(null));

        public static readonly DependencyProperty PathProperty = DependencyProperty.Register(
            nameof(Path), typeof(string), typeof(RadBreadcrumb), new PropertyMetadata(string.Empty, (d, e) => ((RadBreadcrumb)d).Navigate((string)e.NewValue)));

        private readonly TextBox box = new TextBox();
        private object currentItem;

        public RadBreadcrumb()
        {
            this.box.SetBinding(TextBox.TextProperty, new Binding(nameof(this.Path)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
            this.box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    this.box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                }
            };
            this.Content = this.box;
        }

        public event EventHandler<RadRoutedEventArgs> CurrentItemChanged;

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)this.GetValue(ItemsSourceProperty);
            set => this.SetValue(ItemsSourceProperty, value);
        }

        public string Path
        {
            get => (string)this.GetValue(PathProperty);
            set => this.SetValue(PathProperty, value);
        }

        /// <summary>
        /// Nothing in this stub reads HeaderMemberPath, so it shows only the path text box; in
        /// Telerik's breadcrumb this property names the member shown as each item's header.
        /// </summary>
        public string HeaderMemberPath { get; set; }

        public string TextModePath { get; set; }

        public string HierarchicalItemsSource { get; set; }

        public object CurrentItem
        {
            get => this.currentItem;
            set
            {
                this.currentItem = value;
                this.CurrentItemChanged?.Invoke(this, new RadRoutedEventArgs());
            }
        }

        private void Navigate(string path)
        {
            IEnumerable<object> level = this.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>();
            object found = null;
            // The separator is fixed at a backslash here, while Telerik's breadcrumb takes it from
            // its PathSeparator property, whose default is also a backslash.
            foreach (var part in (path ?? string.Empty).Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                found = level.FirstOrDefault(i => string.Equals(Value(i, this.TextModePath)?.ToString(), part, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return;
                }

                level = (Value(found, this.HierarchicalItemsSource) as System.Collections.IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
            }

            if (found != null && !Equals(found, this.currentItem))
            {
                this.CurrentItem = found;
            }
        }

        private static object Value(object item, string property) =>
            property == null ? item : TypeDescriptor.GetProperties(item)[property]?.GetValue(item);
    }
}
