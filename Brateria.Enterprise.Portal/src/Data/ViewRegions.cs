namespace Brateria.Enterprise.Portal.Data
{
    /// <summary>
    /// The part of a batch page that a view model asks its page to redraw (StateHasChanged); the
    /// IntoView members scroll the active item into view.
    /// </summary>
    public enum ViewRegions
    {
        All,
        Actions,
        Canvas,
        Dialogs,
        Documents,
        FieldProps,
        Fields,
        Image,
        ImageOverlay,
        LookupDialog,
        Zones,
        ZoomToSelectedField,
        ActiveDocIntoView,
        ActiveSearchResultIntoView,
        ActiveZoneIntoView
    }
}
