/*
 * Zoom mode choices, with None as value 0 and so the default.
 */
namespace Brateria.Enterprise.Activities.ZoneSelection.Settings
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
