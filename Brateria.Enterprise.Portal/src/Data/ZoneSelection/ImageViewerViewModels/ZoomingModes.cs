/*
 * Zoom behaviours, identical in members and numbers to the validation viewer's.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public enum ZoomingModes
    {
        None,
        AutoZoom,
        KeepZoom,
        PageWhole,
        PageWidth
    }
}
