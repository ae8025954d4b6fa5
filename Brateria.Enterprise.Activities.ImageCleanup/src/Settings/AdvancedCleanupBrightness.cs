/*
 * Lists the brightness choices: none, enabled, or enabled with a white background.
 */
namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    public enum AdvancedCleanupBrightness
    {
        None,
        Enabled,
        EnabledWhiteBackground,
    }
}
