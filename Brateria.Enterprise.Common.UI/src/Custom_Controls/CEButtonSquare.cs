/*
 * Defines a WPF Button with one bindable ImageSource dependency property. Its default style is
 * looked up by this type rather than by Button, so that style's template decides how the image is
 * shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brateria.Enterprise.Common.UI.Gui.Custom_Controls
{
    public class CEButtonSquare : Button
    {
        public static readonly DependencyProperty ImageSourceProperty;

        static CEButtonSquare()
        {
            ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(CEButtonSquare), new PropertyMetadata());
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CEButtonSquare), new FrameworkPropertyMetadata(typeof(CEButtonSquare)));
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }
    }
}
