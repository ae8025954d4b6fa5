/*
 * Same nine members and numbers as the validation viewer's mouse modes, but a separate type.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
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
