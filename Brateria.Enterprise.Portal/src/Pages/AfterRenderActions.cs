/*
 * Same seven members and numbers as the Enumerations version, but a distinct type.
 */
namespace Brateria.Enterprise.Portal.Pages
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
