/*
 * Colors that RemoveObjects saves by number, so reordering them changes loaded settings.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy
{
    public enum CleanupRemoveObjectsColors
    {
        Blue,
        Green,
        Red,
        Yellow
    }
}
