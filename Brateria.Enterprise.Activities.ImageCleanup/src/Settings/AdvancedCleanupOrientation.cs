/*
 * Lists the orientation choices: none, automatic, three fixed rotations, or mirroring.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum AdvancedCleanupOrientation
    {
        None,
        Auto,
        Rotate90,
        Rotate270,
        Rotate180,
        Mirror
    }
}
