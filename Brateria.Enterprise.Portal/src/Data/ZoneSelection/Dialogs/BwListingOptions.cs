/*
 * Four listing scopes; CurrentPage, being zero, is the default scope.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs
{
    public enum BwListingOptions
    {
        CurrentPage,
        CurrentDocument,
        UnconfidentDocuments,
        AllDocuments
    }
}
