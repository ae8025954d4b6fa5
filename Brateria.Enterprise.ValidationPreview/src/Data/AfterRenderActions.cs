namespace Brateria.Enterprise.ValidationPreview.Data
{
    /// <summary>
    /// Work the validation page does after its next render; the members and their order are those
    /// of the portal's AfterRenderActions.
    /// </summary>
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
