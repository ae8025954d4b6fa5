/*
 * Code-behind for a dialog that shows content inside a zoom-and-pan control, on which zone
 * rectangles bound to LocatorZoneItemViewModel items can be selected and dragged. The zoom
 * control's mouse handlers pick a MouseHandlingMode on mouse down, act on it while the mouse
 * moves, and reset it on mouse up. The rectangle and window handlers instead use boolean flags and
 * a shared origin point to tell a click from a drag past a 5-unit threshold. Selection lives in
 * the view model's SelectedItems and SelectedItem, which these handlers edit directly. Right-click
 * positions are stored as fractions of the content size, the context menu asks the view model to
 * build its items on each opening, and closing the window disposes the view model.
 */
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;
using System.Windows;
using System.Windows.Input;
using System;

namespace Brateria.Enterprise.Designer.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ZoneLocatorTemplateDialog.xaml
    /// </summary>
    public partial class ZoneLocatorTemplateDialog
    {
        /// <summary>
        /// Chosen in ZoomAndPanControl_MouseDown and reset to None on mouse up; while it is None,
        /// mouse up returns early and mouse move does nothing.
        /// </summary>
        private MouseHandlingMode _mouseHandlingMode;
        private Point _origZoomAndPanControlMouseDownPoint;
        /// <summary>
        /// Fixed origin for panning, in content coordinates; it is not advanced during the pan.
        /// </summary>
        private Point _origContentMouseDownPoint;
        /// <summary>
        /// The button that began the gesture, read on mouse up to choose the zoom direction in
        /// Zooming mode.
        /// </summary>
        private MouseButton _mouseButtonDown;
        // Track state of mouse down on window when dragging, so that we can implement
        // click to deselect, control key for multi-select and drag-select-rectangle for multi-select
        private bool _isLeftMouseButtonDownOnWindow = false;
        /// <summary>
        /// Set only once a window drag passes the threshold, and cleared on left mouse up.
        /// </summary>
        private bool _isDraggingSelectionRect = false;
        /// <summary>
        /// Shared by the rectangle and window handlers. During a rectangle drag it moves to the
        /// latest cursor position on each move, so offsets are incremental rather than cumulative.
        /// </summary>
        private Point _origMouseDownPoint;
        /// <summary>
        /// Distance in content coordinates that the cursor must exceed, strictly, before a press
        /// becomes a drag.
        /// </summary>
        private static readonly double _dragThreshold = 5;
        /// <summary>
        /// True from a left press on a rectangle until its mouse up; it gates both the drag check
        /// and the click handling.
        /// </summary>
        private bool _isLeftMouseDownOnRectangle = false;
        /// <summary>
        /// Records that Control was held at the press, so the toggle is applied on mouse up, and
        /// only if no drag happened.
        /// </summary>
        private bool _isLeftMouseAndControlDownOnRectangle = false;
        /// <summary>
        /// Set in Rectangle_MouseMove after the threshold is passed. Every rectangle mouse up
        /// clears it.
        /// </summary>
        private bool _isDraggingRectangle = false;

        /// <summary>
        /// The gesture types the zoom control handlers switch on.
        /// </summary>
        public enum MouseHandlingMode
        {
            None,
            DraggingRectangles,
            Panning,
            Zooming,
            TextSelection
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoneLocatorTemplateDialog"/> class.
        /// </summary>
        public ZoneLocatorTemplateDialog()
        {
            InitializeComponent();

            // Bounds for ContentScale. ZoomIn and ZoomOut change it in steps of 0.1, so for
            // example five zoom-ins from 1.0 aim at 1.5.
            this.zoomAndPanControl.MinContentScale = 0.5;
            this.zoomAndPanControl.MaxContentScale = 5;
        }



        private void ZoomAndPanControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Gives the content keyboard focus at the start of every press on the zoom control.
            this.content.Focus();
            Keyboard.Focus(this.content);

            this._mouseButtonDown = e.ChangedButton;
            this._origZoomAndPanControlMouseDownPoint = e.GetPosition( this.zoomAndPanControl);
            this._origContentMouseDownPoint = e.GetPosition(this.content);

            // Needs exactly Control, compared with ==, while Alt is tested bitwise, so Alt+Shift
            // still zooms. Control returns before capture and before marking the event handled, so
            // the press still reaches the controls beneath.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                this._mouseHandlingMode = MouseHandlingMode.TextSelection;
                return;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                // Alt with the middle or another button leaves the mode unchanged.
                if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Right)
                    this._mouseHandlingMode = MouseHandlingMode.Zooming;
            }
            else if (this._mouseButtonDown == MouseButton.Left)
                this._mouseHandlingMode = MouseHandlingMode.Panning;

            // Capture keeps mouse up coming to the zoom control even if the button is released
            // outside it, so the mode is always reset.
            if (this._mouseHandlingMode != MouseHandlingMode.None)
            {
                this.zoomAndPanControl.CaptureMouse();
                e.Handled = true;
            }
        }

        private void ZoomAndPanControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            // Runs before the mode check, so every right-button release records the point. The
            // point is normalised to the content size, e.g. (200,150) on 400x300 content gives
            // (0.5,0.5).
            if (e.ChangedButton == MouseButton.Right)
            {
                var result = e.GetPosition(this.content);
                dataContext.ContextPointF = new System.Drawing.PointF
                    ((float)(result.X / this.content.ActualWidth), (float)(result.Y / this.content.ActualHeight));
            }

            // Nothing was captured in this case, so there is nothing to release.
            if (this._mouseHandlingMode == MouseHandlingMode.None)
                return;

            if (this._mouseHandlingMode == MouseHandlingMode.Zooming)
            {
                if (this._mouseButtonDown == MouseButton.Left)
                {
                    // Alt + left-click zooms in on the content.
                    this.ZoomIn();
                }
                else if (this._mouseButtonDown == MouseButton.Right)
                {
                    // Alt + right-click zooms out from the content.
                    this.ZoomOut();
                }
            }

            // Ends the capture taken on mouse down for every mode, then clears the mode so the
            // next press starts fresh.
            this.zoomAndPanControl.ReleaseMouseCapture();
            this._mouseHandlingMode = MouseHandlingMode.None;
            e.Handled = true;
        }

        private void ZoomAndPanControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Ctrl-press text selection: the move is only marked handled.
            if (this._mouseHandlingMode == MouseHandlingMode.TextSelection)
            {
                e.Handled = true;
            }

            if (this._mouseHandlingMode != MouseHandlingMode.Panning)
                return;

            // The user is left-dragging the mouse.
            // Pan the viewport by the appropriate amount.
            Point curContentMousePoint = e.GetPosition(content);
            // Shifts the offset by the cursor's content-space distance from the fixed origin, e.g.
            // dragging 20 units right lowers ContentOffsetX by 20.
            Vector dragOffset = curContentMousePoint - this._origContentMouseDownPoint;

            this.zoomAndPanControl.ContentOffsetX -= dragOffset.X;
            this.zoomAndPanControl.ContentOffsetY -= dragOffset.Y;

            e.Handled = true;
        }

        private void ZoomAndPanControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Always handled, so the wheel never scrolls an enclosing container.
            e.Handled = true;

            // Exact Control zooms one step per event whatever the delta size; a zero delta does
            // nothing in either branch.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Control + wheel-up zooms in, control + wheel-down zooms out.
                if (e.Delta > 0)
                    ZoomIn();
                else if (e.Delta < 0)
                    ZoomOut();
            }
            else
            {
                // Vertical scrolling.
                if (e.Delta > 0)
                    this.zoomAndPanControl.ContentOffsetY -= 18;
                else if (e.Delta < 0)
                    this.zoomAndPanControl.ContentOffsetY += 18;
            }
        }

        private void ZoomIn_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ZoomIn();
        }

        private void ZoomOut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ZoomOut();
        }

        /// <summary>
        /// Zooms out.
        /// </summary>
        private void ZoomOut()
        {
            // Linear step, e.g. 1.0 becomes 0.9.
            zoomAndPanControl.ContentScale -= 0.1;
        }

        /// <summary>
        /// Zooms in.
        /// </summary>
        private void ZoomIn()
        {
            zoomAndPanControl.ContentScale += 0.1;
        }

        private void FitToPageButton_Click(object sender, RoutedEventArgs e)
        {
            zoomAndPanControl.ScaleToFit();
        }

        private void FitToWidthButton_Click(object sender, RoutedEventArgs e)
        {
            zoomAndPanControl.ScaleToWidth();
            // Also drops any gesture in progress, so later mouse moves stop panning.
            _mouseHandlingMode = MouseHandlingMode.None;
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ZoomOut();
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            ZoomIn();
        }

        #region Rectangle events

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            // Only the left button selects or drags rectangles; other buttons fall through to
            // other handlers.
            if (e.ChangedButton != MouseButton.Left)
                return;

            // The sender's DataContext must be a LocatorZoneItemViewModel, or the cast throws.
            var rectangle = (FrameworkElement)sender;
            var item = (LocatorZoneItemViewModel)rectangle.DataContext;

            this._isLeftMouseDownOnRectangle = true;

            // With Control held, the selection is left alone here; the toggle happens on mouse up
            // so that a drag does not toggle.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                this._isLeftMouseAndControlDownOnRectangle = true;
            }
            else
            {
                this._isLeftMouseAndControlDownOnRectangle = false;
                // An empty selection only gains the item, and SelectedItem is not set yet.
                // Otherwise each old item's IsSelected is cleared before the list is emptied,
                // because Clear alone leaves those flags set.
                if (dataContext.SelectedItems.Count == 0)
                {
                    dataContext.SelectedItems.Add(item);
                }
                else
                {
                    dataContext.SelectedItems.ForEach(p => p.IsSelected = false);
                    dataContext.SelectedItems.Clear();

                    dataContext.SelectedItems.Add(item);
                    dataContext.SelectedItem = item;
                }
            }

            // Capture sends the move and up events to this rectangle even when the cursor leaves
            // it during a drag.
            rectangle.CaptureMouse();

            // Content coordinates, matching Rectangle_MouseMove, so the threshold and offsets are
            // measured in the same space.
            this._origMouseDownPoint = e.GetPosition(this.content);

            // Marked handled so handlers further up the route that skip handled events, such as
            // the window's deselect-on-press, don't run.
            e.Handled = true;
        }

        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            // Acts only for a press that began on a rectangle; otherwise it only resets the drag
            // flag.
            if (this._isLeftMouseDownOnRectangle)
            {
                var rectangle = (FrameworkElement)sender;
                var item = (LocatorZoneItemViewModel)rectangle.DataContext;

                // Selection changes only for a click; after a drag the selection stays as it was
                // at the press.
                if (!this._isDraggingRectangle)
                {
                    if (this._isLeftMouseAndControlDownOnRectangle)
                    {
                        // Control-click toggles the item. Removing it also clears IsSelected, and
                        // adding it makes it the SelectedItem.
                        if (dataContext.SelectedItems.Contains(item))
                        {
                            dataContext.SelectedItems.Remove(item);
                            item.IsSelected = false;
                        }
                        else
                        {
                            dataContext.SelectedItems.Add(item);
                            dataContext.SelectedItem = item;
                        }
                    }
                    else
                    {
                        // Rebuilds unless the item is already the sole, current selection. For
                        // example, after a press on an empty selection, SelectedItem is not yet
                        // this item, so it is set here.
                        if (!(dataContext.SelectedItems.Count == 1 && dataContext.SelectedItem == item))
                        {
                            dataContext.SelectedItems.Clear();
                            dataContext.SelectedItems.Add(item);
                            dataContext.SelectedItem = item;
                        }
                    }

                }

                rectangle.ReleaseMouseCapture();
                this._isLeftMouseDownOnRectangle = false;
                this._isLeftMouseAndControlDownOnRectangle = false;
                e.Handled = true;
            }

            // Cleared on every mouse up so the next press starts as a click.
            this._isDraggingRectangle = false;
        }

        private void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            // Moves every selected item by the step since the last move, e.g. from (10,10) to
            // (13,14) adds 3 to X and 4 to Y.
            if (this._isDraggingRectangle)
            {
                // Drag selected rectangles
                Point curContentMousePoint = e.GetPosition(content);
                Vector dragOffset = curContentMousePoint - this._origMouseDownPoint;
                this._origMouseDownPoint = curContentMousePoint;

                foreach (var rectangle in dataContext.SelectedItems)
                {
                    rectangle.X += dragOffset.X;
                    rectangle.Y += dragOffset.Y;
                }
            }
            else if (this._isLeftMouseDownOnRectangle)
            {
                // See if the user has dragged far enough to initiate a drag.
                Point curMouseDownPoint = e.GetPosition(content);
                Vector dragVector = curMouseDownPoint - this._origMouseDownPoint;
                // Length is never negative, so Abs does not change it.
                double dragDistance = Math.Abs(dragVector.Length);
                // Strictly greater, so a move of exactly 5 units stays a click.
                if (dragDistance > _dragThreshold)
                {
                    this._isDraggingRectangle = true;
                }

                e.Handled = true;
            }
        }

        #endregion

        #region Window events

        /// <summary>
        /// A left press on the window background clears the selection at once, before any drag
        /// begins.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            if (e.ChangedButton != MouseButton.Left)
                return;

            dataContext.SelectedItems.Clear();
            dataContext.SelectedItem = null;

            this._isLeftMouseButtonDownOnWindow = true;
            this._origMouseDownPoint = e.GetPosition(content);

            // Window capture keeps Window_MouseUp coming even if the release happens elsewhere.
            this.CaptureMouse();

            e.Handled = true;
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;

            if (e.ChangedButton != MouseButton.Left)
                return;

            // Stays false unless a drag selection was applied; in that case the selection is kept.
            bool shouldDeselectAllOnMouseUp = false;

            if (this._isDraggingSelectionRect)
            {
                // Drag selection has ended, apply the selection.
                this._isDraggingSelectionRect = false;
                ApplyDragSelectionRect();

                e.Handled = true;
                shouldDeselectAllOnMouseUp = true;
            }

            if (this._isLeftMouseButtonDownOnWindow)
            {
                this._isLeftMouseButtonDownOnWindow = false;

                this.ReleaseMouseCapture();

                e.Handled = true;
            }

            // Any other left release clears the selection again, including a plain click with no
            // drag.
            if (!shouldDeselectAllOnMouseUp)
            {
                dataContext.SelectedItems.Clear();
                dataContext.SelectedItem = null;
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (this._isDraggingSelectionRect)
            {
                Point curMouseDownPoint = e.GetPosition(content);
                this.UpdateDragSelectionRect(this._origMouseDownPoint, curMouseDownPoint);

                e.Handled = true;
            }
            else if (this._isLeftMouseButtonDownOnWindow)
            {
                // See if the user has dragged far enough to initiate a drag selection.
                Point curMouseDownPoint = e.GetPosition(this.content);

                Vector dragVector = curMouseDownPoint - this._origMouseDownPoint;
                double dragDistance = Math.Abs(dragVector.Length);
                // Drag selection starts only past the same strict threshold used for rectangles.
                if (dragDistance > _dragThreshold)
                {
                    // When the mouse has been dragged more than the threshold value commense drag selection.
                    this._isDraggingSelectionRect = true;
                    InitDragSelectionRect(this._origMouseDownPoint, curMouseDownPoint);
                }

                e.Handled = true;
            }
        }

        #endregion

        #region Rectangle drag selection stuff

        private void InitDragSelectionRect(Point pt1, Point pt2)
        {
        }

        private void UpdateDragSelectionRect(Point pt1, Point pt2)
        {
        }

        private void ApplyDragSelectionRect()
        {
        }
        #endregion

        /// <summary>
        /// Takes care of cleaning up the Dialog's instance on Disposal.
        /// </summary>
        /// <param name="sender"><see cref="object"/> That has invoked the event.</param>
        /// <param name="e"><see cref="Telerik.Windows.Controls.WindowClosedEventArgs"/>That holds the arguments.</param>
        private void TemplateEditor_Closed(object sender, Telerik.Windows.Controls.WindowClosedEventArgs e)
        {
            (this.DataContext as ZoneLocatorTemplateDialogViewModel).Dispose();
        }

        /// <summary>
        /// Any text change, including one made from code, moves focus to this text box if it lacks
        /// focus.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!(sender as System.Windows.Controls.TextBox).IsFocused)
                (sender as System.Windows.Controls.TextBox).Focus();
        }

        private void RadContextMenu_Opening(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var dataContext = DataContext as ZoneLocatorTemplateDialogViewModel;
            // The items are rebuilt on every opening before they are assigned, so the menu
            // reflects the view model's current state.
            dataContext.ComposeContextMenu();

            (sender as Telerik.Windows.Controls.RadContextMenu).ItemsSource = dataContext.ContextMenuItems;
        }
    }
}
