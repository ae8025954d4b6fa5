/*
 * Border that zooms and pans its one child, which must be a Canvas, through a TransformGroup
 * holding a ScaleTransform followed by a TranslateTransform. Setting Child runs Initialize, which
 * installs that group and hooks mouse handlers on the border. The handlers then find the two
 * transforms by type and change them. Ctrl plus wheel scales by 0.2 steps around the pointer, a
 * left drag shifts the translation, and Ctrl plus right click resets both. Zoom and pan keep the
 * offsets at or below zero, so the child's top-left corner never moves right of or below its
 * origin.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brateria.Enterprise.Designer.Helper_Classes;

/// <summary>
///     This is designed to act as a viewbox which allows for zooming and panning
///     It can only have one child
///     Call Reset to set the zoom and pan back to default
///     With left control down, scroll to zoom *
///     With left mouse button down, move mouse to pan *
///     With left control down, right click to reset *
/// </summary>
public class ZoomBorder : Border
{
    #region Data

    /// <summary>
    /// Element last given to Initialize, whose RenderTransform every handler reads.
    /// </summary>
    private UIElement? _child;
    /// <summary>
    /// Translation when the drag began; moves are applied relative to it.
    /// </summary>
    private Point _origin;
    /// <summary>
    /// Pointer position in border coordinates when the drag began.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Last wheel position in child coordinates; a point at 0,0 is read as none recorded.
    /// </summary>
    private Point _lastZoomCenter;

    #endregion


    #region Private Methods

    /// <summary>
    /// Relies on the group Initialize installed; with any other RenderTransform the cast fails.
    /// </summary>
    private TranslateTransform GetTranslateTransform(UIElement element)
    {
        return (TranslateTransform)((TransformGroup)element.RenderTransform).Children.First(tr => tr is TranslateTransform);
    }

    private ScaleTransform GetScaleTransform(UIElement element)
    {
        return (ScaleTransform)((TransformGroup)element.RenderTransform).Children.First(tr => tr is ScaleTransform);
    }

    public override UIElement? Child
    {
        get => base.Child;
        set
        {
            // Initialize runs before the base stores the element, and only for a non-null element
            // different from the current child.
            if (value != null && value != Child) Initialize(value);
            base.Child = value;
        }
    }

    public void Initialize(UIElement element)
    {
        _child = element;
        if (_child == null)
        {
            return;
        }

        // Scale comes before translation, so the offset is in scaled units: with scale 2 and
        // offset -50, child x 100 lands at 150.
        var group = new TransformGroup();
        var st = new ScaleTransform();
        group.Children.Add(st);
        var tt = new TranslateTransform();
        group.Children.Add(tt);
        _child.RenderTransform = group;
        // Scaling from the top-left corner grows the child right and down, leaving its position to
        // the translation alone.
        _child.RenderTransformOrigin = new Point(0.0, 0.0);
        // Handlers sit on the border, so input anywhere inside it pans or zooms the child.
        MouseWheel += child_MouseWheel;
        MouseLeftButtonDown += child_MouseLeftButtonDown;
        MouseLeftButtonUp += child_MouseLeftButtonUp;
        MouseMove += child_MouseMove;
        PreviewMouseRightButtonDown += child_PreviewMouseRightButtonDown;

        (_child as Canvas).DataContextChanged += Canvas_DataContextChanged;
    }

    private void Canvas_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Skips the zoom when the scale, rounded to five decimals, already equals the factor as a
    /// percentage, e.g. ScaleX 1.5 against 150. Otherwise it zooms around the last wheel point, or
    /// the canvas centre in parent coordinates if none is recorded.
    /// </summary>
    private void ZoomBorder_ZoomFactorChanged(int zoomFactor)
    {
        var canvas = _child as Canvas;
        var st = GetScaleTransform(_child);
        if (Math.Round(st.ScaleX, 5) * 100 == zoomFactor)
        {
            return;
        }


        var parent = VisualTreeHelper.GetParent(canvas) as UIElement;
        if (!(_lastZoomCenter.X != 0 || _lastZoomCenter.Y != 0))
        {
            _lastZoomCenter = canvas.TranslatePoint(new Point(canvas.ActualWidth / 2, canvas.ActualHeight / 2),
                parent);
        }

        PerformZoom(_lastZoomCenter);
    }

    /// <summary>
    /// Only acts while left Ctrl is down, because it also serves as the right-click handler. It
    /// restores scale 1 and offset 0.
    /// </summary>
    public void Reset()
    {
        if (_child != null)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                // reset zoom
                var parent = VisualTreeHelper.GetParent(this) as UIElement;
                var point = TranslatePoint(new Point(0, 0), parent);
                var st = GetScaleTransform(_child);
                st.ScaleX = 1.0;
                st.ScaleY = 1.0;

                // reset pan
                var tt = GetTranslateTransform(_child);
                tt.X = 0.0;
                tt.Y = 0.0;
            }
        }
    }

    /// <summary>
    /// Re-clamps the offsets after a scale change. Since inCtl minus relative times scale is just
    /// the current offset, the first step only caps each offset at zero.
    /// </summary>
    private void PerformZoom(Point relative)
    {
        var canvas = _child as Canvas;
        var st = GetScaleTransform(_child);
        var tt = GetTranslateTransform(_child);

        // zoom point in zoomed internal control coords
        var inCtl = new Point(relative.X * st.ScaleX + tt.X,
            relative.Y * st.ScaleY + tt.Y);

        // Ensure, that upper left corner of UIElement can't be beside right
        tt.X = Math.Min(inCtl.X - relative.X * st.ScaleX, 0.0);
        tt.Y = Math.Min(inCtl.Y - relative.Y * st.ScaleY, 0.0);

        // Ensure, that lower right corner of UIElement can't be upper left
        var p = new Point(
            canvas.ActualWidth * st.ScaleX + tt.X,
            canvas.ActualHeight * st.ScaleY + tt.Y);

        // If the scaled right edge falls short of the unscaled width, the offset is raised. With
        // width 100, scale 1.2 and tt.X -40, p.X is 80, so tt.X rises by 120 - 96 to -16.
        if (p.X < canvas.ActualWidth)
        {
            tt.X += canvas.ActualWidth * st.ScaleX - p.X * st.ScaleX;
        }

        if (p.Y < canvas.ActualHeight)
        {
            tt.Y += canvas.ActualHeight * st.ScaleY - p.Y * st.ScaleY;
        }
    }

    #endregion


    #region Child Events

    private void child_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_child != null)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                var st = GetScaleTransform(_child);
                var tt = GetTranslateTransform(_child);
                // Zooming out stops once either scale is below 0.4, so from 1.0 it can step down
                // to about 0.2 and no further.
                if (e.Delta <= 0 && (st.ScaleX < 0.4 || st.ScaleY < 0.4))
                {
                    return;
                }

                _lastZoomCenter = e.GetPosition(_child);
                var zoom = e.Delta > 0 ? 0.2 : -0.2;
                st.ScaleX += zoom;
                st.ScaleY += zoom;
                // Shifting by the pointer position times the step keeps the point under the cursor
                // fixed. At child x 50 with step +0.2, the scale adds 10 and the offset drops by
                // 10.
                tt.X -= _lastZoomCenter.X * zoom;
                tt.Y -= _lastZoomCenter.Y * zoom;
                PerformZoom(e.GetPosition(_child));
            }
        }
    }

    private void child_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_child != null)
        {
            var tt = GetTranslateTransform(_child);
            // The pointer position and current offset are taken as the drag's base. Capturing the
            // mouse on the child keeps moves arriving, and MouseMove pans only while the capture
            // holds.
            _start = e.GetPosition(this);
            _origin = new Point(tt.X, tt.Y);
            Cursor = Cursors.Hand;
            _child.CaptureMouse();
        }
    }

    private void child_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_child != null)
        {
            // Releasing capture ends the pan, since MouseMove checks IsMouseCaptured.
            _child.ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
        }
    }

    private void child_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right click always goes through Reset, which does nothing unless left Ctrl is held.
        Reset();
    }

    private void child_MouseMove(object sender, MouseEventArgs e)
    {
        if (_child != null)
        {
            var canvas = _child as Canvas;
            if (_child.IsMouseCaptured)
            {
                var tt = GetTranslateTransform(_child);
                var st = GetScaleTransform(_child);
                // Distance moved since the press, positive when the pointer goes left or up.
                var v = _start - e.GetPosition(this);
                var parent = VisualTreeHelper.GetParent(canvas) as UIElement;
                // Bottom-right corner of the transformed canvas in parent coordinates. p.X minus
                // ActualWidth is how far the scaled right edge reaches past the unscaled width.
                var p = canvas.TranslatePoint(new Point(canvas.ActualWidth, canvas.ActualHeight), parent);

                // The offset follows the pointer while the drag stays within that overhang,
                // otherwise it is limited by the overhang. Both branches cap it at zero.
                if (p.X - canvas.ActualWidth >= v.X)
                {
                    tt.X = Math.Min(_origin.X - v.X, 0.0);
                }
                else
                {
                    tt.X = Math.Min(_origin.X - (p.X - canvas.ActualWidth), 0.0);
                }

                if (p.Y - canvas.ActualHeight >= v.Y)
                {
                    tt.Y = Math.Min(_origin.Y - v.Y, 0.0);
                }
                else
                {
                    tt.Y = Math.Min(_origin.Y - (p.Y - canvas.ActualHeight), 0.0);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Rounds each coordinate half up through Floor(x + 0.5), so 2.5 becomes 3 and -2.5 becomes -2.
    /// </summary>
    private Point RoundCoord(Point src)
    {
        src.X = Math.Floor(src.X + 0.5);
        src.Y = Math.Floor(src.Y + 0.5);
        return src;
    }
}
