/*
 * Whether listing changes are ignored or applied; IgnoreChanges is the default.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs
{
    public enum BwListingChangesOptions
    {
        IgnoreChanges,
        ApplyOnUnconfident,
        ApplyOnAll
    }
}
