namespace Brateria.Enterprise.ValidationPreview.Data
{
    /// <summary>
    /// The part of the validation page that a view model asks the page to redraw
    /// (StateHasChanged); the IntoView members scroll the active item into view.
    /// </summary>
    public enum ViewRegions
    {
        All,
        Actions,
        Dialogs,
        Documents,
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
