/*
 * Defines a WPF Button that adds two bindable properties, ImageSource and Label, for its template
 * to show. The static constructor registers both dependency properties and redirects the default
 * style key to this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brateria.Enterprise.Common.UI.Gui.Custom_Controls
{
    public class CEButtonRectangle : Button
    {
        public static readonly DependencyProperty ImageSourceProperty;
        public static readonly DependencyProperty LabelProperty;

        static CEButtonRectangle()
        {
            ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(CEButtonRectangle), new PropertyMetadata());
            LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(CEButtonRectangle), new PropertyMetadata());
            // Without this override the control would use the plain Button style. A style keyed by
            // CEButtonRectangle has to be available, or the image and label are not rendered.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CEButtonRectangle), new FrameworkPropertyMetadata(typeof(CEButtonRectangle)));
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
    }
}
