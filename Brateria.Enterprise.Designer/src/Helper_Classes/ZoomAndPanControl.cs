/*
 * Scaling and panning are done by one ScaleTransform and one TranslateTransform, which
 * OnContentChanged installs as the content's RenderTransform. Changing ContentScale,
 * ContentOffsetX or ContentOffsetY recomputes both in UpdateTransform. The scale is applied before
 * the translation, so the offsets are in unscaled content units. The defaults (1, 0, 0) match the
 * transforms' identity values, so no update is needed before the first change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Shows its content scaled by ContentScale (kept between MinContentScale and MaxContentScale)
    /// with the content point (ContentOffsetX, ContentOffsetY) at its top left corner; the zone
    /// template designer zooms and pans the template image with it.
    /// </summary>
    public class ZoomAndPanControl : ContentControl
    {
        /// <summary>
        /// The coerce callback clamps each new value. MinContentScale and MaxContentScale are plain
        /// properties, so changing them does not re-clamp the current scale.
        /// </summary>
        public static readonly DependencyProperty ContentScaleProperty = DependencyProperty.Register(nameof(ContentScale), typeof(double), typeof(ZoomAndPanControl),
            new PropertyMetadata(1.0, (d, e) => ((ZoomAndPanControl)d).UpdateTransform(), (d, value) => ((ZoomAndPanControl)d).ClampScale((double)value)));

        public static readonly DependencyProperty ContentOffsetXProperty = DependencyProperty.Register(nameof(ContentOffsetX), typeof(double), typeof(ZoomAndPanControl),
            new PropertyMetadata(0.0, (d, e) => ((ZoomAndPanControl)d).UpdateTransform()));

        public static readonly DependencyProperty ContentOffsetYProperty = DependencyProperty.Register(nameof(ContentOffsetY), typeof(double), typeof(ZoomAndPanControl),
            new PropertyMetadata(0.0, (d, e) => ((ZoomAndPanControl)d).UpdateTransform()));

        /// <summary>
        /// These two transform instances are shared by any content set later, so the current zoom
        /// carries over to new content.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform();
        private readonly TranslateTransform _translate = new TranslateTransform();

        public ZoomAndPanControl()
        {
            // Without clipping, scaled-up content would draw outside the control.
            ClipToBounds = true;
        }

        public double MinContentScale { get; set; } = 0.1;

        public double MaxContentScale { get; set; } = 10;

        public double ContentScale
        {
            get => (double)GetValue(ContentScaleProperty);
            set => SetValue(ContentScaleProperty, value);
        }

        public double ContentOffsetX
        {
            get => (double)GetValue(ContentOffsetXProperty);
            set => SetValue(ContentOffsetXProperty, value);
        }

        public double ContentOffsetY
        {
            get => (double)GetValue(ContentOffsetYProperty);
            set => SetValue(ContentOffsetYProperty, value);
        }

        /// <summary>
        /// Scales the content so that all of it is seen, from its top left corner.
        /// </summary>
        public void ScaleToFit()
        {
            if (Content is FrameworkElement content && content.ActualWidth > 0 && content.ActualHeight > 0)
            {
                // RenderTransform does not change layout, so ActualWidth is the unscaled size. For
                // example, a 800x600 control with 1600x900 content gives min(0.5, 0.667) = 0.5.
                ContentScale = Math.Min(ActualWidth / content.ActualWidth, ActualHeight / content.ActualHeight);
                ContentOffsetX = ContentOffsetY = 0;
            }
        }

        /// <summary>
        /// Scales the content so that its width fills the control, from its top.
        /// </summary>
        public void ScaleToWidth()
        {
            if (Content is FrameworkElement content && content.ActualWidth > 0)
            {
                ContentScale = ActualWidth / content.ActualWidth;
                ContentOffsetX = ContentOffsetY = 0;
            }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent is UIElement element)
            {
                element.RenderTransform = new TransformGroup { Children = { _scale, _translate } };
            }
        }

        /// <summary>
        /// This returns object because a coerce callback does. With the defaults, 20 becomes 10 and
        /// 0.05 becomes 0.1.
        /// </summary>
        private object ClampScale(double scale) => Math.Max(MinContentScale, Math.Min(MaxContentScale, scale));

        private void UpdateTransform()
        {
            _scale.ScaleX = _scale.ScaleY = ContentScale;
            // At scale 2, an offset of 100 moves the content by -200 pixels, so content point 100
            // lands at the left edge.
            _translate.X = -ContentOffsetX * ContentScale;
            _translate.Y = -ContentOffsetY * ContentScale;
        }
    }
}
