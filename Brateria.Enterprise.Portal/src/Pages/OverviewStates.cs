namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// The state of a batch as the overview shows it; a filter condition with None filters on no
    /// state, and Undefined is a typed state text that matches no label.
    /// </summary>
    public enum OverviewStates
    {
        None,
        Undefined,
        Processing,
        Completing,
        InUse,
        Error,
        Queue,
        Suspended,
        Downloadable,
        ZoneSelectionModule,
        ValidationModule,
        DocReviewModule
    }
}
