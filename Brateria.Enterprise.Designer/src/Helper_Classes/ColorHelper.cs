/*
 * Converts a WPF brush into a Telerik fixed-document color for drawing a shape within given
 * bounds. A solid brush becomes one RGB color. Linear and radial gradients have their
 * brush-relative points mapped onto the bounds and each stop copied with the opacity folded into
 * its alpha, and are then rotated by the angle about the bounds' center. Any other brush,
 * including null, yields black.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.Documents.Fixed.Model.ColorSpaces;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Represents the ColorHelper.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// Converts the System.Windows.Media.Brush to the ColorBase .
        /// </summary>
        /// <param name="brush">The brush of the shape.</param>
        /// <param name="opacity">The opacity of the shape.</param>
        /// <param name="bounds">The bounds in which the brush is applied.</param>
        /// <param name="angle">The angle.</param>
        /// <returns>The corresponding to the brush fixed ColorBase.</returns>
        public static ColorBase GetColor(Brush brush, double opacity, Rect bounds, double angle = 0)
        {
            SolidColorBrush solidColorBrush = brush as SolidColorBrush;

            if (solidColorBrush != null)
            {
                return GetRgbColor(solidColorBrush.Color, opacity);
            }

            LinearGradientBrush linearBrush = brush as LinearGradientBrush;

            if (linearBrush != null)
            {
                // Brush points are taken as fractions of the bounds: with bounds at (10, 20), 100
                // wide and 50 high, a StartPoint of (0, 0.5) lands at (10, 45).
                Point startPointAbsolute = new Point(bounds.X + (linearBrush.StartPoint.X * bounds.Width), bounds.Y + (linearBrush.StartPoint.Y * bounds.Height));
                Point endPointAbsolute = new Point(bounds.X + (linearBrush.EndPoint.X * bounds.Width), bounds.Y + (linearBrush.EndPoint.Y * bounds.Height));

                LinearGradient result = new LinearGradient(startPointAbsolute, endPointAbsolute);

                foreach (System.Windows.Media.GradientStop gradientStop in linearBrush.GradientStops)
                {
                    result.GradientStops.Add(new Telerik.Windows.Documents.Fixed.Model.ColorSpaces.GradientStop(GetRgbColor(gradientStop.Color, opacity), gradientStop.Offset));
                }

                result.Position.RotateAt(angle, bounds.Center().X, bounds.Center().Y);
                return result;
            }

            RadialGradientBrush radialBrush = brush as RadialGradientBrush;

            if (radialBrush != null)
            {
                // The first point passed to RadialGradient comes from the brush's GradientOrigin
                // and the second from its Center, both mapped onto the bounds the same way.
                Point center = new Point(bounds.X + (radialBrush.GradientOrigin.X * bounds.Width), bounds.Y + (radialBrush.GradientOrigin.Y * bounds.Height));
                Point origin = new Point(bounds.X + (radialBrush.Center.X * bounds.Width), bounds.Y + (radialBrush.Center.Y * bounds.Height));

                // Radii are scaled the same way, so RadiusX 0.5 on a 100-wide bound becomes 50.
                double radiusX = radialBrush.RadiusX * bounds.Width;
                double radiusY = radialBrush.RadiusY * bounds.Height;

                // The gradient is built as a circle of the smaller radius and then stretched along
                // the longer axis. Radii 50 and 25 give a circle of radius 25 and a scale.X of 2,
                // while equal radii leave the scale at 1, 1.
                Point scale = new Point(1, 1);
                if (radiusX > radiusY)
                {
                    scale.X = radiusX / radiusY;
                }
                else if (radiusY > radiusX)
                {
                    scale.Y = radiusY / radiusX;
                }
                RadialGradient result = new RadialGradient(center, origin, 0, Math.Min(radiusX, radiusY));

                for (int i = 0; i < radialBrush.GradientStops.Count; i++)
                {
                    System.Windows.Media.GradientStop gradientStop = radialBrush.GradientStops[i];
                    RgbColor color = GetRgbColor(gradientStop.Color, opacity);

                    result.GradientStops.Add(new Telerik.Windows.Documents.Fixed.Model.ColorSpaces.GradientStop(color, gradientStop.Offset));
                }

                // Scaling comes before rotation, so the ellipse is shaped first and then turned as
                // a whole about the bounds' center.
                result.Position.ScaleAt(scale.X, scale.Y, bounds.Center().X, bounds.Center().Y);
                result.Position.RotateAt(angle, bounds.Center().X, bounds.Center().Y);
                return result;
            }

            return RgbColors.Black;
        }

        private static RgbColor GetRgbColor(Color color, double opacity)
        {
            // Opacity multiplies the alpha and the cast truncates: alpha 255 at opacity 0.5 gives
            // 127.
            return new RgbColor((byte)(color.A * opacity), color.R, color.G, color.B);
        }
    }
}
