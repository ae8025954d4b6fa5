// Stand-in for Telerik UI for WPF: the ribbon as a tab control (a File tab holds the backstage and the quick access
// tool bar), its groups as group boxes, its buttons as buttons with a Text; its ApplicationName is the window's title.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadRibbonWindow : Window
    {
        public static bool IsWindowsThemeEnabled { get; set; } = true;
    }

    public class RadRibbonView : TabControl
    {
        public static readonly DependencyProperty BackstageProperty = DependencyProperty.Register(
            nameof(Backstage), typeof(RadRibbonBackstage), typeof(RadRibbonView), new PropertyMetadata(null, (d, e) => ((RadRibbonView)d).ShowInFileTab(e.OldValue, e.NewValue)));

        public static readonly DependencyProperty QuickAccessToolBarProperty = DependencyProperty.Register(
            nameof(QuickAccessToolBar), typeof(QuickAccessToolBar), typeof(RadRibbonView), new PropertyMetadata(null, (d, e) => ((RadRibbonView)d).ShowInFileTab(e.OldValue, e.NewValue)));

        private readonly DockPanel file = new DockPanel();

        public RadRibbonView()
        {
            this.Loaded += (sender, e) =>
            {
                if (this.ApplicationName != null && Window.GetWindow(this) is Window window)
                {
                    window.Title = this.ApplicationName;
                }
            };
        }

        /// <summary>The name the window's title shows.</summary>
        public string ApplicationName { get; set; }

        public RadRibbonBackstage Backstage
        {
            get => (RadRibbonBackstage)this.GetValue(BackstageProperty);
            set => this.SetValue(BackstageProperty, value);
        }

        public QuickAccessToolBar QuickAccessToolBar
        {
            get => (QuickAccessToolBar)this.GetValue(QuickAccessToolBarProperty);
            set => this.SetValue(QuickAccessToolBarProperty, value);
        }

        private void ShowInFileTab(object oldValue, object newValue)
        {
            if (!this.Items.OfType<TabItem>().Any(t => t.Content == this.file))
            {
                this.Items.Insert(0, new TabItem { Header = "File", Content = this.file });
            }

            this.file.Children.Remove(oldValue as UIElement);
            if (newValue is QuickAccessToolBar bar)
            {
                DockPanel.SetDock(bar, Dock.Top);
                this.file.Children.Insert(0, bar);
            }
            else if (newValue is UIElement element)
            {
                this.file.Children.Add(element);
            }
        }
    }

    public class RadRichTextBoxRibbonUI : RadRibbonView
    {
    }

    [System.Windows.Markup.ContentProperty(nameof(Items))]
    public class RadRibbonTab : TabItem
    {
        private readonly WrapPanel groups = new WrapPanel();

        public RadRibbonTab()
        {
            this.Content = this.groups;
        }

        public UIElementCollection Items => this.groups.Children;
    }

    public class RadRibbonGroup : HeaderedItemsControl
    {
        public RadRibbonGroup()
        {
            this.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        }
    }

    public class RadRibbonButton : Button
    {
        public string Text
        {
            get => this.Content as string;
            set => this.Content = value;
        }
    }

    public class RadRibbonToggleButton : ToggleButton
    {
        public string Text
        {
            get => this.Content as string;
            set => this.Content = value;
        }
    }

    public class QuickAccessToolBar : ToolBar
    {
    }

    /// <summary>The backstage: its items as tabs down the left side; an item that cannot be selected only raises Click.</summary>
    public class RadRibbonBackstage : TabControl
    {
        public RadRibbonBackstage()
        {
            this.TabStripPlacement = Dock.Left;
        }
    }

    public class RadRibbonBackstageItem : TabItem
    {
        public event RoutedEventHandler Click;

        public bool IsDefault
        {
            get => this.IsSelected;
            set => this.IsSelected = value;
        }

        public bool IsSelectable { get; set; } = true;

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            this.Click?.Invoke(this, new RoutedEventArgs());
            if (!this.IsSelectable)
            {
                this.IsSelected = false;
            }
        }
    }
}
