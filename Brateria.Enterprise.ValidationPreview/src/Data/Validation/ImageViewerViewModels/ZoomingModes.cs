/*
 * Enumerates zooming modes; None, the first member, is the default zero value.
 */
namespace Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels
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
