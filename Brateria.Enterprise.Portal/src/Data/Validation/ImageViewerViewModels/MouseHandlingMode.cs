/*
 * Image viewer mouse modes, numbered from zero (None) to eight (ZoomSelection) in declaration
 * order.
 */
namespace Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels
{
    public enum MouseHandlingMode
    {
        None,
        DraggingRectangles,
        ZoneSelection,
        Panning,
        Zooming,
        TextSelection,
        FixedSelection,
        MultiSelection,
        ZoomSelection
    }
}
