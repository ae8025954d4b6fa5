/*
 * Actions to run after a render; None is zero, so nothing pending is the default.
 */
namespace Brateria.Enterprise.Portal.Enumerations
{
    public enum AfterRenderActions
    {
        None,
        FocusSelectedField,
        ResizeCanvas,
        ActiveDocIntoView,
        ActiveSearchResultIntoView,
        ActiveZoneIntoView,
        RefreshLookup
    }
}
