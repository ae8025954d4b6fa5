/*
 * Receives mouse and key events from the browser through JS interop and applies them to a
 * ValidationBatchViewModel. A zone drag arrives in image pixels and is normalized to the 0 to 1
 * range of the image size. In text mode it then picks the OCR line under the rectangle; in fixed
 * mode it stores the rectangle itself as the field's position. Key presses open dialogs or close
 * the lookup. Both entry points catch exceptions, so errors in their body are not returned to the
 * JavaScript caller.
 */
using Microsoft.JSInterop;
using Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels;
using System.Diagnostics.CodeAnalysis;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation
{
    [SuppressMessage("SonarQube", "S2077")]
    [SuppressMessage("SonarQube", "S1066")]
    public class JsInteropHelper: IDisposable
    {
        private bool _isDisposed;
        public JsInteropHelper(ValidationBatchViewModel vm)
        {
            ViewModel = vm;
        }

        public ValidationBatchViewModel ViewModel { get; set; }

        /// <summary>
        /// JSInvokable methods are called from script by their method name, so renaming one breaks
        /// those callers.
        /// </summary>
        [JSInvokable]
        public void HandleZoneSelection(double startX, double startY, double width, double height, MouseHandlingMode mouseHandlingMode)
        {
            try
            {
                ImageViewerViewModel imageViewerViewModel = ViewModel.ImageViewerViewModel;
                // Every zone is deselected and deactivated first, so each new drag starts from a
                // clean state in both modes.
                ViewModel.ImageViewerViewModel.Zones.ForEach(p=> {
                    p.IsSelected = false;
                    p.IsActive = false; 
                });
                if (mouseHandlingMode == MouseHandlingMode.TextSelection)
                {
                    // Example: startX 150, width 100 and ImageWidth 200 give a start of 0.75 and
                    // an end of 1.25, clamped to 1; a leftward drag with width -100 gives an end
                    // of 0.25, and the Min and Max calls below reorder the corners to 0.25 and
                    // 0.75.
                    double normalizedStartX = Math.Max(Math.Min(startX / imageViewerViewModel.ImageWidth, 1), 0);
                    double normalizedStartY = Math.Max(Math.Min(startY / imageViewerViewModel.ImageHeight, 1), 0);
                    double normalizedEndX = Math.Max(Math.Min((startX + width) / imageViewerViewModel.ImageWidth, 1), 0);
                    double normalizedEndY = Math.Max(Math.Min((startY + height) / imageViewerViewModel.ImageHeight, 1), 0);

                    (Common.Structures.OcrLine? zone, bool isCtrlPressed) = imageViewerViewModel.GetZoneFromRect(Math.Min(normalizedStartX, normalizedEndX), Math.Min(normalizedStartY, normalizedEndY),
                                                                                                                 Math.Max(normalizedStartX, normalizedEndX), Math.Max(normalizedStartY, normalizedEndY));
                    if (zone != null)
                    {
                        // The OCR line's own text, bounds and page go into the field, not the
                        // dragged rectangle; isCtrlPressed comes from GetZoneFromRect.
                        imageViewerViewModel.SetFieldValue(zone.Text, zone.Left, zone.Top, zone.Width, zone.Height, zone.PageIndex, isCtrlPressed);
                    }
                    // Zones are redrawn even when no line was found, so the cleared selection is
                    // shown.
                    ViewModel.StateHasChanged.Invoke(ViewRegions.Zones);
                }
                if (mouseHandlingMode == MouseHandlingMode.FixedSelection)
                {
                    double normalizedStartX = Math.Max(Math.Min(startX / imageViewerViewModel.ImageWidth, 1), 0);
                    double normalizedStartY = Math.Max(Math.Min(startY / imageViewerViewModel.ImageHeight, 1), 0);
                    double normalizedEndX = Math.Max(Math.Min((startX + width) / imageViewerViewModel.ImageWidth, 1), 0);
                    double normalizedEndY = Math.Max(Math.Min((startY + height) / imageViewerViewModel.ImageHeight, 1), 0);

                    // Text is empty and the width and height are absolute differences, so corners
                    // 0.75 and 0.25 give 0.5. The page is the viewer's current page and the last
                    // argument is always true. This mode requests no redraw here.
                    imageViewerViewModel.SetFieldValue("", Math.Min(normalizedStartX, normalizedEndX), Math.Min(normalizedStartY, normalizedEndY),
                                                                                                                 normalizedEndX > normalizedStartX ? normalizedEndX - normalizedStartX : normalizedStartX - normalizedEndX,
                                                                                                                 normalizedEndY > normalizedStartY ? normalizedEndY - normalizedStartY : normalizedStartY - normalizedEndY, imageViewerViewModel.PageIndex, true);
                }
            }
            catch (Exception)
            {
                // On failure the zones are still redrawn, so any flags already cleared by the
                // first step are reflected.
                ViewModel.StateHasChanged.Invoke(ViewRegions.Zones);
            }
        }

        [JSInvokable]
        public void HandleKeyDown(int key)
        {
            // These are browser keyCode values; Enter is matched but does nothing, and any key not
            // listed is ignored.
            const int KeyEnter = 13;
            const int KeyEscape = 27;
            const int KeyD = 68;
            const int KeyB = 66;
            const int KeyT = 84;

            try
            {
                switch (key)
                {
                    case KeyEscape:
                        // Escape refreshes only when it actually hides the lookup; D, B and T just
                        // set their dialog flags without requesting a refresh here.
                        if (ViewModel.IsLookupVisible)
                        {
                            ViewModel.IsLookupVisible = false;
                            ViewModel.StateHasChanged.Invoke(ViewRegions.All);
                        }
                        break;
                    
                    case KeyD:
                        ViewModel.IsShowDocumentFieldsCollectionDialog = true;
                        break;

                    case KeyB:
                        ViewModel.IsShowBatchFieldsCollectionDialog = true;
                        break;

                    case KeyT:
                        ViewModel.IsShowPageTextDialog = true;
                        break;

                    case KeyEnter:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once; disposing only drops the reference to the batch view
        /// model.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                ViewModel = null;
            }
            _isDisposed = true;
        }
    }
}
