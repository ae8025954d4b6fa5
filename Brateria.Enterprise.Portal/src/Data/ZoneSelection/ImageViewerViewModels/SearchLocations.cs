/*
 * Search scopes, internal to this assembly; Page is the zero default.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    internal enum SearchLocations
    {
        Page,
        Document,
        Batch,
        BatchInvalid,
        Global
    }
}
