/*
 * Removal modes that RemoveObjects saves by number, so the order of these members must stay fixed.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    public enum CleanupRemoveObjectsModes
    {
        Stamp,
        Background,
        Full
    }
}
